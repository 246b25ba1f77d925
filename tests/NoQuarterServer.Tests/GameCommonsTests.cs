/*
 * Exercises the custom-content helpers: PackageArchive writing and reading zip packages under an
 * ArchiveRules set of limits, ContentShelf sorting own copies from downloaded ones, SafeFiles
 * turning any text into a file name, and the package hashes. Archives are built in memory by Zip
 * and handed to Read. On refusal, Read returns null and adds a message to the caller's problems
 * list. The tests match those messages by substring, so reworded messages must keep these
 * fragments. Each folder test works in a fresh temp directory.
 */
using System.IO.Compression;
using System.Text;
using GameCommons.CustomContent;
using Xunit;

namespace NoQuarterServer.Tests;

public class PackageArchiveTests
{
    /// <summary>
    /// Limits are small enough for the tests to trip: by default 8 files, 1 MiB of archive and of
    /// unpacked total, and 64 KiB per file. Classify skips names ending ".tmp", refuses names
    /// ending ".exe" and keeps everything else, which the path and wrapper-folder tests rely on.
    /// </summary>
    static ArchiveRules Rules(int maxFiles = 8, int maxArchive = 1 << 20, long maxTotal = 1 << 20, int maxFile = 1 << 16) => new()
    {
        ManifestName = "gametype.json",
        MaxFiles = maxFiles,
        MaxArchiveBytes = maxArchive,
        MaxTotalBytes = maxTotal,
        MaxBytesFor = _ => maxFile,
        Classify = p => p.EndsWith(".tmp") ? PathVerdict.Skip : p.EndsWith(".exe") ? PathVerdict.Refuse : PathVerdict.Keep,
    };

    /// <summary>
    /// Each (path, text) pair becomes one UTF-8 entry, named exactly as given, so names like
    /// "../evil.lua" reach the reader unchanged.
    /// </summary>
    static byte[] Zip(params (string Path, string Text)[] files)
    {
        using var memory = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the archive is disposed, and ToArray runs
        // only after this block closes, so the returned bytes hold the finished archive.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, leaveOpen: true))
            foreach (var (path, text) in files)
                using (var s = zip.CreateEntry(path).Open()) s.Write(Encoding.UTF8.GetBytes(text));
        return memory.ToArray();
    }

    [Fact]
    public void WriteThenReadGivesTheSameFilesAndTheSameBytesEveryTime()
    {
        var files = new Dictionary<string, byte[]> { ["b.lua"] = Encoding.UTF8.GetBytes("return 1"), ["gametype.json"] = Encoding.UTF8.GetBytes("{}") };
        var archive = PackageArchive.Write(files);
        // The same files inserted in reverse order must give identical bytes, so Write's output
        // can't depend on dictionary order.
        Assert.Equal(archive, PackageArchive.Write(new Dictionary<string, byte[]>(files.Reverse())));

        var problems = new List<string>();
        var read = PackageArchive.Read(archive, Rules(), problems);
        Assert.Empty(problems);
        // The pairs come back in path order, b.lua before gametype.json, and as a positional list,
        // which is why read[0] below is b.lua.
        Assert.Equal(new[] { "b.lua", "gametype.json" }, read.Select(kv => kv.Key));
        Assert.Equal("return 1", Encoding.UTF8.GetString(read[0].Value));
    }

    /// <summary>
    /// The first two paths leave the package, one through a parent step and one through a drive
    /// prefix, and the ".exe" path is refused by Classify. Each case must give a null result and
    /// exactly one problem.
    /// </summary>
    [Theory]
    [InlineData("../evil.lua", "not a path inside a package")]
    [InlineData("c:/x.lua", "not a path inside a package")]
    [InlineData("tool.exe", "not a package path")]
    public void ReadRefusesPathsOutsideThePackageOrOfTheWrongKind(string path, string reason)
    {
        var problems = new List<string>();
        Assert.Null(PackageArchive.Read(Zip(("gametype.json", "{}"), (path, "x")), Rules(), problems));
        Assert.Contains(reason, Assert.Single(problems));
    }

    [Fact]
    public void ReadRefusesArchivesOverTheirLimitsAndNonArchives()
    {
        var problems = new List<string>();
        // Every call below returns null and adds exactly one message to the shared list, so
        // Collection checks them in call order: 3 files against a limit of 2; one 100-byte file
        // against a 99-byte cap; two 60-byte files, 120 in total, against 100; two names that
        // differ only in case; text that is not a zip; and 2000 zero bytes against a 1000-byte
        // archive limit.
        Assert.Null(PackageArchive.Read(Zip(("a", "1"), ("b", "2"), ("c", "3")), Rules(maxFiles: 2), problems));
        Assert.Null(PackageArchive.Read(Zip(("a", new string('x', 100))), Rules(maxFile: 99), problems));
        Assert.Null(PackageArchive.Read(Zip(("a", new string('x', 60)), ("b", new string('x', 60))), Rules(maxTotal: 100), problems));
        Assert.Null(PackageArchive.Read(Zip(("A.lua", "1"), ("a.lua", "2")), Rules(), problems));
        Assert.Null(PackageArchive.Read(Encoding.UTF8.GetBytes("not a zip"), Rules(), problems));
        // The message is about the size limit, not "can't be read", so the archive size is checked
        // before these bytes are opened as a zip.
        Assert.Null(PackageArchive.Read(new byte[2000], Rules(maxArchive: 1000), problems));
        Assert.Collection(problems,
            p => Assert.Contains("3 files, over the 2 limit", p),
            p => Assert.Contains("unpacks to more than 99 bytes", p),
            p => Assert.Contains("unpacks to more than 100 bytes", p),
            p => Assert.Contains("'a.lua' twice", p),
            p => Assert.Contains("can't be read", p),
            p => Assert.Contains("over the 1000 bytes limit", p));
    }

    [Fact]
    public void SkippedEntriesAreLeftOutAndAWrapperFolderComesOffOnlyWhenAsked()
    {
        // Every entry sits under "pack/", and both reads drop the .tmp entry. With
        // allowWrapperFolder the shared folder is stripped from the names; without it the prefix
        // stays. A null problems list is accepted.
        var archive = Zip(("pack/gametype.json", "{}"), ("pack/notes.tmp", "x"), ("pack/mode.lua", "m"));
        Assert.Equal(new[] { "gametype.json", "mode.lua" }, PackageArchive.Read(archive, Rules(), null, allowWrapperFolder: true).Select(kv => kv.Key));
        Assert.Equal(new[] { "pack/gametype.json", "pack/mode.lua" }, PackageArchive.Read(archive, Rules(), null).Select(kv => kv.Key));
    }

    [Fact]
    public void ReadFolderSkipsHiddenFilesAndReportsEveryOversizedOne()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(dir, "gametype.json"), "{}");
        Directory.CreateDirectory(Path.Combine(dir, ".git"));
        File.WriteAllText(Path.Combine(dir, ".git", "HEAD"), "x");
        // The file inside the hidden ".git" folder is left out, so only the manifest comes back.
        Assert.Equal(new[] { "gametype.json" }, PackageArchive.ReadFolder(dir, Rules(), null).Select(kv => kv.Key));

        File.WriteAllText(Path.Combine(dir, "a.lua"), new string('x', 50));
        File.WriteAllText(Path.Combine(dir, "b.lua"), new string('x', 50));
        var problems = new List<string>();
        // With a 10-byte cap, both 50-byte files are over it and both are reported, rather than
        // reading stopping at the first. The 2-byte manifest stays under.
        Assert.Null(PackageArchive.ReadFolder(dir, Rules(maxFile: 10), problems));
        Assert.Equal(2, problems.Count);
    }
}

public class ContentShelfTests
{
    /// <summary>
    /// The item's text becomes both Data and Name. A folder item is read from its id.txt and a file
    /// item from its whole content. The text "broken" gets a problem and no hash; any other text
    /// gets the hash of its bytes, so items with equal text share a hash.
    /// </summary>
    static ShelfRead<string> Reader(string path, bool isFolder)
    {
        var text = isFolder ? File.ReadAllText(Path.Combine(path, "id.txt")) : File.ReadAllText(path);
        var read = new ShelfRead<string> { Data = text, Name = text };
        if (text == "broken") read.Problems.Add("broken");
        else read.Hash = PackageHash.OfBytes(Encoding.UTF8.GetBytes(text));
        return read;
    }

    [Fact]
    public void OwnCopiesWinDuplicatesAreShadowedAndBrokenItemsAreNeverFound()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        // The "mine" folder under the root is an own folder item, and "bad.pkg" matches the ".pkg"
        // extension and reads as broken.
        var shelf = new ContentShelf<string>(root, ".pkg", Reader, true);
        Assert.True(shelf.EnsureFolders());
        Directory.CreateDirectory(Path.Combine(root, "mine"));
        File.WriteAllText(Path.Combine(root, "mine", "id.txt"), "alpha");
        File.WriteAllText(Path.Combine(root, "bad.pkg"), "broken");

        // This download has the same text as the own "alpha" item, so it gets the same hash and
        // lands in Shadowed.
        var downloaded = shelf.SaveDownload("alpha again", Encoding.UTF8.GetBytes("alpha"));
        Assert.Contains(downloaded, shelf.Shadowed);
        shelf.SaveDownload("beta", Encoding.UTF8.GetBytes("beta"));

        var alpha = shelf.Find(PackageHash.OfBytes(Encoding.UTF8.GetBytes("alpha")));
        Assert.Equal(ShelfOrigin.Own, alpha.Origin);
        Assert.True(alpha.IsFolder);
        Assert.Equal(ShelfOrigin.Downloaded, shelf.Find(PackageHash.OfBytes(Encoding.UTF8.GetBytes("beta"))).Origin);
        // The broken item is still listed among Own, but it is not Usable and carries its one
        // problem.
        var bad = Assert.Single(shelf.Own, i => !i.Usable);
        Assert.Equal("broken", Assert.Single(bad.Problems));
        Assert.Null(shelf.Find(Hash32.Zero));

        // Delete removes the own folder from disk. After Rescan, the download that was shadowed is
        // what Find returns for alpha's hash.
        shelf.Delete(alpha);
        Assert.False(Directory.Exists(Path.Combine(root, "mine")));
        shelf.Rescan();
        Assert.Equal(ShelfOrigin.Downloaded, shelf.Find(PackageHash.OfBytes(Encoding.UTF8.GetBytes("alpha"))).Origin);
    }
}

public class SafeNamesAndHashesTests
{
    [Theory]
    [InlineData("My Pack", "My Pack.nqgt")]
    [InlineData("a/b:c", "a_b_c.nqgt")]
    [InlineData("..", "package.nqgt")]
    [InlineData("con", "con_.nqgt")]
    [InlineData("COM1.txt", "COM1_.txt.nqgt")]
    public void FileNamesFromAnyTextStayOneSafeComponent(string name, string expected)
    {
        // Path and drive characters become "_", ".." falls back to "package", and reserved device
        // names get "_" after the base name, before any extension, as "COM1.txt" shows.
        Assert.Equal(expected, SafeFiles.FileNameFor(name, ".nqgt"));
        // A 100-character name is cut to 64 characters, plus the 5 characters of ".nqgt".
        Assert.Equal(64 + 5, SafeFiles.FileNameFor(new string('n', 100), ".nqgt").Length);
    }

    [Fact]
    public void PackageHashDependsOnTagPathsAndBytesButNotOnOrderGiven()
    {
        var a = new Dictionary<string, byte[]> { ["x"] = new byte[] { 1 }, ["y"] = new byte[] { 2 } };
        var b = new Dictionary<string, byte[]> { ["y"] = new byte[] { 2 }, ["x"] = new byte[] { 1 } };
        // The hash covers the tag, each path and each byte array. Insertion order changes nothing,
        // while a different tag or a single changed byte does.
        Assert.Equal(PackageHash.Of("t", a), PackageHash.Of("t", b));
        Assert.NotEqual(PackageHash.Of("t", a), PackageHash.Of("u", a));
        b["y"] = new byte[] { 3 };
        Assert.NotEqual(PackageHash.Of("t", a), PackageHash.Of("t", b));
    }

    [Fact]
    public void HexRoundTripsAndRefusesBadText()
    {
        var h = PackageHash.OfBytes(Encoding.UTF8.GetBytes("abc"));
        // Pins the lowercase hex of the hash of "abc", so the hash choice and its formatting can't
        // drift unnoticed.
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", h.ToHex());
        // Uppercase hex parses back to the same value. A 63-character string and a non-hex 'g' are
        // both refused.
        Assert.True(Hash32.TryParseHex(h.ToHex().ToUpperInvariant(), out var back));
        Assert.Equal(h, back);
        Assert.False(Hash32.TryParseHex(h.ToHex().Substring(1), out _));
        Assert.False(Hash32.TryParseHex(h.ToHex().Replace('a', 'g'), out _));
    }
}
