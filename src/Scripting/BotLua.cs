/*
 * BotLua is the object a Lua bot script drives. Its properties expose the bot's self, target,
 * tracked enemies and allies, noticed threats, skill and style as Lua tables or cached userdata
 * views, and its methods write into the bot's Intent or query its senses. One instance is kept per
 * PlayerBot in ScriptState. Entity views are cached per entity so a script sees the same userdata
 * across ticks, and BeginTick prunes dead entries every 300 ticks. Plans have two stages: run only
 * records a pending name, function and args, while PlanCo holds the plan once it has started.
 */
using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using UnityEngine;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    // The `b` global a bot script holds while its fighter plays: what to do, for how long. One per bot;
    // plans and memory are reset when the fighter is (re)born.
    public sealed class BotLua
    {
        /// <summary>
        /// Caches the userdata for each entity, so the same fighter or actor is the same Lua value
        /// across calls.
        /// </summary>
        readonly Dictionary<Entity, DynValue> views = new Dictionary<Entity, DynValue>();
        /// <summary>
        /// Reused buffer that TrackList passes to Bot.Enemies or Bot.Allies.
        /// </summary>
        readonly List<BotTrack> scratch = new List<BotTrack>();
        /// <summary>
        /// Collects dead keys in BeginTick, because the dictionary cannot be changed while it is
        /// being enumerated.
        /// </summary>
        readonly List<Entity> dead = new List<Entity>();
        readonly BotWorldView worldView;
        DynValue boxed, worldBoxed;
        Table enemyTable, allyTable, threatTable, skillTable;
        /// <summary>
        /// A tick stamp of -1 forces each per-tick cache to be built on its first read. pruneAt
        /// starts at 0, so the first BeginTick at tick 0 or later prunes.
        /// </summary>
        int enemyTick = -1, allyTick = -1, threatTick = -1, pruneAt;

        internal readonly BotLibrary Library;
        internal readonly PlayerBot Bot;

        // The plan being played, and the one waiting to start.
        internal string PlanName, PendingName;
        internal DynValue PlanCo, PendingFn, PlanArgs, PendingArgs;
        internal bool PlanStarted, HasPending;
        // Whether the plan in place, or the one pending, was started while defending.
        internal bool PlanDefends, PendingDefends, InDefend;
        /// <summary>
        /// ResetForFighter sets NextThink to the current tick plus the skill's reaction ticks and
        /// clears ErrorUntil.
        /// </summary>
        internal int NextThink, ErrorUntil, PlanRanTick = -1;
        // The last threat offered to this fighter's plans - identity, so re-noticing the same one is not another
        // decision, and another threat is.
        internal Actor OfferedActor;
        internal Fighter OfferedOwner;
        /// <summary>
        /// Backs vars, and is replaced with a fresh table on each rebirth.
        /// </summary>
        internal Table VarsTable;

        BotLua(PlayerBot bot, BotLibrary library)
        {
            Bot = bot;
            Library = library;
            worldView = new BotWorldView(this);
        }

        /// <summary>
        /// The bot's existing state is reused only if it was built for the same library. Otherwise
        /// a new instance replaces it, and its cached views and plans are dropped.
        /// </summary>
        internal static BotLua For(PlayerBot bot, BotLibrary library)
        {
            var lua = bot.ScriptState as BotLua;
            if (lua != null && lua.Library == library) return lua;
            lua = new BotLua(bot, library);
            bot.ScriptState = lua;
            return lua;
        }

        /// <summary>
        /// Created on first use and then reused, so each script call gets the same userdata.
        /// </summary>
        [MoonSharpHidden]
        public DynValue Boxed => boxed ?? (boxed = UserData.Create(this));

        /// <summary>
        /// True while a plan is running or one is queued.
        /// </summary>
        internal bool Planning => PlanCo != null || HasPending;

        internal void BeginTick()
        {
            // Pruning happens at most once per 300 ticks. For example, with pruneAt at 300, ticks
            // up to 299 return here, and tick 300 prunes and moves pruneAt to 600.
            if (Bot.Tick < pruneAt) return;
            pruneAt = Bot.Tick + 300;
            dead.Clear();
            foreach (var kv in views) if (kv.Key.IsDead) dead.Add(kv.Key);
            for (var i = 0; i < dead.Count; i++) views.Remove(dead[i]);
        }

        // A fighter has no memory: a new body, a new mind, and the first decision waits for the skill's reaction.
        internal void ResetForFighter()
        {
            // EndPlan leaves the pending plan alone, so HasPending is cleared separately.
            EndPlan();
            HasPending = false;
            VarsTable = Library.Host.NewTable();
            // For example, a fighter born at tick 1000 with 12 reaction ticks has NextThink set to
            // 1012.
            NextThink = Bot.Tick + Bot.Skill.ReactionTicks;
            ErrorUntil = 0;
            OfferedActor = null;
            OfferedOwner = null;
        }

        internal void EndPlan()
        {
            PlanCo = null;
            PlanName = null;
            PlanArgs = null;
            PlanStarted = false;
            PlanDefends = false;
        }

        // Whether a threat is new to this fighter's plans; the same one offered again is not.
        internal bool Offer(BotThreat th)
        {
            // When there is an actor, identity is its reference. Without one, the threat matches
            // only if no actor was offered last time and the owner is the same reference, and two
            // null owners count as the same.
            var same = th.Actor != null ? ReferenceEquals(th.Actor, OfferedActor) : OfferedActor == null && ReferenceEquals(th.Owner, OfferedOwner);
            if (same) return false;
            OfferedActor = th.Actor;
            OfferedOwner = th.Owner;
            return true;
        }

        [MoonSharpHidden]
        public DynValue View(Entity e)
        {
            // A null entity maps to Lua nil.
            if (e == null) return DynValue.Nil;
            DynValue v;
            if (views.TryGetValue(e, out v)) return v;
            var f = e as Fighter;
            // Fighters get a BotFighterView, and every other entity is cast to Actor and gets a
            // BotActorView.
            v = f != null ? UserData.Create(new BotFighterView(f, this)) : UserData.Create(new BotActorView((Actor)e, this));
            views[e] = v;
            return v;
        }

        /// <summary>
        /// A null filter matches every actor; otherwise the def id (ignoring case) or a tag has to
        /// match.
        /// </summary>
        static bool Matches(Actor a, string idOrTag) => idOrTag == null
            || string.Equals(a.Def.Id, idOrTag, StringComparison.OrdinalIgnoreCase) || a.HasTag(idOrTag);

        /// <summary>
        /// Builds a 1-based Lua table of a fighter's live and then pending actors, leaving out dead
        /// ones. The bot's own fighter sees all of its actors, and another fighter's are listed
        /// only while visible.
        /// </summary>
        internal Table ActorList(Fighter f, string idOrTag)
        {
            var t = Library.Host.NewTable();
            var own = f == Bot.Self;
            // n is shared by both loops, so pending actors follow live ones without gaps.
            var n = 1;
            var live = f.OwnedActors;
            for (var i = 0; i < live.Count; i++)
            {
                var a = live[i];
                if (a.IsDead || (!own && !a.IsVisible) || !Matches(a, idOrTag)) continue;
                t.Set(n++, View(a));
            }
            var pending = f.PendingActors;
            for (var i = 0; i < pending.Count; i++)
            {
                var a = pending[i];
                if (a.IsDead || (!own && !a.IsVisible) || !Matches(a, idOrTag)) continue;
                t.Set(n++, View(a));
            }
            return t;
        }

        /// <summary>
        /// Lists visible, not dead actors that this bot's fighter has seen within radius, taken
        /// from level objects and from each fighter's live and pending actors, nearest first.
        /// </summary>
        internal Table ActorsNear(Vector2 center, float radius, string idOrTag)
        {
            var found = new List<(float D, Actor A)>();
            // Distances are compared squared, and a radius of float.MaxValue or more is capped at
            // float.MaxValue instead of being squared.
            var r2 = radius >= float.MaxValue ? float.MaxValue : radius * radius;
            void Consider(Actor a)
            {
                if (a.IsDead || !a.IsVisible || !a.SeenBy(Bot.Self) || !Matches(a, idOrTag)) return;
                var d = (a.Position - center).sqrMagnitude;
                if (d <= r2) found.Add((d, a));
            }
            foreach (var a in Bot.World.LevelObjects) Consider(a);
            foreach (var f in Bot.World.Fighters)
            {
                var live = f.OwnedActors;
                for (var i = 0; i < live.Count; i++) Consider(live[i]);
                var pending = f.PendingActors;
                for (var i = 0; i < pending.Count; i++) Consider(pending[i]);
            }
            // Sorting by squared distance gives the same order as sorting by true distance.
            found.Sort((x, y) => x.D.CompareTo(y.D));
            var t = Library.Host.NewTable();
            for (var i = 0; i < found.Count; i++) t.Set(i + 1, View(found[i].A));
            return t;
        }

        /// <summary>
        /// Returns views of the tracked enemies or allies in the order the bot's track list gives
        /// them.
        /// </summary>
        Table TrackList(bool enemies)
        {
            if (enemies) Bot.Enemies(scratch); else Bot.Allies(scratch);
            var t = Library.Host.NewTable();
            for (var i = 0; i < scratch.Count; i++) t.Set(i + 1, View(scratch[i].Fighter));
            return t;
        }

        /// <summary>
        /// Builds a fresh Lua table on each call; the threats property is what caches the whole
        /// list once per tick.
        /// </summary>
        internal DynValue ThreatValue(BotThreat th)
        {
            var t = Library.Host.NewTable();
            t["kind"] = th.Kind;
            t["x"] = th.Position.x;
            t["y"] = th.Position.y;
            t["vx"] = th.Velocity.x;
            t["vy"] = th.Velocity.y;
            // Line threats use their line direction, and other threats use their velocity
            // direction through NormalizeOrZero.
            var dir = th.Line ? th.LineDirection : SimMath.NormalizeOrZero(th.Velocity);
            t["dirX"] = dir.x;
            t["dirY"] = dir.y;
            t["eta"] = th.Eta;
            t["miss"] = th.Miss;
            t["damage"] = th.Damage;
            t["weight"] = th.Weight;
            t["zone"] = th.Zone;
            t["line"] = th.Line;
            t["telegraph"] = th.Telegraph;
            t["faceAway"] = th.FaceAway;
            t["lasting"] = th.Lasting;
            t["fromAlly"] = th.FromAlly;
            // projectile is true exactly when the threat is neither a zone nor a line.
            t["projectile"] = !th.Zone && !th.Line;
            // Who is threatening: a zone standing on them, a projectile from the fighter who fired it. Unset on the
            // level's own zones and lines - nobody's hand on the controls.
            if (th.Owner != null) { t["owner"] = View(th.Owner); t["fromX"] = th.Owner.Position.x; t["fromY"] = th.Owner.Position.y; }
            else { t["fromX"] = th.Position.x; t["fromY"] = th.Position.y; }
            if (th.Actor != null) t["actor"] = View(th.Actor);
            // The source point is a line's origin, or a zone's owner, or otherwise the threat's
            // own position.
            var toward = (th.Line ? th.LineOrigin : th.Owner != null && th.Zone ? th.Owner.Position : th.Position) - Bot.Self.Position;
            // True when the source lies less than 90 degrees either side of the fighter's
            // rotation. A source straight ahead gives a delta of 0 and is true, one directly
            // behind gives about pi and is false, and one exactly at the fighter's position is
            // false.
            t["fromFront"] = toward != Vector2.zero && Mathf.Abs(SimMath.AngleDelta(Bot.Self.Rotation, SimMath.Angle(toward))) < (float)Math.PI / 2f;
            return DynValue.NewTable(t);
        }

        public DynValue me => View(Bot.Self);
        /// <summary>
        /// Nil when the bot has no target.
        /// </summary>
        public DynValue target => Bot.Target != null ? View(Bot.Target.Fighter) : DynValue.Nil;

        /// <summary>
        /// Rebuilt at most once per tick, so reads within the same tick return the same table,
        /// including anything a script wrote into it.
        /// </summary>
        public Table enemies { get { if (enemyTick != Bot.Tick) { enemyTick = Bot.Tick; enemyTable = TrackList(true); } return enemyTable; } }
        public Table allies { get { if (allyTick != Bot.Tick) { allyTick = Bot.Tick; allyTable = TrackList(false); } return allyTable; } }

        public Table threats
        {
            get
            {
                if (threatTick != Bot.Tick)
                {
                    threatTick = Bot.Tick;
                    threatTable = Library.Host.NewTable();
                    var n = 1;
                    var list = Bot.Senses.Threats;
                    for (var i = 0; i < list.Count; i++)
                        if (list[i].Noticed(Bot.Tick, Bot.Skill.ReactionTicks)) threatTable.Set(n++, ThreatValue(list[i]));
                }
                return threatTable;
            }
        }

        // The first threat noticed this tick, or nil.
        public DynValue threat { get { var t = threats; return t.Length > 0 ? t.Get(1) : DynValue.Nil; } }

        /// <summary>
        /// Boxed once on first read and then reused.
        /// </summary>
        public DynValue world => worldBoxed ?? (worldBoxed = UserData.Create(worldView));
        public int tick => Bot.Tick;
        /// <summary>
        /// The Mode enum name in lower case, so a value named Attack reads as attack.
        /// </summary>
        public string mode => Bot.Mode.ToString().ToLowerInvariant();
        /// <summary>
        /// Created on first read if no fighter reset has made one yet.
        /// </summary>
        public Table vars => VarsTable ?? (VarsTable = Library.Host.NewTable());
        public DynValue planName => PlanName != null ? DynValue.NewString(PlanName) : DynValue.Nil;

        public Table skill
        {
            get
            {
                // Built once for the life of this object, so later changes to Bot.Skill or
                // Personality do not show up here.
                if (skillTable != null) return skillTable;
                var s = Bot.Skill;
                skillTable = Library.Host.NewTable();
                skillTable["name"] = s.Name;
                skillTable["level"] = s.Level;
                skillTable["reaction"] = s.ReactionTicks;
                skillTable["think"] = s.ThinkTicks;
                skillTable["aimError"] = s.AimError;
                skillTable["lead"] = s.LeadAccuracy;
                skillTable["dodge"] = s.DodgeChance;
                skillTable["mistakes"] = s.Mistakes;
                // Adds skill and personality aggression and clamps the sum to 0..1. For example,
                // 0.8 + 0.3 gives 1, and 0.2 - 0.5 gives 0.
                skillTable["aggression"] = Mathf.Clamp01(s.Aggression + Bot.Personality.Aggression);
                skillTable["patience"] = Bot.Personality.Patience;
                return skillTable;
            }
        }

        public Table style
        {
            get
            {
                // Unlike skill, this builds a new table on every read.
                var s = Bot.Style;
                var t = Library.Host.NewTable();
                t["range"] = s.Range;
                t["minRange"] = s.MinRange;
                t["maxRange"] = s.MaxRange;
                t["strafe"] = s.Strafe;
                t["reach"] = s.Reach;
                t["melee"] = s.Melee;
                t["lead"] = s.Lead;
                return t;
            }
        }

        // ----------------------------------------------------------------------
        //  Senses that are not tracks - and must therefore say when they go stale.
        // ----------------------------------------------------------------------

        // Whether the fighter has been struck within the last `ticks` (default 30).
        public bool hurt(int ticks = 30) => Bot.Tick - Bot.LastHurtTick <= ticks;

        // The last fighter to hurt this one, if it has done so recently and is still seen - else nil.
        public DynValue attacker(int ticks = 60)
        {
            // Nil when no one has hurt the fighter or the last hurt is too old. For example, hurt
            // at tick 500 and asked at 570 with ticks 60 gives 70 > 60, so nil.
            var a = Bot.LastHurtByFighter;
            if (a == null || Bot.Tick - Bot.LastHurtTick > ticks) return DynValue.Nil;
            var tr = Bot.Senses.Track(a);
            // The attacker also needs a visible track and must be neither dead nor a ghost.
            return tr != null && tr.Visible && !a.IsDead && !a.IsGhost ? View(a) : DynValue.Nil;
        }

        // ----------------------------------------------------------------------
        //  Action
        // ----------------------------------------------------------------------

        public void press(int action) => Bot.Intent.Action = action;
        /// <summary>
        /// allyInLine prefers this aim point when it is called without a point.
        /// </summary>
        public void aimAt(float x, float y) { Bot.Intent.HasAim = true; Bot.Intent.Aim = new Vector2(x, y); }
        /// <summary>
        /// Same as aimAt, with SnapAim also set.
        /// </summary>
        public void snapAim(float x, float y) { aimAt(x, y); Bot.Intent.SnapAim = true; }

        // Aim at the lead point of the target, given the projectile speed (and optional windup).
        public void aimLead(float speed, float delay = 0f)
        {
            // Without a target, the aim is left unchanged.
            if (Bot.Target == null) return;
            var q = Bot.Lead(Bot.Target, speed, delay);
            aimAt(q.x, q.y);
        }

        /// <summary>
        /// moveDir and moveTo share MoveVector, and Move says whether it holds a direction or a
        /// point.
        /// </summary>
        public void moveDir(float dx, float dy) { Bot.Intent.Move = BotMoveMode.Direction; Bot.Intent.MoveVector = new Vector2(dx, dy); }
        public void moveTo(float x, float y) { Bot.Intent.Move = BotMoveMode.Point; Bot.Intent.MoveVector = new Vector2(x, y); }
        /// <summary>
        /// Points from (x, y) to the fighter and is not normalized, so its length is the distance.
        /// </summary>
        public void moveAway(float x, float y) => moveDir(Bot.Self.Position.x - x, Bot.Self.Position.y - y);
        public void stop() => Bot.Intent.Move = BotMoveMode.Stop;
        // Ask the controller to hold this range.
        public void keepRange(float range) => Bot.Intent.Range = range;
        // Decline the dodge this tick: hold the course and let it land.
        public void commit() => Bot.Intent.NoDodge = true;

        // Steer this fighter's own trade-offs. Keys: range, minRange, maxRange, strafe, lead.
        public void setStyle(Table t)
        {
            // Only keys that hold numbers change a field, and missing or non-number keys keep the
            // current value. Reach and melee cannot be set here.
            var s = Bot.Style;
            s.Range = Num(t, "range", s.Range);
            s.MinRange = Num(t, "minRange", s.MinRange);
            s.MaxRange = Num(t, "maxRange", s.MaxRange);
            s.Strafe = Num(t, "strafe", s.Strafe);
            s.Lead = Num(t, "lead", s.Lead);
        }

        internal static float Num(Table t, string key, float fallback)
        {
            var v = t.Get(key);
            // Lua numbers are doubles and are narrowed to float here.
            return v.Type == DataType.Number ? (float)v.Number : fallback;
        }

        /// <summary>
        /// A nil view is ignored.
        /// </summary>
        public void setTarget(BotFighterView view, int ticks = 0) { if (view != null) Bot.ForceTarget(view.Fighter, ticks); }
        public void clearTarget() => Bot.ClearForcedTarget();

        // Start a named plan: fn(b, args) yields on each move/wait until its turn ends.
        public void run(string name, DynValue fn, DynValue args = null)
        {
            StartPlan(name, fn, args);
        }

        void StartPlan(string name, DynValue fn, DynValue args)
        {
            // Raises a Lua runtime error in the calling script when fn is not a function.
            if (fn == null || fn.Type != DataType.Function) throw new ScriptRuntimeException("b:run(name, fn, args) needs a function");
            // Replaces any earlier pending plan but leaves the running one alone. A nil name
            // becomes plan.
            PendingName = name ?? "plan";
            PendingFn = fn;
            PendingArgs = args ?? DynValue.Nil;
            // Records whether this run call came while defending.
            PendingDefends = InDefend;
            HasPending = true;
        }

        /// <summary>
        /// Drops both the pending plan and the running one.
        /// </summary>
        public void cancelPlan() { HasPending = false; EndPlan(); }
        /// <summary>
        /// With a name, returns true if the running or the pending plan has that name; without one,
        /// returns whether anything is running or pending.
        /// </summary>
        public bool planning(string name = null) => name != null ? PlanName == name || HasPending && PendingName == name : Planning;
        /// <summary>
        /// True while defending, or while a plan that started during defence is still running.
        /// </summary>
        public bool defending => InDefend || PlanCo != null && PlanDefends;

        // ----------------------------------------------------------------------
        //  Queries
        // ----------------------------------------------------------------------

        public DynValue lead(BotFighterView t, float speed, float delay = 0f)
        {
            var tr = t != null ? Bot.Senses.Track(t.Fighter) : null;
            // With no track for the view, returns the view's current position, or 0,0 when the
            // view is nil.
            if (tr == null) return DynValue.NewTuple(DynValue.NewNumber(t?.x ?? 0f), DynValue.NewNumber(t?.y ?? 0f));
            var q = Bot.Lead(tr, speed, delay);
            return DynValue.NewTuple(DynValue.NewNumber(q.x), DynValue.NewNumber(q.y));
        }

        public bool clearShot(float x, float y, float width = 6f) => Bot.ClearShot(new Vector2(x, y), width);

        // An ally in the line of fire. Width defaults to 24, reach to 0; without a point, the aim, the target
        // or the cursor is used.
        public DynValue allyInLine(float x = float.NaN, float y = float.NaN, float width = float.NaN, float reach = float.NaN)
        {
            // NaN marks an argument the script omitted, since a float default cannot be left
            // unset.
            var w = float.IsNaN(width) ? 24f : width;
            var r = float.IsNaN(reach) ? 0f : reach;
            Fighter f;
            if (!float.IsNaN(x) && !float.IsNaN(y)) f = Bot.AllyInLine(new Vector2(x, y), w, r);
            else
            {
                // Tries the current aim first, then the target's position, and falls back to the
                // cursor if neither finds an ally.
                f = Bot.Intent.HasAim ? Bot.AllyInLine(Bot.Intent.Aim, w, r)
                    : Bot.Target != null ? Bot.AllyInLine(Bot.Target.Position, w, r)
                    : null;
                f = f ?? Bot.AllyInLine(Bot.Self.Cursor, w, r);
            }
            return f != null ? View(f) : DynValue.Nil;
        }

        public DynValue allyNear(float x, float y, float radius)
        {
            var f = Bot.AllyNear(new Vector2(x, y), radius);
            return f != null ? View(f) : DynValue.Nil;
        }

        public float wallDistance(float x = float.NaN, float y = float.NaN)
            => Bot.WallDistance(float.IsNaN(x) ? Bot.Self.Position : new Vector2(x, y));

        public float dangerAt(float x, float y) => Bot.DangerAt(new Vector2(x, y));

        public DynValue escapePoint(float distance)
        {
            var p = Bot.EscapePoint(distance);
            return DynValue.NewTuple(DynValue.NewNumber(p.x), DynValue.NewNumber(p.y));
        }

        /// <summary>
        /// Passes b + 1 as the upper bound, so random(1, 6) calls Range(1, 7).
        /// </summary>
        public int random(int a, int b) => Bot.Random.Range(a, b + 1);
        public float randomFloat() => Bot.Random.Value();
        /// <summary>
        /// Compares the draw against p with a strict less-than.
        /// </summary>
        public bool chance(float p) => Bot.Random.Value() < p;

        /// <summary>
        /// Prefixes the message with the fighter's name and def id, both of which come out blank
        /// when Self is null.
        /// </summary>
        public void log(string msg) { var l = Library.Host.Log; l.Info($"[Bot {Bot.Self?.Name} {Bot.Self?.Def.Id}] {msg}"); }

        public override string ToString() => "bot:" + Bot.Self?.Name;
    }
}
