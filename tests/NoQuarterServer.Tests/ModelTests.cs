/*
 * Tests the simulation model directly, without Lua content: the shape collision maths, escaping
 * from solids, the spatial hash, attacks, walls, how each match type scores and ends, the death
 * ring, path finding and determinism. TestContent supplies three definitions by id. NewSim wraps
 * them in a Simulation with 1600 by 1000 bounds and two spawn points. Tests then set inputs, call
 * Step, and check the World, the Match and the events drained after each step.
 */
using System.Collections.Generic;
using System.Linq;
using NoQuarter.Model;
using UnityEngine;
using Xunit;
using MatchType = NoQuarter.Model.MatchType;

namespace NoQuarterServer.Tests
{
    /// <summary>Definitions by id, for worlds built without the Lua content.</summary>
    sealed class TestContent : IContent
    {
        /// <summary>
        /// Only "brawler", "punch" and "wall" exist. The punch lists "fighter" in its third
        /// collision slot and the wall in its second, and the tests show the punch hurting fighters
        /// and the wall stopping them.
        /// </summary>
        public readonly Dictionary<string, FighterDef> Fighters = new Dictionary<string, FighterDef>();
        public readonly Dictionary<string, ActorDef> Actors = new Dictionary<string, ActorDef>();

        public TestContent()
        {
            Fighters["brawler"] = new FighterDef
            {
                Id = "brawler", BaseSize = new Vector2(30f, 30f), Shape = ShapeKind.Circle,
                Collision = new CollisionProfile(new[] { "fighter" }, null, null, null),
            };
            Actors["punch"] = new ActorDef
            {
                Id = "punch", BaseSize = new Vector2(30f, 30f), Shape = ShapeKind.Circle,
                Damage = 30f, Force = 5f, ForceDecay = 1f, ImmunityTime = 10,
                Collision = new CollisionProfile(new[] { "attack" }, null, new[] { "fighter" }, null),
            };
            Actors["wall"] = new ActorDef
            {
                Id = "wall", BaseSize = new Vector2(75f, 300f), Shape = ShapeKind.Box, Solid = true,
                Collision = new CollisionProfile(new[] { "rock" }, new[] { "fighter" }, null, null),
            };
        }

        /// <summary>
        /// Null and unknown ids both give null rather than throwing; no statuses are defined at
        /// all.
        /// </summary>
        public FighterDef GetFighter(string id) => id != null && Fighters.TryGetValue(id, out var d) ? d : null;
        public ActorDef GetActor(string id) => id != null && Actors.TryGetValue(id, out var d) ? d : null;
        public StatusDef GetStatus(string id) => null;
    }

    public class ModelTests
    {
        static Simulation NewSim(MatchRules rules, int seed = 7)
        {
            var config = new WorldConfig { Bounds = new Rect(0f, 0f, 1600f, 1000f) };
            // The seed defaults to 7; the determinism test passes its own seed.
            var sim = new Simulation(new TestContent(), config, rules, seed);
            sim.Match.SpawnPoints.Add(new Vector2(400f, 500f));
            sim.Match.SpawnPoints.Add(new Vector2(500f, 500f));
            return sim;
        }

        static List<SimEvent> Drain(Simulation sim)
        {
            var events = new List<SimEvent>();
            // Returns the events queued since the previous drain, so each call sees only the steps
            // run after the last one.
            sim.DrainEvents(events);
            return events;
        }

        [Fact]
        public void Collision_pushes_the_mover_out_along_the_shallowest_axis()
        {
            var a = new HitShape { Kind = ShapeKind.Box, Center = new Vector2(9f, 0f), HalfWidth = 5f, HalfLength = 5f };
            var b = new HitShape { Kind = ShapeKind.Box, Center = Vector2.zero, HalfWidth = 5f, HalfLength = 5f };
            // Two 10 by 10 boxes with centres 9 apart overlap by 1 on x and by 10 on y. The
            // shallower x axis wins, with a normal of +1 x, pointing from b towards a.
            Assert.True(Collision.Intersect(in a, in b, out var normal, out var depth));
            Assert.Equal(1f, depth, 3);
            Assert.Equal(1f, normal.x, 3);

            // A circle centre inside a box leaves through the nearest face.
            var c = new HitShape { Kind = ShapeKind.Circle, Center = new Vector2(0f, 4f), HalfWidth = 2f };
            var wide = new HitShape { Kind = ShapeKind.Box, Center = Vector2.zero, HalfWidth = 10f, HalfLength = 5f };
            // The centre at y 4 is 1 below the box's top face at 5. Adding the radius of 2 gives a
            // depth of 3, out through +y.
            Assert.True(Collision.Intersect(in c, in wide, out normal, out depth));
            Assert.Equal(1f, normal.y, 3);
            Assert.Equal(3f, depth, 3);

            var far = new HitShape { Kind = ShapeKind.Circle, Center = new Vector2(20f, 0f), HalfWidth = 2f };
            // The circle's edge at x 18 is 8 clear of the box's right face at 10.
            Assert.False(Collision.Overlaps(in far, in wide));
        }

        [Fact]
        public void SolidEscape_finds_the_nearest_clear_point_and_leaves_free_bodies_alone()
        {
            // The wall spans x 80 to 120 and y -100 to 300, and the body at x 110 with radius 10
            // is inside it. The right face is the nearest way out.
            var wall = new HitShape { Kind = ShapeKind.Box, Center = new Vector2(100f, 100f), HalfWidth = 20f, HalfLength = 200f };
            var solids = new List<HitShape> { wall };
            var body = new HitShape { Kind = ShapeKind.Circle, Center = new Vector2(110f, 100f), HalfWidth = 10f };
            var escape = new SolidEscape();
            Assert.True(escape.TryEscape(in body, solids, new Rect(0f, 0f, 1000f, 1000f), out var to));
            // Out through the right face: 120 plus the radius plus the margin.
            Assert.Equal(131f, to.x, 2);
            Assert.Equal(100f, to.y, 2);
            var moved = body;
            moved.Center = to;
            Assert.False(Collision.Overlaps(in moved, in wall));

            var free = new HitShape { Kind = ShapeKind.Circle, Center = new Vector2(300f, 100f), HalfWidth = 10f };
            // A body that touches no solid gets false, with no escape point to use.
            Assert.False(escape.TryEscape(in free, solids, new Rect(0f, 0f, 1000f, 1000f), out _));
        }

        [Fact]
        public void SpatialHash_queries_return_neighbours_once_and_large_entities_everywhere()
        {
            var world = new World(new TestContent(), new WorldConfig(), 1, WorldMode.Authoritative);
            var def = world.Content.GetFighter("brawler");
            var a = world.AddFighter(def, Team.Red, 1, "a", new Vector2(100f, 100f));
            var b = world.AddFighter(def, Team.Blue, 2, "b", new Vector2(130f, 100f));
            var far = world.AddFighter(def, Team.Blue, 3, "c", new Vector2(900f, 900f));
            // 50-unit cells over the default config's bounds.
            var hash = new SpatialHash(50f, world.Config.Bounds);
            foreach (var e in new Entity[] { a, b, far }) hash.Register(e);

            var found = new List<Entity>();
            // b's centre is 30 from a's and its edge is inside a's reach, while far is some 1,100
            // units away. The Distinct check catches a body found twice through several shared
            // cells.
            hash.QueryNearby(a, found);
            Assert.Contains(b, found);
            Assert.DoesNotContain(far, found);
            Assert.Equal(found.Count, found.Distinct().Count());

            hash.QueryRect(new Vector2(880f, 880f), new Vector2(920f, 920f), found);
            // The list ends holding exactly far, so QueryRect replaces the earlier results rather
            // than adding to them.
            Assert.Equal(new Entity[] { far }, found);

            // A body spanning more than 256 cells sits in the large set and still answers every query.
            var huge = world.AddFighter(def, Team.Red, 4, "huge", new Vector2(500f, 500f));
            // At 900 by 900, the body spans about 18 cells per side, some 324 cells in all, past
            // the 256 the comment above mentions.
            huge.BaseSize = new Vector2(900f, 900f);
            huge.RecomputeSize();
            huge.UpdateHitBox();
            hash.Register(huge);
            hash.QueryRect(new Vector2(880f, 880f), new Vector2(920f, 920f), found);
            Assert.Contains(huge, found);
            Assert.Contains(far, found);
        }

        [Fact]
        public void An_attack_hurts_pushes_and_then_respects_immunity()
        {
            var sim = NewSim(new MatchRules { Type = MatchType.Free });
            var red = sim.Match.AddPlayer(1, "red", "brawler", Team.Red).Fighter;
            var blue = sim.Match.AddPlayer(2, "blue", "brawler", Team.Blue).Fighter;
            // The punch spawns on blue's position with red as owner and waits in red's
            // PendingActors until the next step.
            var punch = sim.World.Spawn(sim.World.Content.GetActor("punch"), red, blue.Position, 0f, null);
            Assert.Contains(punch, red.PendingActors);

            sim.Step();
            // One step applies the punch's 30 damage, one knock-back force and blue's last hit by
            // player, and queues one Hit event carrying that 30.
            Assert.Equal(blue.MaxHealth - 30f, blue.Health);
            Assert.Single(blue.Forces);
            Assert.Equal(red.PlayerId, blue.LastHitByPlayer);
            var hit = Assert.Single(Drain(sim), e => e.Type == SimEventType.Hit);
            Assert.Equal(blue.Id, hit.TargetId);
            Assert.Equal(30f, hit.A);

            float x = blue.Position.x;
            sim.Step();
            // Knock-back moves the target; the actor's immunity keeps it from hitting again.
            Assert.True(blue.Position.x > x);
            Assert.Equal(blue.MaxHealth - 30f, blue.Health);

            // Teammates only hurt each other under friendly fire, at its percent.
            var rules = new MatchRules { Type = MatchType.Free };
            rules.Mode.FriendlyFire = 1;
            rules.Mode.FriendlyFirePercent = 50;
            sim = NewSim(rules);
            red = sim.Match.AddPlayer(1, "red", "brawler", Team.Red).Fighter;
            var mate = sim.Match.AddPlayer(2, "mate", "brawler", Team.Red).Fighter;
            sim.World.Spawn(sim.World.Content.GetActor("punch"), red, mate.Position, 0f, null);
            sim.Step();
            Assert.Equal(mate.MaxHealth - 15f, mate.Health);
            Assert.Equal(red.MaxHealth, red.Health);
        }

        [Fact]
        public void Solids_stop_walkers_and_free_a_body_caught_inside()
        {
            var sim = NewSim(new MatchRules { Type = MatchType.Free });
            var wall = sim.World.Spawn(sim.World.Content.GetActor("wall"), null, new Vector2(600f, 500f), 0f, null);
            // An actor spawned with no owner counts as a level object.
            Assert.True(wall.IsLevelObject);
            var f = sim.Match.AddPlayer(1, "walker", "brawler", Team.Red).Fighter;
            // The wall is 75 wide at x 600, so its left face is at 562.5.
            float face = wall.HitBox.Center.x - wall.HitBox.HalfWidth;
            // Sixty ticks of moving right carry the fighter into the wall. Its right edge must end
            // at most 6 short of the face and at most 0.5 past it.
            for (int i = 0; i < 60; i++)
            {
                sim.SetInput(1, new InputFrame { MoveX = 1f, Aim = f.Position, Facing = 0f });
                sim.Step();
            }
            Assert.InRange(f.Position.x + f.HitBox.Radius, face - 6f, face + 0.5f);

            // Twenty right of the wall's centre is inside its 37.5 half-width. Leaving through the
            // right face takes 17.5 plus the radius, against 57.5 plus the radius through the
            // left, so one idle step must push the fighter out to the right.
            f.Position = wall.Position + new Vector2(20f, 0f);
            f.UpdateHitBox();
            sim.SetInput(1, default);
            sim.Step();
            Assert.False(Collision.Overlaps(in f.HitBox, in wall.HitBox));
            Assert.True(f.Position.x > wall.HitBox.Center.x);
        }

        [Fact]
        public void Deathmatch_scores_kills_and_ends_at_the_score_to_win()
        {
            // The first kill scores 1 of the 2 needed. Blue respawns 5 ticks after dying.
            var sim = NewSim(new MatchRules { Type = MatchType.Deathmatch, ScoreToWin = 2, RespawnTicks = 5 });
            var red = sim.Match.AddPlayer(1, "red", "brawler", Team.Red).Fighter;
            var blue = sim.Match.AddPlayer(2, "blue", "brawler", Team.Blue).Fighter;

            blue.TakeDamage(1000f, Team.Red, Vector2.right, red.Id);
            sim.Step();
            Assert.True(blue.IsGhost);
            Assert.Equal(1, sim.Match.Scores[Team.Red]);
            Assert.Equal(MatchState.Fighting, sim.Match.State);
            Assert.Contains(Drain(sim), e => e.Type == SimEventType.FighterDied && e.EntityId == blue.Id);

            // Ten steps is more than the 5 respawn ticks.
            for (int i = 0; i < 10; i++) sim.Step();
            Assert.False(blue.IsGhost);

            // Dying by one's own hit scores for no team.
            red.TakeDamage(1000f, Team.Red, Vector2.right, red.Id);
            sim.Step();
            Assert.True(red.IsGhost);
            Assert.Equal(1, sim.Match.Scores[Team.Red]);

            // Red's second kill reaches ScoreToWin, so the match goes to GameOver. After
            // GameOverTicks plus one more step it must be in Win.
            blue.TakeDamage(1000f, Team.Red, Vector2.right, red.Id);
            sim.Step();
            Assert.Equal(MatchState.GameOver, sim.Match.State);
            Assert.Equal(Team.Red, sim.Match.WinTeam);
            for (int i = 0; i <= Match.GameOverTicks; i++) sim.Step();
            Assert.Equal(MatchState.Win, sim.Match.State);
        }

        [Fact]
        public void Stock_ends_when_one_team_is_left_standing()
        {
            var sim = NewSim(new MatchRules { Type = MatchType.Stock, Lives = 1 });
            var red = sim.Match.AddPlayer(1, "red", "brawler", Team.Red).Fighter;
            var blue = sim.Match.AddPlayer(2, "blue", "brawler", Team.Blue).Fighter;
            // With one life, blue is eliminated and taken out of the world. Only Red is left,
            // which ends the match.
            blue.TakeDamage(1000f, Team.Red, Vector2.right, red.Id);
            sim.Step();
            Assert.True(sim.Match.FindPlayer(2).Eliminated);
            Assert.DoesNotContain(blue, sim.World.Fighters);
            Assert.Equal(MatchState.GameOver, sim.Match.State);
            Assert.Equal(Team.Red, sim.Match.WinTeam);
        }

        [Fact]
        public void Custom_objective_points_count_only_while_fighting_and_end_the_round()
        {
            // With ScoreEndsRound set, the first point scored during fighting ends the round.
            var mode = new ModeDef { Id = "grab", ScoreEndsRound = true };
            var sim = NewSim(new MatchRules { Type = MatchType.Custom, Custom = mode, ScoreToWin = 3, Competitive = true });
            sim.Match.AddPlayer(1, "red", "brawler", Team.Red);
            sim.Match.AddPlayer(2, "blue", "brawler", Team.Blue);
            sim.World.AddScore(Team.Red, 1);
            sim.Step();
            Assert.Equal(0, sim.Match.Scores[Team.Red]);          // the lobby discards it

            sim.Match.BeginRounds();
            while (sim.Match.State == MatchState.RoundStart) sim.Step();
            sim.World.AddScore(Team.Red, 1);
            sim.Step();
            Assert.Equal(1, sim.Match.Scores[Team.Red]);
            Assert.Equal(MatchState.RoundOver, sim.Match.State);
        }

        [Fact]
        public void Rounds_with_round_wins_score_the_round_not_the_kill()
        {
            var rules = new MatchRules { Type = MatchType.Rounds, ScoreToWin = 2, Lives = 1, Competitive = true };
            // With RoundWins set and one life each, blue's death ends the round. Red's score of 1
            // comes from that round win.
            rules.Mode.RoundWins = 1;
            var sim = NewSim(rules);
            var red = sim.Match.AddPlayer(1, "red", "brawler", Team.Red).Fighter;
            sim.Match.AddPlayer(2, "blue", "brawler", Team.Blue);
            sim.Match.BeginRounds();
            while (sim.Match.State == MatchState.RoundStart) sim.Step();
            var blue = sim.Match.FindPlayer(2).Fighter;
            blue.TakeDamage(1000f, Team.Red, Vector2.right, red.Id);
            sim.Step();
            Assert.Equal(1, sim.Match.Scores[Team.Red]);
            Assert.Equal(MatchState.RoundOver, sim.Match.State);
        }

        [Fact]
        public void The_death_ring_closes_and_hurts_fighters_outside_it()
        {
            var sim = NewSim(new MatchRules { Type = MatchType.Stock, Lives = 3 });
            // The ring starts at once and closes to a radius of 50 over 60 ticks, dealing 60 per
            // second in hits every 30 ticks. The remaining 30 of the 90 steps leave time for
            // damage to land.
            sim.World.Config.DeathRing = new DeathRingTuning { StartTicks = 0, CloseTicks = 60, MinRadius = 50f, DamagePerSecond = 60f, DamageEveryTicks = 30 };
            var f = sim.Match.AddPlayer(1, "red", "brawler", Team.Red).Fighter;
            sim.Match.AddPlayer(2, "blue", "brawler", Team.Blue);
            for (int i = 0; i < 90; i++) sim.Step();
            Assert.True(sim.World.Ring.Active);
            Assert.Equal(50f, sim.World.Ring.Radius, 3);
            Assert.True(f.Health < f.MaxHealth);
        }

        [Fact]
        public void NavGrid_routes_round_a_wall_that_blocks_the_straight_line()
        {
            var world = new World(new TestContent(), new WorldConfig { Bounds = new Rect(0f, 0f, 1000f, 1000f) }, 1, WorldMode.Authoritative);
            // The 75 by 300 wall spans x 462.5 to 537.5 and y 250 to 550, squarely across the line
            // at y 400.
            world.Spawn(world.Content.GetActor("wall"), null, new Vector2(500f, 400f), 0f, null);
            var grid = world.Navigation.Grid(15f);
            Vector2 from = new Vector2(300f, 400f), to = new Vector2(700f, 400f);
            Assert.False(grid.LineOpen(from, to, NavGrid.Blocked));
            var path = new List<Vector2>();
            Assert.True(grid.FindPath(from, to, path));
            // The path ends exactly on the target and leaves the start point out. The loop below
            // checks each leg from the previous point, beginning at from.
            Assert.Equal(to, path[path.Count - 1]);
            Vector2 at = from;
            foreach (var p in path)
            {
                Assert.True(grid.LineOpen(at, p, NavGrid.Blocked));
                at = p;
            }
            // More than one point means the route bends around the wall instead of going straight.
            Assert.True(path.Count > 1);
        }

        [Fact]
        public void Stepping_from_a_seed_is_deterministic()
        {
            // Both bots and the simulation take the seed, and the rotated wall gives the bots
            // something to route around over 300 ticks. The "R" format writes each float so that
            // it reads back to the same value, so even a tiny drift changes the string.
            string Run(int seed)
            {
                var sim = NewSim(new MatchRules { Type = MatchType.Free }, seed);
                var bots = new Dictionary<int, PlayerBot> { [1] = new PlayerBot(null, BotSkill.Hard, seed), [2] = new PlayerBot(null, BotSkill.Easy, seed + 1) };
                sim.Match.AddPlayer(1, "r", "brawler", Team.Red, true);
                sim.Match.AddPlayer(2, "b", "brawler", Team.Blue, true);
                sim.World.Spawn(sim.World.Content.GetActor("wall"), null, new Vector2(800f, 500f), 0.3f, null);
                for (int t = 0; t < 300; t++)
                {
                    foreach (var kv in bots)
                    {
                        var f = sim.Match.FindPlayer(kv.Key).Fighter;
                        sim.SetInput(kv.Key, kv.Value.Think(f, sim.World));
                    }
                    sim.Step();
                }
                return string.Join(";", sim.World.Fighters.Select(f => $"{f.Position.x:R},{f.Position.y:R},{f.Rotation:R}"));
            }

            Assert.Equal(Run(11), Run(11));
            // A different seed must change the outcome, so the seed really reaches the bots or the
            // simulation.
            Assert.NotEqual(Run(11), Run(12));
        }
    }
}
