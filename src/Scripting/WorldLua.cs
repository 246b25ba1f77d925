using MoonSharp.Interpreter;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Scripting
{
    /// <summary>Lua's `gm`: the arena and the match the script runs in.</summary>
    public sealed class WorldLua
    {
        readonly LuaHost host;
        readonly World world;
        /// <summary>
        /// Reused by the area queries so that they allocate no list each call; its contents are
        /// only valid during one call.
        /// </summary>
        readonly System.Collections.Generic.List<Entity> scratch = new System.Collections.Generic.List<Entity>();

        internal WorldLua(LuaHost host, World world) { this.host = host; this.world = world; }

        public int tick => world.Tick;
        /// <summary>The world's harmless flag.</summary>
        public bool harmless => world.Harmless;

        public float minX => world.Config.Bounds.xMin;
        public float minY => world.Config.Bounds.yMin;
        public float maxX => world.Config.Bounds.xMax;
        public float maxY => world.Config.Bounds.yMax;

        /// <summary>The match's base size multiplier.</summary>
        public float baseSize => world.Config.BaseSizeMultiplier;

        /// <summary>The match's gametype: a custom gametype's id, else the built-in mode's key.</summary>
        public string matchType => world.MatchType == MatchType.Custom && world.CustomMode != null
            ? world.CustomMode.Id : MatchModes.Key(world.MatchType);

        /// <summary>`mode` inside a custom gametype's scripts; nil anywhere else.</summary>
        public DynValue mode => world.Mode == WorldMode.Authoritative ? ModeLua.Of(world.Match, host) : DynValue.Nil;

        /// <summary>Whether the match's mode is an objective mode.</summary>
        public bool objectiveMode => MatchModes.IsObjective(world.MatchType);
        public bool mountsAllowed => world.MountsAllowed;

        /// <summary>The match's current phase: "lobby", "roundStart", "fighting", "roundOver",
        /// "gameOver" or "win".</summary>
        public string matchState => StateName(world.MatchState);

        internal static string StateName(MatchState state) => state switch
        {
            MatchState.Lobby => "lobby",
            MatchState.RoundStart => "roundStart",
            MatchState.RoundOver => "roundOver",
            MatchState.GameOver => "gameOver",
            MatchState.Win => "win",
            _ => "fighting",
        };

        public int attackers => (int)world.Attackers;
        public int waveTicks => world.RespawnWaveTicks;
        public int nextWave => world.TicksToNextWave;

        /// <summary>True only for the authoritative world.</summary>
        public bool authoritative => world.Mode == WorldMode.Authoritative;

        public void addScore(int team, int points = 1) => world.AddScore((Team)team, points);

        /// <summary>
        /// max is inclusive for the script, so one is added for a draw whose upper bound is
        /// exclusive; random(1, 6) draws 1..6.
        /// </summary>
        public int random(int min, int max) => host.DrawRange(min, max + 1);
        public float randomFloat() => host.DrawValue();
        public bool chance() => host.DrawChance();

        public DynValue find(int id) => EntityLua.Box(world.Find(id));

        public Table fighters()
        {
            var t = host.NewTable();
            int i = 1;
            foreach (Fighter f in world.Fighters) t.Set(i++, EntityLua.Box(f));
            return t;
        }

        public Table entitiesInRadius(float x, float y, float radius, string tag = null)
        {
            // The results are filtered by tag after the query, and a nil tag keeps everything.
            world.EntitiesInRadius(new Vector2(x, y), radius, scratch);
            var t = host.NewTable();
            int i = 1;
            foreach (Entity e in scratch)
                if (tag == null || e.HasTag(tag)) t.Set(i++, EntityLua.Box(e));
            return t;
        }

        public Table actors(string tag)
        {
            var t = host.NewTable();
            if (string.IsNullOrEmpty(tag)) return t;
            int i = 1;
            // Level objects come first, in their list order; other actors follow, sorted by id so
            // the order is stable from call to call.
            foreach (Actor a in world.LevelObjects) if (!a.IsDead && a.HasTag(tag)) t.Set(i++, EntityLua.Box(a));
            // scratch is cleared here because EntitiesInRadius is not run first to refill it.
            scratch.Clear();
            foreach (Entity e in world.AllEntities())
                if (e is Actor a && !a.IsDead && !a.IsLevelObject && e.HasTag(tag)) scratch.Add(a);
            scratch.Sort((p, q) => p.Id.CompareTo(q.Id));
            foreach (Entity e in scratch) t.Set(i++, EntityLua.Box(e));
            return t;
        }

        public DynValue spawn(string actorId, FighterLua owner, float x, float y, float rot, DynValue args = null)
        {
            ActorDef def = world.Content.GetActor(actorId) ?? throw new ScriptRuntimeException($"unknown actor '{actorId}'");
            return EntityLua.Box(world.Spawn(def, owner?.Fighter, new Vector2(x, y), rot, args == null || args.IsNil() ? null : args));
        }

        public bool overlaps(EntityLua a, EntityLua b) => a != null && b != null && world.Overlaps(a.Entity, b.Entity);

        /// <summary>Put an NPC fighter into the match: `spawnFighter("Greyhound", team, x, y, {skill = "Hard"})`.
        /// Options: `brain = "bot" | "script"` (default "script" when the class has a brain(f) hook,
        /// else "bot") and `skill` (a BotSkill name, default "Medium"). Nil outside the authoritative
        /// world; teams 0-6, and "script" needs the brain hook. Throws on an unknown class.</summary>
        public DynValue spawnFighter(string classId, int team, float x, float y, DynValue opts = null)
            => SpawnNpc(host, world, classId, team, x, y, opts);

        /// <summary>`npcs` / `npcs("Tick")` - this match's living NPCs, optionally one class.</summary>
        public Table npcs(string classId = null) => NpcTable(host, world, classId);

        internal static DynValue SpawnNpc(LuaHost host, World world, string classId, int team, float x, float y, DynValue opts)
        {
            if (world.Mode != WorldMode.Authoritative) return DynValue.Nil;
            FighterDef def = world.Content.GetFighter(classId) ?? throw new ScriptRuntimeException($"unknown class '{classId}'");
            if (team < 0 || team > 6) throw new ScriptRuntimeException($"team {team} is not 0..6");
            // NaN/infinity is not a place.
            if (!SimLimits.IsFinite(x) || !SimLimits.IsFinite(y)) throw new ScriptRuntimeException("spawnFighter: x and y must be numbers");
            // Any opts that is not a table is treated as no options.
            Table t = opts is { Type: DataType.Table } d ? d.Table : null;
            string brainKind = Text(t, "brain");
            bool canScript = def.Behaviour is LuaFighterBehaviour w && w.HasBrain;
            // With no brain given, a class with a brain hook gets the script brain and any other
            // class gets a bot.
            if (brainKind == null) brainKind = canScript ? "script" : "bot";
            BotBrain brain;
            if (brainKind == "script")
            {
                if (!canScript) throw new ScriptRuntimeException($"class '{classId}' has no brain(f) hook");
                brain = new LuaNpcBrain((LuaFighterBehaviour)def.Behaviour);
            }
            else if (brainKind == "bot")
            {
                // The seed is masked to a non-negative int, so a high bit never makes it negative.
                brain = world.Content is ContentDatabase cd
                    ? cd.Bots?.Create(BotSkill.Find(Text(t, "skill") ?? "Medium") ?? BotSkill.Medium, (int)world.Random.NextUInt() & int.MaxValue)
                    : null;
            }
            else throw new ScriptRuntimeException($"spawnFighter: brain must be 'script' or 'bot', not '{brainKind}'");
            var b = world.Config.Bounds;
            // Position is clamped and not refused, but NaN was already rejected above, because
            // Clamp does not remove it.
            Vector2 at = new Vector2(Mathf.Clamp(x, b.xMin, b.xMax), Mathf.Clamp(y, b.yMin, b.yMax));   // never a body outside the arena
            return EntityLua.Box(world.AddNpc(def, (Team)team, at, brain));
        }

        static string Text(Table t, string key)
        {
            if (t == null) return null;
            DynValue v = t.Get(key);
            // A non-string value counts as absent, so `brain = 1` falls back to the default.
            return v.Type == DataType.String ? v.String : null;
        }

        internal static Table NpcTable(LuaHost host, World world, string classId)
        {
            var tb = host.NewTable();
            int n = 1;
            foreach (Fighter f in world.Npcs)
                if (!f.IsDead && (classId == null || f.Def.Id == classId)) tb.Set(n++, EntityLua.Box(f));
            return tb;
        }

        // - Movement: the navigation grid, so a script can route around walls.

        readonly System.Collections.Generic.List<Vector2> waypoints = new System.Collections.Generic.List<Vector2>();

        /// <summary>`gm.path(fromX, fromY, toX, toY [, radius])` - a route between two points as a
        /// list of `{x=, y=}` waypoints ending at the target. With no grid, or a clear line, it is the
        /// target alone; nil when no route is found. `radius` defaults to 16, clamped to 1..200.</summary>
        public DynValue path(float fromX, float fromY, float toX, float toY, float radius = 16f)
        {
            if (!SimLimits.IsFinite(fromX) || !SimLimits.IsFinite(fromY) || !SimLimits.IsFinite(toX) || !SimLimits.IsFinite(toY)) return DynValue.Nil;
            var from = new Vector2(fromX, fromY);
            var to = new Vector2(toX, toY);
            // Grids are chosen by clearance radius; a non-finite radius falls back to 16 before
            // the 1..200 clamp.
            NavGrid g = world.Navigation.Grid(Mathf.Clamp(SimLimits.IsFinite(radius) ? radius : 16f, 1f, 200f));
            // A straight sight line is a one-step route.
            var t = host.NewTable();
            // A clear line skips the search and returns the target alone.
            if (g == null || g.LineOpen(from, to, 1))
            {
                t.Set(1, Point(to));
                return DynValue.NewTable(t);
            }
            // Returns nil when no route exists, as opposed to an empty table.
            if (!g.FindPath(from, to, waypoints)) return DynValue.Nil;
            int i = 1;
            foreach (Vector2 p in waypoints) t.Set(i++, Point(p));
            // An empty result still gets the target appended, so a found route is never empty.
            if (waypoints.Count == 0 || waypoints[waypoints.Count - 1] != to) t.Set(i, Point(to));   // always end at the target itself
            return DynValue.NewTable(t);
        }

        /// <summary>`gm.lineOpen(fromX, fromY, toX, toY [, radius])` - the same clearance test the
        /// route search uses; true where there is no grid.</summary>
        public bool lineOpen(float fromX, float fromY, float toX, float toY, float radius = 16f)
        {
            if (!SimLimits.IsFinite(fromX) || !SimLimits.IsFinite(fromY) || !SimLimits.IsFinite(toX) || !SimLimits.IsFinite(toY)) return false;
            NavGrid g = world.Navigation.Grid(Mathf.Clamp(SimLimits.IsFinite(radius) ? radius : 16f, 1f, 200f));
            return g == null || g.LineOpen(new Vector2(fromX, fromY), new Vector2(toX, toY), 1);
        }

        DynValue Point(Vector2 p)
        {
            var t = host.NewTable();
            t.Set("x", DynValue.NewNumber(p.x));
            t.Set("y", DynValue.NewNumber(p.y));
            return DynValue.NewTable(t);
        }

        /// <summary>Places sound and effects in the match's events.</summary>
        public void sound(string id, float pitchDelta = 0f, float volumeScale = 1f)
            => world.Events.Sound(id, pitchDelta, volumeScale, default);

        public void effect(string id, float x, float y, float rot = 0f, float scale = 1f, int team = 0)
            => world.Events.Effect(id, new Vector2(x, y), rot, scale, (Team)team, 0);
    }
}
