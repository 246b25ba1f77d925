/*
 * Builds a match from a base content source and a setup: it chooses the content source for the
 * match's game type, checks a custom package against its hash, loads and checks the content, then
 * finds the arena. It then creates the simulation and seeds it with saves, spawn points, arena
 * objects and one player per roster entry. Any load error ends in an exception. An error after the
 * simulation is created also ends that simulation before the exception is rethrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GameCommons.Lua;
using NoQuarter.Model;
using NoQuarter.Net;
using NoQuarter.Scripting;
using UnityEngine;

namespace NoQuarter.Server
{
    public sealed class LoadedMatch
    {
        public ContentDatabase Content;
        public ArenaJson Arena;
        public Simulation Sim;
        public MatchWire Wire;
        public int[] LevelObjects;
        public Rect AimBounds;
        public readonly Dictionary<ushort, BotBrain> Bots = new Dictionary<ushort, BotBrain>();
    }

    /// <summary>
    /// Everything one match needs: the content loaded for its game type (the base source, or a verified
    /// package), the arena, a simulation seeded with the match's rules, and one fighter per roster entry --
    /// a bot also gets a brain.
    /// </summary>
    public static class MatchLoader
    {
        /// <summary>Loads the match's content and arena and builds its simulation. Throws
        /// InvalidOperationException naming the load errors it finds.</summary>
        public static LoadedMatch Load(IContentSource baseSource, MatchSetup setup, ILuaLog log)
        {
            // Both arguments are required up front, so a null fails before any content loads.
            if (baseSource == null) throw new ArgumentNullException(nameof(baseSource));
            if (setup == null) throw new ArgumentNullException(nameof(setup));

            // A null package, as a Standard match gets from PackageOf, leaves the choice of source
            // to ContentSources.ForGameType.
            ContentDatabase content = LoadContent(ContentSources.ForGameType(baseSource, PackageOf(setup)), log);
            ArenaJson arena = content.Arenas.Get(setup.ArenaId)
                ?? throw new InvalidOperationException($"arena '{setup.ArenaId}' is not in the content");
            ContentIndex index = ContentIndex.Build(content, null);

            // The match must hold Content and Arena before BuildSimulation runs, because
            // BuildSimulation reads both from it.
            var match = new LoadedMatch
            {
                Content = content,
                Arena = arena,
                Wire = new MatchWire(setup.MatchSerial, QuantTable.Build(arena, content), index,
                    setup.EventWindow, null, setup.CustomMode),
                AimBounds = Grow(arena.Bounds, 1600f),
            };

            BuildSimulation(match, setup);
            return match;
        }

        /// <summary>The verified package a custom match carries: a nonzero hash means the match needs the
        /// package, whose bytes must agree with that hash.</summary>
        public static PackageSnapshot PackageOf(MatchSetup setup)
        {
            var has = setup.PackageArchive != null && setup.PackageArchive.Length > 0;
            // A zero hash marks a Standard match, which must not carry an archive; a null or empty
            // archive both count as none.
            if (setup.PackageHash.IsZero)
            {
                if (has) throw new InvalidOperationException("a Standard match came with a package");
                return null;
            }
            if (!has) throw new InvalidOperationException($"the match of game type {setup.PackageHash.Short} came without its package");

            var problems = new List<string>();
            // Only the first three problems go into the message, so the text stays short however
            // many the reader reports.
            PackageSnapshot snapshot = PackageSnapshot.FromArchive(setup.PackageArchive, PackageLimits.Protocol, problems, false)
                ?? throw new InvalidOperationException(
                    "the game type's package doesn't read: " + string.Join("; ", problems.Take(3)));
            // The bytes must hash to the room's value, so a package that reads but differs is
            // still refused.
            if (snapshot.Hash != setup.PackageHash)
            {
                throw new InvalidOperationException($"the package is {snapshot.Hash.Short}, not the room's {setup.PackageHash.Short}");
            }
            return snapshot;
        }

        private static ContentDatabase LoadContent(IContentSource source, ILuaLog log)
        {
            // Without a log, a DebugLuaLog takes its place.
            var db = ContentDatabase.Load(new ContentLoadOptions { Source = source, Mode = ContentLoadMode.Full, Log = log ?? new DebugLuaLog() });
            // A Lua fault is checked before the report, so it surfaces as LuaLoadFaultException
            // rather than the general InvalidOperationException.
            if (db.Lua != null && db.Lua.Health.Faulted)
            {
                throw new LuaLoadFaultException($"{db.Lua.Health.Fault}");
            }
            if (!db.Report.IsUsable)
            {
                // Only error-severity issues are named, at most three of them.
                throw new InvalidOperationException($"the content of {source.Label} has errors: "
                    + string.Join("; ", db.Report.Issues.Where(i => i.Severity == IssueSeverity.Error).Take(3)));
            }
            return db;
        }

        private static void BuildSimulation(LoadedMatch match, MatchSetup setup)
        {
            ContentDatabase content = match.Content;
            var world = new WorldConfig { BaseSizeMultiplier = content.BaseSizeMultiplier, Bounds = match.Arena.Bounds };
            match.Sim = content.CreateSimulation(world, RulesOf(content, setup), setup.Seed);
            try
            {
                // The human players' save files ride the setup.
                if (setup.KeepsSaves)
                {
                    // Bots and players whose Saves is null are not seeded; with KeepsSaves off the
                    // simulation's Saves is left as it was.
                    var saves = new MatchSaves();
                    foreach (var p in setup.Roster)
                    {
                        if (!p.IsBot && p.Saves != null) saves.Seed(p.PlayerId, p.Saves);
                    }
                    match.Sim.Match.Saves = saves;
                }

                match.Sim.Match.SpawnPoints.AddRange(match.Arena.BuildSpawnPoints());
                ArenaObjects.Spawn(match.Sim.World, match.Arena, content.Lua);
                // The scan comes after ArenaObjects.Spawn, so the objects just spawned can be in
                // it.
                match.LevelObjects = LevelObjectIds(match.Sim.World);

                foreach (var p in setup.Roster) AddPlayer(match, p);
            }
            catch
            {
                // A throw mid-build must not leave the simulation open.
                content.EndSimulation(match.Sim);
                throw;
            }
        }

        /// <summary>
        /// The rules the match plays: a copy of the setup's rules, and for a Custom match the mode it names,
        /// looked up in the content. An absent mode is an error.
        /// </summary>
        private static MatchRules RulesOf(ContentDatabase content, MatchSetup setup)
        {
            // The rules are copied field by field, so setting Custom below never changes the
            // setup's own rules; null rules give a default MatchRules.
            MatchRules local = setup.Rules ?? new MatchRules();
            var rules = new MatchRules
            {
                Type = local.Type,
                RespawnTicks = local.RespawnTicks,
                ScoreToWin = local.ScoreToWin,
                Lives = local.Lives,
                Competitive = local.Competitive,
                Mode = local.Mode,
            };
            // Custom is set only for a Custom match; any other type returns with Custom unset.
            if (rules.Type != MatchType.Custom) return rules;

            rules.Custom = content.GetMode(setup.CustomMode)
                ?? throw new InvalidOperationException(
                    $"mode '{setup.CustomMode}' is not in the content");
            return rules;
        }

        private static int[] LevelObjectIds(World world)
        {
            var ids = new List<int>();
            // Ids are counted up from 1, and the scan stops at the first id that is not a
            // level-object Actor, so only an unbroken run from 1 is collected.
            for (int id = 1; world.Find(id) is Actor a && a.IsLevelObject; id++) ids.Add(id);
            return ids.ToArray();
        }

        public static void AddPlayer(LoadedMatch match, in RosterPlayer player)
        {
            ContentDatabase content = match.Content;
            // A null or empty class id makes the player an observer, who plays the spectator class
            // on Team.Black.
            bool observer = string.IsNullOrEmpty(player.ClassId);
            string classId = observer ? SpectatorClass(content) : player.ClassId;
            // The class is checked before the player joins the simulation, so an unknown class
            // throws without adding anyone.
            if (content.GetFighter(classId) == null)
            {
                throw new InvalidOperationException($"class '{classId}' of player {player.PlayerId} is not in the content");
            }
            match.Sim.Match.AddPlayer(player.PlayerId, player.Name, classId,
                observer ? Team.Black : player.Team, player.IsBot);
            if (player.IsBot)
            {
                // Brains are keyed by player id, so a repeated id replaces the earlier brain.
                match.Bots[player.PlayerId] = content.Bots.Create(BotSkill.Default, player.BotSeed);
            }
        }

        /// <summary>The class a player without a chosen class plays as.</summary>
        public static string SpectatorClass(ContentDatabase content)
        {
            return content.SpectatorClassId;
        }

        private static Rect Grow(Rect r, float margin)
        {
            return Rect.MinMaxRect(r.xMin - margin, r.yMin - margin, r.xMax + margin, r.yMax + margin);
        }
    }
}
