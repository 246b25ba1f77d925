using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace GameCommons.CustomContent
{
    /// <summary>
    /// One kind of content on disk, kept in two folders of the same make-up:
    ///
    ///   the own folder                  what YOU have — loose folders or archives,
    ///                                   yours to add to, move, delete.
    ///   its <c>Download</c> subfolder   archives saved there for you.
    ///
    /// Two shapes on the Own level:
    ///
    ///   a folder     a package as it runs — manifest, scripts (only when
    ///                <see cref="folderPackages"/> is on).
    ///   an archive   the same package zipped.
    ///
    /// A thing is always read the same way whatever shape it's in, by the reader given
    /// here (<see cref="ShelfRead{T}"/>); the generic is the thing itself.
    /// </summary>
    public sealed class ContentShelf<T>
    {
        public const string DownloadFolderName = "Download";

        private readonly ShelfReader<T> reader;
        private readonly bool folderPackages;
        private readonly HashSet<string> reserved;
        /// <summary>
        /// Keyed by full path and compared the way PathComparer decides. A null read is cached too,
        /// so an unchanged path that gave nothing isn't read again.
        /// </summary>
        private readonly Dictionary<string, (string Fingerprint, ShelfRead<T> Read)> cache = new Dictionary<string, (string Fingerprint, ShelfRead<T> Read)>(PathComparer);
        private readonly List<ShelfItem<T>> own = new List<ShelfItem<T>>();
        private readonly List<ShelfItem<T>> downloaded = new List<ShelfItem<T>>();
        private readonly List<ShelfItem<T>> shadowed = new List<ShelfItem<T>>();

        /// <param name="folderPackages">
        /// Whether a FOLDER in the own level is a package. No, when the own level holds
        /// nothing but archives: then a folder there is just a folder and is not read.
        /// </param>
        public ContentShelf(string ownFolder, string extension, ShelfReader<T> reader, bool folderPackages, params string[] reservedFolders)
        {
            // An empty extension would make ArchivesIn take every file, and one without the dot
            // would take any name merely ending in the same letters.
            if (string.IsNullOrEmpty(extension) || extension[0] != '.')
                throw new ArgumentException("an extension starts with '.'", "extension");

            OwnFolder = Path.GetFullPath(ownFolder);
            DownloadFolder = Path.Combine(OwnFolder, DownloadFolderName);
            Extension = extension;
            this.reader = reader ?? throw new ArgumentNullException("reader");
            this.folderPackages = folderPackages;

            // The Download folder never counts among the rest, or the downloaded things
            // would turn up as things of yours.
            reserved = new HashSet<string>(reservedFolders ?? Array.Empty<string>(), StringComparer.OrdinalIgnoreCase) { DownloadFolderName };
        }

        /// <summary>The person's own folder.</summary>
        public string OwnFolder { get; }

        /// <summary>The downloads (<see cref="DownloadFolderName"/> inside the own folder).</summary>
        public string DownloadFolder { get; }

        /// <summary>What an archive here ends in; a folder never is one.</summary>
        public string Extension { get; }

        /// <summary>Found in the own folder — yours, kept as you left them.</summary>
        public IReadOnlyList<ShelfItem<T>> Own { get { return own; } }

        /// <summary>Found in the Download folder.</summary>
        public IReadOnlyList<ShelfItem<T>> Downloaded { get { return downloaded; } }
        /// <summary>
        /// Own items come before downloaded ones. Find relies on this order to prefer your own
        /// copy.
        /// </summary>
        public IEnumerable<ShelfItem<T>> All { get { return own.Concat(downloaded); } }

        /// <summary>
        /// Usable things whose hash an earlier item on the shelf already has. Kept apart
        /// rather than dropped, because they are still on your disk.
        /// </summary>
        public IReadOnlyList<ShelfItem<T>> Shadowed { get { return shadowed; } }

        /// <summary>
        /// Makes sure there is a folder to look at. The Download one is made, and your own
        /// folder with it, so there is somewhere to put the first one.
        /// </summary>
        public bool EnsureFolders()
        {
            try { Directory.CreateDirectory(DownloadFolder); return true; } catch (Exception) { return false; }
        }

        /// <summary>
        /// Rebuilds all three lists from disk. The scan order decides which copy of a hash is kept:
        /// own folders, then own archives, then downloads. A later item with the same hash goes to
        /// Shadowed. Sorting by name comes afterwards, so it never changes which copy wins.
        /// </summary>
        public void Rescan()
        {
            own.Clear(); downloaded.Clear(); shadowed.Clear();
            var seen = new HashSet<string>(PathComparer);
            var hashes = new HashSet<Hash32>();

            if (folderPackages && Directory.Exists(OwnFolder))
                foreach (var folder in Directory.GetDirectories(OwnFolder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
                {
                    var name = Path.GetFileName(folder);
                    // Hidden folders are not packages, and neither are reserved names. Download is
                    // always among the reserved names, matched without regard to case.
                    if (name.StartsWith(".", StringComparison.Ordinal) || reserved.Contains(name)) continue;
                    Add(own, ShelfOrigin.Own, folder, isFolder: true, seen, hashes);
                }

            foreach (var file in ArchivesIn(OwnFolder)) Add(own, ShelfOrigin.Own, file, isFolder: false, seen, hashes);

            foreach (var file in ArchivesIn(DownloadFolder)) Add(downloaded, ShelfOrigin.Downloaded, file, isFolder: false, seen, hashes);

            // Paths not fingerprinted this time, whether gone or unreadable, lose their cached
            // read, so the cache holds only what the scan found.
            foreach (var gone in cache.Keys.Where(p => !seen.Contains(p)).ToList()) cache.Remove(gone);

            own.Sort(ByName); downloaded.Sort(ByName);
            // Only .part files older than AbandonedPartAge are removed; a write still under way is
            // left alone.
            SweepPartials(OwnFolder);
            SweepPartials(DownloadFolder);
        }

        /// <summary>
        /// A usable item with this hash, wherever you keep it. Your own copy of the
        /// same package wins, as it comes first.
        /// </summary>
        public ShelfItem<T> Find(Hash32 hash)
        {
            // Zero never matches, not even an item whose hash is Zero. Unusable items are passed
            // over.
            return hash.IsZero ? null : All.FirstOrDefault(i => i.Usable && i.Hash == hash);
        }
        public ShelfItem<T> At(string path)
        {
            var full = Path.GetFullPath(path);
            // Shadowed items count here too, so a path is found even when its hash lost to an
            // earlier copy.
            return All.Concat(shadowed).FirstOrDefault(i => PathComparer.Equals(i.Path, full));
        }

        /// <summary>
        /// Puts an archive in the download folder — its filename is made from the name.
        /// </summary>
        public ShelfItem<T> SaveDownload(string name, byte[] archive) { return Save(DownloadFolder, name, archive); }

        /// <summary>
        /// Puts an archive in the person's own folder.
        /// </summary>
        public ShelfItem<T> SaveOwn(string name, byte[] archive) { return Save(OwnFolder, name, archive); }

        public string PathFor(string folder, string name) { return Path.Combine(folder, SafeFiles.FileNameFor(name, Extension, "package")); }

        private ShelfItem<T> Save(string folder, string name, byte[] archive)
        {
            var path = PathFor(folder, name);
            SafeFiles.WriteAtomic(path, archive);
            Rescan();
            // Null when the saved file gave no read. A saved duplicate comes back from Shadowed,
            // not from Own or Downloaded.
            return At(path);
        }

        /// <summary>
        /// Removes an item from disk and from the shelf.
        /// </summary>
        public void Delete(ShelfItem<T> item)
        {
            if (item == null) return;
            // The lists are trimmed but not rescanned. A copy this item was shadowing stays in
            // Shadowed until the next Rescan.
            if (item.IsFolder) SafeFiles.WhileHeld(() => Directory.Delete(item.Path, recursive: true));
            else SafeFiles.WhileHeld(() => File.Delete(item.Path));

            cache.Remove(item.Path);
            own.Remove(item); downloaded.Remove(item); shadowed.Remove(item);
        }

        private void Add(List<ShelfItem<T>> list, ShelfOrigin origin, string path, bool isFolder, HashSet<string> seen, HashSet<Hash32> hashes)
        {
            var full = Path.GetFullPath(path);
            string fingerprint;
            DateTime changed;
            try { fingerprint = isFolder ? FolderFingerprint(full, out changed) : FileFingerprint(full, out changed); }
            catch (Exception) { return; }    // vanished between listing and reading

            // Only paths that were fingerprinted are marked. One that failed above loses its cache
            // entry at the end of Rescan.
            seen.Add(full);

            ShelfRead<T> read;
            // The cached read is reused only while the fingerprint string is identical; any change
            // in length or write time reads the item again.
            if (cache.TryGetValue(full, out var cached) && cached.Fingerprint == fingerprint) read = cached.Read;
            else
            {
                read = ReadSafely(full, isFolder);
                cache[full] = (fingerprint, read);
            }

            if (read == null) return;

            var item = new ShelfItem<T>(origin, full, isFolder, read, changed);
            // Only usable items claim a hash, so an unusable item never shadows a usable one later
            // on the shelf.
            if (item.Usable && !hashes.Add(item.Hash)) { shadowed.Add(item); return; }
            list.Add(item);
        }

        /// <summary>A reader that throws gives a read holding the reason instead.</summary>
        private ShelfRead<T> ReadSafely(string path, bool isFolder)
        {
            try { return reader(path, isFolder); }
            catch (Exception e)
            {
                var read = new ShelfRead<T>();
                read.Problems.Add("it can't be read: " + e.Message);
                return read;
            }
        }

        /// <summary>The archive files directly in a folder — folders don't count here, they're their own level.</summary>
        private IEnumerable<string> ArchivesIn(string folder)
        {
            if (!Directory.Exists(folder)) return Enumerable.Empty<string>();
            // The ending is checked again because a search pattern can also match names whose
            // extension merely begins with this one. Hidden names are dropped here too.
            return Directory.GetFiles(folder, "*" + Extension)
                .Where(f => f.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
                            && !Path.GetFileName(f).StartsWith(".", StringComparison.Ordinal))
                .OrderBy(f => f, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// An archive's fingerprint is its length and write time; a folder's is every
        /// file's path, length and write time in its whole tree, and the latest write
        /// time among them stands in as when it changed.
        /// </summary>
        private static string FileFingerprint(string file, out DateTime changed)
        {
            var info = new FileInfo(file);
            if (!info.Exists) throw new FileNotFoundException(file);
            changed = info.LastWriteTimeUtc;
            // For example, a 2048-byte archive gives "2048|" followed by its write time in ticks.
            return info.Length + "|" + changed.Ticks;
        }
        private static string FolderFingerprint(string folder, out DateTime changed)
        {
            var sb = new System.Text.StringBuilder();
            // Starting from the folder's own time gives an empty folder a time. Full paths in the
            // string make a renamed file count as a change, and ordinal order keeps the string
            // stable between scans.
            changed = Directory.GetLastWriteTimeUtc(folder);
            foreach (var file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var info = new FileInfo(file);
                if (info.LastWriteTimeUtc > changed) changed = info.LastWriteTimeUtc;
                sb.Append(file).Append('|').Append(info.Length).Append('|').Append(info.LastWriteTimeUtc.Ticks).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>Half-finished downloads that nothing came back for — an hour old is no longer "in flight".</summary>
        private void SweepPartials(string folder)
        {
            if (!Directory.Exists(folder)) return;
            try
            {
                // Any failure ends the sweep quietly; the remaining parts wait for the next
                // Rescan.
                foreach (var part in Directory.GetFiles(folder, "*.part"))
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(part) > AbandonedPartAge) SafeFiles.TryDeleteFile(part);
            }
            catch (Exception) { /* somebody's archiver has it open */ }
        }

        private static readonly TimeSpan AbandonedPartAge = TimeSpan.FromHours(1);

        private static int ByName(ShelfItem<T> a, ShelfItem<T> b)
        {
            var byName = string.Compare(a.Name, b.Name, StringComparison.OrdinalIgnoreCase);
            // The path breaks ties, so two items with the same name always sort the same way.
            return byName != 0 ? byName : string.Compare(a.Path, b.Path, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Case is ignored only where the separator is a backslash.
        /// </summary>
        private static StringComparer PathComparer { get { return Path.DirectorySeparatorChar == '\\' ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal; } }
    }
}
