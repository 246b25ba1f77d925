/*
 * Keeps the catalog of game types on this machine: the built-in standard entry, the user's own
 * folders and archives under Root, and downloaded archives. A ContentShelf scans Root and calls
 * ReadPackage for each candidate, and ToEntry turns each result into a GameTypeEntry. Packages are
 * read into PackageSnapshots that carry a content hash, and that hash keys everything else:
 * lookups, the packages received this run, and the per-type state (last use, art choice, hidden
 * flag, validation) saved as JSON in Root. Actions write to disk first and then rebuild or adjust
 * the in-memory lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GameCommons.CustomContent;

namespace NoQuarter.Scripting
{
    // The game types this computer knows about: the standard one, your own (folders or .nqgt files
    // in the root) and the downloaded ones, plus what is remembered about them in library.json.
    //
    // A .nqgt file is a zip of gametype.json plus the files it carries: Lua scripts, sprites,
    // arenas, system/tuning.patch.json. Zip rules, the content hash and the manifest live in
    // GameCommons.CustomContent; this file is the part that knows what a game type is.
    public sealed class GameTypeLibrary
    {
        public const string Extension = ".nqgt";
        public const string ExportsFolder = "Exports";
        public const string TrashFolder = "Trash";
        public const string PartialFolder = "Partial";
        public const string MapsFolder = "Maps";
        public const string ToolsFolder = "Tools";
        // What game types that keep saves saved for their host and guests.
        public const string SavesFolder = "Saves";
        public const string ReadmeFile = "README.txt";
        private const string StateFile = "library.json";

        // Folders in the root that no game type id may take.
        public static readonly System.Collections.Generic.IReadOnlyList<string> ReservedFolders = new[] { ExportsFolder, TrashFolder, PartialFolder, MapsFolder, ToolsFolder, SavesFolder };

        // >256 MB for all downloads: oldest-first eviction above that, and after 60 unused days.
        public const long MaxDownloadedBytes = 256L * 1024 * 1024;
        public const int UnusedDays = 60;

        /// <summary>
        /// Base game files that CopyBaseFile reads from when it seeds a customized script.
        /// </summary>
        private readonly IContentSource baseSource;
        /// <summary>
        /// Size and count limits passed to every PackageSnapshot read and to the archive size
        /// checks before a file is read whole.
        /// </summary>
        private readonly PackageLimits limits;
        /// <summary>
        /// Does the folder and file scanning; its items carry TypeFacts that ReadPackage builds.
        /// </summary>
        private readonly ContentShelf<TypeFacts> shelf;
        /// <summary>
        /// Rebuilt by Refresh. Delete removes from it directly.
        /// </summary>
        private readonly List<GameTypeEntry> mine = new List<GameTypeEntry>();
        /// <summary>
        /// Kept most recently used first. Snapshot, Delete and Evict remove entries from it without
        /// a rescan.
        /// </summary>
        private readonly List<GameTypeEntry> downloaded = new List<GameTypeEntry>();

        // A package this run received over the wire, kept by hash.
        private readonly Dictionary<Hash32, PackageSnapshot> remembered = new Dictionary<Hash32, PackageSnapshot>();

        /// <summary>
        /// Replaced by LoadState. Every change to it is written back at once by SaveState.
        /// </summary>
        private LibraryState state = new LibraryState();

        // Id suffixes only: not a security source.
        private readonly System.Random random = new System.Random();

        public GameTypeLibrary(string root, IContentSource baseSource, PackageLimits limits = null)
        {
            // A full path, so later case-insensitive comparisons of folders and the download
            // folder match whatever form the caller passed.
            Root = System.IO.Path.GetFullPath(root);
            this.baseSource = baseSource;
            // With no limits given, the protocol limits apply.
            this.limits = limits ?? PackageLimits.Protocol;
            Standard = new GameTypeEntry
            {
                Origin = GameTypeOrigin.Standard,
                Description = "The standard No Quarter rules and classes.",
            };

            // The shelf is told the reserved folder names so it does not scan Exports, Trash, Maps
            // and the rest as game types.
            shelf = new ContentShelf<TypeFacts>(Root, Extension, ReadPackage, true, ReservedFolders.ToArray());
            // Writing the readme is best effort: a read-only or missing Root still lets the
            // library start.
            try { ContentRoot.EnsureReadme(Root, ReadmeFile, Readme); } catch (Exception) { }
            // State must be loaded before Refresh, because ToEntry reads each entry's last-used
            // time from it.
            LoadState();
            Refresh();
        }

        public string Root { get; }
        public string DownloadFolder => shelf.DownloadFolder;

        public GameTypeEntry Standard { get; }
        public IReadOnlyList<GameTypeEntry> Mine => mine;
        public IReadOnlyList<GameTypeEntry> Downloaded => downloaded;
        public IEnumerable<GameTypeEntry> All
        {
            get { return new[] { Standard }.Concat(mine).Concat(downloaded); }
        }

        public string PartialRoot { get { return Dir(PartialFolder); } }

        // The maps library; the maps a downloaded game type carries are kept there too.
        public MapLibrary Maps { get; set; }

        // ---------------------------------------------------------------- Scanning

        public void Refresh()
        {
            shelf.EnsureFolders();
            shelf.Rescan();

            // Yours, folders first, then files.
            mine.Clear();
            // OrderBy is stable, so folders come before files and each group keeps the shelf's own
            // order.
            mine.AddRange(shelf.Own.OrderBy(i => i.IsFolder ? 0 : 1).Select(ToEntry));

            downloaded.Clear();
            downloaded.AddRange(shelf.Downloaded.Select(ToEntry));
            // Newest first. Entries never touched have a default LastUsedUtc and sort last.
            downloaded.Sort((a, b) => b.LastUsedUtc.CompareTo(a.LastUsedUtc));
        }

        // What a package carries besides the manifest: whether it has scripts, art, and its size.
        private sealed class TypeFacts
        {
            public GameTypeManifest Manifest;
            public bool HasScripts;
            public bool HasArt;
            public int Bytes;
        }

        /// <summary>
        /// The shelf calls this for each candidate. Returning null hides the item. Otherwise the
        /// result carries problems, and it carries data, name and hash only when the package could
        /// be read.
        /// </summary>
        private ShelfRead<TypeFacts> ReadPackage(string path, bool isFolder)
        {
            // A folder without a gametype.json is not listed unless it already holds content files.
            if (isFolder && !System.IO.File.Exists(System.IO.Path.Combine(path, "gametype.json"))
                && !LooksLikeContent(path))
            {
                return null;
            }
            var read = new ShelfRead<TypeFacts>();
            PackageSnapshot package;
            if (isFolder)
            {
                package = PackageSnapshot.FromFolder(path, limits, read.Problems);
            }
            else
            {
                // A dropped file counts as editable; a downloaded copy does not.
                var editable = !System.IO.Path.GetDirectoryName(path).Equals(shelf.DownloadFolder, StringComparison.OrdinalIgnoreCase);
                package = new System.IO.FileInfo(path).Length > limits.MaxArchiveBytes
                    ? Refused(read.Problems, "the file is " + PackageArchive.Kb(new System.IO.FileInfo(path).Length) + ", over the " + PackageArchive.Kb(limits.MaxArchiveBytes) + " limit")
                    : PackageSnapshot.FromArchive(System.IO.File.ReadAllBytes(path), limits, read.Problems, editable);
            }
            if (package != null)
            {
                // Bytes stays 0 for folders, since a folder has no archive size.
                read.Data = new TypeFacts { Manifest = package.Manifest, HasScripts = package.HasScripts, HasArt = package.HasArt, Bytes = isFolder ? 0 : (int)new System.IO.FileInfo(path).Length };
                read.Name = package.Manifest.Name;
                read.Hash = package.Hash;
            }
            else if (isFolder)
            {
                // Your own package, still being written: shown by what its manifest says, if it can be read.
                var manifest = ReadManifestFile(System.IO.Path.Combine(path, "gametype.json"));
                // Data is set even when manifest is null, so ToEntry still produces an entry and
                // falls back to the file or folder name for its Id.
                read.Data = new TypeFacts { Manifest = manifest };
                read.Name = manifest != null ? manifest.Name : null;
            }
            // Guarantees that an unreadable package always reports at least one problem.
            if (read.Problems.Count == 0 && package == null) read.Problems.Add("it can't be read");
            return read;
        }

        /// <summary>
        /// Records the reason and yields null, so it can sit in the conditional expression in
        /// ReadPackage.
        /// </summary>
        private static PackageSnapshot Refused(List<string> problems, string why)
        {
            problems.Add(why);
            return null;
        }

        // A folder is the beginning of a game type once it holds any .json or .lua file.
        private static bool LooksLikeContent(string folder)
        {
            try
            {
                // Either pattern searches all subfolders. Any access error counts as not content.
                return System.IO.Directory.EnumerateFiles(folder, "*.json", System.IO.SearchOption.AllDirectories).Any()
                    || System.IO.Directory.EnumerateFiles(folder, "*.lua", System.IO.SearchOption.AllDirectories).Any();
            }
            catch (Exception) { return false; }
        }

        private GameTypeEntry ToEntry(ShelfItem<TypeFacts> item)
        {
            var manifest = item.Data != null ? item.Data.Manifest : null;
            var entry = new GameTypeEntry
            {
                Origin = item.Origin == ShelfOrigin.Own ? GameTypeOrigin.Mine : GameTypeOrigin.Downloaded,
                Folder = item.IsFolder ? item.Path : null,
                File = item.IsFolder ? null : item.Path,
            };
            // Without a manifest id, the name minus its extension is used, so "arena-duel.nqgt"
            // gets the Id "arena-duel".
            entry.Id = !string.IsNullOrEmpty(manifest != null ? manifest.Id : null) ? manifest.Id : System.IO.Path.GetFileNameWithoutExtension(item.Path);
            entry.Name = item.Name;
            entry.Author = manifest != null ? manifest.Author ?? "" : "";
            entry.Version = manifest != null ? manifest.Version ?? "" : "";
            entry.Description = manifest != null ? manifest.Description ?? "" : "";
            // Unusable items get the zero hash, which Find maps to Standard. Such an entry can
            // therefore never be found by its hash.
            entry.Hash = item.Usable ? item.Hash : default(Hash32);
            entry.Manifest = manifest;

            entry.Problems.AddRange(item.Problems);
            if (item.Data != null)
            {
                entry.HasScripts = item.Data.HasScripts;
                entry.HasArt = item.Data.HasArt;
                entry.ArchiveBytes = item.Data.Bytes;
            }
            entry.LastUsedUtc = state.LastUsed(entry.Hash);
            return entry;
        }

        /// <summary>
        /// Copies a freshly read snapshot's identity onto an existing entry, so an own folder
        /// edited on disk shows its current name and hash without a rescan.
        /// </summary>
        private static void Fill(GameTypeEntry entry, PackageSnapshot snapshot)
        {
            var manifest = snapshot.Manifest;
            entry.Id = manifest.Id;
            entry.Name = manifest.Name;
            entry.Author = manifest.Author;
            entry.Version = manifest.Version;
            entry.Description = manifest.Description;
            entry.Hash = snapshot.Hash;
            entry.HasScripts = snapshot.HasScripts;
            entry.HasArt = snapshot.HasArt;
            entry.Manifest = manifest;
        }

        private static GameTypeManifest ReadManifestFile(string manifestFile)
        {
            try
            {
                // A manifest being written right now can be cut off mid-save: shown as unreadable.
                return System.IO.File.Exists(manifestFile)
                    ? GameTypeManifest.Parse(CanonicalText.Decode(System.IO.File.ReadAllBytes(manifestFile), true), null, 32)
                    : null;
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// The zero hash always means the standard game type. Otherwise own types are searched
        /// before downloads.
        /// </summary>
        public GameTypeEntry Find(Hash32 hash)
        {
            if (hash.IsZero) return Standard;
            return mine.FirstOrDefault(e => e.Hash == hash) ?? downloaded.FirstOrDefault(e => e.Hash == hash);
        }

        public bool Has(Hash32 hash)
        {
            // True also for packages received this run but never stored, so those need not be
            // fetched again.
            return hash.IsZero || Find(hash) != null || remembered.ContainsKey(hash);
        }

        /// <summary>
        /// Returns null for null or standard entries. Read problems are appended to problems, and a
        /// fresh list is used when none is passed.
        /// </summary>
        public PackageSnapshot Snapshot(GameTypeEntry entry, List<string> problems)
        {
            if (problems == null) problems = new List<string>();
            if (entry == null || entry.IsStandard) return null;
            // Entries with no Location exist only as packages received in this run.
            if (entry.Location == null) return remembered.TryGetValue(entry.Hash, out var received) ? received : null;

            PackageSnapshot snapshot;
            try
            {
                snapshot = entry.Folder != null
                    ? PackageSnapshot.FromFolder(entry.Folder, limits, problems)
                    : PackageSnapshot.FromArchive(System.IO.File.ReadAllBytes(entry.File), limits, problems, entry.Origin == GameTypeOrigin.Mine);
            }
            catch (System.IO.IOException ex) { problems.Add("it can't be read: " + ex.Message); snapshot = null; }

            if (entry.Origin == GameTypeOrigin.Mine)
            {
                // An own package is re-read as it is now, and the entry is updated to match.
                if (snapshot != null) Fill(entry, snapshot);
                return snapshot;
            }
            // Downloaded copies of what a room sent are verified against the hash that room sent;
            // opening it again verifies again (someone may have changed a file on disk).
            if (snapshot == null || snapshot.Hash != entry.Hash)
            {
                problems.Add("the downloaded copy was changed or damaged; it will be downloaded again");
                // Deleting the file and dropping the entry makes Find and Has miss this hash, so
                // the next request fetches it again.
                SafeFiles.TryDeleteFile(entry.File);
                downloaded.Remove(entry);
                return null;
            }
            return snapshot;
        }

        // A package by hash alone: this run's received packages first, then disk.
        public PackageSnapshot Snapshot(Hash32 hash)
        {
            // A hit on disk goes through Snapshot(entry, null), so a damaged download is deleted
            // here too.
            return remembered.TryGetValue(hash, out var received) ? received : (Find(hash) is GameTypeEntry entry && !entry.IsStandard ? Snapshot(entry, null) : null);
        }

        public void Remember(PackageSnapshot package)
        {
            // A later package with the same hash replaces the stored one.
            if (package != null) remembered[package.Hash] = package;
        }

        // ---------------------------------------------------------------- Actions

        public GameTypeEntry CreateNew(string name, string author, GameTypeEntry from)
        {
            name = (name ?? "").Trim();
            if (name.Length == 0) name = "New Game Type";
            // Names are trimmed, then defaulted, then clipped to 32 characters.
            if (name.Length > 32) name = name.Substring(0, 32);
            // Keeps a new type from being named like the built-in one, so "standard" becomes
            // "standard Copy".
            if (string.Equals(name, "Standard", StringComparison.OrdinalIgnoreCase)) name = name + " Copy";

            // UniqueId checks the root, so the new folder name does not collide with any existing
            // file or folder.
            var id = UniqueId(name);
            var folder = ContentPath.Join(Root, id);
            System.IO.Directory.CreateDirectory(folder);

            GameTypeManifest manifest;
            if (from == null || from.IsStandard)
            {
                // A type started from scratch gets only a manifest and a readme, and it records
                // the standard type as its parent.
                manifest = new GameTypeManifest { Id = id, Name = name, Author = Clip(author, 24), Version = "1", ParentId = "standard" };
                WriteText(folder, "readme.md", TypeReadme(name));
            }
            else
            {
                // Duplicating copies the package byte for byte (scripts included) so it starts the same.
                var source = Snapshot(from, new List<string>()) ?? throw new InvalidOperationException("'" + from.Name + "' can't be read");
                foreach (var path in source.Paths)
                    if (path != "gametype.json") WriteBytes(folder, path, source.GetBytes(path));
                manifest = source.Manifest.Clone();
                manifest.Id = id;
                manifest.Name = name;
                manifest.Author = Clip(author, 24);
                // The parent id and the hex parent hash tie the copy to the exact package it was
                // made from.
                manifest.ParentId = source.Manifest.Id;
                manifest.ParentHash = source.Hash.ToHex();
            }
            WriteText(folder, "gametype.json", manifest.ToJson());
            Refresh();
            // Found by folder, ignoring case, because Refresh rebuilt every entry object.
            return mine.First(e => string.Equals(e.Folder, folder, StringComparison.OrdinalIgnoreCase));
        }

        // ------------------------------------------------------------- Rulesets

        // Copies one base file (its path relative to the data folder seed, e.g. "classes/fighter.lua"
        // or "system/combat.lua") into the game type folder, where it then replaces the base file.
        public bool CopyBaseFile(GameTypeEntry own, string basePath)
        {
            // Throws unless the entry passes IsEditable.
            RequireEditable(own);
            basePath = ContentPath.Normalize(basePath);
            // Only content files that exist in the base can be copied.
            if (PackageRules.KindOf(basePath) != PackageFileKind.Content || !baseSource.Exists(basePath)) return false;
            // Returns false instead of overwriting, so a customized file is never replaced by the
            // base version.
            if (System.IO.File.Exists(ContentPath.Join(own.Folder, basePath))) return false;      // already customized
            WriteText(own.Folder, basePath, baseSource.ReadText(basePath));
            return true;
        }

        public void SaveTuningPatch(GameTypeEntry own, JObject patch)
        {
            RequireEditable(own);
            var file = ContentPath.Join(own.Folder, "system/tuning.patch.json");
            // An empty or null patch means no overrides, so the file is removed rather than
            // written empty.
            if (patch == null || !patch.HasValues)
            {
                if (System.IO.File.Exists(file)) System.IO.File.Delete(file);
                return;
            }
            WriteText(own.Folder, "system/tuning.patch.json", TuningPatch.Write(patch));
        }

        public JObject ReadTuningPatch(GameTypeEntry own)
        {
            // Needs no editable entry: a null entry, or one without a folder, gives an empty
            // patch.
            var file = own == null || own.Folder == null ? null : ContentPath.Join(own.Folder, "system/tuning.patch.json");
            if (file == null || !System.IO.File.Exists(file)) return new JObject();
            // Any parse or read failure also gives an empty object, so callers always get
            // something to edit.
            try { return GameTypeManifest.ParseObject(CanonicalText.Decode(System.IO.File.ReadAllBytes(file), true), 64); }
            catch (Exception) { return new JObject(); }
        }

        public void SaveManifest(GameTypeEntry own, GameTypeManifest manifest)
        {
            RequireEditable(own);
            // This changes the caller's manifest object too.
            manifest.Id = System.IO.Path.GetFileName(own.Folder); // the folder is the id
            WriteText(own.Folder, "gametype.json", manifest.ToJson());
        }

        public GameTypeManifest ReadManifest(GameTypeEntry entry)
        {
            if (entry == null || entry.IsStandard) return null;
            if (entry.Folder != null)
                return ReadManifestFile(System.IO.Path.Combine(entry.Folder, "gametype.json"));
            // Archives return a clone, so a caller's edits do not change the cached entry's
            // manifest.
            return entry.Manifest == null ? null : entry.Manifest.Clone();
        }

        // ----------------------------------------------------------- Downloads

        public GameTypeEntry StoreDownloaded(PackageSnapshot verified)
        {
            // A package already on disk or in the own list is not stored twice.
            var existing = Find(verified.Hash);
            if (existing != null) return existing;

            shelf.SaveDownload(verified.Manifest.Name, verified.ToArchive());
            // Touched before the list is rebuilt, so the new entry reads its last-used time as now.
            Touch(verified.Hash);
            // The list is rebuilt from the shelf without the sort that Refresh applies.
            downloaded.Clear();
            downloaded.AddRange(shelf.Downloaded.Select(ToEntry));
            var entry = downloaded.FirstOrDefault(e => e.Hash == verified.Hash);
            // The new download moves to the front, matching the most-recently-used order that
            // Touch recorded.
            if (entry != null) { downloaded.Remove(entry); downloaded.Insert(0, entry); }
            // Failures in keeping the package's maps do not stop the game type from being stored.
            try { Maps?.KeepFrom(verified); } catch (Exception) { }
            // Can be null if the shelf does not list the new file.
            return entry;
        }

        public string Export(GameTypeEntry entry)
        {
            // Reading through Snapshot means a download that fails verification is deleted and
            // Export throws.
            var snapshot = Snapshot(entry, new List<string>()) ?? throw new InvalidOperationException("'" + entry.Name + "' can't be read");
            // An id that is not valid is replaced by "gametype". Adding the short hash gives
            // different contents different file names, while re-exporting the same contents
            // overwrites one file.
            var name = (GameTypeManifest.IsValidId(snapshot.Manifest.Id) ? snapshot.Manifest.Id : "gametype") + "-" + snapshot.Hash.Short + Extension;
            var target = ContentPath.Join(Dir(ExportsFolder), name);
            SafeFiles.WriteAtomic(target, snapshot.ToArchive());
            return target;
        }

        public GameTypeEntry Import(string archivePath, List<string> problems)
        {
            if (problems == null) problems = new List<string>();
            var info = new System.IO.FileInfo(archivePath);
            if (!info.Exists) { problems.Add("the file does not exist"); return null; }
            // The size is checked before the file is read into memory.
            if (info.Length > limits.MaxArchiveBytes) { problems.Add("the file is " + PackageArchive.Kb(info.Length) + ", over the " + PackageArchive.Kb(limits.MaxArchiveBytes) + " limit"); return null; }

            // Imports are read as editable, since they become your own folder.
            var package = PackageSnapshot.FromArchive(System.IO.File.ReadAllBytes(archivePath), limits, problems, true);
            if (package == null) return null;

            var manifest = package.Manifest.Clone();
            // The package's id is kept if it is valid and free here; otherwise a new one is picked.
            var id = GameTypeManifest.IsValidId(manifest.Id) && IsFreeId(manifest.Id) ? manifest.Id : UniqueId(manifest.Name);
            manifest.Id = id;
            var folder = ContentPath.Join(Root, id);
            System.IO.Directory.CreateDirectory(folder);
            // Each carried file is written unchanged; only the manifest is rewritten, because its
            // id may have changed.
            foreach (var path in package.Paths)
                if (path != "gametype.json") WriteBytes(folder, path, package.GetBytes(path));
            WriteText(folder, "gametype.json", manifest.ToJson());

            Refresh();
            // Null if the refreshed scan does not list the new folder.
            return mine.FirstOrDefault(e => string.Equals(e.Folder, folder, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Standard and null entries are ignored. Only the in-memory list is updated, so no Refresh
        /// is needed.
        /// </summary>
        public void Delete(GameTypeEntry entry)
        {
            if (entry == null || entry.IsStandard) return;
            if (entry.Origin == GameTypeOrigin.Mine)
            {
                // A UTC timestamp with 14 digits and invariant digits. Deleting the same name
                // twice gives distinct Trash names unless both happen within one second.
                var at = DateTime.UtcNow.ToString("yyyyMMddHHmmss", System.Globalization.CultureInfo.InvariantCulture);
                if (entry.Folder != null)
                {
                    // A folder named duel becomes Trash/duel- followed by the timestamp.
                    var trash = ContentPath.Join(Dir(TrashFolder), System.IO.Path.GetFileName(entry.Folder) + "-" + at);
                    // Moving into Trash instead of deleting lets the user restore the type by
                    // moving it back.
                    SafeFiles.WhileHeld(() => System.IO.Directory.Move(entry.Folder, trash));
                }
                else
                {
                    // An archive keeps its extension in Trash, with the timestamp inserted before
                    // it.
                    var trash = System.IO.Path.Combine(Dir(TrashFolder), System.IO.Path.GetFileNameWithoutExtension(entry.File) + "-" + at + Extension);
                    SafeFiles.WhileHeld(() => System.IO.File.Move(entry.File, trash));
                }
                mine.Remove(entry);
            }
            else
            {
                // Downloads are deleted outright, since they can be fetched again.
                SafeFiles.TryDeleteFile(entry.File);
                downloaded.Remove(entry);
            }
        }

        public void Touch(Hash32 hash)
        {
            if (hash.IsZero) return;
            // A missing record is created on first use.
            state.Types.TryGetValue(hash.ToHex(), out var type);
            if (type == null) type = new LibraryState.TypeState();
            type.LastUsedUtc = DateTime.UtcNow;
            state.Types[hash.ToHex()] = type;
            // Each call writes the whole state file.
            SaveState();
        }

        public string ArtChoice(Hash32 hash)
        {
            state.Types.TryGetValue(hash.ToHex(), out var type);
            return type == null ? null : type.Art;
        }

        public void SetArtChoice(Hash32 hash, string choice)
        {
            state.Types.TryGetValue(hash.ToHex(), out var type);
            if (type == null) type = new LibraryState.TypeState();
            type.Art = choice;
            state.Types[hash.ToHex()] = type;
            SaveState();
        }

        // Hidden if this hash was hidden, or if any hidden hash shares its prefix.
        public bool IsHidden(Hash32 hash)
        {
            if (hash.IsZero) return false;
            // Checks an exact hash first, then any hidden hash whose text starts with the same
            // prefix.
            return (state.Types.TryGetValue(hash.ToHex(), out var type) && type.Hidden) || IsHiddenPrefix(hash.Prefix);
        }

        public bool IsHiddenPrefix(ulong prefix)
        {
            if (prefix == 0) return false;
            // The prefix as 16 lowercase hex digits, zero-padded, matched against the start of
            // each stored key.
            var text = prefix.ToString("x16");
            foreach (var pair in state.Types)
                if (pair.Value.Hidden && pair.Key.StartsWith(text, StringComparison.Ordinal)) return true;
            return false;
        }

        // The first non-standard game type whose hash has this prefix.
        public GameTypeEntry FindByPrefix(ulong prefix)
        {
            // All lists own types before downloads, so an own type wins when both share a prefix.
            return prefix == 0 ? null : All.FirstOrDefault(e => !e.IsStandard && e.Hash.Prefix == prefix);
        }

        public void Hide(Hash32 hash)
        {
            if (hash.IsZero) return;
            state.Types.TryGetValue(hash.ToHex(), out var type);
            if (type == null) type = new LibraryState.TypeState();
            type.Hidden = true;
            // Hiding also records the art choice as "hide".
            type.Art = "hide";
            state.Types[hash.ToHex()] = type;
            SaveState();
        }

        public (bool accepted, DateTime atUtc, string summary)? LastValidation(Hash32 hash)
        {
            state.Types.TryGetValue(hash.ToHex(), out var type);
            // Null means no validation was ever recorded for this hash.
            if (type == null || type.ValidatedAtUtc == null) return null;
            return (type.ValidationAccepted, type.ValidatedAtUtc.Value, type.ValidationSummary);
        }

        public void RecordValidation(Hash32 hash, bool accepted, string summary)
        {
            state.Types.TryGetValue(hash.ToHex(), out var type);
            if (type == null) type = new LibraryState.TypeState();
            type.ValidatedAtUtc = DateTime.UtcNow;
            type.ValidationAccepted = accepted;
            // Summaries longer than 2000 characters are cut to their first 2000.
            type.ValidationSummary = summary == null ? null : summary.Length > 2000 ? summary.Substring(0, 2000) : summary;
            state.Types[hash.ToHex()] = type;
            SaveState();
        }

        // Oldest of the downloads first; the one in use (inUse) is never removed.
        public void Evict(Hash32 inUse = default(Hash32))
        {
            // Sizes are measured once up front. Missing or unreadable files count as 0 bytes.
            var sizes = downloaded.ToDictionary(e => e, e => FileBytes(e.File));
            long total = sizes.Values.Sum();
            // Walks oldest first; entries never touched have the default time and come first.
            foreach (var entry in downloaded.OrderBy(e => e.LastUsedUtc).ToList())
            {
                if (entry.Hash == inUse) continue;
                // Entries never touched are never counted as old; they are removed only under size
                // pressure.
                var old = entry.LastUsedUtc != default(DateTime) && DateTime.UtcNow - entry.LastUsedUtc > TimeSpan.FromDays(UnusedDays);
                // An entry is kept when it is recent and the running total already fits. Example:
                // 300 MB in total, with two oldest files of 30 MB each: both go, and the total
                // falls to 240 MB, which fits the limit.
                if (!old && total <= MaxDownloadedBytes) continue;
                SafeFiles.TryDeleteFile(entry.File);
                downloaded.Remove(entry);
                total -= sizes[entry];
            }
        }

        // ---------------------------------------------------------------- Plumbing

        private string Dir(string name)
        {
            var path = ContentPath.Join(Root, name);
            System.IO.Directory.CreateDirectory(path);
            return path;
        }

        private bool IsFreeId(string id)
        {
            // An id may not name one of the library's own folders, nor a file or folder already in the root.
            return !ReservedFolders.Contains(id, StringComparer.OrdinalIgnoreCase)
                && !string.Equals(id, "Download", StringComparison.OrdinalIgnoreCase)
                && !System.IO.Directory.Exists(System.IO.Path.Combine(Root, id))
                && !System.IO.File.Exists(System.IO.Path.Combine(Root, id));
        }

        /// <summary>
        /// NewId draws from random; after 100 names that are all taken, this gives up with an
        /// IOException.
        /// </summary>
        private string UniqueId(string name)
        {
            for (var i = 0; i < 100; i++)
            {
                var id = GameTypeManifest.NewId(name, random);
                if (IsFreeId(id)) return id;
            }
            throw new System.IO.IOException("could not pick a free game type id");
        }

        private static void RequireEditable(GameTypeEntry entry)
        {
            // Throws for null too, so the editing actions can use own.Folder without further
            // checks.
            if (entry == null || !entry.IsEditable)
                throw new InvalidOperationException("only your own game types in a folder can be changed (duplicate a .nqgt to edit it)");
        }

        private static void WriteText(string root, string path, string text)
        {
            var target = ContentPath.Join(root, path);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            // Line endings are normalized to LF and the text is written as UTF-8 without a byte
            // order mark, so the same text gives the same bytes on every system.
            System.IO.File.WriteAllText(target, text.Replace("\r\n", "\n"), new UTF8Encoding(false));
        }

        private static void WriteBytes(string root, string path, byte[] bytes)
        {
            var target = ContentPath.Join(root, path);
            // Creates any missing parent folders, so nested package paths such as sprites/a/b.png
            // can be written.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
            System.IO.File.WriteAllBytes(target, bytes);
        }

        private static long FileBytes(string file)
        {
            // Returns 0 for a null path or any error.
            try { return file == null ? 0 : new System.IO.FileInfo(file).Length; } catch (Exception) { return 0; }
        }

        private static string Clip(string text, int max)
        {
            // Null and empty both become "". Otherwise the text is cut to at most max characters.
            return string.IsNullOrEmpty(text) ? "" : (text.Length > max ? text.Substring(0, max) : text);
        }

        private static string TypeReadme(string name)
        {
            return "# " + name + "\n\nA No Quarter game type. Everything in this folder layers over the base game's Data/ files:\n\n"
                + "- system/tuning.patch.json: only the tuning numbers you change (the Edit numbers screen writes it).\n"
                + "- classes/, actors/, statuses/, huds/, arenas/, modes/, effects/, sounds/, bots/, system/*.lua: a file at the same path\n"
                + "  as a base file replaces it; a new file adds content. \"Customize script\" copies a base file here to start from.\n"
                + "- sprites/**.png: your own art; name it in JSON by its path under sprites/ without \".png\".\n"
                + "- view3d/: your own 3D models (Custom/Tools has a Blender exporter for them).\n"
                + "- gametype.json: the name, author, version and description other players see.\n\n"
                + "MODDING.md and LUA_API.md, in the Custom folder one level up, describe the files and scripts. Press F5 in practice\nto reload after editing.\n";
        }

        public const string Readme = "No Quarter custom content: game types and maps, like Warcraft III or StarCraft custom maps.\n\n    Custom\\                   your own game types: a folder you edit, or a .nqgt file you were given\n    Custom\\Download\\          game types you got from rooms you joined or downloaded in Game Types\n    Custom\\Maps\\              your own maps (.nqmap files or map folders)\n    Custom\\Maps\\Download\\    maps you got from rooms you joined\n    Custom\\Exports\\           what Export writes (give these to other players)\n    Custom\\Trash\\             own game types you deleted (move one back to restore it)\n    Custom\\Saves\\             what game types that keep saves saved for you (and your guests) on this PC\n\nPick a game type and an arena on Create Custom Game. Everyone who joins your game gets them from you or the\nserver, so you can share a game type or a map just by hosting with it. Publish, in Game Types, puts one of\nyour game types on the server for everyone to download from there. The Open Folder buttons open these\nfolders; anything dropped in shows up the next time the screen opens.\n\nA .nqgt or .nqmap file is a zip: open it with 7-Zip (or rename it .zip) to see inside. Game Types... on\nCreate Custom Game makes and edits game types; MODDING.md, here, explains how, and LUA_API.md describes every\nfile and script. Dungeon Delve.nqgt is an example that comes with the game (Duplicate it to change it), and\nTools\\ holds tools for modders (a Blender exporter for 3D models).\n"
            + "\nA map is a folder or .nqmap holding map.json (\"name\", \"author\", \"description\"), one or more\narenas\\<id>.json laid out like the game's own arenas, and its art as sprites\\**.png.\n";

        // ---------------------------------------------------------------- State

        private sealed class LibraryState
        {
            /// <summary>
            /// Keyed by the hash's hex text, as ToHex returns it.
            /// </summary>
            public Dictionary<string, TypeState> Types = new Dictionary<string, TypeState>();

            public DateTime LastUsed(Hash32 hash)
            {
                // A hash with no record gives the default time, which Evict never treats as old.
                return Types.TryGetValue(hash.ToHex(), out var type) ? type.LastUsedUtc : default(DateTime);
            }

            public sealed class TypeState
            {
                public DateTime LastUsedUtc;
                public string Art;                // the chosen art; "hide" once hidden
                public bool Hidden;
                // The last validation recorded for this package.
                public DateTime? ValidatedAtUtc;
                public bool ValidationAccepted;
                public string ValidationSummary;
            }
        }

        private void LoadState()
        {
            var file = System.IO.Path.Combine(Root, StateFile);
            // A missing file keeps the empty state. A file that cannot be parsed, or that holds a
            // JSON null, starts over empty.
            try { if (System.IO.File.Exists(file)) state = JsonConvert.DeserializeObject<LibraryState>(System.IO.File.ReadAllText(file)) ?? new LibraryState(); }
            catch (Exception) { state = new LibraryState(); }
            // Guards against a file whose Types is null, so later lookups need no null checks.
            if (state.Types == null) state.Types = new Dictionary<string, LibraryState.TypeState>();
        }

        private void SaveState()
        {
            try
            {
                System.IO.Directory.CreateDirectory(Root);
                // Written atomically as indented JSON. Failures are swallowed, so a write that
                // fails only loses the latest change.
                SafeFiles.WriteAtomic(System.IO.Path.Combine(Root, StateFile), Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(state, Formatting.Indented)));
            }
            catch (Exception) { }
        }
    }
}
