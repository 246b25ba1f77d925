using System;
using MoonSharp.Interpreter;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Scripting
{
    /// <summary>The script-side view of any <see cref="Entity"/>: positioning, sight flags,
    /// statuses, per-entity Lua variables and procedure hooks.
    /// Fighters and actors both surface through this — <c>kind</c> is "fighter"/"actor", and
    /// the fighter-only methods (perform, actions, health…) are on <see cref="FighterLua"/>.
    /// Hooks resolve against the behaviour behind the entity.</summary>
    public abstract class EntityLua
    {
        protected readonly Entity entity;
        DynValue boxed;

        protected EntityLua(Entity entity)
        {
            this.entity = entity;
        }

        [MoonSharpHidden]
        public Entity Entity => entity;

        [MoonSharpHidden]
        public DynValue Boxed => boxed ?? (boxed = UserData.Create(this));

        [MoonSharpHidden]
        public static EntityLua Wrap(Entity e)
        {
            if (e == null) return null;
            // Wrappers are memoised on the entity, so each entity has one wrapper and one boxed
            // userdata, and Lua sees the same handle every time.
            if (e.ScriptHandle is EntityLua existing) return existing;
            // Fighters get a FighterLua and every other entity is cast to Actor; an entity that is
            // neither throws here.
            var w = e is Fighter f ? (EntityLua)new FighterLua(f) : new ActorLua((Actor)e);
            e.ScriptHandle = w;
            return w;
        }

        [MoonSharpHidden]
        public static DynValue Box(Entity e)
        {
            // A null entity becomes Lua nil, so scripts can test owner or spawn results directly.
            return e != null ? Wrap(e).Boxed : DynValue.Nil;
        }

        protected World World => entity.World;

        /// <summary>Tags the entity with <paramref name="cause"/> when a script running in
        /// another entity's context changes it. Only in a full world that reports external
        /// causes; changes made in the entity's own context, by its owner or by something
        /// the owner owns are not tagged, while level objects always tag.</summary>
        [MoonSharpHidden]
        protected void External(ExtCause cause)
        {
            var w = entity.World;
            // Only a full simulation that reports external causes records tags; other modes return
            // before anything is read.
            if (w == null || w.Mode != WorldMode.Authoritative || !w.ReportsExternalCauses) return;
            var ctx = w.Events.ContextId;
            // A context id of 0 means no script context is running. A context equal to our own id
            // is the entity changing itself; neither is tagged.
            if (ctx == 0 || ctx == entity.Id) return; // our own atom's work (or no atom at all)
            // A fighter counts as its own owner; an actor uses its owner fighter. An unowned actor
            // is never tagged.
            var owner = entity as Fighter ?? entity.Owner;
            if (owner == null) return;
            var root = w.Find(ctx);
            // Work done by the owner, by anything the owner owns, or by a level object is not
            // tagged. An unknown context entity is not tagged either.
            if (root == null || root == owner || root.Owner == owner
                || (root is Actor ra && ra.IsLevelObject)) return;
            // Causes are OR-ed in, so several external changes in one tick accumulate as flags.
            entity.ExtCause |= cause;
        }

        // ---- identity / ownership ----
        public int id => entity.Id;
        public string defId => entity.Definition.Id;
        /// <summary>"fighter" or "actor" / isFighter / isActor.</summary>
        public string kind => entity.IsFighter ? "fighter" : "actor";
        public bool isFighter => entity.IsFighter;
        public bool isActor => !entity.IsFighter;
        public bool hasTag(string tag) { return entity.HasTag(tag); }
        /// <summary>The team as an int, not the Team enum.</summary>
        public int team => (int)entity.Team;
        /// <summary>The spawn-time team.</summary>
        public int firstTeam => (int)entity.FirstTeam;
        public void setTeam(int t)
        {
            // The cause is tagged before the team changes, while Friendly checks still see the old
            // team. The int is cast straight to Team with no range check.
            External(ExtCause.Ownership);
            entity.Team = (Team)t;
        }
        public bool sameTeam(EntityLua other)
        {
            // A nil other gives false rather than an error.
            return other != null && other.entity.Team == entity.Team;
        }
        public bool isFoe(EntityLua other)
        {
            // Friendliness is decided by the world, not just by team equality, so it can differ
            // from sameTeam.
            return other != null && !World.Friendly(entity, other.entity);
        }
        /// <summary>The owning fighter, or nil for an unowned actor.</summary>
        public DynValue owner => Box(entity.Owner);
        public bool isOwnedBy(EntityLua f)
        {
            return f != null && entity.Owner == f.entity;
        }
        /// <summary>Per-entity Lua variables: state that belongs to *this* instance rather
        /// than to whoever runs the hook. Created on first use.</summary>
        public Table vars
        {
            get
            {
                // The table is created lazily on the world's Lua host and stored on the entity, so
                // it lives as long as the entity.
                if (entity.ScriptState is Table t) return t;
                t = LuaHost.Of(World).NewTable();
                entity.ScriptState = t;
                return t;
            }
        }

        // ---- spatial ----
        public float x
        {
            get { return entity.Position.x; }
            // Sets the field in place, which only works because Position is a field; the cause is
            // tagged after the write.
            set { entity.Position.x = value; External(ExtCause.Pos); }
        }
        public float y
        {
            get { return entity.Position.y; }
            set { entity.Position.y = value; External(ExtCause.Pos); }
        }
        public float lastX => entity.LastPosition.x;
        public float lastY => entity.LastPosition.y;
        /// <summary>In radians.</summary>
        public float rotation
        {
            get { return entity.Rotation; }
            // Rotation changes are never tagged as external, unlike position.
            set { entity.Rotation = value; }
        }
        public float lastRotation => entity.LastRotation;
        public float spriteSpin
        {
            get { return entity.SpriteSpin; }
            set { entity.SpriteSpin = value; }
        }
        public float visualScale
        {
            get { return entity.VisualScale; }
            set { entity.VisualScale = value; }
        }
        public float visualAlpha
        {
            get { return entity.VisualAlpha; }
            set { entity.VisualAlpha = value; }
        }
        public float tintRed
        {
            get { return entity.TintRed; }
            set { entity.TintRed = value; }
        }
        /// <summary>Full RGBA tint; default white.</summary>
        public void setTint(float r, float g, float b, float a = 1f)
        {
            entity.Tint = new Color(r, g, b, a);
        }
        public void clearTint()
        {
            entity.Tint = Color.white;
        }
        /// <summary>Show a label on this entity for the current tick, in the given colour
        /// (opaque).</summary>
        public void label(string text, float r = 1f, float g = 1f, float b = 1f)
        {
            entity.TickLabel = text;
            entity.TickLabelColor = new Color(r, g, b, 1f);
        }
        /// <summary>Facing as a unit vector, from <see cref="rotation"/>.</summary>
        public float facingX => Mathf.Cos(entity.Rotation);
        /// <summary>
        /// Uses the current rotation, while isBackTurnedTo uses the last rotation. Rotation 0 faces
        /// (1, 0) and π/2 faces (0, 1).
        /// </summary>
        public float facingY => Mathf.Sin(entity.Rotation);

        public void setPosition(float px, float py)
        {
            entity.Position = new Vector2(px, py);
            External(ExtCause.Pos);
        }
        public void move(float dx, float dy)
        {
            entity.Position = entity.Position + new Vector2(dx, dy);
            External(ExtCause.Pos);
        }
        public void face(float px, float py)
        {
            var d = new Vector2(px, py) - entity.Position;
            // Facing your own position has no angle, so the rotation is left unchanged rather than
            // set to an arbitrary value.
            if (d != Vector2.zero) entity.Rotation = SimMath.Angle(d);
        }
        public float distanceTo(EntityLua other)
        {
            // other must not be nil; there is no guard here, unlike sameTeam or overlaps.
            return Vector2.Distance(entity.Position, other.entity.Position);
        }
        public float distanceToPoint(float px, float py)
        {
            return Vector2.Distance(entity.Position, new Vector2(px, py));
        }
        public float angleTo(EntityLua other)
        {
            return SimMath.Angle(other.entity.Position - entity.Position);
        }
        public float angleToPoint(float px, float py)
        {
            return SimMath.Angle(new Vector2(px, py) - entity.Position);
        }
        /// <summary>Whether <paramref name="other"/> lies behind this entity's last facing,
        /// within <paramref name="arc"/>.</summary>
        public bool isBackTurnedTo(EntityLua other, float arc)
        {
            return SimMath.IsBackTurnedTo(entity.Position, entity.LastRotation,
                other.entity.Position, arc);
        }
        public bool overlaps(EntityLua other)
        {
            return other != null && World.Overlaps(entity, other.entity);
        }

        // ---- visuals ----
        public int frameCol
        {
            get { return entity.FrameCol; }
            set { entity.FrameCol = value; }
        }
        public int frameRow
        {
            get { return entity.FrameRow; }
            set { entity.FrameRow = value; }
        }
        public float frameTimer
        {
            get { return entity.FrameTimerMs; }
            set { entity.FrameTimerMs = value; }
        }
        public void setFrame(int col, int row)
        {
            entity.FrameCol = col;
            entity.FrameRow = row;
        }
        /// <summary>
        /// A definition with no sprite is treated as a single-frame 1x1 sheet.
        /// </summary>
        public int sheetCols => entity.Definition.Sprite?.Columns ?? 1;
        public int sheetRows => entity.Definition.Sprite?.Rows ?? 1;

        // ---- geometry ----
        public float sizeMultiplier
        {
            get { return entity.SizeMultiplier; }
            set { entity.SizeMultiplier = value; }
        }
        public float finalSize => entity.FinalSizeMultiplier;
        public float hitBoxResize
        {
            get { return entity.HitBoxResize; }
            set { entity.HitBoxResize = value; }
        }
        /// <summary>Current logical width/length.</summary>
        public float width => entity.Width;
        public float length => entity.Length;
        public float baseWidth
        {
            get { return entity.BaseSize.x; }
            // Setting the base size does not refit the hit box; call refreshHitBox afterwards.
            set { entity.BaseSize.x = value; }
        }
        public float baseLength
        {
            get { return entity.BaseSize.y; }
            set { entity.BaseSize.y = value; }
        }
        /// <summary>Recompute width/length from the multipliers and refit the hit box —
        /// call after changing sizes.</summary>
        public void refreshHitBox()
        {
            // Size has to be recomputed before the hit box is refit, because the hit box reads the
            // new width and length.
            entity.RecomputeSize();
            entity.UpdateHitBox();
        }

        // ---- lifecycle ----
        public bool dead => entity.IsDead;
        /// <summary>
        /// Only sets the flag; no death handling runs here.
        /// </summary>
        public void kill() { entity.IsDead = true; }
        public bool visible
        {
            get { return entity.Visible; }
            set { entity.Visible = value; }
        }
        public bool isVisible => entity.IsVisible;
        /// <summary>Team-wide sight of this entity, and the player it is shown to
        /// (0 = none; negative values clamp to 0).</summary>
        public bool teamSight
        {
            get { return entity.TeamSight; }
            set { entity.TeamSight = value; }
        }
        public int sightPlayer
        {
            get { return entity.SightPlayer; }
            // For example, -3 is stored as 0, meaning no player.
            set { entity.SightPlayer = value < 0 ? 0 : value; }
        }

        // ---- invulnerability / immunity ----
        public bool invulnerable
        {
            get { return entity.Invulnerable; }
            set { entity.Invulnerable = value; }
        }
        public bool isInvulnerable => entity.IsInvulnerable;
        /// <summary>Damage immunity time, in ticks.</summary>
        public int immunityTime
        {
            get { return entity.ImmunityTime; }
            set { entity.ImmunityTime = value; }
        }

        // ---- time ----
        /// <summary>Multiplies per-tick movement. 1 = full speed.</summary>
        public float timeScale
        {
            get { return entity.TimeScale; }
            set { entity.TimeScale = value; External(ExtCause.TimeScale); }
        }
        /// <summary>Compound a multiplier onto the current value.</summary>
        public void scaleTime(float k)
        {
            // Multipliers compound: 0.5 and then 0.5 gives 0.25 of the current scale.
            entity.TimeScale *= k;
            External(ExtCause.TimeScale);
        }

        // ---- locks ----
        public bool canMove => entity.CanMove;
        public bool canAct => entity.CanAct;
        public bool canRotate => entity.CanRotate;
        public void lockThisTick(string what)
        {
            // Tick locks are OR-ed together for this tick only; standing locks live in Locks.
            entity.TickLocks |= ParseLock(what);
        }
        /// <summary>Standing locks kept until cleared.</summary>
        public void setLocked(string what, bool locked)
        {
            var f = ParseLock(what);
            // Clearing "all" removes every standing lock bit, including ones set one by one.
            if (locked) entity.Locks |= f;
            else entity.Locks &= ~f;
        }
        public void hideThisTick()
        {
            entity.TickHidden = true;
        }
        public void invulnerableThisTick()
        {
            entity.TickInvulnerable = true;
        }
        static LockFlags ParseLock(string what)
        {
            switch (what)
            {
                case "move": return LockFlags.Move;
                case "act": return LockFlags.Act;
                case "rotate": return LockFlags.Rotate;
                case "all": return LockFlags.All;
                // Names are case-sensitive; any other string, nil included, raises a script error.
                default: throw new ScriptRuntimeException("unknown lock '" + what + "' (use move/act/rotate/all)");
            }
        }

        // ---- forces ----
        public void addForce(float dx, float dy, float speed, float decay)
        {
            // A zero direction stays zero, so the force gets a speed but no heading.
            entity.AddForce(SimMath.NormalizeOrZero(new Vector2(dx, dy)), speed, decay);
            External(ExtCause.Force);
        }
        public void clearForces()
        {
            entity.Forces.Clear();
            External(ExtCause.Force);
        }
        public int forceCount => entity.Forces.Count;
        public void decayForces(int steps)
        {
            entity.DecayForces(steps);
            External(ExtCause.Force);
        }
        public void ageStatuses(int ticks)
        {
            entity.AgeStatuses(ticks);
            External(ExtCause.Status);
        }

        // ---- body ----
        /// <summary>Collision outline kind: "box", or "circle" for a round body.</summary>
        public string shape
        {
            get { return entity.Shape == ShapeKind.Circle ? "circle" : "box"; }
            set
            {
                // Any value other than the two exact strings raises a script error and leaves the
                // shape unchanged.
                if (value == "circle") entity.Shape = ShapeKind.Circle;
                else if (value == "box") entity.Shape = ShapeKind.Box;
                else throw new ScriptRuntimeException("shape must be \"box\" or \"circle\", got '" + value + "'");
            }
        }

        // ---- statuses ----
        /// <summary>Apply the status def with this id; returns the instance handle.</summary>
        public DynValue applyStatus(string statusId, int ticks, float value = 0f, EntityLua source = null)
        {
            var def = World.Content.GetStatus(statusId);
            if (def == null) throw new ScriptRuntimeException("unknown status '" + statusId + "'");
            // AddStatus may return null, and then the script gets nil. The source is optional.
            var inst = entity.AddStatus(def, source != null ? source.entity : null, ticks, value);
            External(ExtCause.Status);
            return inst != null ? StatusLua.Box(inst) : DynValue.Nil;
        }
        public bool hasStatus(string statusId)
        {
            return entity.HasStatus(statusId);
        }
        public void removeStatus(string statusId)
        {
            entity.RemoveStatus(statusId);
            // Tagged even when the status was not present.
            External(ExtCause.Status);
        }
        /// <summary>Ticks left on the named status (0 = not present).</summary>
        public int statusTime(string statusId)
        {
            return entity.FindStatus(statusId)?.TicksLeft ?? 0;
        }

        // ---- immunity ----
        public void addImmunity(EntityLua other, int ticks)
        {
            // A nil other is ignored.
            if (other != null) entity.AddImmunity(other.entity, ticks);
        }
        public bool isImmuneTo(EntityLua other)
        {
            return other != null && entity.IsImmuneTo(other.entity);
        }

        // ---- interrupts ----
        public void interrupt()
        {
            // The cause is tagged before interrupting, so it is recorded even if the interrupt
            // changes state.
            External(ExtCause.Interrupt);
            entity.Interrupt();
        }
        public void hardInterrupt()
        {
            External(ExtCause.HardInterrupt);
            entity.HardInterrupt();
        }

        // ---- calling behaviour functions ----
        /// <summary>Run a procedure the behind-behaviour defines, if it defines one, with
        /// this entity and up to three args. Returns nil with no behaviour or no procedure.</summary>
        public DynValue call(string fnName, DynValue a = null, DynValue b = null, DynValue c = null)
        {
            // The Lua module comes from the fighter or actor definition's behaviour; a non-Lua
            // behaviour gives a null module.
            var mod = entity is Fighter fighter ? (fighter.Def.Behaviour as LuaFighterBehaviour)?.Module
                : entity is Actor actor ? (actor.Def.Behaviour as LuaActorBehaviour)?.Module : null;
            // The hook is looked up by name; with no module or no function, nil is returned rather
            // than an error.
            var fn = LuaHost.Hook(mod, fnName);
            if (fn == null) return DynValue.Nil;
            // The chunk name "defId.fnName" labels errors. This entity is always the first
            // argument, and missing args become nil.
            return LuaHost.Of(World).Call(fn, entity.Definition.Id + "." + fnName,
                Boxed, a ?? DynValue.Nil, b ?? DynValue.Nil, c ?? DynValue.Nil);
        }
        /// <summary>True if the entity's behaviour defines a procedure of that name.</summary>
        public bool responds(string fnName)
        {
            var mod = entity is Fighter fighter ? (fighter.Def.Behaviour as LuaFighterBehaviour)?.Module
                : entity is Actor actor ? (actor.Def.Behaviour as LuaActorBehaviour)?.Module : null;
            return LuaHost.Hook(mod, fnName) != null;
        }

        // ---- sound / effects ----
        public void sound(string soundId, float pitchDelta = 0f, float volumeScale = 1f)
        {
            World.Events.Sound(soundId, pitchDelta, volumeScale, entity.Position);
        }
        public void effect(string effectId, float ex, float ey, float rot = 0f, float scale = 1f)
        {
            // The effect carries this entity's team and id, but its position comes from the
            // arguments, not from the entity.
            World.Events.Effect(effectId, new Vector2(ex, ey), rot, scale, entity.Team, entity.Id);
        }

        public override string ToString()
        {
            return entity.ToString();
        }
    }
}
