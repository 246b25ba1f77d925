using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Scripting
{
    /// <summary>One running action or concurrent track of a fighter: either a coroutine
    /// or a phase table with its own state.</summary>
    internal sealed class ActionTrack
    {
        /// <summary>
        /// Phase name that a phased track starts in.
        /// </summary>
        public const string StartPhase = "start";
        public string Name;
        public string ActionName;
        public string Context;
        public DynValue Thread;
        public DynValue StartArgs;
        public bool Exclusive;
        public bool Persistent;
        public bool Started;
        public bool Stopped;
        public Table Phases;
        public Table State;
        public string Phase;
        public int PhaseTicks;
        public bool IsPhased => Phases != null;
        /// <summary>
        /// Starts at -1 so the first update serial, presumably 0 or more, counts as new.
        /// </summary>
        public int LastSerial = -1;
    }

    /// <summary>Script-side view of a fighter: identity, input edges, health/energy/charge,
    /// body control (busy / idle-block / named actions on tracks), actor spawning and
    /// view controls.</summary>
    public sealed class FighterLua : EntityLua
    {
        readonly Fighter fighter;
        internal int UpdateSerial;
        internal readonly List<ActionTrack> Tracks = new List<ActionTrack>();

        /// <summary>Wrappers are memoised per entity in Entity.ScriptHandle.</summary>
        [MoonSharpHidden]
        public Fighter Fighter => fighter;

        [MoonSharpHidden]
        public static FighterLua Of(Fighter f)
        {
            // Safe to cast because Wrap always builds a FighterLua for a Fighter.
            return (FighterLua)EntityLua.Wrap(f);
        }

        LuaFighterBehaviour Behaviour => fighter.Def.Behaviour as LuaFighterBehaviour;

        public FighterLua(Fighter fighter) : base(fighter)
        {
            this.fighter = fighter;
        }

        // ---- identity ----
        /// <summary>The class id — alias of defId from the fighter's side.</summary>
        public string classId => fighter.Def.Id;
        public string name => fighter.Name;
        public int playerId => fighter.PlayerId;
        public bool npc => fighter.IsNpc;

        // ---- resources ----
        public float health
        {
            get { return fighter.Health; }
            set { fighter.Health = value; }
        }
        public float maxHealth
        {
            get { return fighter.MaxHealth; }
            set { fighter.MaxHealth = value; }
        }
        public float healthPercent => fighter.HealthPercent;
        public float energy
        {
            get { return fighter.Energy; }
            set { fighter.Energy = value; }
        }
        public float maxEnergy
        {
            get { return fighter.MaxEnergy; }
            set { fighter.MaxEnergy = value; }
        }
        public float charge
        {
            get { return fighter.Charge; }
            set { fighter.Charge = value; }
        }
        public float maxCharge
        {
            get { return fighter.MaxCharge; }
            set { fighter.MaxCharge = value; }
        }
        public float runSpeed
        {
            get { return fighter.RunSpeed; }
            set { fighter.RunSpeed = value; }
        }
        /// <summary>Outgoing damage scale, and the damage bonus (NaN becomes 1, otherwise
        /// clamped to 0..100).</summary>
        public float damageMultiplier
        {
            get { return fighter.DamageMultiplier; }
            set { fighter.DamageMultiplier = value; }
        }
        public float damageBonus
        {
            get { return fighter.DamageBonus; }
            set
            {
                // NaN maps to 1, not to a clamped value. For example, 250 becomes 100 and -5
                // becomes 0.
                fighter.DamageBonus =
                    float.IsNaN(value) ? 1f : Mathf.Clamp(value, 0f, 100f);
            }
        }
        public int lives
        {
            get { return fighter.Lives; }
            set { fighter.Lives = value; }
        }
        public bool ghost => fighter.IsGhost;
        public int hitTick => fighter.LastHitTick;
        public int lastHitByPlayer => fighter.LastHitByPlayer;
        public bool ult
        {
            get { return fighter.IsUlt; }
            set { fighter.IsUlt = value; }
        }
        public bool ultReady => fighter.UltReady;
        public bool winner => fighter.IsWinner;
        public bool nonCombatant => fighter.Def.NonCombatant;
        public int stunRow => fighter.Def.StunRow;

        // ---- health procedures ----
        /// <summary>Apply damage through the full path; ignored for fighters whose def is
        /// NonCombatant. dir is the direction of the hit.</summary>
        public void takeDamage(float amount, int fromTeam, float dirX = 0f, float dirY = 1f,
            int sourceId = 0)
        {
            // Non-combatants ignore damage silently, with no error.
            if (fighter.Def.NonCombatant) return;
            fighter.TakeDamage(amount, (Team)fromTeam, new Vector2(dirX, dirY), sourceId);
        }
        public void heal(float amount)
        {
            // Capped at MaxHealth. A negative amount lowers health with no lower bound.
            fighter.Health = Mathf.Min(fighter.MaxHealth, fighter.Health + amount);
        }
        /// <summary>Blood along a direction vector, without the kill.</summary>
        public void addBlood(float dirX, float dirY, float power)
        {
            fighter.AddBlood(new Vector2(dirX, dirY), power);
        }

        // ---- input edges ----
        /// <summary>Raw action value this tick.</summary>
        public int action => fighter.Action;
        public int lastAction => fighter.LastAction;
        public bool isPress(int a)
        {
            return fighter.IsPress(a);
        }
        public bool isRelease(int a)
        {
            return fighter.IsRelease(a);
        }
        public bool isHeld(int a)
        {
            // Held means the raw action value equals a, not a bit test.
            return fighter.Action == a;
        }
        /// <summary>Direction the player is aiming.</summary>
        public float aimX => fighter.Cursor.x;
        public float aimY => fighter.Cursor.y;
        /// <summary>Held move axes.</summary>
        public float moveX => fighter.Input.MoveX;
        public float moveY => fighter.Input.MoveY;
        public bool hasAim => fighter.Cursor != Vector2.zero;
        /// <summary>Whether the fighter is under scripted control, settable from procedures.</summary>
        public bool controlled
        {
            get { return fighter.IsControlled; }
            set { fighter.IsControlled = value; }
        }
        /// <summary>Copy <paramref name="other"/>'s raw input onto this fighter.</summary>
        public void copyInputFrom(FighterLua other)
        {
            // A nil other is ignored.
            if (other != null) fighter.RawInput = other.fighter.RawInput;
        }
        /// <summary>The per-tick movement distance.</summary>
        public float speed
        {
            get { return fighter.TickSpeed; }
            set { fighter.TickSpeed = value; }
        }
        public void scaleSpeed(float k)
        {
            // Compounds like scaleTime.
            fighter.TickSpeed *= k;
        }
        public bool busy
        {
            get { return fighter.Busy; }
            set { fighter.Busy = value; }
        }
        public void blockIdle()
        {
            fighter.IdleBlocked = true;
        }
        public bool wasIdle => fighter.WasIdle;

        // ---- named actions ----
        /// <summary>Launch a named action body on a fresh exclusive track, stopping all
        /// exclusive tracks, and mark the fighter busy.</summary>
        public void perform(string actionName, DynValue args = null)
        {
            var fn = Behaviour?.GetAction(actionName);
            // Raises an error when the behaviour has no action of that name, or the fighter has no
            // Lua behaviour.
            if (fn == null)
                throw new ScriptRuntimeException(fighter.Def.Id + " has no action '" + actionName + "'");
            // Old exclusive tracks are only flagged stopped, not removed; the new track is added
            // after them.
            foreach (var t in Tracks)
                if (t.Exclusive) t.Stopped = true;
            Tracks.Add(NewTrack(actionName, actionName, fn, args, exclusive: true, persistent: false));
            // Setting busy is the caller's side; cancelAction clears it.
            fighter.Busy = true;
        }
        /// <summary>The running exclusive body's name, or nil.</summary>
        public DynValue currentAction
        {
            get
            {
                // The first unstopped exclusive track wins; after perform, that is the newest one.
                foreach (var t in Tracks)
                    if (t.Exclusive && !t.Stopped) return DynValue.NewString(t.Name);
                return DynValue.Nil;
            }
        }
        public bool isPerforming(string actionName)
        {
            foreach (var t in Tracks)
                if (t.Exclusive && !t.Stopped && t.Name == actionName) return true;
            return false;
        }
        public void cancelAction()
        {
            foreach (var t in Tracks)
                if (t.Exclusive) t.Stopped = true;
            // Clears busy even if no action was running; concurrent tracks keep running.
            fighter.Busy = false;
        }

        /// <summary>Start a concurrent track. <paramref name="fn"/> is a function, or an
        /// action name (phase-form actions must be started by name). Replaces any running
        /// track of the same name.</summary>
        public void runTrack(string trackName, DynValue fn, bool persistent = false, DynValue args = null)
        {
            string actionName = null;
            if (fn != null && fn.Type == DataType.String)
            {
                actionName = fn.String;
                // An unknown name gives null, which the next check rejects. A phase-form table is
                // accepted only when it arrives by name.
                fn = Behaviour?.GetAction(actionName);
            }
            else if (fn != null && fn.Type == DataType.Table)
                throw new ScriptRuntimeException("runTrack('" + trackName + "'): start a phase-form track by its action's name");
            if (fn == null || (fn.Type != DataType.Function && fn.Type != DataType.Table))
                throw new ScriptRuntimeException("runTrack('" + trackName + "') needs a function or action name");
            // The same-name track is stopped first, so at most one live concurrent track has that
            // name.
            stopTrack(trackName);
            Tracks.Add(NewTrack(trackName, actionName, fn, args, exclusive: false, persistent: persistent));
        }

        public void stopTrack(string trackName)
        {
            foreach (var t in Tracks)
                if (!t.Exclusive && t.Name == trackName) t.Stopped = true;
        }
        public bool isTrackRunning(string trackName)
        {
            foreach (var t in Tracks)
                if (!t.Exclusive && !t.Stopped && t.Name == trackName) return true;
            return false;
        }

        [MoonSharpHidden]
        internal void StopTracks(bool includePersistent)
        {
            foreach (var t in Tracks)
                if (includePersistent || !t.Persistent) t.Stopped = true;
        }

        ActionTrack NewTrack(string name, string actionName, DynValue fn, DynValue args,
            bool exclusive, bool persistent)
        {
            var host = LuaHost.Of(World);
            // A table is a phase table and gets its own State table. A function runs as a
            // coroutine.
            bool phased = fn.Type == DataType.Table;
            return new ActionTrack
            {
                Name = name,
                ActionName = actionName,
                Context = fighter.Def.Id + " action '" + name + "'",
                Thread = phased ? null : host.NewCoroutine(fn),
                Phases = phased ? fn.Table : null,
                State = phased ? host.NewTable() : null,
                StartArgs = args == null || args.IsNil() ? DynValue.Nil : args,
                Exclusive = exclusive,
                Persistent = persistent,
            };
        }

        // ---- actors ----
        /// <summary>Spawn an actor owned by this fighter; returns the handle.</summary>
        public DynValue spawn(string actorId, float px, float py, float rot, DynValue args = null)
        {
            var def = World.Content.GetActor(actorId);
            if (def == null) throw new ScriptRuntimeException("unknown actor '" + actorId + "'");
            // Nil args are passed as null. The spawned actor is owned by this fighter.
            return EntityLua.Box(World.Spawn(def, fighter, new Vector2(px, py), rot,
                args != null && !args.IsNil() ? args : null));
        }
        /// <summary>All live owned actors, optionally filtered by id.</summary>
        public Table actors(string actorId = null)
        {
            var t = LuaHost.Of(World).NewTable();
            int n = 1;
            // Pending actors count too, so a just-spawned actor is seen without a delay.
            foreach (var a in fighter.OwnedActors)
                if (!a.IsDead && (actorId == null || a.Def.Id == actorId)) t.Set(n++, EntityLua.Box(a));
            // Pending actors are listed after owned ones; dead ones are skipped in both lists.
            foreach (var a in fighter.PendingActors)
                if (!a.IsDead && (actorId == null || a.Def.Id == actorId)) t.Set(n++, EntityLua.Box(a));
            return t;
        }

        // ---- view controls (viewer-local) ----
        /// <summary>Emit a named client view flag this tick.</summary>
        public void viewFlag(string flag)
        {
            fighter.TickViewFlags.Add(flag);
        }
        /// <summary>Aim this fighter's view at another fighter; nil clears it.</summary>
        public void setViewTarget(FighterLua target)
        {
            // A nil target stores id 0, which clears the view target.
            fighter.ViewTargetId = target?.Fighter.Id ?? 0;
        }
        /// <summary>Viewer-local sound at this fighter's position.</summary>
        public void localSound(string soundId, float pitchDelta = 0f, float volumeScale = 1f)
        {
            // Pushed with LocalOnly, unlike sound, which goes through Events.Sound.
            World.Events.Push(new SimEvent
            {
                Type = SimEventType.Sound, Id = soundId,
                A = pitchDelta, B = volumeScale,
                Position = fighter.Position, EntityId = fighter.Id,
                LocalOnly = true,
            });
        }

        /// <summary>Camera origin hint: <paramref name="origin"/>'s id; nil clears.</summary>
        public void aimFrom(EntityLua origin)
        {
            // A nil origin stores 0, which clears the hint.
            fighter.AimOriginId = origin?.Entity.Id ?? 0;
        }

        /// <summary>Viewer-local screen flash.</summary>
        public float flash
        {
            get { return fighter.Flash; }
            set { fighter.Flash = value; }
        }
        /// <summary>Whether the client shows a name label / lives pips.</summary>
        public bool showName
        {
            get { return fighter.ShowName; }
            set { fighter.ShowName = value; }
        }
        public bool showLives
        {
            get { return fighter.ShowLives; }
            set { fighter.ShowLives = value; }
        }
    }
}
