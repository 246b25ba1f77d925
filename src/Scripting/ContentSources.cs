using GameCommons.CustomContent;
using System.Collections.Generic;
 
namespace NoQuarter.Scripting
{
    /// <summary>The logical content assembly: base files are read from a
    /// folder into memory, and an active package (if any) is layered on top,
    /// shadowing the same paths beneath it.</summary>
    public static class ContentSources
    {
        public const string BaseLabel = "base";

        /// <summary>Every base file, read eagerly into memory once. A later edit
        /// to the folder is invisible to the running server.</summary>
        public static MemorySource LoadBase(string dataRoot)
        {
            FolderSource physical = new FolderSource(dataRoot, BaseLabel);
            Dictionary<string, byte[]> copy = new Dictionary<string, byte[]>();
            // Every file is read now; an unreadable file makes the whole load fail here rather
            // than later.
            foreach (string rel in physical.Paths) copy[rel] = physical.ReadBytes(rel);
            return new MemorySource(copy, BaseLabel);
        }

        /// <summary>Compose the base with the active package (or base alone).</summary>
        public static IContentSource ForGameType(IContentSource baseSource, PackageSnapshot package)
        {
            // With no package, callers get the base source itself, not a layer around it.
            if (package == null) return baseSource;
            // The package's removed paths hide base files, and its overlay shadows them.
            return new LayeredSource(baseSource, package.ToOverlay(), package.Removed, package.Label)
            {
                Package = package,
            };
        }
    }
}
