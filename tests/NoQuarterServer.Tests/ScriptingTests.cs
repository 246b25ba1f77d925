/*
 * Loads the base content, alone or under a package layered over it, and checks four things: it
 * loads cleanly with one usable arena, a knight and an archer wound each other in a hand-stepped
 * simulation, a package can shadow and remove base files, and a script that never ends is stopped
 * by its instruction budget. A last test shows the validator refusing a class whose script is
 * absent. Load wraps ContentDatabase.Load with a collecting log, Errors keeps only error-level
 * issues from the report, and Pack builds an in-memory source whose origin is named "pack", the
 * name OriginOf later reports.
 */
using System.Text;
using GameCommons.Lua;
using NoQuarter.Model;
using NoQuarter.Scripting;
using UnityEngine;
using Xunit;
using MatchType = NoQuarter.Model.MatchType;

namespace NoQuarterServer.Tests;

public class ScriptingTests
{
    /// <summary>
    /// Base content is read from a Data folder beside the test binaries.
    /// </summary>
    static readonly string DataDir = Path.Combine(AppContext.BaseDirectory, "Data");

    static ContentDatabase Load(IContentSource source, ContentLoadMode mode = ContentLoadMode.Full, LuaLimits limits = null) =>
        ContentDatabase.Load(new ContentLoadOptions { Source = source, Mode = mode, Limits = limits, Log = new CollectingLuaLog() });

    static IEnumerable<ContentIssue> Errors(ContentDatabase db) => db.Report.Issues.Where(i => i.Severity == IssueSeverity.Error);

    static MemorySource Pack(params (string Path, string Text)[] files) =>
        MemorySource.FromText(files.ToDictionary(f => f.Path, f => f.Text), "pack");

    [Theory]
    [InlineData(ContentLoadMode.Presentation)]
    [InlineData(ContentLoadMode.Full)]
    public void BaseContentLoadsWithoutErrorsWithAnArenaAndRunsLuaOnlyInFullMode(ContentLoadMode mode)
    {
        var db = Load(ContentSources.LoadBase(DataDir), mode);

        Assert.Empty(Errors(db));
        // Exactly one arena may be selectable, and that one must support all three match types.
        var arena = Assert.Single(db.Arenas.All, a => a.selectable);
        Assert.True(arena.Supports(MatchType.Deathmatch) && arena.Supports(MatchType.Rounds) && arena.Supports(MatchType.Stock));
        // Presentation mode loads the same content without errors but must not run scripts; only
        // Full sets RunsLua.
        Assert.Equal(mode == ContentLoadMode.Full, db.RunsLua);
    }

    [Fact]
    public void BaseClassesHurtEachOtherUpCloseAndFromAfar()
    {
        var db = Load(ContentSources.LoadBase(DataDir));
        var arena = db.Arenas.Get("arena");
        var sim = db.CreateSimulation(new WorldConfig { BaseSizeMultiplier = db.BaseSizeMultiplier, Bounds = arena.Bounds },
            new MatchRules { Type = MatchType.Deathmatch }, 1);
        try
        {
            var knight = sim.Match.AddPlayer(1, "k", "knight", Team.Red).Fighter;
            var archer = sim.Match.AddPlayer(2, "a", "archer", Team.Blue).Fighter;
            // The two stand 300 units apart on one row, so the first drive exercises a ranged hit.
            knight.Position = new Vector2(1000, 750);
            archer.Position = new Vector2(1300, 750);
            // The archer shoots from afar, then the knight closes in and swings.
            Drive(sim, archer, knight, 90);
            Assert.True(knight.Health < knight.MaxHealth, "an arrow hurts");
            // Moved to 40 units from the knight so the sword can reach.
            archer.Position = new Vector2(1040, 750);
            float before = archer.Health;
            Drive(sim, knight, archer, 40);
            // Either lost health or turning into a ghost passes.
            Assert.True(archer.Health < before || archer.IsGhost, "the sword hurts");
            Assert.Empty(Errors(db));
            // Runtime Lua faults are tracked apart from the load report, so both are checked.
            Assert.False(db.Lua.Health.Faulted);
            Assert.Equal(0, db.Lua.Health.ErrorCount);
        }
        finally { db.EndSimulation(sim); }
    }

    /// <summary>
    /// Each tick the attacker aims at and faces the target while holding Primary, and the target
    /// idles where it stands. BeginTick and EndTick bracket every Step, so the script host sees one
    /// tick per step.
    /// </summary>
    static void Drive(Simulation sim, Fighter attacker, Fighter target, int ticks)
    {
        for (int t = 0; t < ticks; t++)
        {
            sim.SetInput(attacker.PlayerId, new InputFrame { Aim = target.Position, Facing = SimMath.Angle(target.Position - attacker.Position), Action = (int)ActionButton.Primary });
            sim.SetInput(target.PlayerId, InputFrame.Idle(target.Position, 0));
            Content(sim).Lua.BeginTick();
            sim.Step();
            Content(sim).Lua.EndTick();
        }
    }

    /// <summary>
    /// The simulation reaches its content through the world; the cast relies on it having been
    /// created by a ContentDatabase.
    /// </summary>
    static ContentDatabase Content(Simulation sim) => (ContentDatabase)sim.World.Content;

    [Fact]
    public void APackageShadowsAndRemovesBaseFiles()
    {
        // Removals match regardless of case: "Classes/Archer.json" removes classes/archer.json, as
        // the ReadText assert shows. classes/knight.json is both removed and supplied by the pack,
        // and the pack's copy still wins.
        var source = new LayeredSource(ContentSources.LoadBase(DataDir),
            Pack(("classes/knight.json", "{\"displayName\": \"Paladin\"}")),
            new[] { "Classes/Archer.json", "classes/archer.lua", "huds/archer.json", "bots/archer.lua", "classes/knight.json" });

        Assert.Equal("pack", source.OriginOf("classes/knight.json"));
        Assert.Equal("base", source.OriginOf("classes/knight.lua"));
        Assert.False(source.Exists("classes/archer.lua"));
        Assert.Throws<FileNotFoundException>(() => source.ReadText("classes/archer.json"));
        // Only the remaining .json files under classes are listed: knight from the pack and
        // spectator from base.
        Assert.Equal(new[] { "classes/knight.json", "classes/spectator.json" }, source.List("classes", ".json", false));

        var db = Load(source);
        Assert.Empty(Errors(db));
        Assert.Null(db.GetFighter("archer"));
        Assert.Equal("Paladin", db.GetFighter("knight").DisplayName);
    }

    [Fact]
    public void AScriptOverItsInstructionBudgetIsStopped()
    {
        var source = new LayeredSource(ContentSources.LoadBase(DataDir),
            Pack(("classes/spinner.json", "{}"), ("classes/spinner.lua", "while true do end\nreturn {}")), null);

        // The small per-call budget with a load multiplier of 1 cuts the endless loop while the
        // script is being loaded.
        var db = Load(source, limits: new LuaLimits { MaxInstructionsPerCall = 20000, LoadMultiplier = 1 });

        Assert.True(db.Lua.Health.Faulted);
        Assert.Equal(LuaFaultKind.Instructions, db.Lua.Health.Fault.Kind);
        // The fault is filed against the class's json file, and the class is left out of the
        // database.
        Assert.Contains(Errors(db), i => i.Path == "classes/spinner.json");
        Assert.Null(db.GetFighter("spinner"));
    }

    [Fact]
    public void TheValidatorRefusesABrokenPackageWithItsReason()
    {
        // A class whose script is missing.
        var files = new Dictionary<string, string>
        {
            ["gametype.json"] = "{\"id\": \"rogues\", \"name\": \"Rogues\"}",
            ["classes/rogue.json"] = "{\"description\": \"Quick hands.\"}",
        };
        var problems = new List<string>();
        // Packaging reports no problems, so the refusal below comes from the validator alone.
        var package = PackageSnapshot.TryCreate(files.Select(f => KeyValuePair.Create(f.Key, Encoding.UTF8.GetBytes(f.Value))), null, problems);
        Assert.Empty(problems);

        var report = GameTypeValidator.Validate(package, ContentSources.LoadBase(DataDir), ValidationLevel.Load);

        Assert.False(report.Accepted);
        Assert.Contains(report.Errors, e => e.Contains("its script classes/rogue.lua is missing"));
    }
}
