using System.Collections;
using System.IO.Compression;
using System.Text;
using GameCommons.CustomContent;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace NoQuarter.Scripting;

// A MAP PACK (.nqmap) is the second kind of package, read by the same archive
// reader as game types.
//
// A map holds PICTURES AND ARENA LAYOUTS ONLY.
//
// mymap.nqmap
//   map.json            name / author / version / description
//   readme.md           optional
//   arenas/hallway.json an arena layout; the map needs at least one that can be picked
//   sprites/**/*.png    art, copied over the type's sprites (the last wins)

/// <summary>
/// What a map adds to its type: files folded over the type's, and the arenas
/// a game can be pointed at.
/// </summary>
public sealed class MapPackage
{
    internal MapPackage(
        string name, string author, string version, string description,
        PackageSnapshot content, List<string> files, List<MapArena> arenas,
        Hash32 hash)
    {
        Name = name;
        Author = author;
        Version = version;
        Description = description;
        Content = content;
        Files = files;
        Arenas = arenas;
        Hash = hash;
    }

    public string Name { get; }
    public string Author { get; }
    public string Version { get; }
    public string Description { get; }
    public Hash32 Hash { get; }

    internal PackageSnapshot Content { get; }

    public IReadOnlyList<string> Files { get; }
    public IReadOnlyList<MapArena> Arenas { get; }
    public bool HasArt => Files.Any(PackageRules.IsImage);

    public byte[] GetBytes(string path) => Content.GetBytes(path);

    /// <summary>
    /// The Zip package: what the server stores and what crosses the wire,
    /// with the manifest re-written into its one canonical encoding.
    /// </summary>
    public byte[] ToArchive()
    {
        // Only the map's content paths go in. The readme and the stamped gametype.json are not
        // carried.
        var entries = Files.ToDictionary(p => p, p => Content.GetBytes(p), StringComparer.Ordinal);
        // The manifest is swapped for its canonical bytes, so the stored or sent archive reads
        // back to the same hash.
        entries[MapLibrary.ManifestPath] = MapLibrary.CanonicalManifest(Name, Author, Version, Description);
        return PackageArchive.Write(entries);
    }
}

/// <summary>What one line of the maps menu knows about a file BEFORE loading it.</summary>
public sealed class MapEntry
{
    public ShelfOrigin Origin;
    public string? Folder;
    public string? File;
    public string Name = "";
    public string Author = "";
    public string Description = "";
    public Hash32 Hash;
    public bool HasArt;
    public IReadOnlyList<MapArena> Arenas = Array.Empty<MapArena>();
    /// <summary>Why this file could not be used; empty when it can. A broken map is shown, not hidden.</summary>
    public IReadOnlyList<string> Problems = Array.Empty<string>();

    /// <summary>A map with no arena to point a game at is not a map.</summary>
    public bool Usable => Problems.Count == 0 && !Hash.IsZero && Arenas.Count > 0;

    /// <summary>
    /// ToEntry sets exactly one of Folder and File, so one of them is non-null here.
    /// </summary>
    public string Location => Folder ?? File!;
    public bool IsDownloaded => Origin == ShelfOrigin.Downloaded;

    public string Label => string.IsNullOrEmpty(Author) ? Name : Name + " · " + Author;
    public override string ToString() => Label + " #" + (Hash.IsZero ? "--------" : Hash.Short);
}

/// <summary>
/// The MAPS SHELF: own maps and downloaded ones, listed from one folder.
/// </summary>
public sealed class MapLibrary
{
    public const string Extension = ".nqmap";
    public const string ManifestPath = "map.json";
    public const string HashTag = "NQMAP/1\n";
    private const string ArenasFolder = "arenas/";

    private readonly PackageLimits limits;
    private readonly ContentShelf<MapFacts> shelf;
    private readonly List<MapEntry> own = new();
    private readonly List<MapEntry> downloaded = new();

    public MapLibrary(string folder, PackageLimits limits = null)
    {
        // A null limits means the protocol limits.
        this.limits = limits ?? PackageLimits.Protocol;
        shelf = new ContentShelf<MapFacts>(folder, Extension, ReadShelf, folderPackages: true);
        Refresh();
    }

    public string Folder => shelf.OwnFolder;
    public string DownloadFolder => shelf.DownloadFolder;
    public IReadOnlyList<MapEntry> Own => own;
    public IReadOnlyList<MapEntry> Downloaded => downloaded;
    public IEnumerable<MapEntry> All => own.Concat(downloaded);

    public void Refresh()
    {
        shelf.EnsureFolders();
        shelf.Rescan();
        own.Clear();
        own.AddRange(shelf.Own.Select(ToEntry));
        downloaded.Clear();
        downloaded.AddRange(shelf.Downloaded.Select(ToEntry));
    }

    /// <summary>A USABLE map with this hash, own files first. Unusable ones are shown, never chosen.</summary>
    public MapEntry Find(Hash32 hash) =>
        hash.IsZero ? null : All.FirstOrDefault(e => e.Usable && e.Hash == hash);

    /// <summary>Reads a listed map in full, off the disk the listing found it on.</summary>
    public MapPackage Load(MapEntry entry, List<string> problems)
    {
        // problems may be null. A fresh list is used then, and the reasons go unseen by the
        // caller.
        problems ??= new List<string>();
        if (entry == null)
            return null;
        MapPackage map;
        try
        {
            // An entry with a Folder is read as a folder, otherwise as a single package file.
            map = ReadPath(entry.Location, entry.Folder != null, !entry.IsDownloaded, problems);
        }
        catch (IOException ex)
        {
            problems.Add("it can't be read: " + ex.Message);
            return null;
        }
        // A hash different from the listing's means the bytes changed since Refresh. A downloaded
        // copy must match the hash it was kept under, so it is refused.
        if (map != null && map.Hash != entry.Hash)
        {
            if (entry.IsDownloaded)
            {
                problems.Add("the downloaded copy was changed or damaged");
                return null;
            }
            // An own file is allowed to change. The listing is re-read so the entry's hash catches
            // up, and the map just read is still returned.
            Refresh(); // the file was edited since the listing; its real hash is the truth now
        }
        return map;
    }

    /// <summary>
    /// Keeps the map part of a composed package as a download, when no usable
    /// map with its hash is on the shelf yet.
    /// </summary>
    public void KeepFrom(PackageSnapshot composed)
    {
        var map = composed?.Manifest.Map;
        // A missing or unparseable hash, or a usable copy already on the shelf, means there is
        // nothing to keep.
        if (map == null || !Hash32.TryParseHex(map.Hash, out Hash32 want) || Find(want) != null)
            return;
        var entries = new List<KeyValuePair<string, byte[]>>
        {
            new(ManifestPath, CanonicalManifest(map.Name, map.Author, map.Version, map.Description)),
        };
        foreach (string path in map.Files)
        {
            byte[] bytes = composed.GetBytes(path);
            // If any listed file is absent from the composed package, the map cannot be rebuilt
            // whole and nothing is saved.
            if (bytes == null) return;
            entries.Add(new KeyValuePair<string, byte[]>(path, bytes));
        }
        MapPackage kept = Read(entries, limits, new List<string>(), map.Name);
        // It is saved only if the rebuilt map hashes to the hash the composed package claims, so a
        // mismatched copy never lands on the shelf.
        if (kept == null || kept.Hash != want) return;
        shelf.SaveDownload(kept.Name, kept.ToArchive());
        Refresh();
    }

    /// <summary>Whether a path is one a map may contain: an image or an arena layout at the root of arenas/.</summary>
    public static bool IsMapContentPath(string path)
    {
        if (path == null || !ContentPath.IsValidPackagePath(path))
            return false;
        if (PackageRules.IsImage(path))
            return true;
        return path.StartsWith(ArenasFolder, StringComparison.Ordinal)
               && path.EndsWith(".json", StringComparison.Ordinal)
               && path.IndexOf('/', ArenasFolder.Length) < 0;
    }

    /// <summary>The rules for reading a map off the disk, as a package or as a folder.</summary>
    public static ArchiveRules Rules(PackageLimits limits)
    {
        limits ??= PackageLimits.Protocol;
        return new ArchiveRules
        {
            ManifestName = ManifestPath,
            MaxFiles = limits.MaxFiles,
            MaxArchiveBytes = limits.MaxArchiveBytes,
            MaxTotalBytes = limits.MaxTotalBytes,
            MaxBytesFor = path => path == ManifestPath ? limits.MaxFileBytes : limits.MaxBytesFor(path),
            // A readme is the one extra beside the manifest and the map's content.
            Classify = path => path == ManifestPath || path == "readme.md" || IsMapContentPath(path)
                ? PathVerdict.Keep
                : PathVerdict.Refuse,
        };
    }

    /// <summary>
    /// Reads a map from its raw files; null, with the reasons added to
    /// problems, when they are not one.
    /// </summary>
    public static MapPackage Read(IEnumerable<KeyValuePair<string, byte[]>> raw, PackageLimits limits,
        List<string> problems, string fallbackName = null)
    {
        limits ??= PackageLimits.Protocol;
        problems ??= new List<string>();
        int before = problems.Count;

        var keep = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        byte[] manifest = null;
        foreach (var entry in raw)
        {
            // Paths are made lowercase with forward slashes before any check, so
            // "Arenas\Hall.json" and "arenas/hall.json" become the same entry. That is how a
            // case-only duplicate gets caught as a duplicate instead of overwriting the other
            // file.
            string path = (entry.Key ?? "").Replace('\\', '/').ToLowerInvariant();
            if (path == ManifestPath)
                manifest = entry.Value;
            else if (path != "readme.md" && !IsMapContentPath(path))
                problems.Add($"'{path}': a map holds only {ManifestPath}, {"readme.md"}, arenas/<id>.json and sprites/**.png");
            else if (keep.ContainsKey(path))
                problems.Add("'" + path + "' is there twice (file names are not case-sensitive)");
            else
                keep[path] = entry.Value ?? Array.Empty<byte>();
        }
        if (manifest == null) problems.Add("there is no map.json");
        // This only checks that some file sits under arenas/. Whether any of them can be picked is
        // decided after parsing.
        if (!keep.Keys.Any(p => p.StartsWith(ArenasFolder, StringComparison.Ordinal)))
            problems.Add("a map needs at least one arenas/<id>.json");
        // Stops before parsing when anything so far failed, so a map with a bad path never reaches
        // the manifest checks. Comparing against the starting count keeps problems the caller
        // already had out of the verdict.
        if (problems.Count > before) return null;

        JObject doc;
        try { doc = GameTypeManifest.ParseObject(CanonicalText.Decode(manifest!, requireLf: true), limits.MaxJsonDepth); }
        catch (Exception ex) { problems.Add(ManifestPath + " is not valid JSON: " + ex.Message); return null; }

        GameTypeManifest stamp;
        try
        {
            string name = Field(doc, "name", "").Trim();
            // A blank or missing name falls back to the file or folder name the caller passes in.
            if (name.Length == 0) name = (fallbackName ?? "").Trim();

            stamp = new GameTypeManifest
            {
                Id = SyntheticId(name),
                Name = name,
                Author = Field(doc, "author", ""),
                Version = Field(doc, "version", "1"),
                Description = Field(doc, "description", ""),
            };
        }
        catch (InvalidDataException ex) { problems.Add(ex.Message); return null; }
        // The game type's own checks, worded for a map.
        var issues = new List<string>();
        stamp.Check(int.MaxValue, issues, new List<string>());
        foreach (string issue in issues)
            problems.Add(issue.Replace("gametype.json", ManifestPath).Replace("game type", "map"));
        if (problems.Count > before) return null;

        // A gametype.json made from the stamp is added so PackageSnapshot sees a whole package.
        // The files list below is filtered by IsMapContentPath, which leaves this stamp out of the
        // map's own files.
        var all = new Dictionary<string, byte[]>(keep, StringComparer.Ordinal)
        {
            ["gametype.json"] = Encoding.UTF8.GetBytes(stamp.ToJson()),
        };
        var content = PackageSnapshot.TryCreate(all, limits, problems);
        if (content == null) return null;

        var arenas = new List<MapArena>();
        var files = content.Paths.Where(IsMapContentPath).ToList();
        foreach (string layout in files.Where(p => p.StartsWith(ArenasFolder, StringComparison.Ordinal)))
        {
            try
            {
                var parsed = JsonConvert.DeserializeObject<ArenaJson>(content.GetText(layout))
                             ?? throw new JsonException("it is empty");
                string id = Path.GetFileNameWithoutExtension(layout);
                if (parsed.selectable)
                    arenas.Add(new MapArena
                    {
                        Id = id,
                        Name = string.IsNullOrWhiteSpace(parsed.displayName) ? id : parsed.displayName,
                        MenuOrder = parsed.menuOrder,
                        Modes = parsed.modes,
                    });
            }
            catch (Exception ex) { problems.Add("'" + layout + "' is not an arena: " + ex.Message); }
        }
        if (problems.Count > before) return null;
        // Every layout parsed, but all were unselectable. The map is refused because Compose falls
        // back to Arenas[0] and relies on there being one.
        if (arenas.Count == 0)
        {
            problems.Add("none of its arenas can be picked (\"selectable\": false)");
            return null;
        }
        // Arenas sort by MenuOrder, then ordinally by id, so the order and the first arena never
        // depend on the order the archive listed them.
        arenas.Sort((a, b) => a.MenuOrder != b.MenuOrder
            ? a.MenuOrder.CompareTo(b.MenuOrder)
            : string.CompareOrdinal(a.Id, b.Id));

        // The hash covers the map's files and its manifest in canonical form.
        var identity = files.ToDictionary(p => p, p => content.GetBytes(p), StringComparer.Ordinal);
        // The hash uses the manifest rebuilt from its parsed fields, not the bytes on disk. Two
        // map.json files that differ only in spacing or key order therefore hash alike. readme.md
        // and the stamped gametype.json are not map content paths, so neither ever touches the
        // hash.
        identity[ManifestPath] = CanonicalManifest(stamp.Name, stamp.Author, stamp.Version, stamp.Description);
        return new MapPackage(stamp.Name, stamp.Author, stamp.Version, stamp.Description,
            content, files, arenas, PackageHash.Of(HashTag, identity));
    }

    /// <summary>map.json in its one canonical encoding.</summary>
    internal static byte[] CanonicalManifest(string name, string author, string version, string description) =>
        Encoding.UTF8.GetBytes(StableJson.Write(new JObject
        {
            ["name"] = name ?? "",
            ["author"] = author ?? "",
            ["version"] = string.IsNullOrEmpty(version) ? "1" : version,
            ["description"] = description ?? "",
        }));

    private static string Field(JObject doc, string key, string fallback)
    {
        var token = doc[key];
        // A missing key and an explicit null both give the fallback. Any other non-text value
        // throws rather than being turned into text.
        if (token == null || token.Type == JTokenType.Null) return fallback;
        if (token.Type != JTokenType.String)
            throw new InvalidDataException("map.json: '" + key + "' must be text");
        return token.Value<string>();
    }

    /// <summary>
    /// The id made from a map's NAME: lowercase letters and digits, dashes
    /// between the words, "map-" first.
    /// </summary>
    internal static string SyntheticId(string name)
    {
        var sb = new StringBuilder("map-");
        foreach (char c in (name ?? "").ToLowerInvariant())
        {
            if (c is >= 'a' and <= 'z' or >= '0' and <= '9')
                sb.Append(c);
            else if (sb[sb.Length - 1] != '-') sb.Append('-');
            // The id is cut once it reaches 40 characters. For example "Long Hall!" gives
            // "map-long-hall": each run of other characters becomes one dash, and trailing dashes
            // are trimmed.
            if (sb.Length >= 40) break;
        }
        string id = sb.ToString().TrimEnd('-');
        // Under 5 characters means nothing survived after "map". For example "!!!" becomes "map",
        // which is replaced by "map-custom".
        return id.Length < 5 ? "map-custom" : id;
    }

    /// <summary>
    /// The game a server PLAYS: a type, and a map folded over it — the map's
    /// files added over the type's, and the game pointed at one of the map's
    /// arenas.
    /// </summary>
    /// <remarks>
    /// With no type the map is played on the standard rules.
    /// </remarks>
    public static PackageSnapshot Compose(PackageSnapshot type, MapPackage map, string arenaId,
        PackageLimits limits, List<string> problems)
    {
        if (map == null) throw new ArgumentNullException(nameof(map));
        limits ??= PackageLimits.Protocol;
        problems ??= new List<string>();

        var all = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        // The type's files go in first and the map's after, so a map file at the same path
        // replaces the type's.
        if (type != null)
            foreach (string path in type.Paths) all[path] = type.GetBytes(path);
        foreach (string path in map.Files)
            all[path] = map.GetBytes(path);

        // The type's manifest is cloned, so the stamp below never alters the type's own copy.
        var stamp = type?.Manifest.Clone();
        if (stamp == null)
        {
            stamp = new GameTypeManifest
            {
                Id = SyntheticId(map.Name),
                Author = map.Author,
                Description = "The standard rules on " + map.Name + ".",
                ParentId = "standard",
            };
        }
        // The parent is pinned to this exact type by id and hash, replacing whatever parent the
        // clone carried.
        if (type != null)
        {
            stamp.ParentId = type.Manifest.Id;
            stamp.ParentHash = type.Hash.ToHex();
        }
        stamp.Name = ComposedName(type?.Manifest.Name ?? "Standard", map.Name);
        stamp.Remove.RemoveAll(p => map.Files.Contains(p)); // the map replaces, it is not removed
        // An arena the map does not have falls back to the map's first one.
        stamp.Defaults.Arena = map.Arenas.Any(a => a.Id == arenaId) ? arenaId : map.Arenas[0].Id;
        stamp.Map = new GameTypeMapRef
        {
            Name = map.Name,
            Author = map.Author,
            Version = map.Version,
            Description = map.Description,
            Hash = map.Hash.ToHex(),
            Files = map.Files.ToList(),
        };
        // This overwrites the type's gametype.json with the stamped one.
        all["gametype.json"] = Encoding.UTF8.GetBytes(stamp.ToJson());
        return PackageSnapshot.TryCreate(all, limits, problems);
    }

    /// <summary>
    /// 'Standard + Hallway' in 32 characters, the card's name line — never
    /// silently clipped into something that does not tell which is which.
    /// </summary>
    internal static string ComposedName(string typeName, string mapName)
    {
        const int max = 32;
        string joined = typeName + " + " + mapName;
        if (joined.Length <= max) return joined;
        // Worked example: type "Capture The Flag Deluxe" (23) with map "Hallway" (7) makes 33
        // characters. room = max(8, 32 - 3 - 7) = 22, so the type becomes "Capture The Flag Delux"
        // and the result is exactly 32. The map name is kept whole while the type keeps at least 8
        // characters.
        int room = Math.Max(8, max - " + ".Length - mapName.Length);
        joined = (typeName.Length > room ? typeName.Substring(0, room).TrimEnd() : typeName)
                 + " + " + mapName;
        // With a very long map name, even 8 type characters can overflow, and then the whole line
        // is clipped at 32.
        return joined.Length <= max ? joined : joined.Substring(0, max).TrimEnd();
    }

    /// <summary>What the shelf lists for one path; null where there is no map to list.</summary>
    private ShelfRead<MapFacts> ReadShelf(string path, bool isFolder)
    {
        // A folder is listed only if it has map.json or an arenas folder, so unrelated folders on
        // the shelf are skipped silently.
        if (isFolder && !File.Exists(Path.Combine(path, ManifestPath))
                     && !Directory.Exists(Path.Combine(path, "arenas")))
            return null;

        var read = new ShelfRead<MapFacts>();
        // A file counts as own unless its parent folder is the download folder, compared without
        // case. That flag is passed on to the archive reader.
        bool own = !string.Equals(Path.GetDirectoryName(path), shelf?.DownloadFolder ?? "",
            StringComparison.OrdinalIgnoreCase);
        MapPackage map = ReadPath(path, isFolder, own, read.Problems);
        if (map != null)
        {
            read.Name = map.Name;
            read.Hash = map.Hash;
            read.Data = new MapFacts
            {
                Author = map.Author,
                Description = map.Description,
                HasArt = map.HasArt,
                Arenas = map.Arenas.ToList(),
            };
        }
        else if (read.Problems.Count == 0)
            read.Problems.Add("it can't be read");
        return read;
    }

    private MapPackage ReadPath(string path, bool isFolder, bool own, List<string> problems)
    {
        ArchiveRules rules = Rules(limits);
        List<KeyValuePair<string, byte[]>> raw;
        if (isFolder)
            raw = PackageArchive.ReadFolder(path, rules, problems);
        else
        {
            long size = new FileInfo(path).Length;
            // The size is checked before the whole file is read into memory.
            if (size > limits.MaxArchiveBytes)
            {
                problems.Add($"the file is {PackageArchive.Kb(size)}, over the {PackageArchive.Kb(limits.MaxArchiveBytes)} limit");
                return null;
            }
            raw = PackageArchive.Read(File.ReadAllBytes(path), rules, problems, own);
        }
        return raw == null ? null
            : Read(raw, limits, problems, isFolder ? Path.GetFileName(path) : Path.GetFileNameWithoutExtension(path));
    }

    private static MapEntry ToEntry(ShelfItem<MapFacts> item) => new()
    {
        Origin = item.Origin,
        Folder = item.IsFolder ? item.Path : null,
        File = item.IsFolder ? null : item.Path,
        Name = item.Name,
        Author = item.Data?.Author ?? "",
        Description = item.Data?.Description ?? "",
        Hash = item.Usable ? item.Hash : default,
        HasArt = item.Data?.HasArt ?? false,
        Arenas = item.Data?.Arenas ?? new List<MapArena>(),
        Problems = item.Problems,
    };

    /// <summary>What a map's listing carries past the shelf line: its arenas, and whether any art is in it.</summary>
    private sealed class MapFacts
    {
        public string Author = "";
        public string Description = "";
        public bool HasArt;
        public List<MapArena> Arenas = new();
    }
}
