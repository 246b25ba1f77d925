using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GameCommons.CustomContent
{
    /// <summary>
    /// A package travels as a zipped package folder, and an archive on the shelf is that
    /// file.
    ///
    /// Reading is where an archive from somebody else gets its chance to be unkind to
    /// you, so the limits are checked on the way IN and every path is checked before
    /// anything is kept.
    /// </summary>
    public static class PackageArchive
    {
        /// <summary>Fixed stamps, so the same files give the same bytes from any machine.</summary>
        private static readonly DateTimeOffset FixedTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

        /// <summary>
        /// Builds the archive: every file in path order, each stamped with the same
        /// fixed modification time.
        /// </summary>
        public static byte[] Write(IReadOnlyDictionary<string, byte[]> files)
        {
            using (var memory = new MemoryStream())
            {
                // leaveOpen keeps memory readable after the zip is disposed. The zip's central
                // directory is written on dispose, so ToArray must come after this using block.
                // Entries go in ordinal path order.
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
                    foreach (var path in files.Keys.OrderBy(p => p, StringComparer.Ordinal))
                    {
                        var entry = zip.CreateEntry(path, CompressionLevel.Optimal);
                        // One stamp for every entry, so the bytes depend only on the files and
                        // their order.
                        entry.LastWriteTime = FixedTime;
                        using (var stream = entry.Open()) { var bytes = files[path]; stream.Write(bytes, 0, bytes.Length); }
                    }
                return memory.ToArray();
            }
        }

        /// <summary>
        /// Opens an archive; returns null — with the reasons in <paramref name="problems"/> —
        /// when it is over a size limit, holds something that isn't a path inside a
        /// package, or isn't an archive at all.
        ///
        /// What to ask for is the caller's (<see cref="ArchiveRules"/>).
        ///
        /// A wrapper folder around the package is taken off only when the caller asks for
        /// it (<c>allowWrapperFolder</c>), every entry sits in that one folder, and the
        /// folder holds the manifest.
        /// </summary>
        public static List<KeyValuePair<string, byte[]>> Read(byte[] archive, ArchiveRules rules, List<string> problems, bool allowWrapperFolder = false)
        {
            if (rules == null) throw new ArgumentNullException("rules");
            // A null problems list still collects the reasons, but the caller never sees them.
            problems = problems ?? new List<string>();
            if (archive == null || archive.Length == 0) { problems.Add("the archive is empty"); return null; }
            // The archive size is checked before the zip is opened, and the file count before any
            // entry is unpacked.
            if (archive.Length > rules.MaxArchiveBytes) { problems.Add("the archive is " + Kb(archive.Length) + ", over the " + Kb(rules.MaxArchiveBytes) + " limit"); return null; }

            try
            {
                using (var zip = new ZipArchive(new MemoryStream(archive, writable: false), ZipArchiveMode.Read))
                {
                    // Folder entries never count toward MaxFiles and are never read.
                    var entries = zip.Entries.Where(e => !IsFolderEntry(e)).ToList();
                    if (entries.Count > rules.MaxFiles) { problems.Add("the archive has " + entries.Count + " files, over the " + rules.MaxFiles + " limit"); return null; }

                    // Decided on every entry name, before any Skip rule applies.
                    var wrapper = allowWrapperFolder ? WrapperFolder(entries.Select(e => e.FullName.Replace('\\', '/')).ToList(), rules.ManifestName) : null;

                    var result = new List<KeyValuePair<string, byte[]>>();
                    var taken = new HashSet<string>(StringComparer.Ordinal);
                    long total = 0;

                    foreach (var entry in entries)
                    {
                        // Backslashes become slashes first, so "..\x" is caught by LeavesPackage
                        // just like "../x".
                        var path = entry.FullName.Replace('\\', '/');
                        if (wrapper != null) path = path.Substring(wrapper.Length);

                        // Every check from here on uses the lower-case path, and that is the key
                        // stored. Two entries differing only in case are refused as a duplicate.
                        var inMemory = path.ToLowerInvariant();
                        if (LeavesPackage(inMemory)) { problems.Add("the archive holds '" + Clip(entry.FullName) + "', which is not a path inside a package"); return null; }

                        var verdict = rules.Verdict(inMemory);
                        // A skipped entry is never read and counts toward neither the duplicate
                        // check nor the total. It was still counted against MaxFiles above.
                        if (verdict == PathVerdict.Skip) continue;
                        if (verdict == PathVerdict.Refuse) { problems.Add("the archive holds '" + Clip(entry.FullName) + "', which is not a package path"); return null; }

                        if (!taken.Add(inMemory)) { problems.Add("the archive holds '" + inMemory + "' twice"); return null; }

                        var cap = rules.MaxBytes(inMemory);
                        var bytes = ReadCapped(entry, cap);
                        if (bytes == null) { problems.Add("'" + inMemory + "' unpacks to more than " + Kb(cap)); return null; }

                        total += bytes.Length;
                        // Checked after each entry, so at most one entry's cap is unpacked past
                        // the limit before the archive is refused.
                        if (total > rules.MaxTotalBytes) { problems.Add("the archive unpacks to more than " + Kb(rules.MaxTotalBytes)); return null; }

                        result.Add(new KeyValuePair<string, byte[]>(inMemory, bytes));
                    }
                    return result;
                }
            }
            catch (Exception e) when (e is InvalidDataException || e is NotSupportedException || e is IOException || e is ArgumentException)
            {
                // Only the four exception types in the filter become a problem; any other reaches
                // the caller.
                problems.Add("the archive can't be read: " + Clip(e.Message));
                return null;
            }
        }

        /// <summary>
        /// A package folder on disk, read as a file map the way an archive is: hidden
        /// files skipped, and the same <see cref="ArchiveRules"/> limits checked. Returns
        /// null when any problem was added.
        /// </summary>
        public static List<KeyValuePair<string, byte[]>> ReadFolder(string folder, ArchiveRules rules, List<string> problems)
        {
            if (rules == null) throw new ArgumentNullException("rules");
            problems = problems ?? new List<string>();
            if (!Directory.Exists(folder)) { problems.Add("the folder does not exist"); return null; }

            var root = Path.GetFullPath(folder);
            var result = new List<KeyValuePair<string, byte[]>>();
            long total = 0;
            // Problems already in the list don't count. Only ones added here make the result null.
            var stated = problems.Count;

            foreach (var file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var path = file.Substring(root.Length).TrimStart('\\', '/').Replace('\\', '/');
                // A dot at the start of any part, folder or file, skips the file.
                if (path.Split('/').Any(part => part.StartsWith(".", StringComparison.Ordinal))) continue;    // editor bookkeeping

                var inMemory = path.ToLowerInvariant();
                var verdict = rules.Verdict(inMemory);
                if (verdict == PathVerdict.Skip) continue;
                if (verdict == PathVerdict.Refuse) { problems.Add("'" + Clip(path) + "' is not a package path"); return null; }
                // Only files kept so far are counted, so oversized files skipped below don't count
                // toward it.
                if (result.Count >= rules.MaxFiles) { problems.Add("more than " + rules.MaxFiles + " files"); return null; }

                var length = new FileInfo(file).Length;
                var cap = rules.MaxBytes(inMemory);
                // Carries on so every oversized file gets reported. The result is still null at
                // the end.
                if (length > cap) { problems.Add("'" + path + "' is " + Kb(length) + ", over the " + Kb(cap) + " a file like it may have"); continue; }

                total += length;
                if (total > rules.MaxTotalBytes) { problems.Add("the files add up to more than " + Kb(rules.MaxTotalBytes)); return null; }

                result.Add(new KeyValuePair<string, byte[]>(inMemory, File.ReadAllBytes(file)));
            }

            return problems.Count > stated ? null : result;
        }

        /// <summary>874750 reads as "854.2 KB", so a report can be read.</summary>
        public static string Kb(long bytes) { return bytes >= 1024 ? (bytes < 1048576 ? (bytes / 1024.0).ToString("0.#") + " KB" : (bytes / 1048576.0).ToString("0.##") + " MB") : bytes + " bytes"; }

        private static bool IsFolderEntry(ZipArchiveEntry e) { return e.FullName.EndsWith("/", StringComparison.Ordinal) || e.FullName.EndsWith("\\", StringComparison.Ordinal); }

        /// <summary>True for a path that is empty, rooted, holds a drive colon, or has an empty, "." or ".." part.</summary>
        private static bool LeavesPackage(string path)
        {
            // Expects '/' separators. A colon anywhere is refused, which covers a drive such as
            // "c:".
            if (path.Length == 0 || path[0] == '/' || path.IndexOf(':') >= 0) return true;
            // An empty part catches "a//b" and a trailing slash.
            return path.Split('/').Any(part => part.Length == 0 || part == "." || part == "..");
        }

        /// <summary>
        /// The prefix when every entry sits in one wrapper folder and that folder holds
        /// the manifest. null otherwise — including a flat archive, and an archive of
        /// several top-level things.
        /// </summary>
        private static string WrapperFolder(List<string> names, string manifest)
        {
            if (names.Count == 0 || manifest == null) return null;
            var slash = names[0].IndexOf('/');
            // No slash, or a leading one, means there is no wrapper.
            if (slash <= 0) return null;
            // The slash stays in the prefix, so "pack/" never matches "pack2/...". With names
            // "pack/" + manifest and "pack/a", the result is "pack/".
            var prefix = names[0].Substring(0, slash + 1);
            if (names.Any(n => !n.StartsWith(prefix, StringComparison.Ordinal))) return null;
            var inside = prefix + manifest;
            // The manifest must sit directly in the wrapper; its name matches without regard to
            // case.
            return names.Any(n => string.Equals(n, inside, StringComparison.OrdinalIgnoreCase)) ? prefix : null;
        }

        /// <summary>null when the entry unpacks to more than the cap — read as it goes, so an entry that lies about its size can't get past it.</summary>
        private static byte[] ReadCapped(ZipArchiveEntry entry, int cap)
        {
            using (var stream = entry.Open())
            using (var into = new MemoryStream())
            {
                var chunk = new byte[8192];
                while (true)
                {
                    var n = stream.Read(chunk, 0, chunk.Length);
                    if (n <= 0) break;
                    // Checked before writing, so the buffer never holds more than cap. Exactly cap
                    // bytes is accepted.
                    if (into.Length + n > cap) return null;
                    into.Write(chunk, 0, n);
                }
                return into.ToArray();
            }
        }

        /// <summary>A path someone chose, spoken back — bounded to 96 characters.</summary>
        private static string Clip(string text) { return text == null ? "" : (text.Length <= 96 ? text : text.Substring(0, 96) + "…"); }
    }
}
