/*
 * Keeps private copies of file bytes under normalized paths and answers reads and listings from
 * memory. The input keys are ordinal-sorted before normalizing, so when several keys normalize to
 * the same path, the ordinally first one wins. Listings share ContentPath.Under over the sorted
 * key list.
 */
using GameCommons.CustomContent;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
 
namespace NoQuarter.Scripting
{
    /// <summary>Bytes by normalized path; enumeration ordinal-sorted.</summary>
    public sealed class MemorySource : IContentSource
    {
        private readonly List<string> sorted;
        private readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>(StringComparer.Ordinal);

        public MemorySource(IReadOnlyDictionary<string, byte[]> content, string label)
        {
            Label = label;
            foreach (var kv in content.OrderBy(k => k.Key, StringComparer.Ordinal))
            {
                string path = ContentPath.Normalize(kv.Key);
                // Example: "A.lua" and "a.lua" both normalize to "a.lua"; "A.lua" sorts first, so
                // its bytes are kept. Cloning means later changes to the caller's arrays do not
                // show here.
                if (!files.ContainsKey(path)) files[path] = (byte[])kv.Value.Clone();
            }
            sorted = files.Keys.OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        public static MemorySource FromText(IReadOnlyDictionary<string, string> content,
            string label = "test")
        {
            // Text is stored as UTF-8 bytes, so ReadText decodes what FromText encoded.
            return new MemorySource(content.ToDictionary(kv => kv.Key,
                kv => Encoding.UTF8.GetBytes(kv.Value)), label);
        }

        public string Label { get; }
        public IReadOnlyList<string> Paths { get { return sorted; } }
        public bool Exists(string path) { return files.ContainsKey(ContentPath.Normalize(path)); }

        public string ReadText(string path)
        {
            byte[] bytes;
            if (!files.TryGetValue(ContentPath.Normalize(path), out bytes))
                throw new System.IO.FileNotFoundException("no '" + path + "' in " + Label);
            return CanonicalText.Decode(bytes, false);
        }

        public IEnumerable<string> List(string folder, string ext, bool recursive)
        {
            return ContentPath.Under(sorted, folder, ext, recursive);
        }

        public string OriginOf(string path) { return Exists(path) ? Label : null; }
    }
}
