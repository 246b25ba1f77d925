/*
 * Describes one content pack, whether standard, the user's own or cached, and derives from its
 * origin and folder whether it can be edited, where it lives and how it is labelled.
 */
using System;
using System.Collections.Generic;
using GameCommons;
using GameCommons.CustomContent;

namespace NoQuarter.Scripting
{
    /// <summary>One pack, wherever it lives.</summary>
    public sealed class GameTypeEntry
    {
        public string Id = "standard";
        public string Name = "Standard";
        public string Author = "";
        public string Version = "";
        public string Description = "";
        public GameTypeOrigin Origin;
        public string Folder;   // a pack of your own, on disk
        public string File;     // a pack in the cache
        public Hash32 Hash;
        public bool HasScripts;
        public bool HasArt;
        public int ArchiveBytes;
        public GameTypeManifest Manifest;
        public readonly List<string> Problems = new List<string>();
        public DateTime LastUsedUtc;

        public bool IsStandard => Origin == GameTypeOrigin.Standard;
        /// <summary>
        /// Only the user's own packs that have a folder are editable; every other entry is
        /// read-only.
        /// </summary>
        public bool IsEditable => Origin == GameTypeOrigin.Mine && Folder != null;
        public bool IsReadOnly => !IsEditable;
        public string Location => Folder ?? File;
        /// <summary>
        /// Standard packs show their name alone; others append the author when one is set, then the
        /// short hash.
        /// </summary>
        public string Label => IsStandard ? Name : Name + (string.IsNullOrEmpty(Author) ? "" : " · " + Author) + " · #" + Hash.Short;
        public override string ToString() => Label;
    }
}
