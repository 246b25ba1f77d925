/*
 * Exercises a content database's scripts by building simulations directly. First, each playable
 * combatant class is driven solo through a fixed sequence of actions against one dummy of every
 * class. Then whole matches are run with randomised inputs, in chosen arenas and in each packaged
 * custom mode paired with an arena that accepts it. A shared Probe collects deduplicated problems
 * from thrown exceptions, new script errors, non-finite positions, the actor cap and HUD value
 * checks. Every phase stops early once the problem limit is reached or the Lua host faults. Every
 * step is timed through Step, and the times plus the Lua budget peaks are folded into the Result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using GameCommons.Lua;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Scripting
{
    /// <summary>
    /// Runs what the content claims it can do: every class solo for a few seconds, a full
    /// match in every arena and custom mode it works on, with mechanics, hazards and HUDs.
    ///
    /// It builds simulations itself rather than driving the real server, so nothing here
    /// waits on a network or keeps a process around afterwards.
    /// </summary>
    public static class ContentSmokeTest
    {
        /// <summary>
        /// Arenas, when set, replaces the automatic arena choice outright. Seed feeds both the
        /// simulation and the brawl's input randomness, so equal options give the same inputs.
        /// </summary>
        public sealed class Options
        {
            public List<string> Arenas;
            /// <summary>
            /// The long hold of each action in Solo; with 90, each action costs 90 + 45 + 1 + 30 =
            /// 166 ticks, so the nine actions take 1494 ticks per class.
            /// </summary>
            public int HoldTicks = 90;        // ticks each action is held
            public int BrawlTicks = 60 * 30;  // 30 s
            public int Seed = 1;
            /// <summary>
            /// Once Problems reaches this count, Probe.Full turns true, further problems are
            /// dropped and every phase stops at its next check.
            /// </summary>
            public int MaxProblems = 20;
        }

        public sealed class Result
        {
            public readonly List<string> Problems = new List<string>();
            /// <summary>
            /// Only recorded problems decide the outcome; the peaks and tick times below are
            /// reported but never fail the run by themselves.
            /// </summary>
            public bool Passed => Problems.Count == 0;

            // How close the pack comes to its walls
            public long PeakCallInstructions;
            /// <summary>
            /// Both instruction peaks are read from the database's Lua budget once, after all
            /// phases have run.
            /// </summary>
            public long PeakTickInstructions;
            /// <summary>
            /// Highest count of non-fighter entities seen after any single tick, across solo and
            /// brawl runs alike.
            /// </summary>
            public int PeakActors;
            /// <summary>
            /// The 99th-percentile wall time of one step, measured by Step, in milliseconds.
            /// </summary>
            public double P99TickMs;
            /// <summary>
            /// Number of timed steps across every phase, which is also the sample size behind
            /// P99TickMs.
            /// </summary>
            public int Ticks;
        }

        /// <summary>
        /// The phases run in a fixed order: solo classes, then the chosen arenas, then packaged
        /// custom modes. Each loop checks the problem limit and the Lua fault state before starting
        /// its next simulation.
        /// </summary>
        public static Result Run(ContentDatabase db, Options options = null)
        {
            options = options ?? new Options();
            var result = new Result();
            // Without running scripts nothing can be exercised, so this returns a failing result
            // with a single problem before any simulation is built.
            if (!db.RunsLua) { result.Problems.Add("the smoke test needs a Full database"); return result; }

            // Classes are sorted ordinally so solo order, dummy ids and brawl team assignment
            // repeat from run to run.
            var classes = db.Fighters.AllJson.Where(c => c.playable && !c.nonCombatant).Select(c => c.id)
                .OrderBy(id => id, StringComparer.Ordinal).ToList();
            if (classes.Count == 0) { result.Problems.Add("no class can be played"); return result; }

            var tickTimes = new List<double>();
            // The probe snapshots the current script error count, so errors raised before this run
            // are not reported as its own.
            var probe = new Probe(db, result, options.MaxProblems);

            foreach (var classId in classes)
            {
                if (probe.Full) break;
                if (db.Lua.Health.Faulted) break;
                Solo(db, classId, classes, options, probe, tickTimes);
            }

            // Records every brawled (arena, mode) pair, so a custom mode already picked as an
            // arena's default is not brawled a second time in the mode pass.
            var done = new HashSet<(string, RoomMode)>();
            foreach (var arenaId in ArenasFor(db, options))
            {
                if (probe.Full) break;
                if (db.Lua.Health.Faulted) break;
                var arena = db.Arenas.Get(arenaId);
                // Deathmatch is used when the arena supports it or when the id is unknown, in
                // which case Brawl reports the missing arena. Otherwise the arena's default mode
                // is used.
                var mode = arena == null || arena.Supports(MatchType.Deathmatch) ? new RoomMode(MatchType.Deathmatch, null) : RoomModes.Default(db, arena);
                done.Add((arenaId, mode));
                Brawl(db, arenaId, mode, classes, options, probe, tickTimes);
            }

            foreach (var (arenaId, mode) in ModesFor(db))
            {
                if (probe.Full) break;
                if (db.Lua.Health.Faulted) break;
                if (done.Add((arenaId, mode))) Brawl(db, arenaId, mode, classes, options, probe, tickTimes);
            }

            // Goes through Add, so it is dropped if the problem limit was already reached.
            if (db.Lua.Health.Faulted) probe.Add("the scripts were stopped: " + db.Lua.Health.Fault);

            // A clean score on a tick that ended up slow is a pack about to make a real match
            // unplayable, so the wall that decides it is part of the same test.
            result.PeakCallInstructions = db.Lua.Budget.PeakCallInstructions;
            // The peaks are recorded even when the run failed or stopped early.
            result.PeakTickInstructions = db.Lua.Budget.PeakTickInstructions;
            if (tickTimes.Count > 0)
            {
                tickTimes.Sort();
                // With 200 samples the index is (int)(198.0) = 198, the second-slowest tick. With
                // 50 samples it is (int)49.5 = 49, the slowest.
                result.P99TickMs = tickTimes[Math.Min(tickTimes.Count - 1, (int)(tickTimes.Count * 0.99))];
            }
            result.Ticks = tickTimes.Count;
            return result;
        }

        // ---------------------------------------------------------------------------

        static IEnumerable<string> ArenasFor(ContentDatabase db, Options options)
        {
            // An explicit list wins even when it is empty, which skips the first brawl pass
            // entirely.
            if (options.Arenas != null) return options.Arenas;

            // The pack's own arenas, not the ones it happens to shadow
            var fromPack = new List<string>();
            // Each package path "arenas/X.json" yields the id X; for example "arenas/dock.json"
            // gives "dock", and a nested path keeps its subfolder in the id.
            if (db.Package != null)
                foreach (var p in db.Package.Paths)
                    if (p.StartsWith("arenas/", StringComparison.Ordinal) && p.EndsWith(".json", StringComparison.Ordinal))
                        fromPack.Add(p.Substring("arenas/".Length, p.Length - "arenas/".Length - ".json".Length));
            // Only when the pack ships no arena files does this fall back to an arena named
            // "arena", then to the first arena the database holds, then to none.
            if (fromPack.Count > 0) return fromPack;

            if (db.Arenas.Get("arena") != null) return new[] { "arena" };
            var any = db.Arenas.All.FirstOrDefault();
            return any == null ? Array.Empty<string>() : new[] { any.id };
        }

        // Every mode the content defines, in an arena that works with it, driven the same way a
        // standard two-team arena is: deaths, mode labels and its HUD through the same code a
        // match uses. The mode is tested in an arena whose tags it accepts; a mode no arena
        // accepts has nowhere its behaviour is exercised, and is not driven.
        static IEnumerable<(string arenaId, RoomMode mode)> ModesFor(ContentDatabase db)
        {
            // Without a package there are no pack-defined modes, so the custom-mode pass does
            // nothing.
            if (db.Package == null) yield break;
            var ids = new List<string>();
            foreach (var path in db.Package.Paths)
                if (path.StartsWith("modes/", StringComparison.Ordinal) && path.EndsWith(".json", StringComparison.Ordinal))
                    ids.Add(path.Substring("modes/".Length, path.Length - "modes/".Length - ".json".Length));
            // Ordinal order keeps the mode pass repeatable.
            ids.Sort(StringComparer.Ordinal);
            foreach (var modeId in ids)
            {
                // A mode file whose id the database cannot resolve is skipped silently.
                var mode = db.GetMode(modeId);
                if (mode == null) continue;
                // Picks the ordinally first arena that supports this custom mode, so each mode is
                // brawled in exactly one arena.
                var arena = db.Arenas.All.Where(a => a.SupportsCustom(mode.Id))
                    .OrderBy(a => a.id, StringComparer.Ordinal).FirstOrDefault();
                if (arena == null) continue;
                // Yielded lazily, so Run's stop checks apply between modes.
                yield return (arena.id, new RoomMode(MatchType.Custom, mode));
            }
        }

        static Simulation NewSim(ContentDatabase db, ArenaJson arena, MatchRules rules, int seed)
        {
            // With no arena, the world defaults to a 2400 by 1800 rectangle at the origin.
            var bounds = arena?.Bounds ?? new Rect(0, 0, 2400, 1800);
            var sim = db.CreateSimulation(new WorldConfig { BaseSizeMultiplier = db.BaseSizeMultiplier, Bounds = bounds }, rules, seed);
            if (arena != null)
            {
                // Arena spawn points and arena objects are only added when an arena was found.
                sim.Match.SpawnPoints.AddRange(arena.BuildSpawnPoints());
                ArenaObjects.Spawn(sim.World, arena, db.Lua);
            }
            // A ring so nobody spawns on top of the centre box
            if (sim.Match.SpawnPoints.Count == 0)
                for (int i = 0; i < 7; i++)
                {
                    // Seven points evenly spaced on a circle of radius 400 around the centre; for
                    // i = 0 the angle is 0, giving (centre.x, centre.y + 400).
                    float a = i * Mathf.PI * 2f / 7f;
                    sim.Match.SpawnPoints.Add(new Vector2(bounds.center.x + Mathf.Sin(a) * 400, bounds.center.y + Mathf.Cos(a) * 400));
                }
            return sim;
        }

        // ---------------------------------------------------------------------------
        // Solo: each class with each action, dummies around it, for a few seconds

        static void Solo(ContentDatabase db, string classId, List<string> classes, Options options, Probe probe, List<double> tickTimes)
        {
            // Solo always uses the arena named "arena", or else the first one, whatever arenas the
            // pack ships; a null arena still works through NewSim's defaults.
            var arena = db.Arenas.Get("arena") ?? db.Arenas.All.FirstOrDefault();
            var sim = NewSim(db, arena, new MatchRules { Type = MatchType.Free }, options.Seed);
            try
            {
                // The hero is player 1 on Red. The dummies take ids from 100 upwards on Blue, one
                // per playable class, including the hero's own class.
                var player = sim.Match.AddPlayer(1, "hero", classId, Team.Red, false);
                var dummies = new List<MatchPlayer>();
                int dummyId = 100;
                foreach (var other in classes)
                    dummies.Add(sim.Match.AddPlayer(dummyId++, "dummy-" + other, other, Team.Blue, false));
                // A HUD probe is built only when the class has a HUD layout; otherwise HUD checks
                // are skipped for it.
                var hud = db.Huds.TryGetValue(classId, out var layout) ? new HudProbe(classId, layout, player, probe) : null;

                // Action 7 is moved to the end of the list, and it is the only action whose energy
                // is refilled on every tick.
                var actions = new[] { 1, 2, 3, 4, 5, 6, 8, 9, 7 };
                foreach (var action in actions)
                {
                    if (probe.Stop(db)) break;
                    // Each action is held, released for 45 ticks, tapped for a single tick, then
                    // released for 30, so both the held and the one-tick press are exercised.
                    Drive(sim, player, dummies, action, options.HoldTicks, keepEnergy: action == 7, probe, hud, tickTimes);
                    Drive(sim, player, dummies, 0, 45, false, probe, hud, tickTimes);
                    Drive(sim, player, dummies, action, 1, keepEnergy: action == 7, probe, hud, tickTimes);
                    Drive(sim, player, dummies, 0, 30, false, probe, hud, tickTimes);
                }
                // Missing HUD keys are judged once, after all actions, from everything the HUD
                // returned during the run.
                hud?.Report();
            }
            catch (Exception e) { probe.Add($"solo {classId}: {e.GetType().Name}: {e.Message}"); }
            finally { db.EndSimulation(sim); }
        }

        /// <summary>
        /// Runs up to the given number of ticks, rechecking the stop condition before each one. It
        /// aims the hero at the nearest live dummy and keeps the dummies idle and within reach.
        /// </summary>
        static void Drive(Simulation sim, MatchPlayer hero, List<MatchPlayer> dummies, int action, int ticks,
                          bool keepEnergy, Probe probe, HudProbe hud, List<double> tickTimes)
        {
            for (int t = 0; t < ticks && !probe.Stop(probe.Db); t++)
            {
                var me = hero.Fighter;
                if (me != null)
                {
                    // Refilled before input is set, so an energy-hungry action never stalls for
                    // lack of it.
                    if (keepEnergy) me.Energy = me.MaxEnergy;
                    // The nearest live body, so an attack or a pull has something to hit rather than air
                    Fighter nearest = null; float best = float.MaxValue;
                    foreach (var p in dummies)
                    {
                        var f = p.Fighter;
                        if (f == null || f.IsGhost) continue;
                        float d = (f.Position - me.Position).sqrMagnitude;
                        if (d < best) { best = d; nearest = f; }
                    }
                    // With no live dummy, the hero aims 200 units to its right.
                    Vector2 target = nearest != null ? nearest.Position : me.Position + Vector2.right * 200f;
                    // MoveX flips every 40 ticks: ticks 0 to 39 move right, 40 to 79 move left, so
                    // the hero paces rather than running into a wall.
                    sim.SetInput(hero.PlayerId, new InputFrame
                    {
                        MoveX = ((sim.Tick / 40) % 2 == 0) ? 1 : -1,
                        Aim = target,
                        Facing = SimMath.Angle(target - me.Position),
                        Action = action,
                    });
                }
                // A dummy farther than 350 units is moved 5% of the way towards the hero each
                // tick; from 1000 away it ends the tick at 950.
                foreach (var p in dummies)
                    if (p.Fighter != null)
                    {
                        // Close enough that attacks, pulls and flight path lookups have targets
                        if (hero.Fighter != null && Vector2.Distance(p.Fighter.Position, hero.Fighter.Position) > 350f)
                            p.Fighter.Position = Vector2.Lerp(p.Fighter.Position, hero.Fighter.Position, 0.05f);
                        sim.SetInput(p.PlayerId, InputFrame.Idle(p.Fighter.Position, 0));
                    }

                // The HUD is sampled after the step, so it sees the state that tick produced.
                Step(sim, probe, tickTimes);
                hud?.Observe();
            }
        }

        // ---------------------------------------------------------------------------
        // Brawl: a whole match, both teams driving, everything on the arena switched on

        static void Brawl(ContentDatabase db, string arenaId, RoomMode mode, List<string> classes, Options options, Probe probe, List<double> tickTimes)
        {
            // An unknown arena is reported and skipped without building a simulation.
            var arena = db.Arenas.Get(arenaId);
            if (arena == null) { probe.Add($"arena '{arenaId}' is not in the content"); return; }
            // A custom mode with a definition uses that mode's usual score; anything else plays
            // deathmatch to 15. Both respawn after 120 ticks with 2 lives.
            var rules = mode.IsCustom && mode.Custom != null
                ? new MatchRules { Type = MatchType.Custom, Custom = mode.Custom, RespawnTicks = 120, ScoreToWin = MatchModes.UsualScore(MatchType.Custom, mode.Custom), Lives = 2 }
                : new MatchRules { Type = MatchType.Deathmatch, RespawnTicks = 120, ScoreToWin = 15, Lives = 2 };
            var label = rules.Custom != null ? rules.Custom.Id + " on " + arenaId : arenaId;
            var sim = NewSim(db, arena, rules, options.Seed);
            try
            {
                // Seeded from the options, so the random inputs repeat for the same seed.
                var rng = new System.Random(options.Seed);
                var players = new List<MatchPlayer>();
                // One fixed team gives a single team, two give Red and Blue, and any other count
                // uses all four colours.
                var teams = MatchModes.FixedTeams(rules.Type, rules.Custom) switch
                {
                    1 => new[] { Team.Red },
                    2 => new[] { Team.Red, Team.Blue },
                    _ => new[] { Team.Red, Team.Blue, Team.Green, Team.Yellow },
                };
                // Twice the class count, capped at 14, with classes and teams both cycling. With 3
                // classes and two teams this gives 6 players, p0 Red, p1 Blue, p2 Red, and so on.
                for (int i = 0; i < Math.Min(14, classes.Count * 2); i++)
                    players.Add(sim.Match.AddPlayer(i + 1, "p" + i, classes[i % classes.Count], teams[i % teams.Length], true));

                // A mode HUD probe exists only for a custom mode that has a HUD layout.
                var modeHud = rules.Custom != null && db.ModeHuds.TryGetValue(rules.Custom.Id, out var ml) ? new ModeHudProbe(rules.Custom.Id, ml, probe) : null;
                // Per player: the action currently held, and the tick at which a new one is drawn.
                var memory = new Dictionary<int, (int action, int switchAt)>();
                for (int t = 0; t < options.BrawlTicks; t++)
                {
                    // Returning here still runs the finally block, so the simulation is always
                    // ended.
                    if (probe.Stop(db)) return;
                    foreach (var p in players)
                    {
                        var f = p.Fighter;
                        if (f == null) continue;
                        // Energy is refilled every 600 ticks, at t = 0, 600, 1200 and so on.
                        if (t % 600 == 0) f.Energy = f.MaxEnergy;

                        // Varied play rather than one button mashed forever
                        if (!memory.TryGetValue(p.PlayerId, out var m) || m.switchAt <= t)
                        {
                            // Draws an action from 0 to 9, then a quarter of the time forces 0.
                            // The choice is held for 1 to 79 ticks.
                            int action = rng.Next(0, 10);
                            if (rng.NextDouble() < 0.25) action = 0;
                            memory[p.PlayerId] = m = (action, t + rng.Next(1, 80));
                        }

                        // Someone to fight towards, so attacks, abilities, pulls and projectiles get
                        // their decorations exercised rather than swinging at nobody
                        Fighter foe = null; float best = float.MaxValue;
                        // The nearest living combatant on another team; with none left, the player
                        // heads for the arena centre.
                        foreach (var other in sim.World.Fighters)
                        {
                            if (other == f || other.Team == f.Team || other.IsGhost || other.Def.NonCombatant) continue;
                            float d = (other.Position - f.Position).sqrMagnitude;
                            if (d < best) { best = d; foe = other; }
                        }
                        // Each axis moves towards the target when it is more than 60 units away on
                        // that axis, and jitters between -1 and 1 otherwise. The aim is offset by
                        // -40 to 39 units on each axis.
                        var aim = foe != null ? foe.Position : arena.Bounds.center;
                        var to = aim - f.Position;
                        sim.SetInput(p.PlayerId, new InputFrame
                        {
                            MoveX = Mathf.Abs(to.x) > 60f ? Mathf.Sign(to.x) : rng.Next(-1, 2),
                            MoveY = Mathf.Abs(to.y) > 60f ? Mathf.Sign(to.y) : rng.Next(-1, 2),
                            Aim = aim + new Vector2(rng.Next(-40, 40), rng.Next(-40, 40)),
                            Facing = SimMath.Angle(to),
                            Action = m.action,
                        });
                    }
                    Step(sim, probe, tickTimes);

                    // A mode's HUD, the same way it is asked for while a match is on
                    if (modeHud != null && t % 30 == 0)
                    {
                        // Asked first with -1, then once for each team in play, every 30 ticks,
                        // starting at tick 0.
                        modeHud.Observe(sim.Match, -1);
                        foreach (var team in teams) modeHud.Observe(sim.Match, (int)team);
                    }
                }
            }
            catch (Exception e) { probe.Add($"brawl on {label}: {e.GetType().Name}: {e.Message}"); }
            finally { db.EndSimulation(sim); }
        }

        // ---------------------------------------------------------------------------

        static void Step(Simulation sim, Probe probe, List<double> tickTimes)
        {
            // Timing covers BeginTick, the step and EndTick, but not the probe checks that follow.
            var host = probe.Db.Lua;
            var t0 = Stopwatch.GetTimestamp();
            host.BeginTick();
            // An exception out of a step is recorded and the run carries on with the next tick.
            try { sim.Step(); }
            catch (Exception e) { probe.Add($"tick {sim.Tick}: {e.GetType().Name} out of the simulation: {e.Message}"); }
            finally { host.EndTick(); }
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            tickTimes.Add(ms);
            probe.AfterTick(sim);
        }

        /// <summary>
        /// Shared by every phase. It holds the problem list and its limit, turns script error
        /// counts into problems, and checks each tick's entities.
        /// </summary>
        sealed class Probe
        {
            /// <summary>
            /// Counted against non-fighter entities only; reaching it adds a problem naming that
            /// tick.
            /// </summary>
            private const int ActorCap = 1000;

            private readonly Result result;
            private readonly int max;
            private int errorsSeen;
            /// <summary>
            /// Identical messages, compared after truncation, are recorded once.
            /// </summary>
            private readonly HashSet<string> seen = new HashSet<string>();
            /// <summary>
            /// Reused on every tick so draining events does not allocate a new list each time.
            /// </summary>
            private readonly List<SimEvent> drained = new List<SimEvent>();
            public ContentDatabase Db { get; }
            public bool Full => result.Problems.Count >= max;

            public Probe(ContentDatabase db, Result result, int max) { Db = db; this.result = result; this.max = max; errorsSeen = db.Lua.Health.ErrorCount; }
            /// <summary>
            /// True once the problem limit is hit or the Lua host has faulted; every loop checks it
            /// before doing more work.
            /// </summary>
            public bool Stop(ContentDatabase db) => Full || db.Lua.Health.Faulted;

            public void Add(string problem)
            {
                if (Full) return;
                // Messages are cut to 300 characters before deduplication, so two long messages
                // that share their first 300 characters count once.
                if (problem.Length > 300) problem = problem.Substring(0, 300) + "…";
                if (seen.Add(problem)) result.Problems.Add(problem);
            }

            public void AfterTick(Simulation sim)
            {
                var h = Db.Lua.Health;
                // When several errors occur in one tick, only the last one is reported, and the
                // baseline jumps to the current count.
                if (h.ErrorCount > errorsSeen)
                {
                    errorsSeen = h.ErrorCount;
                    Add("script error: " + h.LastError);
                }
                int actors = 0;
                foreach (var e in sim.World.AllEntities())
                {
                    // Fighters are excluded from the actor count but still get the position check.
                    if (!e.IsFighter) actors++;
                    if (float.IsNaN(e.Position.x) || float.IsNaN(e.Position.y) || float.IsInfinity(e.Position.x) || float.IsInfinity(e.Position.y))
                        Add($"{e.Definition.Id} has no valid position at tick {sim.Tick}");
                }
                result.PeakActors = Math.Max(result.PeakActors, actors);
                if (actors >= ActorCap) Add($"the actor cap ({ActorCap}) was reached at tick {sim.Tick}");
                drained.Clear();
                sim.DrainEvents(drained); // fed the way a relay would, or a long match grows the buffer
            }
        }

        // A mode's HUD, asked the way a match asks for it, with every value its layout uses
        // checked for a kind the HUD can show.
        sealed class ModeHudProbe
        {
            private readonly string modeId;
            private readonly Probe probe;
            /// <summary>
            /// Maps each HUD key the layout references to the kind it expects.
            /// </summary>
            private readonly SortedDictionary<string, string> expected;

            public ModeHudProbe(string modeId, ClassHudJson layout, Probe probe) { this.modeId = modeId; this.probe = probe; expected = HudKeys.Referenced(layout); }

            public void Observe(Match match, int team)
            {
                // Nothing is checked when the match has no mode script, or when its HUD state is
                // not a table.
                var behaviour = match.Rules.ModeScript;
                if (behaviour == null) return;
                if (!(behaviour.GetHudState(match, team) is MoonSharp.Interpreter.Table state)) return;
                foreach (var pair in state.Pairs)
                {
                    // Non-string keys, and keys the layout never references, are ignored.
                    if (pair.Key.Type != MoonSharp.Interpreter.DataType.String) continue;
                    if (!expected.TryGetValue(pair.Key.String, out var kind)) continue;
                    var value = pair.Value;
                    string key = pair.Key.String;
                    // The checks form a chain: tables and functions are rejected outright, text
                    // only passes for text and tint keys, and crop numbers must lie within 0 to 1
                    // with a 0.001 tolerance, so 1.0005 passes and 1.01 fails.
                    if (value.Type == MoonSharp.Interpreter.DataType.Table || value.Type == MoonSharp.Interpreter.DataType.Function)
                        probe.Add($"mode {modeId} hud(): '{key}' is a {value.Type.ToString().ToLowerInvariant()}; the HUD reads numbers, true/false and text");
                    else if (value.Type == MoonSharp.Interpreter.DataType.String && kind != "text" && kind != "tint")
                        probe.Add($"mode {modeId} hud(): '{key}' should be a number or true/false");
                    else if (kind == "crop" && value.Type == MoonSharp.Interpreter.DataType.Number && (value.Number < -0.001 || value.Number > 1.001))
                        probe.Add($"mode {modeId} hud(): crop '{key}' = {value.Number:0.###} is outside 0..1");
                }
            }
        }

        // A class's HUD, asked for the way a match asks for it.
        sealed class HudProbe
        {
            private readonly string classId;
            private readonly MatchPlayer player;
            private readonly Probe probe;
            private readonly SortedDictionary<string, string> expected;
            private int samples;
            /// <summary>
            /// Every value type each key has returned across all samples, used by Report to judge
            /// keys that were missing or never numeric.
            /// </summary>
            private readonly Dictionary<string, HashSet<MoonSharp.Interpreter.DataType>> seen = new Dictionary<string, HashSet<MoonSharp.Interpreter.DataType>>();

            public HudProbe(string classId, ClassHudJson layout, MatchPlayer player, Probe probe)
            {
                this.classId = classId;
                this.player = player;
                this.probe = probe;
                expected = HudKeys.Referenced(layout);
                // Tooltip references are checked once, when the probe is built, independently of
                // anything the script returns.
                foreach (var w in layout.widgets ?? Array.Empty<HudWidgetJson>())
                {
                    if (w.tooltip != null && (layout.tooltips == null || !layout.tooltips.ContainsKey(w.tooltip)))
                        probe.Add($"huds/{classId}.json: widget tooltip '{w.tooltip}' has no entry in tooltips");
                }
                // Every ability listed in the layout needs its own tooltip entry.
                foreach (var ability in layout.abilities ?? Array.Empty<string>())
                    if (layout.tooltips == null || !layout.tooltips.ContainsKey(ability))
                        probe.Add($"huds/{classId}.json: ability '{ability}' has no entry in tooltips");
            }

            public void Observe()
            {
                var me = player.Fighter;
                // A tick without a fighter, or whose state is not a table, is not counted as a
                // sample.
                if (me == null || !(me.Def.Behaviour?.GetHudState(me) is MoonSharp.Interpreter.Table state)) return;
                samples++;
                foreach (var pair in state.Pairs)
                {
                    if (pair.Key.Type != MoonSharp.Interpreter.DataType.String) continue;
                    string key = pair.Key.String;
                    if (!seen.TryGetValue(key, out var kinds)) seen[key] = kinds = new HashSet<MoonSharp.Interpreter.DataType>();
                    kinds.Add(pair.Value.Type);
                    // Crop values are range-checked per sample, with the same tolerance the mode
                    // probe uses.
                    if (expected.TryGetValue(key, out var wanted) && wanted == "crop" && pair.Value.Type == MoonSharp.Interpreter.DataType.Number)
                        if (pair.Value.Number < -0.001 || pair.Value.Number > 1.001)
                            probe.Add($"{classId} hud(): crop '{key}' = {pair.Value.Number:0.###} is outside 0..1");
                }
            }

            public void Report()
            {
                // With no samples at all, the HUD was never seen, so nothing can be judged and
                // nothing is reported.
                if (samples == 0) return;
                foreach (var kv in expected)
                {
                    if (!seen.TryGetValue(kv.Key, out var kinds))
                    {
                        probe.Add($"{classId} hud() never returned '{kv.Key}', which huds/{classId}.json uses");
                        continue;
                    }
                    // A "text" or "tint" entry can hold text; the numeric ones have a shape.
                    bool flag = kinds.Contains(MoonSharp.Interpreter.DataType.Boolean) || kinds.Contains(MoonSharp.Interpreter.DataType.Number);
                    if (kv.Value != "text" && kv.Value != "tint" && !flag)
                        probe.Add(classId + " hud(): '" + kv.Key + "' should be a number or true/false");
                }
            }
        }
    }
}
