/*
 * Presents an overlay source above a base source as one source. The overlay always wins. A base
 * path is visible only if it is not in the removed set, which is normalized once at construction.
 * Every lookup normalizes its query first, so all comparisons are ordinal on the normalized form.
 */
using GameCommons.CustomContent;
using System;
using System.Collections.Generic;
using System.Linq;
 
namespace NoQuarter.Scripting
{
    /// <summary>An overlay above the source next below it: an overlay path
    /// shadows the same path beneath, a removed path reads absent unless the
    /// overlay has it, anything else falls through.</summary>
    public sealed class LayeredSource : IContentSource
    {
        private readonly HashSet<string> removed;
        public LayeredSource(IContentSource baseLayer, IContentSource overlay,
            IEnumerable<string> removedPaths, string label = null)
        {
            Base = baseLayer ?? throw new ArgumentNullException("baseLayer");
            Overlay = overlay ?? throw new ArgumentNullException("overlay");
            removed = new HashSet<string>(
                (removedPaths ?? Enumerable.Empty<string>()).Select(ContentPath.Normalize),
                StringComparer.Ordinal);
            // With no label given, the overlay's label is used.
            Label = label ?? overlay.Label;
        }

        public IContentSource Base { get; }
        public IContentSource Overlay { get; }
        public PackageSnapshot Package { get; internal set; }   // null unless this IS a package
        public string Label { get; }
        public IReadOnlyCollection<string> Removed { get { return removed; } }

        public bool Exists(string path)
        {
            string q = ContentPath.Normalize(path);
            // Removal hides only the base copy of a path; an overlay file at a removed path still
            // exists.
            return Overlay.Exists(q) || (!removed.Contains(q) && Base.Exists(q));
        }

        public string ReadText(string path)
        {
            string q = ContentPath.Normalize(path);
            if (Overlay.Exists(q)) return Overlay.ReadText(q);
            if (!removed.Contains(q) && Base.Exists(q)) return Base.ReadText(q);
            throw new System.IO.FileNotFoundException("no '" + path + "' in " + Label);
        }

        public IEnumerable<string> List(string folder, string ext, bool recursive)
        {
            // Overlay and base names are merged into a set, so a shadowed path appears only once.
            // Base names are checked against removed as returned by Base.List, which assumes that
            // list is normalized. The result is ordinal-sorted and built as a list.
            var names = new HashSet<string>(Overlay.List(folder, ext, recursive), StringComparer.Ordinal);
            foreach (string name in Base.List(folder, ext, recursive))
                if (!removed.Contains(name)) names.Add(name);
            return names.OrderBy(p => p, StringComparer.Ordinal).ToList();
        }

        public string OriginOf(string path)
        {
            string q = ContentPath.Normalize(path);
            if (Overlay.Exists(q)) return Overlay.Label;
            // Returns null when neither layer supplies the path, or when only a removed base copy
            // exists.
            return !removed.Contains(q) && Base.Exists(q) ? Base.Label : null;
        }
    }
}
