/*
 * Tests for map packs, for moving an old game-type folder into a new library root, and for turning
 * OBJ or exported JSON files into model and pose data. Each test calls the public static or
 * instance entry points directly. In-memory packages are built by Files, which maps each path to
 * its UTF-8 bytes. Tests that touch disk create fresh folders with TempDir and delete them in a
 * finally block, so a failed assertion still cleans up.
 */
using System.Text;
using GameCommons.CustomContent;
using NoQuarter.Scripting;
using NoQuarter.Scripting.Creator;
using Xunit;

namespace NoQuarterServer.Tests;

/// <summary>Parts that nothing in the program calls (job 19): map packs, the old folder's move, the model import.</summary>
public class UncalledPartsTests
{
    /// <summary>
    /// The base content is loaded from the Data folder beside the test assembly and is passed to
    /// the validator as the standard rules.
    /// </summary>
    static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "Data");

    /// <summary>
    /// The only "true" in this text is the selectable flag, so Arena.Replace("true", "false")
    /// yields the same arena marked unselectable.
    /// </summary>
    const string Arena = "{\"displayName\":\"Hall\",\"selectable\":true,\"bounds\":[0,0,1200,800],"
        + "\"spawns\":[[300,400],[900,400]],\"modes\":[\"deathmatch\"]}";

    const string Manifest = "{\"id\":\"duel\",\"name\":\"Duel\"}";

    /// <summary>
    /// ToDictionary throws an ArgumentException if two entries share a path, so each path must be
    /// unique.
    /// </summary>
    static Dictionary<string, byte[]> Files(params (string Path, string Text)[] files) =>
        files.ToDictionary(f => f.Path, f => Encoding.UTF8.GetBytes(f.Text));

    static string TempDir()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each call gets its own folder.
        string dir = Path.Combine(Path.GetTempPath(), "nq-uncalled-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    static void Write(string root, string path, string text)
    {
        string file = Path.Combine(root, path);
        // Parent folders are created first so nested relative paths such as
        // "Mine/Duel/gametype.json" can be written.
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, text);
    }

    [Fact]
    public void AMapPackComposedOverTheStandardRulesPassesTheValidatorAndIsKeptOnceByItsHash()
    {
        var problems = new List<string>();
        // The map has two arenas, and back.json is the unselectable copy; the assertion below
        // expects only "hall" in map.Arenas.
        var map = MapLibrary.Read(Files(("map.json", "{\"name\":\"Hall\",\"author\":\"me\"}"),
            ("arenas/hall.json", Arena), ("arenas/back.json", Arena.Replace("true", "false"))), null, problems);
        Assert.Empty(problems);
        Assert.Equal(new[] { "hall" }, map.Arenas.Select(a => a.Id));
        // A map holds arenas and art only.
        Assert.Null(MapLibrary.Read(Files(("map.json", "{}"), ("arenas/hall.json", Arena), ("classes/x.lua", "")), null, null));

        // An arena the map lacks falls back to its first; the server's validator takes the result.
        var composed = MapLibrary.Compose(null, map, "nowhere", null, problems);
        // "nowhere" names no arena in the map, so the default arena becomes "hall".
        Assert.Equal("hall", composed.Manifest.Defaults.Arena);
        Assert.Equal(map.Hash.ToHex(), composed.Manifest.Map.Hash);
        var report = GameTypeValidator.Validate(composed, ContentSources.LoadBase(DataDir), ValidationLevel.Smoke);
        // report.ToText() is the failure message, so a rejection shows the validator's reasons.
        Assert.True(report.Accepted && report.Smoke != null, report.ToText());

        string dir = TempDir();
        try
        {
            var shelf = new MapLibrary(dir);
            // KeepFrom is called twice with the same composed package; Assert.Single then checks
            // that only one copy was kept.
            shelf.KeepFrom(composed);
            shelf.KeepFrom(composed);
            var kept = Assert.Single(shelf.Downloaded);
            // Find by the map's hash must return the very object kept, not an equal copy.
            Assert.Same(kept, shelf.Find(map.Hash));
            Assert.Equal(map.Hash, shelf.Load(kept, problems).Hash);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void MigrationCopiesTheOldFolderOnceKeepingWhatTheRootHasAndOnlyDownloadsThatMatchTheirMarker()
    {
        string old = TempDir(), root = TempDir();
        try
        {
            Write(old, "Mine/Duel/gametype.json", Manifest);
            Write(old, "Mine/Maps/gametype.json", Manifest);
            Write(old, "Import/a.nqgt", "a");
            Write(old, "library.json", "{\"old\":true}");
            Write(root, "library.json", "{}");
            Write(old, "Downloaded/good/gametype.json", Manifest);
            Write(old, "Downloaded/stale/gametype.json", Manifest);
            // The good folder is hashed before its .complete file exists, and that hash in hex
            // becomes its marker; the stale folder gets a different marker.
            var hash = PackageSnapshot.FromFolder(Path.Combine(old, "Downloaded/good"), PackageLimits.Protocol, null).Hash;
            Write(old, "Downloaded/good/.complete", hash.ToHex());
            Write(old, "Downloaded/stale/.complete", new string('0', 64));

            // Migrate returns a count of what it carried over.
            Assert.Equal(4, GameTypeMigration.Migrate(old, root));
            Assert.True(File.Exists(Path.Combine(root, "Duel/gametype.json")));
            // A type folder named like one of the library's own folders is kept under another name.
            Assert.True(File.Exists(Path.Combine(root, "Maps-type/gametype.json")));
            // Exactly one .nqgt file lands in the root's Download folder.
            Assert.Single(Directory.GetFiles(Path.Combine(root, "Download"), "*.nqgt"));
            // The root already had library.json, and its content survives; the old folder's file
            // does not replace it.
            Assert.Equal("{}", File.ReadAllText(Path.Combine(root, "library.json")));
            // A second run moves nothing, so Migrate copies only once.
            Assert.Equal(0, GameTypeMigration.Migrate(old, root));
            // Passing the same folder as both source and root also yields 0.
            Assert.Equal(0, GameTypeMigration.Migrate(root, root));
        }
        finally { Directory.Delete(old, true); Directory.Delete(root, true); }
    }

    // A box for the head, a triangle on the left for a hand.
    const string Obj = "o Head\nv -1 0 -1\nv 1 0 -1\nv 1 2 -1\nv -1 2 -1\nv -1 0 1\nv 1 0 1\nv 1 2 1\nv -1 2 1\n"
        + "usemtl skin\nf 1 2 3 4\nf 5 8 7 6\nf 1 5 6 2\nf 2 6 7 3\nf 3 7 8 4\nf 4 8 5 1\n"
        + "o HandL\nv 3 1 0\nv 4 1 0\nv 3.5 2 0\nusemtl glove\nf 9 10 11\n";

    [Fact]
    public void AnObjModelIsConvertedIntoPartsTheGameReadsAndRefusedWithWhyWhenItCannot()
    {
        // The material text defines only glove, with Kd 1 0 0; full red gives ff0000.
        var model = ModelImport.FromObj(Obj, "newmtl glove\nKd 1 0 0\n", out string problem);
        Assert.Null(problem);
        Assert.Equal(new[] { "Head", "HandL" }, model["parts"].Select(p => (string)p["name"]));
        Assert.Equal("ff0000", (string)model["parts"][1]["submeshes"][0]["color"]);
        // skin has no material entry, so its color is c0c0c0.
        Assert.Equal("c0c0c0", (string)model["parts"][0]["submeshes"][0]["color"]);
        // Vertices without faces give null and a reason mentioning "no faces".
        Assert.Null(ModelImport.FromObj("v 0 0 0\nv 1 0 0\n", null, out problem));
        Assert.Contains("no faces", problem);
        // The face names vertices 2 and 3, but only 1 vertex exists.
        Assert.Null(ModelImport.FromObj("v 0 0 0\nf 1 2 3\n", null, out problem));
        Assert.Contains("only 1", problem);
    }

    [Fact]
    public void AnExportedModelOrPosesFileIsReadBackAndAnythingElseIsRefused()
    {
        var model = ModelImport.FromObj(Obj, null, out _);
        string text = StableJson.Write(model);
        Assert.NotNull(ModelImport.FromModelJson(text, out string problem));
        // StoredBytes equals the UTF-8 byte count of Newtonsoft's default serialization plus one.
        Assert.Equal(Encoding.UTF8.GetByteCount(Newtonsoft.Json.JsonConvert.SerializeObject(model)) + 1, ModelImport.StoredBytes(model));
        // A poses file is valid JSON but is refused as a model.
        Assert.Null(ModelImport.FromModelJson("{\"format\":\"nq-poses\"}", out problem));
        Assert.Contains("isn't a 3D model", problem);
        Assert.Null(ModelImport.FromModelJson("\0\0 binary", out problem));

        Assert.NotNull(ModelImport.PosesFromJson("{\"format\":\"nq-poses\",\"rows\":{\"1\":{\"base\":{\"Head\":{\"turn\":[0,90,0]}}}}}", out problem));
        // Row keys must be sprite rows: "1" is accepted above, while "x" is refused.
        Assert.Null(ModelImport.PosesFromJson("{\"format\":\"nq-poses\",\"rows\":{\"x\":{}}}", out problem));
        Assert.Contains("not a sprite row", problem);
    }

    /// <summary>
    /// Exact part names pass through, "right_glove" maps to "HandR", "HeadHand" gives "Hand", and
    /// "Body" gives null.
    /// </summary>
    [Theory]
    [InlineData("Head", "Head")]
    [InlineData("HandL", "HandL")]
    [InlineData("right_glove", "HandR")]
    [InlineData("HeadHand", "Hand")]
    [InlineData("Body", null)]
    public void APartIsNamedTheWayTheGameReadsIt(string name, string part) => Assert.Equal(part, ModelImport.PartFor(name));
}
