using GameCommons.CustomContent;

namespace NoQuarter.Scripting;

/// <summary>
/// Moves game types out of the folder earlier builds used.
/// </summary>
public static class GameTypeMigration
{
    public const string MovedNote = "MOVED.txt";

    /// <summary>
    /// Copies anything left in the old folder into the Custom folder, exactly
    /// once. Every original copy is kept, and the old folder is sealed with a
    /// note instead of being deleted.
    /// </summary>
    public static int Migrate(string old, string root)
    {
        // The note marks a finished move, so a second run copies nothing and returns 0.
        if (!Directory.Exists(old) || File.Exists(Path.Combine(old, MovedNote))) return 0;
        // An old folder that resolves to the root itself is left alone, so nothing is copied onto
        // itself; the case-insensitive match and trimmed slashes make "C:\A\" and "c:\a" the same
        // path.
        if (string.Equals(Path.GetFullPath(old).TrimEnd('\\', '/'),
                          Path.GetFullPath(root).TrimEnd('\\', '/'),
                          StringComparison.OrdinalIgnoreCase))
            return 0;

        // Downloads get a folder of their own, so a type folder by that name
        // is reserved too.
        const string download = "Download";

        // Each step skips a missing source folder and any target that already exists, so copies
        // already made stay untouched and the total counts only new copies.
        int n = 0
            + CopyFolders(Path.Combine(old, "Mine"), root, [.. GameTypeLibrary.ReservedFolders, download])
            + CopyDownloads(Path.Combine(old, "Downloaded"), Path.Combine(root, download))
            + CopyFiles(Path.Combine(old, "Import"), root, "*.nqgt")
            + CopyFiles(Path.Combine(old, "Exports"), Path.Combine(root, "Exports"), "*")
            + CopyFolders(Path.Combine(old, "Trash"), Path.Combine(root, "Trash"), []);

        string order = Path.Combine(old, "library.json");
        // A library.json already in the root wins over the old one.
        if (File.Exists(order) && !File.Exists(Path.Combine(root, "library.json")))
            File.Copy(order, Path.Combine(root, "library.json"));

        // Written last, so a run that throws partway leaves no note and the next run tries again.
        File.WriteAllText(Path.Combine(old, MovedNote),
            $"No Quarter keeps game types and maps in the Custom folder now:\n{root}\n\n" +
            $"What was here was copied there on {DateTime.UtcNow:yyyy-MM-dd}. This folder is no longer used.\n");
        return n;
    }

    private static int CopyFolders(string from, string to, IReadOnlyList<string> reserved)
    {
        if (!Directory.Exists(from)) return 0;
        Directory.CreateDirectory(to);
        int n = 0;
        foreach (string src in Directory.GetDirectories(from))
        {
            string name = Path.GetFileName(src);
            // A reserved name as a type folder would read as one of those
            // folders in the library: give it a suffix rather than losing it.
            if (name.StartsWith(".", StringComparison.Ordinal)) continue;
            foreach (string r in reserved)
                if (string.Equals(name, r, StringComparison.OrdinalIgnoreCase)) name += "-type";
            string dst = Path.Combine(to, name);
            // A type already at the destination is kept as it is, and the old copy is not merged
            // into it.
            if (Directory.Exists(dst)) continue;

            // The real path must never hold half a type, so the copy is
            // written beside it and moved in whole.
            string pending = dst + ".copying";
            // A leftover copy from an interrupted run is cleared before copying again.
            if (Directory.Exists(pending)) Directory.Delete(pending, recursive: true);
            CopyTree(src, pending);
            Directory.Move(pending, dst);
            n++;
        }
        return n;
    }

    /// <summary>
    /// Copies each download the old folder holds complete: a folder whose
    /// marker names the hash of its contents, written out as one archive.
    /// </summary>
    private static int CopyDownloads(string from, string to)
    {
        if (!Directory.Exists(from)) return 0;
        int n = 0;
        foreach (string dir in Directory.GetDirectories(from))
        {
            string mark = Path.Combine(dir, ".complete");
            // Only folders with a readable hash marker count; missing or garbled markers are
            // skipped.
            if (!File.Exists(mark) || !Hash32.TryParseHex(File.ReadAllText(mark).Trim(), out var hash)) continue;
            var pkg = PackageSnapshot.FromFolder(dir, PackageLimits.Protocol, new List<string>());
            // The snapshot must hash to the marker's value, so a download that no longer matches
            // its marker is not copied.
            if (pkg is null || pkg.Hash != hash) continue;
            string dst = Path.Combine(to, SafeFiles.FileNameFor(pkg.Manifest.Name, ".nqgt", "package"));
            // A name clash with an existing archive keeps the existing one.
            if (File.Exists(dst)) continue;
            SafeFiles.WriteAtomic(dst, pkg.ToArchive());
            n++;
        }
        return n;
    }

    private static int CopyFiles(string from, string to, string pattern)
    {
        if (!Directory.Exists(from)) return 0;
        Directory.CreateDirectory(to);
        int n = 0;
        foreach (string src in Directory.GetFiles(from, pattern))
        {
            string dst = Path.Combine(to, Path.GetFileName(src));
            // Files already present in the target are never overwritten.
            if (File.Exists(dst)) continue;
            File.Copy(src, dst);
            n++;
        }
        return n;
    }

    private static void CopyTree(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (string f in Directory.GetFiles(from))
            File.Copy(f, Path.Combine(to, Path.GetFileName(f)), overwrite: true);
        foreach (string d in Directory.GetDirectories(from))
            CopyTree(d, Path.Combine(to, Path.GetFileName(d)));
    }
}
