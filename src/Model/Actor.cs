/*
 * Defines a spawned non-fighter entity whose fields are copied from its ActorDef at construction
 * and then changed tick by tick. Each Update clears per-tick flags and runs the shared Entity
 * update for statuses, immunities and forces. For projectile movement it then adjusts, clamps and
 * applies Speed along Direction. It may also turn toward the owner's cursor, then calls the
 * behaviour's tick hook, and finally recomputes size and hit box. PreTick is a separate hook that
 * runs only the behaviour's pre-tick callback.
 */
using UnityEngine;

namespace NoQuarter.Model
{
    public sealed class Actor : Entity
    {
        /// <summary>
        /// Update clamps projectile Speed to this value, though it writes the bound there as the
        /// literal 32.
        /// </summary>
        public const float MaxProjectileSpeed = 32f;

        public readonly ActorDef Def;

        public float Damage;

        public float Energy;

        public float Force;

        public float ForceDecay;

        public float Time;

        public float TotalTime;

        public float Speed;

        public float Acceleration;

        public float Deceleration;

        public float FollowCursorRate;

        public Vector2 Direction;

        public bool Guardable;

        public bool Reflectable;

        public bool Reflected;

        public bool IsLevelObject;

        public bool FromArena;

        public bool SentOnce;

        internal bool SpawnHandled;

        public int ChildSpawns;

        public bool TentativeDead;

        public SpawnKey SpawnKey { get; internal set; }

        public override EntityKind Kind => EntityKind.Actor;

        public override EntityDef Definition => Def;

        protected override bool UsesGlobalSize => !Def.AbsoluteSize;

        /// <summary>
        /// Owner factor fed into RecomputeSize: Live follows the owner's current SizeMultiplier
        /// every tick (1 when there is no owner), Spawn uses the OwnerSizeFactor stored on this
        /// entity, and any other mode contributes 1.
        /// </summary>
        protected override float OwnerSizeContribution
        {
            get
            {
                switch (Def.OwnerSize)
                {
                    case OwnerSizeMode.Live:
                        if (!(Owner != null))
                        {
                            return 1f;
                        }
                        return Owner.SizeMultiplier;
                    case OwnerSizeMode.Spawn:
                        return OwnerSizeFactor;
                    default:
                        return 1f;
                }
            }
        }

        /// <summary>
        /// When false, a projectile still updates Speed but its Position is not advanced by it;
        /// forces applied in BaseUpdate still move it.
        /// </summary>
        public bool Moving = true;

        /// <summary>
        /// Copies the definition's starting values; Acceleration, Deceleration, FollowCursorRate,
        /// Direction and TotalTime keep their type defaults.
        /// </summary>
        public Actor(ActorDef def)
        {
            Def = def;
            InitFromDef(def);
            Damage = def.Damage;
            Energy = def.Energy;
            Force = def.Force;
            ForceDecay = def.ForceDecay;
            Time = def.Time;
            Speed = def.Speed;
            ImmunityTime = def.ImmunityTime;
            Guardable = def.Guardable;
            Reflectable = def.Reflectable;
        }

        public void SetRotation(float rotation)
        {
            Rotation = rotation;
            Direction = SimMath.Direction(rotation);
        }

        /// <summary>
        /// Keeps Direction unit length and Rotation in step; a zero vector becomes the normalized
        /// (1,1) diagonal, so Rotation becomes pi/4.
        /// </summary>
        public void SetDirection(Vector2 direction)
        {
            Direction = SimMath.NormalizeNeverZero(direction);
            Rotation = SimMath.Angle(Direction);
        }

        internal void PreTick()
        {
            Def.Behaviour?.OnPreTick(this);
        }

        internal void Update()
        {
            ResetTickFlags();
            BaseUpdate();
            if (Def.Movement == MovementMode.Projectile)
            {
                // Example: Speed 10, Acceleration 2, Deceleration 0.5 gives 11.5; the result is
                // then held within [0, 32] before the move.
                Speed += Acceleration;
                Speed -= Deceleration;
                if (Speed < 0f)
                {
                    Speed = 0f;
                }
                if (Speed > 32f)
                {
                    Speed = 32f;
                }
                if (Moving)
                {
                    Position += Direction * Speed;
                }
            }
            // Counts ticks lived, one per Update call.
            TotalTime += 1f;
            // Turns at most FollowCursorRate radians per tick toward the owner's cursor; skipped
            // when the cursor sits exactly on the actor, where the angle would be undefined.
            // SetRotation also refreshes Direction.
            if (FollowCursorRate > 0f && Owner != null)
            {
                Vector2 to = Owner.Cursor - Position;
                if (to != Vector2.zero)
                {
                    SetRotation(SimMath.TurnTowards(Rotation, SimMath.Angle(to), FollowCursorRate));
                }
            }
            Def.Behaviour?.OnTick(this);
            // Size and hit box are rebuilt after the behaviour hook, so size or position changes
            // it makes show in this tick's collision shape.
            RecomputeSize();
            UpdateHitBox();
        }
    }
}
