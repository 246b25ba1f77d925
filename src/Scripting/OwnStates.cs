/*
 * Snapshots one fighter's predictable state into a serialisable OwnState and restores that
 * snapshot into a prediction world. The snapshot holds the fighter's own fields, statuses, forces,
 * immunities and script variables, its phase-form action tracks, its owned and pending actors, and
 * the nearest moving projectiles of other fighters. Capture does not stop on Lua data it cannot
 * serialise: it keeps the first reason in Unpredictable and carries on. Restore first creates or
 * reuses every entity (the fighter, its actors, the other fighters' projectiles). Only then does
 * it rebuild statuses, forces, immunities, variables and, last, tracks, so that ids stored in them
 * find their entities through world.Find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MoonSharp.Interpreter;
using NoQuarter.Model;

namespace NoQuarter.Scripting
{
    /// Serialised <see cref="OwnState"/>s and the restorer that puts one into a world.
    public static class OwnStates
    {
        /// <summary>Only projectile actors within this distance of the acted fighter are recorded.</summary>
        public const float OthersRadius = 1000f;
        /// <summary>At most this many nearby projectiles are recorded in one state.</summary>
        public const int MaxOthers = 48;

        /// <summary>
        /// Every capture helper shares s.Unpredictable by ref. A reason is written only while the
        /// field is still null, so the state reports the first problem met.
        /// </summary>
        public static OwnState Capture(Fighter f)
        {
            var s = new OwnState { Tick = f.World.Tick, FighterId = f.Id, ClassId = f.Def.Id,
                                   PlayerId = f.PlayerId, Name = f.Name, Fighter = FighterState.Capture(f) };
            // The captured copy carries no owner reference. Restore sets the owner explicitly for
            // the fighter (null) and for each actor.
            s.Fighter.Entity.Owner = null;
            CaptureLists(f, s.Statuses, s.Forces, s.Immunities, ref s.Unpredictable);
            s.Vars = CaptureVars(f.ScriptState, f.Def.Id + ".vars", ref s.Unpredictable);

            foreach (var track in FighterLua.Of(f).Tracks)
            {
                if (track.Stopped) continue;                     // A stopped track is gone
                // A running track that is not phase-form cannot be captured. It marks the state
                // unpredictable, unless a reason is already set, and is left out while the
                // remaining tracks are still recorded.
                if (!track.IsPhased)
                {
                    if (s.Unpredictable == null) s.Unpredictable = track.Context + " is a coroutine";
                    continue;
                }
                // StartArgs are kept only for tracks that have not started yet. RestoreTracks
                // turns the null it gets for a started track back into Nil.
                s.Tracks.Add(new OwnTrack
                {
                    Name = track.Name,
                    ActionName = track.ActionName,
                    Phase = track.Phase,
                    Exclusive = track.Exclusive,
                    Persistent = track.Persistent,
                    Started = track.Started,
                    PhaseTicks = track.PhaseTicks,
                    State = CaptureValue(DynValue.NewTable(track.State), track.Context + " a", ref s.Unpredictable),
                    StartArgs = track.Started ? null : CaptureValue(track.StartArgs, track.Context + " args", ref s.Unpredictable),
                });
            }

            // Owned actors are added before pending ones, each marked with its Pending flag.
            // Restore relies on this list order staying fixed, because it pairs s.Actors[i] with
            // the i-th actor it incarnates.
            foreach (var a in f.OwnedActors)   s.Actors.Add(CaptureActor(a, false, ref s.Unpredictable));
            foreach (var a in f.PendingActors) s.Actors.Add(CaptureActor(a, true, ref s.Unpredictable));
            // Other fighters' projectiles never set Unpredictable. One that cannot be captured is
            // simply left out.
            CaptureOthers(f, s.Others);
            return s;
        }

        /// <summary>The live moving projectiles of other fighters near this one.</summary>
        static void CaptureOthers(Fighter f, List<OwnActor> others)
        {
            // Squared distances avoid a square root. A projectile exactly 1000 units away has d2 =
            // 1,000,000 = r2 and is still included.
            float r2 = OthersRadius * OthersRadius;
            var near = new List<(Actor a, bool pending, float d2)>();
            void Consider(Actor a, bool pending)
            {
                // A candidate must be alive and not tentatively dead. It must not be a level
                // object, must use projectile movement and have an owner, and must be moving at
                // positive speed without following a cursor.
                if (a.IsDead || a.TentativeDead || a.IsLevelObject) return;
                if (a.Def.Movement != MovementMode.Projectile) return;
                if (a.Owner == null) return;
                if (!a.Moving || a.Speed <= 0f || a.FollowCursorRate > 0f) return;
                float d2 = (a.Position - f.Position).sqrMagnitude;
                if (d2 <= r2) near.Add((a, pending, d2));
            }
            foreach (var o in f.World.Fighters)
            {
                if (o == f) continue;
                foreach (var a in o.OwnedActors)   Consider(a, false);
                foreach (var a in o.PendingActors) Consider(a, true);
            }

            // Over the cap, the 48 nearest are kept, with equal distances broken by the lower Id
            // so the choice does not depend on enumeration order. Example: with 50 candidates
            // where the two farthest tie, both of those go. RemoveAll keeps the surviving entries
            // in fighter order, owned before pending, not in distance order.
            if (near.Count > MaxOthers)
            {
                var cut = new HashSet<Actor>(near.OrderBy(n => n.d2).ThenBy(n => n.a.Id).Take(MaxOthers).Select(n => n.a));
                near.RemoveAll(n => !cut.Contains(n.a));
            }
            foreach (var (a, pending, _) in near)
            {
                // Each projectile gets its own reason. One whose Lua data fails to capture is
                // dropped without affecting the rest.
                string reason = null;
                var oa = CaptureActor(a, pending, ref reason);
                if (reason != null) continue;
                // OwnerId is recorded only for other fighters' projectiles. RestoreOthers uses it
                // to find the owner, and skips the projectile if that owner is missing.
                oa.OwnerId = a.Owner.Id;
                others.Add(oa);
            }
        }

        static OwnActor CaptureActor(Actor a, bool pending, ref string unpredictable)
        {
            var oa = new OwnActor { Id = a.Id, DefId = a.Def.Id, Pending = pending, State = ActorState.Capture(a) };
            oa.State.Entity.Owner = null;
            CaptureLists(a, oa.Statuses, oa.Forces, oa.Immunities, ref unpredictable);
            oa.Vars = CaptureVars(a.ScriptState, a.Def.Id + ".vars", ref unpredictable);
            return oa;
        }

        /// <summary>
        /// A missing source is stored as id 0. On restore, a status with id 0 gets a null source,
        /// while an immunity whose source id finds no entity is dropped.
        /// </summary>
        static void CaptureLists(Entity e, List<OwnStatus> statuses, List<ForceState> forces,
                                 List<OwnImmunity> immunities, ref string unpredictable)
        {
            foreach (var s in e.Statuses)
                statuses.Add(new OwnStatus
                {
                    DefId = s.Def.Id, SourceId = s.Source?.Id ?? 0, TicksLeft = s.TicksLeft, Value = s.Value,
                    Vars = CaptureVars(s.ScriptState, s.Def.Id + ".vars", ref unpredictable),
                });
            ForceState.CaptureAll(e, forces);
            foreach (var im in e.Immunities)
                immunities.Add(new OwnImmunity { SourceId = im.Source?.Id ?? 0, TicksLeft = im.TicksLeft });
        }

        /// <summary>
        /// Returns null when the script state is not a Lua table, including when it is null.
        /// RestoreVars turns null back into a cleared ScriptState.
        /// </summary>
        static LuaData CaptureVars(object scriptState, string path, ref string unpredictable)
        {
            if (!(scriptState is Table t)) return null;
            return CaptureValue(DynValue.NewTable(t), path, ref unpredictable);
        }

        static LuaData CaptureValue(DynValue v, string path, ref string unpredictable)
        {
            // The data is returned even when a reason is reported, so a partly capturable value is
            // still stored.
            var data = LuaData.Capture(v, path, out var reason);
            if (reason != null && unpredictable == null) unpredictable = reason;
            return data;
        }

        /// <summary>Restore an own state into a prediction world. The fighter is the one the
        /// session already maintains (soft position correction): if it exists and is of
        /// the same class, it is kept; otherwise it is replaced.</summary>
        public static Fighter Restore(World world, OwnState s)
        {
            // Restoring is only allowed into a prediction world. Any other mode throws before
            // anything is changed.
            if (world.Mode != WorldMode.Prediction)
                throw new InvalidOperationException("an own state is restored into a prediction world");
            var content = world.Content;

            var f = world.Find(s.FighterId) as Fighter;
            // A fighter with the same id is kept only if it is predicted and of the captured
            // class. Otherwise it is removed and a fresh one is adopted.
            if (f != null && (f.Role != EntityRole.Predicted || f.Def.Id != s.ClassId))
            {
                world.RemoveReplica(f.Id);
                f = null;
            }
            if (f == null)
            {
                var def = content.GetFighter(s.ClassId) ?? throw new InvalidOperationException("no class '" + s.ClassId + "'");
                f = world.AdoptFighter(def, s.FighterId, s.PlayerId, s.Name);
            }
            world.SetTick(s.Tick);
            s.Fighter.Restore(f);
            f.Owner = null;

            // Incarnate the actors: reuse one found by id, of the right class, or replace it.
            var existingActors = new Dictionary<int, Actor>();
            // Existing actors are indexed by id and both lists are emptied. The lists are then
            // rebuilt in captured order, and anything left unmatched in the index is dropped
            // afterwards.
            foreach (var a in f.OwnedActors)   existingActors[a.Id] = a;
            foreach (var a in f.PendingActors) existingActors[a.Id] = a;
            f.OwnedActors.Clear();
            f.PendingActors.Clear();

            var live = new List<Actor>(s.Actors.Count);
            foreach (var oa in s.Actors)
            {
                Actor a = null;
                if (existingActors.TryGetValue(oa.Id, out var found))
                {
                    existingActors.Remove(oa.Id);
                    // An actor with the right id but a different definition is dropped and
                    // replaced by a freshly adopted one.
                    if (found.Def.Id == oa.DefId) a = found;
                    else world.DropActor(found);
                }
                if (a == null)
                {
                    // A non-predicted entity holding the id is removed before adopting. Unlike
                    // other fighters' projectiles, an unknown actor definition here throws.
                    if (world.Find(oa.Id) is Entity held && held.Role != EntityRole.Predicted) world.RemoveReplica(oa.Id);
                    var def = content.GetActor(oa.DefId) ?? throw new InvalidOperationException("no actor '" + oa.DefId + "'");
                    a = world.AdoptActor(def, oa.Id, f);
                }
                oa.State.Restore(a);
                a.Owner = f;
                a.IsDead = oa.State.Entity.IsDead;
                (oa.Pending ? f.PendingActors : f.OwnedActors).Add(a);
                live.Add(a);
            }
            foreach (var a in existingActors.Values) world.DropActor(a);
            // Other fighters' projectiles are incarnated before any lists or variables are
            // rebuilt, so statuses and immunities pointing at them can resolve.
            var others = RestoreOthers(world, f, s.Others);

            var script = LuaHost.Of(world).Script;
            RestoreLists(world, f, s.Statuses, s.Forces, s.Immunities, script);
            RestoreVars(f, s.Vars, script, world);
            // Every captured actor yields exactly one live actor, because unknown definitions
            // throw instead of skipping. So live[i] always matches s.Actors[i].
            for (int i = 0; i < live.Count; i++)
            {
                var oa = s.Actors[i];
                RestoreLists(world, live[i], oa.Statuses, oa.Forces, oa.Immunities, script);
                RestoreVars(live[i], oa.Vars, script, world);
            }
            foreach (var (a, oa) in others)
            {
                RestoreLists(world, a, oa.Statuses, oa.Forces, oa.Immunities, script);
                RestoreVars(a, oa.Vars, script, world);
            }
            // Tracks are restored last, after every entity and variable table exists.
            RestoreTracks(f, s, script, world);
            return f;
        }

        /// <summary>Incarnate the recorded other fighters' projectiles inside the prediction
        /// world, reusing one found by id, of the right class and belonging to the right
        /// fighter, or replacing it. Returns them with their states for the follow-up pass.</summary>
        static List<(Actor actor, OwnActor state)> RestoreOthers(World world, Fighter own, List<OwnActor> others)
        {
            // All other fighters' actor lists are emptied. Only recorded projectiles are put back,
            // and every other actor they held is dropped at the end.
            var existing = new Dictionary<int, Actor>();
            foreach (var o in world.Fighters)
            {
                if (o == own) continue;
                foreach (var a in o.OwnedActors)   existing[a.Id] = a;
                foreach (var a in o.PendingActors) existing[a.Id] = a;
                o.OwnedActors.Clear();
                o.PendingActors.Clear();
            }
            var live = new List<(Actor, OwnActor)>(others.Count);
            foreach (var oa in others)
            {
                // Entries whose owner is no longer a fighter in this world, or whose owner is the
                // restored fighter, are skipped.
                if (!(world.Find(oa.OwnerId) is Fighter owner) || owner == own) continue;
                Actor a = null;
                if (existing.TryGetValue(oa.Id, out var found))
                {
                    existing.Remove(oa.Id);
                    if (found.Def.Id == oa.DefId) a = found;
                    else world.DropActor(found);
                }
                if (a == null)
                {
                    if (world.Find(oa.Id) is Entity held && held.Role != EntityRole.Predicted) world.RemoveReplica(oa.Id);
                    // If the id is still held, by a predicted entity that is not one of these
                    // projectiles, the entry is skipped rather than adopted twice.
                    if (world.Find(oa.Id) != null) continue;        // taken by something else in this world
                    var def = world.Content.GetActor(oa.DefId);
                    // An unknown definition skips the projectile instead of throwing.
                    if (def == null) continue;
                    a = world.AdoptActor(def, oa.Id, owner);
                }
                oa.State.Restore(a);
                a.Owner = owner;
                a.IsDead = oa.State.Entity.IsDead;
                (oa.Pending ? owner.PendingActors : owner.OwnedActors).Add(a);
                live.Add((a, oa));
            }
            foreach (var a in existing.Values) world.DropActor(a);
            return live;
        }

        static void RestoreLists(World world, Entity e, List<OwnStatus> statuses, List<ForceState> forces,
                                 List<OwnImmunity> immunities, Script script)
        {
            // Statuses are rebuilt from scratch, and an unknown status definition throws. A source
            // id that no longer resolves leaves Source null.
            e.Statuses.Clear();
            foreach (var s in statuses)
            {
                var inst = new StatusInstance
                {
                    Def = world.Content.GetStatus(s.DefId) ?? throw new InvalidOperationException("no status '" + s.DefId + "'"),
                    Target = e,
                    Source = s.SourceId != 0 ? world.Find(s.SourceId) : null,
                    TicksLeft = s.TicksLeft,
                    Value = s.Value,
                };
                // Status variables become a fresh Lua table. Without captured variables the
                // instance keeps its default ScriptState.
                if (s.Vars != null) inst.ScriptState = s.Vars.ToLua(script, world).Table;
                e.Statuses.Add(inst);
            }
            ForceState.RestoreAll(e, forces);
            e.Immunities.Clear();
            // Immunities are rebuilt, keeping only those whose source entity exists in this world.
            foreach (var im in immunities)
            {
                var src = world.Find(im.SourceId);
                if (src != null) e.Immunities.Add(new Immunity { Source = src, TicksLeft = im.TicksLeft });
            }
        }

        static void RestoreVars(Entity e, LuaData vars, Script script, World world)
        {
            // Null captured variables clear the entity's script state rather than leaving stale
            // values.
            if (vars == null) { e.ScriptState = null; return; }
            // An existing table is reused and filled in place, so anything already holding that
            // table sees the restored values. A new table is created only when none exists.
            if (!(e.ScriptState is Table t))
            {
                t = new Table(script);
                e.ScriptState = t;
            }
            vars.Fill(t, script, world);
        }

        static void RestoreTracks(Fighter f, OwnState s, Script script, World world)
        {
            var lua = FighterLua.Of(f);
            // Tracks are replaced entirely. Each must name a table-form action on a Lua behaviour,
            // otherwise restore throws, and this includes fighters whose behaviour is not Lua.
            lua.Tracks.Clear();
            var behaviour = f.Def.Behaviour as LuaFighterBehaviour;
            foreach (var t in s.Tracks)
            {
                var action = behaviour?.GetAction(t.ActionName);
                if (action == null || action.Type != DataType.Table)
                    throw new InvalidOperationException(f.Def.Id + " has no phase-form action '" + t.ActionName + "'");
                lua.Tracks.Add(new ActionTrack
                {
                    Name = t.Name,
                    ActionName = t.ActionName,
                    Context = f.Def.Id + " action '" + t.Name + "'",
                    Phases = action.Table,
                    State = t.State != null ? t.State.ToLua(script, world).Table : new Table(script),
                    StartArgs = t.StartArgs != null ? t.StartArgs.ToLua(script, world) : DynValue.Nil,
                    Exclusive = t.Exclusive,
                    Persistent = t.Persistent,
                    Started = t.Started,
                    Phase = t.Phase,
                    PhaseTicks = t.PhaseTicks,
                });
            }
        }
    }
}
