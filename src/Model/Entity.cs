/*
 * Base state and per-tick mechanics shared by simulation entities: pose, size, timed statuses,
 * per-source hit immunities and decaying forces. Subclasses call BaseUpdate each tick, which saves
 * the previous pose, recomputes size, ages statuses and immunities, then applies forces, logging
 * displacements into the subclass's MotionRecord when one is supplied. Size flows from the
 * definition through SizeMultiplier, the world's global factor and the subclass's owner
 * contribution into FinalSizeMultiplier, which with BaseSize and HitBoxResize shapes the hit box.
 * Sanitize repairs non-finite or far out-of-bounds state. Per-tick flags are cleared by
 * ResetTickFlags and are combined with their persistent counterparts.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model
{
    public abstract class Entity
    {
        public int Id { get; internal set; }

        public World World { get; internal set; }

        public Team Team;

        public Team FirstTeam;

        public Fighter Owner;

        public Vector2 Position;

        /// <summary>
        /// Position at the start of the current tick, saved in BaseUpdate; Sanitize falls back to
        /// it when Position becomes non-finite.
        /// </summary>
        public Vector2 LastPosition;

        public float Rotation;

        public float LastRotation;
        public float SpriteSpin;

        public float TintRed;

        public readonly List<StatusInstance> Statuses = new List<StatusInstance>();

        public readonly List<Force> Forces = new List<Force>();

        public readonly List<Immunity> Immunities = new List<Immunity>();

        public EntityRole Role { get; internal set; }

        /// <summary>
        /// Backing field for TickLabel, assigned only through the setter, so it is always trimmed
        /// by SimLimits.CapLabel.
        /// </summary>
        private string tickLabel;

        public int FrameCol;

        public int FrameRow;

        public float FrameTimerMs;

        public Vector2 BaseSize;

        public ShapeKind Shape;

        public HitShape HitBox;

        public bool IsDead;

        public bool TeamSight;

        /// <summary>
        /// Zero means no single-player restriction; otherwise SeenBy accepts only a viewer with
        /// this PlayerId.
        /// </summary>
        public int SightPlayer;

        public bool Invulnerable;

        public bool TickInvulnerable;

        public bool TickHidden;

        /// <summary>
        /// Persistent locks; CanMove, CanAct and CanRotate test their union with TickLocks, which
        /// ResetTickFlags clears.
        /// </summary>
        public LockFlags Locks;

        public LockFlags TickLocks;

        public int ImmunityTime;

        public float UpdateBudget;

        public object ScriptState;

        public object ScriptHandle;

        public ExtCause ExtCause;

        /// <summary>
        /// State for NextRandomBits; it advances by a fixed step per draw, so the same seed replays
        /// the same sequence.
        /// </summary>
        public ulong RngSeed;

        public LookWriters LookWriters;

        public bool StaleProxy;

        public abstract EntityKind Kind { get; }

        public abstract EntityDef Definition { get; }

        public string TickLabel
        {
            get
            {
                return tickLabel;
            }
            set
            {
                tickLabel = SimLimits.CapLabel(value);
            }
        }

        /// <summary>
        /// Team-only check: a team-sighted entity is seen only by its own team, and SightPlayer is
        /// ignored here.
        /// </summary>
        public bool SeenByTeam(Team team)
        {
            return !TeamSight || team == Team;
        }

        /// <summary>
        /// A null viewer sees the entity only when it is neither team-sighted nor tied to a player;
        /// a teammate sees it unless SightPlayer names a different player.
        /// </summary>
        public bool SeenBy(Fighter viewer)
        {
            if (!TeamSight || (viewer != null && viewer.Team == Team))
            {
                if (SightPlayer != 0)
                {
                    if (viewer != null)
                    {
                        return viewer.PlayerId == SightPlayer;
                    }
                    return false;
                }
                return true;
            }
            return false;
        }

        public bool Visible = true;

        /// <summary>
        /// Mixes the current seed and then steps it, so each call yields fresh bits that stay
        /// reproducible from RngSeed.
        /// </summary>
        public ulong NextRandomBits()
        {
            ulong bits = StreamRng.Mix(RngSeed);
            RngSeed += 11400714819323198485uL;
            return bits;
        }

        /// <summary>
        /// Each of these joins a persistent field with its per-tick counterpart.
        /// </summary>
        public bool IsInvulnerable => Invulnerable || TickInvulnerable;

        public bool IsVisible => Visible && !TickHidden;

        public bool CanMove => ((Locks | TickLocks) & LockFlags.Move) == 0;

        public bool CanAct => ((Locks | TickLocks) & LockFlags.Act) == 0;

        public bool CanRotate => ((Locks | TickLocks) & LockFlags.Rotate) == 0;

        public Vector2 Facing => SimMath.Direction(Rotation);

        public CollisionProfile Collision => Definition.Collision;

        public bool HasTag(string tag)
        {
            return Definition.Collision.HasTag(tag);
        }

        public bool IsFighter => Kind == EntityKind.Fighter;

        protected void InitFromDef(EntityDef def)
        {
            BaseSize = def.BaseSize;
            Shape = def.Shape;
            SizeMultiplier = def.SizeMultiplier;
        }

        public float VisualScale = 1f;

        public float VisualAlpha = 1f;

        public Color Tint = Color.white;

        public Color TickLabelColor = Color.white;

        public float SizeMultiplier = 1f;

        public float OwnerSizeFactor = 1f;

        public float FinalSizeMultiplier { get; internal set; } = 1f;

        public float HitBoxResize = 1f;

        public float TimeScale = 1f;

        /// <summary>
        /// Subclasses override this and UsesGlobalSize to fold owner size into RecomputeSize and to
        /// opt out of the world factor.
        /// </summary>
        protected virtual float OwnerSizeContribution => 1f;

        protected virtual bool UsesGlobalSize => true;

        /// <summary>
        /// Example: world factor 1.333, SizeMultiplier 1.5 and owner contribution 1 give about 2.0.
        /// A product above SimLimits.MaxFinalSize caps at 16, a negative one becomes 0 and NaN
        /// becomes 1. Without a World the global factor is 1.
        /// </summary>
        public void RecomputeSize()
        {
            float globalFactor = ((World != null && UsesGlobalSize) ? World.Config.BaseSizeMultiplier : 1f);
            FinalSizeMultiplier = CapSize(globalFactor * SizeMultiplier * OwnerSizeContribution);
        }

        /// <summary>
        /// Takes a final size as given, bypassing the multiplier chain, but still applies the same
        /// cap.
        /// </summary>
        public void ApplyReplicaSize(float finalSize)
        {
            FinalSizeMultiplier = CapSize(finalSize);
        }

        /// <summary>
        /// NaN fails both comparisons, so it falls past the first test and is caught before the
        /// negative case; positive infinity caps at the maximum.
        /// </summary>
        private static float CapSize(float size)
        {
            if (size >= 0f)
            {
                if (size <= SimLimits.MaxFinalSize)
                {
                    return size;
                }
                return SimLimits.MaxFinalSize;
            }
            if (float.IsNaN(size))
            {
                return 1f;
            }
            return 0f;
        }

        public float Width => BaseSize.x * FinalSizeMultiplier * HitBoxResize;

        public float Length => BaseSize.y * FinalSizeMultiplier * HitBoxResize;

        public void UpdateHitBox()
        {
            HitBox.Kind = Shape;
            HitBox.Center = Position;
            HitBox.Rotation = Rotation;
            // Half extents come from the floored full size, so a Width of 9.7 gives a half width
            // of 4.5.
            HitBox.HalfWidth = Mathf.Floor(Width) / 2f;
            HitBox.HalfLength = Mathf.Floor(Length) / 2f;
        }

        /// <summary>
        /// Order matters: Last values are saved before statuses and forces move the entity, and the
        /// status-phase displacement is logged before forces run, so the record keeps the two
        /// apart.
        /// </summary>
        protected void BaseUpdate()
        {
            LastRotation = Rotation;
            RecomputeSize();
            LastPosition = Position;
            // Fetched once, so the whole tick logs into the record captured here.
            MotionRecord record = ActiveMotion;
            Vector2 before = Position;
            TickStatuses();
            TickImmunities();
            if (record != null)
            {
                record.AddScript(0, Position - before);
                before = Position;
            }
            ApplyForces();
            if (record != null)
            {
                record.ForceDisp += Position - before;
                record.Phase = 1;
            }
        }

        internal virtual MotionRecord ActiveMotion => null;

        /// <summary>
        /// Non-finite position falls back to LastPosition or the bounds centre, and positions
        /// beyond the bounds plus BoundsMargin are clamped. Non-finite rotation, sizes, TimeScale
        /// and UpdateBudget get defaults, and forces holding non-finite values are dropped.
        /// </summary>
        internal void Sanitize(Rect bounds)
        {
            bool repaired = false;
            // A non-finite hit box only marks a repair, so it gets rebuilt below.
            if (!IsFinite(in HitBox))
            {
                repaired = true;
            }
            if (!IsFinite(Position))
            {
                Position = (IsFinite(LastPosition) ? LastPosition : bounds.center);
                repaired = true;
            }
            float margin = SimLimits.BoundsMargin;
            if (Position.x < bounds.xMin - margin)
            {
                Position.x = bounds.xMin - margin;
                repaired = true;
            }
            if (Position.x > bounds.xMax + margin)
            {
                Position.x = bounds.xMax + margin;
                repaired = true;
            }
            if (Position.y < bounds.yMin - margin)
            {
                Position.y = bounds.yMin - margin;
                repaired = true;
            }
            if (Position.y > bounds.yMax + margin)
            {
                Position.y = bounds.yMax + margin;
                repaired = true;
            }
            if (!SimLimits.IsFinite(Rotation))
            {
                Rotation = 0f;
                repaired = true;
            }
            if (!SimLimits.IsFinite(SizeMultiplier))
            {
                SizeMultiplier = Finite(Definition.SizeMultiplier, 1f);
                repaired = true;
            }
            if (!SimLimits.IsFinite(HitBoxResize))
            {
                HitBoxResize = 1f;
                repaired = true;
            }
            if (!IsFinite(BaseSize))
            {
                BaseSize = (IsFinite(Definition.BaseSize) ? Definition.BaseSize : Vector2.zero);
                repaired = true;
            }
            // TimeScale, UpdateBudget and force fixes do not set repaired, so by themselves they
            // don't trigger a size and hit box rebuild.
            if (!SimLimits.IsFinite(TimeScale))
            {
                TimeScale = 1f;
            }
            if (!SimLimits.IsFinite(UpdateBudget))
            {
                UpdateBudget = 0f;
            }
            for (int i = Forces.Count - 1; i >= 0; i--)
            {
                Force f = Forces[i];
                if (!IsFinite(f.Direction) || !SimLimits.IsFinite(f.Speed) || !SimLimits.IsFinite(f.Decay))
                {
                    Forces.RemoveAt(i);
                }
            }
            if (!repaired)
            {
                return;
            }
            RecomputeSize();
            UpdateHitBox();
            // If the rebuilt hit box is still non-finite, first restore the definition's size,
            // then fall back to zero size as a last resort.
            if (!IsFinite(in HitBox))
            {
                HitBoxResize = 1f;
                BaseSize = (IsFinite(Definition.BaseSize) ? Definition.BaseSize : Vector2.zero);
                UpdateHitBox();
                if (!IsFinite(in HitBox))
                {
                    BaseSize = Vector2.zero;
                    UpdateHitBox();
                }
            }
        }

        private static bool IsFinite(Vector2 v)
        {
            if (SimLimits.IsFinite(v.x))
            {
                return SimLimits.IsFinite(v.y);
            }
            return false;
        }

        private static bool IsFinite(in HitShape h)
        {
            if (IsFinite(h.Center) && SimLimits.IsFinite(h.HalfWidth) && SimLimits.IsFinite(h.HalfLength))
            {
                return SimLimits.IsFinite(h.Rotation);
            }
            return false;
        }

        private static float Finite(float v, float fallback)
        {
            if (!SimLimits.IsFinite(v))
            {
                return fallback;
            }
            return v;
        }

        /// <summary>
        /// Actor.Update calls this first, so per-tick flags set by behaviours last for one tick
        /// only.
        /// </summary>
        public void ResetTickFlags()
        {
            TickLocks = LockFlags.None;
            TickInvulnerable = false;
            TickHidden = false;
            TickLabel = null;
        }

        /// <summary>
        /// Returns null and adds nothing for a missing definition or a non-positive duration. With
        /// Replace stacking, every existing instance of the same definition is removed and expired
        /// first; other modes keep them and add the new one alongside.
        /// </summary>
        public StatusInstance AddStatus(StatusDef def, Entity source, int ticks, float value = 0f)
        {
            if (def == null || ticks <= 0)
            {
                return null;
            }
            if (def.Stacking == StatusStacking.Replace)
            {
                for (int i = Statuses.Count - 1; i >= 0; i--)
                {
                    if (Statuses[i].Def == def)
                    {
                        StatusInstance old = Statuses[i];
                        Statuses.RemoveAt(i);
                        // Removal comes before OnExpire, so the hook sees the status already gone.
                        def.Behaviour?.OnExpire(old);
                    }
                }
            }
            StatusInstance instance = new StatusInstance
            {
                Def = def,
                Target = this,
                Source = source,
                TicksLeft = ticks,
                Value = value
            };
            Statuses.Add(instance);
            def.Behaviour?.OnApply(instance);
            return instance;
        }

        /// <summary>
        /// Expired instances (TicksLeft at or below zero) are skipped, since they can remain in the
        /// list until TickStatuses removes them.
        /// </summary>
        public bool HasStatus(string id)
        {
            foreach (StatusInstance s in Statuses)
            {
                if (!s.Expired && s.Def.Id == id)
                {
                    return true;
                }
            }
            return false;
        }

        public StatusInstance FindStatus(string id)
        {
            foreach (StatusInstance s in Statuses)
            {
                if (!s.Expired && s.Def.Id == id)
                {
                    return s;
                }
            }
            return null;
        }

        /// <summary>
        /// Unlike HasStatus, this removes matching instances even if they have expired, calling
        /// OnExpire for each one.
        /// </summary>
        public void RemoveStatus(string id)
        {
            for (int i = Statuses.Count - 1; i >= 0; i--)
            {
                if (!(Statuses[i].Def.Id != id))
                {
                    StatusInstance s = Statuses[i];
                    Statuses.RemoveAt(i);
                    s.Def.Behaviour?.OnExpire(s);
                }
            }
        }

        /// <summary>
        /// Shortens every status by the given ticks without running hooks or removing anything;
        /// expiry happens in the next TickStatuses.
        /// </summary>
        public void AgeStatuses(int ticks)
        {
            foreach (StatusInstance s in Statuses)
            {
                s.TicksLeft -= ticks;
            }
            MotionRecord record = ActiveMotion;
            if (record != null)
            {
                record.LogForceOp(ForceOpKind.AgeStatuses, default(Vector2), 0f, 0f, ticks);
            }
        }

        /// <summary>
        /// Snapshot before clearing, so OnExpire hooks can change Statuses without disturbing the
        /// loop.
        /// </summary>
        public void ClearStatuses()
        {
            StatusInstance[] all = Statuses.ToArray();
            Statuses.Clear();
            foreach (StatusInstance s in all)
            {
                s.Def.Behaviour?.OnExpire(s);
            }
        }

        /// <summary>
        /// Reused copy of Statuses, so ticking survives hooks that add or remove statuses.
        /// </summary>
        private readonly List<StatusInstance> statusScratch = new List<StatusInstance>();

        private void TickStatuses()
        {
            statusScratch.Clear();
            statusScratch.AddRange(Statuses);
            foreach (StatusInstance s in statusScratch)
            {
                // Skips instances removed by an earlier OnTick in this pass.
                if (!Statuses.Contains(s))
                {
                    continue;
                }
                s.TicksLeft--;
                // OnTick runs only while time remains; an instance that reaches zero this tick is
                // left for the expiry pass.
                if (s.TicksLeft > 0)
                {
                    s.Def.Behaviour?.OnTick(s);
                }
            }
            // Longest stacking: any instance with a longer-lived twin of the same definition is
            // zeroed, so only the longest survives. Example: copies at 5 and 9 ticks leave only
            // the 9. Equal durations both survive.
            for (int i = 0; i < Statuses.Count; i++)
            {
                StatusInstance s2 = Statuses[i];
                if (s2.Def.Stacking != StatusStacking.Longest)
                {
                    continue;
                }
                for (int j = 0; j < Statuses.Count; j++)
                {
                    StatusInstance other = Statuses[j];
                    if (!(other == s2) && other.Def == s2.Def && other.TicksLeft > s2.TicksLeft)
                    {
                        s2.TicksLeft = 0;
                        break;
                    }
                }
            }
            // Reverse loop, so RemoveAt does not skip entries; each expired instance is removed
            // before its OnExpire runs.
            for (int k = Statuses.Count - 1; k >= 0; k--)
            {
                StatusInstance s3 = Statuses[k];
                if (s3.Expired)
                {
                    Statuses.RemoveAt(k);
                    s3.Def.Behaviour?.OnExpire(s3);
                }
            }
        }

        /// <summary>
        /// Live statuses rewrite the input in list order, so later ones see the changes made by
        /// earlier ones.
        /// </summary>
        public void ApplyStatusInputModifiers(ref InputFrame input)
        {
            foreach (StatusInstance s in Statuses)
            {
                if (!s.Expired)
                {
                    s.Def.Behaviour?.ModifyInput(s, ref input);
                }
            }
        }

        /// <summary>
        /// Null sources and non-positive durations are ignored; repeated immunity to the same
        /// source adds separate entries.
        /// </summary>
        public void AddImmunity(Entity source, int ticks)
        {
            if (source != null && ticks > 0)
            {
                Immunities.Add(new Immunity
                {
                    Source = source,
                    TicksLeft = ticks
                });
            }
        }

        public bool IsImmuneTo(Entity other)
        {
            foreach (Immunity imm in Immunities)
            {
                if (imm.Source == other)
                {
                    return true;
                }
            }
            return false;
        }

        internal void TickImmunities()
        {
            for (int i = Immunities.Count - 1; i >= 0; i--)
            {
                Immunity imm = Immunities[i];
                // Immunity to an actor whose definition sets PersistentImmunity never counts down
                // and lasts until that source is dead or null.
                bool persistent = imm.Source is Actor actor && actor.Def.PersistentImmunity;
                if (!persistent)
                {
                    imm.TicksLeft--;
                }
                if (imm.TicksLeft <= 0 || imm.Source == null || imm.Source.IsDead)
                {
                    Immunities.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Zero-speed forces are dropped, and once SimLimits.MaxForces (64) forces are held,
        /// further ones are ignored without notice.
        /// </summary>
        public void AddForce(Vector2 direction, float speed, float decay)
        {
            if (!(speed == 0f) && Forces.Count < SimLimits.MaxForces)
            {
                Forces.Add(new Force(direction, speed, decay));
                ActiveMotion?.LogForceOp(ForceOpKind.Add, direction, speed, decay);
            }
        }

        public void ClearForces()
        {
            Forces.Clear();
            ActiveMotion?.LogForceOp(ForceOpKind.ClearForces, default(Vector2), 0f, 0f);
        }

        /// <summary>
        /// Out-of-range indices do nothing; on success, the removed index is logged to the motion
        /// record.
        /// </summary>
        public void RemoveForce(int index)
        {
            if (index >= 0 && index < Forces.Count)
            {
                Forces.RemoveAt(index);
                MotionRecord m = ActiveMotion;
                if (m != null)
                {
                    ForceOpKind force = ForceOpKind.Remove;
                    int removedIndex = index;
                    m.LogForceOp(force, default(Vector2), 0f, 0f, removedIndex);
                }
            }
        }

        /// <summary>
        /// Steps each force up to steps times, capped at SimLimits.MaxLoopCount, without moving the
        /// entity, and removes any that reach zero. Example: speed 10, decay 3, steps 2 leaves 4.
        /// </summary>
        public void DecayForces(int steps)
        {
            steps = Mathf.Min(steps, SimLimits.MaxLoopCount);
            for (int i = Forces.Count - 1; i >= 0; i--)
            {
                for (int s = 0; s < steps && Forces[i].Speed > 0f; s++)
                {
                    Forces[i].Step();
                }
                if (Forces[i].Speed <= 0f)
                {
                    Forces.RemoveAt(i);
                }
            }
            MotionRecord m = ActiveMotion;
            if (m != null)
            {
                ForceOpKind decay = ForceOpKind.ForceDecay;
                int ticks = steps;
                m.LogForceOp(decay, default(Vector2), 0f, 0f, ticks);
            }
        }

        /// <summary>
        /// Each force moves the entity by its current speed and then decays; speed 3 with decay 5
        /// moves once and is removed.
        /// </summary>
        private void ApplyForces()
        {
            for (int i = Forces.Count - 1; i >= 0; i--)
            {
                Force f = Forces[i];
                Position += f.Direction * f.Speed;
                f.Step();
                if (f.Speed <= 0f)
                {
                    Forces.RemoveAt(i);
                }
            }
        }

        public virtual void Interrupt()
        {
        }

        public virtual void HardInterrupt()
        {
        }

        /// <summary>
        /// Only sets the flag; immunities held against this entity drop on their owners' next
        /// TickImmunities.
        /// </summary>
        public void Kill()
        {
            IsDead = true;
        }

        internal int CollisionOrder = -1;

        public override string ToString()
        {
            return $"{GetType().Name}#{Id}({Definition?.Id})";
        }
    }
}
