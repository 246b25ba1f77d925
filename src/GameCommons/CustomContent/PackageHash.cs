using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace GameCommons.CustomContent
{
    /// <summary>
    /// The identity of a piece of content: sha256 over a tag, then every file's path,
    /// length and bytes, in path order.
    ///
    /// A package's hash changes whenever a single file in it changes, and goes back when
    /// the file is put back the way it was.
    /// </summary>
    public static class PackageHash
    {
        /// <param name="tag">
        /// What the package is: a PART of what's hashed, so the same files under another
        /// tag give another hash.
        /// </param>
        /// <param name="canonicalFiles">The files exactly as they're hashed and stored.</param>
        public static Hash32 Of(string tag, IReadOnlyDictionary<string, byte[]> canonicalFiles)
        {
            if (tag == null) throw new ArgumentNullException("tag");
            if (canonicalFiles == null) throw new ArgumentNullException("canonicalFiles");
            var paths = new List<string>(canonicalFiles.Keys);
            // Ordinal order doesn't depend on culture, so the same map always hashes the same.
            paths.Sort(StringComparer.Ordinal);
            return Of(tag, paths, path => canonicalFiles[path]);
        }

        /// <summary>
        /// The bytes come one file at a time, in the order given, and the sha is fed them
        /// as it goes; a file with no bytes counts as empty.
        /// </summary>
        public static Hash32 Of(string tag, IEnumerable<string> orderedPaths, Func<string, byte[]> bytesOf)
        {
            // The tag leads the hash.
            using (var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                Append(sha, tag);
                // Paths are hashed in the order given; the same files in another order give
                // another hash.
                foreach (var path in orderedPaths)
                {
                    // A null from bytesOf hashes exactly as an empty file does.
                    var bytes = bytesOf(path) ?? Array.Empty<byte>();
                    AppendFile(sha, path, bytes);
                }

                return new Hash32(sha.GetHashAndReset(), 0);
            }
        }

        /// <summary>The plain sha256 of some bytes.</summary>
        public static Hash32 OfBytes(byte[] bytes)
        {
            // Null hashes the same as no bytes.
            using (var sha = SHA256.Create())
                return new Hash32(sha.ComputeHash(bytes ?? Array.Empty<byte>()), 0);
        }

        private static void AppendFile(IncrementalHash sha, string path, byte[] bytes)
        {
            // path, length, then the bytes as they are — a file's own line endings are part
            // of the bytes.
            Append(sha, path + "\n" + bytes.Length.ToString(CultureInfo.InvariantCulture) + "\n");
            // The length went in before the bytes, so it marks where this file's content ends and
            // the next path begins.
            sha.AppendData(bytes);
            Append(sha, "\n");
        }

        private static void Append(IncrementalHash sha, string text)
        {
            sha.AppendData(Encoding.UTF8.GetBytes(text));
        }
    }
}
