using GameCommons.CustomContent;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
 
namespace NoQuarter.Scripting
{
    /// <summary>A source reading a folder on disk. Content paths normalize to
    /// lowercase forward-slash relative paths; file enumeration is
    /// ordinal-sorted rather than trusting filesystem order. The file list is
    /// fixed when the source is built.</summary>
    public sealed class FolderSource : IContentSource
    {
        private readonly List<string> sorted;   // normalized, ordinal-sorted
        private readonly Dictionary<string, string> files =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public FolderSource(string root, string label = ContentSources.BaseLabel)
        {
            Root = Path.GetFullPath(root);
            Label = label;
            if (Directory.Exists(Root))
            {
                // The list is sorted before use, so when two files normalize to the same path, the
                // ordinal-first one wins no matter what order the filesystem returns.
                foreach (string full in Directory.GetFiles(Root, "*", SearchOption.AllDirectories)
                    .OrderBy(f => f, StringComparer.Ordinal))
                {
                    if (!IsContentFile(full)) continue;
                    string rel = ContentPath.Normalize(Path.GetRelativePath(Root, full));
                    if (!files.ContainsKey(rel)) files[rel] = full;   // collision: first wins
                }
            }
            sorted = files.Keys.OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        private static bool IsContentFile(string file)
        {
            switch (Path.GetExtension(file).ToLowerInvariant())
            {
                // .png is left out here even though the package path pattern accepts it, so a
                // folder source never lists images.
                case ".json": case ".lua": case ".md": return true;
                default: return false;
            }
        }

        public string Root { get; }
        public string Label { get; }
        public IReadOnlyList<string> Paths { get { return sorted; } }

        public bool Exists(string path) { return files.ContainsKey(ContentPath.Normalize(path)); }

        public byte[] ReadBytes(string path)
        {
            string file;
            if (!files.TryGetValue(ContentPath.Normalize(path), out file))
                throw new FileNotFoundException("no '" + path + "' in " + Label);
            // Reads from disk on every call, so an edit made after construction is seen, but a
            // file added later is not.
            return File.ReadAllBytes(file);
        }

        public string ReadText(string path) { return CanonicalText.Decode(ReadBytes(path), false); }

        /// <summary>The files under folder with the given extension; subfolders
        /// are included only when recursive is set.</summary>
        public IEnumerable<string> List(string folder, string ext, bool recursive)
        {
            return ContentPath.Under(sorted, folder, ext, recursive);
        }

        public string OriginOf(string path) { return Exists(path) ? Label : null; }
    }
}
