using GameCommons.CustomContent;

namespace NoQuarter.Scripting;

/// One frozen, verified version of a game type's .lua files and art, identified by their hash.
public sealed class PackageSnapshot
{
    private readonly Dictionary<string, byte[]> files;
    private byte[] archive;

    private PackageSnapshot(Dictionary<string, byte[]> files, GameTypeManifest manifest, long pixels)
    {
        this.files = files;
        Manifest = manifest;
        Paths = files.Keys.OrderBy(p => p, StringComparer.Ordinal).ToList();
        Hash = ContentHash.OfPackage(files);
        LuaFiles = Paths.Count(p => p.EndsWith(".lua", StringComparison.Ordinal));
        ImagePaths = Paths.Where(PackageRules.IsImage).ToList();
        ModelPaths = Paths.Where(PackageRules.IsModel).ToList();
        TotalBytes = files.Values.Sum(b => b.Length);
        TotalPixels = pixels;
    }

    /// Image file paths this game type ships, in a stable order.
    public IReadOnlyList<string> ImagePaths { get; }
    /// 3D model paths this game type ships ("view3d/fighters/ronin.json", …), in a stable
    /// order.
    public IReadOnlyList<string> ModelPaths { get; }
    public bool HasArt => ImagePaths.Count > 0 || ModelPaths.Count > 0;
    /// Pixels across every image file, after the decoder's header check.
    public long TotalPixels { get; }

    /// The bytes of one image file this game type ships under sprites/, keyed by the
    /// texture key the rest of the game knows it by ("hats/cap", case-insensitive);
    /// false when the path isn't there.
    public bool TryGetImage(string textureKey, out byte[] png)
    {
        png = null;
        if (string.IsNullOrEmpty(textureKey)) return false;
        string path = PackageRules.SpritesFolder + textureKey.Replace('\\', '/').ToLowerInvariant() + ".png";
        return PackageRules.IsImage(path) && files.TryGetValue(path, out png);
    }

    public GameTypeManifest Manifest { get; }
    public Hash32 Hash { get; }
    public IReadOnlyList<string> Paths { get; }
    public int LuaFiles { get; }
    public bool HasScripts => LuaFiles > 0;
    public int TotalBytes { get; }
    public string Label => Manifest.Name + " #" + Hash.Short;

    public bool Contains(string path) => files.ContainsKey(path);
    public byte[] GetBytes(string path) => files.TryGetValue(path, out var b) ? b : null;
    public string GetText(string path) => files.TryGetValue(path, out var b)
        && !PackageRules.IsImage(path) ? System.Text.Encoding.UTF8.GetString(b) : null;
    /// Paths the game type says should be ignored even if present (see "remove").
    public IReadOnlyCollection<string> Removed => Manifest.Remove;

    /// The game type's content and tuning patch, served on top of the built-in files —
    /// exactly what a downloaded or loaded game type is applied as.
    public MemorySource ToOverlay()
    {
        var layer = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (var kv in files)
        {
            var kind = PackageRules.KindOf(kv.Key);
            if (kind == PackageFileKind.Content || kind == PackageFileKind.TuningPatch) layer[kv.Key] = kv.Value;
        }
        return new MemorySource(layer, Label);
    }

    /// The whole game type as one archive file, built once and kept.
    public byte[] ToArchive() => archive ??= PackageArchive.Write(files);

    /// Builds a snapshot from raw (path → bytes) entries, applying every limit with a
    /// problem line for each file over them. Returns null when any file is problematic;
    /// a limit on the whole package stops the scan at once.
    public static PackageSnapshot TryCreate(IEnumerable<KeyValuePair<string, byte[]>> rawFiles,
        PackageLimits limits, System.Collections.Generic.List<string> problems)
    {
        limits ??= PackageLimits.Default;
        problems ??= new System.Collections.Generic.List<string>();
        // Problems already in the caller's list are not this call's; only the ones added after
        // this count decide failure.
        int firstProblem = problems.Count;
        var accepted = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        long total = 0, textTotal = 0, pixels = 0; int count = 0;
        foreach (var kv in rawFiles)
        {
            if (++count > limits.MaxFiles) { problems.Add($"more than {limits.MaxFiles} files"); return null; }
            // Paths are folded to '/' and lower case before any check, so "Sprites\Cap.PNG" and
            // "sprites/cap.png" meet as one path and the second is reported twice.
            string path = (kv.Key ?? "").Replace('\\', '/').ToLowerInvariant();
            string bad = PackageRules.PathProblem(path);
            if (bad != null) { problems.Add(bad); continue; }
            if (accepted.ContainsKey(path)) { problems.Add($"'{path}' is there twice (file names are not case-sensitive)"); continue; }
            var bytes = kv.Value ?? Array.Empty<byte>();
            int pathCap = limits.MaxBytesFor(path);
            if (bytes.Length > pathCap)
            {
                problems.Add($"'{path}' is {PackageArchive.Kb(bytes.Length)}, over the {PackageArchive.Kb(pathCap)} a file like it may have");
                continue;
            }
            if (PackageRules.IsImage(path))
            {
                var header = PngDecoder.ReadHeader(bytes, limits.MaxImageWidth, limits.MaxImageHeight, out string why);
                if (header == null) { problems.Add($"'{path}': {why}"); continue; } // the exact reason, so the game type author can fix it
                pixels += (long)header.Value.Width * header.Value.Height;
                if (pixels > limits.MaxTotalPixels) { problems.Add($"the images add up to more than {limits.MaxTotalPixels / (1024 * 1024)} million pixels"); return null; }
                // Image bytes are copied so later changes to the caller's array can't alter a
                // snapshot whose hash is already fixed.
                bytes = (byte[])bytes.Clone();
            }
            else
            {
                string text;
                try { text = GameCommons.CustomContent.CanonicalText.Decode(bytes, leadingUtf8Bom: true); }
                catch (System.Text.DecoderFallbackException) { problems.Add($"'{path}' is not UTF-8 text"); continue; }
                // Text is re-encoded from its decoded form, so a leading UTF-8 BOM is gone and the
                // stored bytes, hash and totals all describe the canonical text.
                bytes = System.Text.Encoding.UTF8.GetBytes(text);
                // limits are per file (archive rules), per text (the snapshot's own, so a
                // downloading client's memory is bounded), whole (total below)
                textTotal += bytes.Length;
                // Per-file problems only skip that file and the scan goes on; a package-wide total
                // stops at once, since nothing after it could make the package acceptable.
                if (textTotal > limits.MaxTextBytes) { problems.Add($"the text files add up to more than {PackageArchive.Kb(limits.MaxTextBytes)}"); return null; }
                if (path.EndsWith(".lua", StringComparison.Ordinal))
                {
                    string longLine = LongLine(text, limits.MaxLuaLineChars);
                    // A long .lua line is reported but the file is still accepted into the scan;
                    // the problem count makes the whole call return null afterwards.
                    if (longLine != null) problems.Add($"'{path}' {longLine}");
                }
            }
            total += bytes.Length;
            if (total > limits.MaxTotalBytes) { problems.Add("the files add up to more than " + PackageArchive.Kb(limits.MaxTotalBytes)); return null; }
            accepted[path] = bytes;
        }
        // The manifest is checked only after every file, so the author sees all file problems in
        // one pass.
        if (!accepted.ContainsKey(PackageRules.ManifestPath)) problems.Add($"there is no {PackageRules.ManifestPath}");
        if (problems.Count > firstProblem) return null;
        // The manifest is parsed only when no problem was added, so its bytes are present and
        // already canonical UTF-8.
        var manifest = GameTypeManifest.Parse(System.Text.Encoding.UTF8.GetString(accepted[PackageRules.ManifestPath]), problems, limits.MaxJsonDepth);
        if (manifest == null) return null;
        return new PackageSnapshot(accepted, manifest, pixels);
    }

    /// Reads a game type folder (for tools) and applies the same limits as an archive
    /// (see TryCreate).
    public static PackageSnapshot FromFolder(string folder, PackageLimits limits,
        System.Collections.Generic.List<string> problems)
    {
        limits ??= PackageLimits.Default;
        problems ??= new System.Collections.Generic.List<string>();
        var entries = PackageArchive.ReadFolder(folder, limits.ArchiveRules(), problems);
        return entries == null ? null : TryCreate(entries, limits, problems);
    }

    /// Reads a whole-game-type archive and applies the same limits as a folder
    /// (see TryCreate). `allowWrapperFolder` accepts files one folder deep (see
    /// PackageArchive.Read).
    public static PackageSnapshot FromArchive(byte[] archiveBytes, PackageLimits limits,
        System.Collections.Generic.List<string> problems, bool allowWrapperFolder = false)
    {
        limits ??= PackageLimits.Default;
        problems ??= new System.Collections.Generic.List<string>();
        var entries = PackageArchive.Read(archiveBytes, limits.ArchiveRules(), problems, allowWrapperFolder);
        if (entries == null) return null;
        var snapshot = TryCreate(entries, limits, problems);
        // The given bytes are kept as the archive only when no wrapper folder was allowed; with
        // one, the entry paths differ from the archive's, so ToArchive builds a fresh one.
        if (snapshot != null && !allowWrapperFolder) snapshot.archive = (byte[])archiveBytes.Clone();
        return snapshot;
    }

    /// The first line over `maxChars`, described for messages; null when all are within it.
    private static string LongLine(string text, int maxChars)
    {
        int line = 1, lineStart = 0;
        // The loop runs to i == text.Length so the last line, with no newline after it, is checked
        // too.
        for (int i = 0; i <= text.Length; i++)
        {
            if (i < text.Length && text[i] != '\n') continue;
            if (i - lineStart > maxChars) return $"line {line} is longer than {maxChars} characters";
            line++; lineStart = i + 1;
        }
        return null;
    }

    /// What this game type changes relative to the game as given (`baseSource` may be null —
    /// then every file it ships counts as added).
    public GameTypeSummary Summarize(IContentSource baseSource)
    {
        var summary = new GameTypeSummary
        {
            LuaFiles = LuaFiles, ImageFiles = ImagePaths.Count, ModelFiles = ModelPaths.Count,
            Removed = Manifest.Remove.Count, ArchiveBytes = ToArchive().Length,
        };
        foreach (string path in Paths)
        {
            var kind = PackageRules.KindOf(path);
            // Images and models are always counted as added, even when the base source has a file
            // at that path.
            if (kind == PackageFileKind.Image || kind == PackageFileKind.Model) { summary.Added.Add(path); continue; }
            if (kind == PackageFileKind.TuningPatch)
            {
                try { summary.TuningChanges = TuningPatch.CountLeaves(GameTypeManifest.ParseObject(GetText(path), 64)); }
                catch (Exception) { /* the patch loads or doesn't; the summary is allowed to be blunt */ }
                continue;
            }
            if (kind != PackageFileKind.Content) continue;
            if (path.EndsWith(".json", StringComparison.Ordinal)) summary.JsonFiles++;
            if (baseSource != null && baseSource.Exists(path)) summary.Overridden.Add(path);
            else summary.Added.Add(path);
        }
        return summary;
    }
}

/// What a game type consists of and how it changes the game as given.
public sealed class GameTypeSummary
{
    public readonly System.Collections.Generic.List<string> Overridden = new(), Added = new();
    public int TuningChanges, LuaFiles, JsonFiles, ImageFiles, ModelFiles, Removed, ArchiveBytes;
    public bool HasArt => ImageFiles > 0 || ModelFiles > 0;
    public bool HasScripts => LuaFiles > 0;
    public string ChangesLine()
    {
        var parts = new System.Collections.Generic.List<string>();
        if (TuningChanges > 0) parts.Add(TuningChanges == 1 ? "1 number" : TuningChanges + " numbers");
        if (LuaFiles > 0) parts.Add(LuaFiles == 1 ? "1 script" : LuaFiles + " scripts");
        if (JsonFiles > 0) parts.Add(JsonFiles == 1 ? "1 data file" : JsonFiles + " data files");
        if (ImageFiles > 0) parts.Add(ImageFiles == 1 ? "1 image" : ImageFiles + " images");
        if (ModelFiles > 0) parts.Add(ModelFiles == 1 ? "1 3D model" : ModelFiles + " 3D models");
        // Images and models are in Added, so they are subtracted to leave only other new files;
        // with "a", "b" and one image added, extra is 2.
        int extra = Added.Count - ImageFiles - ModelFiles;
        if (extra > 0) parts.Add(extra == 1 ? "1 new file" : extra + " new files");
        if (Removed > 0) parts.Add(Removed + " removed");
        return parts.Count > 0 ? string.Join(" · ", parts) : "no changes";
    }
}
