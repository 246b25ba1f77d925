/*
 * Simulates one fighter tick by tick: PreTick runs first, then Update, which resets per-tick
 * state, adapts the raw input, counts down a ghost's respawn, handles zero health, clamps
 * resources and runs the behaviour hooks around movement. While the world predicts, displacement
 * from hooks is logged to the motion record as script motion, and displacement from Move as input
 * motion. Damage arrives through ApplyAttack or TakeDamage. Both scale friendly fire, credit the
 * attacker through CountDamage and push events. Die turns the fighter into a ghost, StartGhost
 * sets the countdown that Update's ghost branch uses, and Respawn restores it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace NoQuarter.Model
{
    /// <summary>A fighter entity — input-driven and stateful. Core of the combat state machine.</summary>
    public sealed class Fighter : Entity
    {
        /// <summary>
        /// Ghost movement speed per tick, used unless the world makes ghosts wait at base, which
        /// sets their speed to zero.
        /// </summary>
        public const float GhostSpeed = 7f;
        public const float SmokeForceThreshold = 2f;
        public const string MountingStatus = "mounting";
        public const string MountedStatus = "mounted";
        /// <summary>
        /// Granted for 75 ticks on Respawn; while it is present, the mount key works even when the
        /// fighter cannot act.
        /// </summary>
        public const string SpawnProtectionStatus = "etheral";

        public override EntityKind Kind => EntityKind.Fighter;
        public override EntityDef Definition => Def;

        public readonly FighterDef Def;

        public string Name = "Guest";
        public int PlayerId;
        public bool IsNpc => PlayerId == 0;

        public float Health, MaxHealth, LastHealth;
        public float Energy, MaxEnergy;
        public float Charge, MaxCharge;
        public float RunSpeed;
        public float DamageMultiplier;
        public float DamageBonus = 1f;

        /// <summary>Remaining lives; one is lost on each death.</summary>
        public int Lives = 99;
        public bool ShowName = true;
        public bool ShowLives;
        public bool IsGhost;
        /// <summary>
        /// True in the case where Update locks movement and acting instead of calling Die, because
        /// the world is not predicting deaths.
        /// </summary>
        public bool IsDying => Health <= 0 && !IsGhost && !Def.NonCombatant
            && World != null && !World.PredictDeaths;
        /// <summary>
        /// RespawnTimer drops by one per ghost Update; RespawnTotal is the full length used for the
        /// health refill fraction.
        /// </summary>
        public int RespawnTimer;
        public int RespawnTotal = 500;
        public bool IsUlt;
        public bool IsWinner;
        public bool Busy;
        public bool IdleBlocked;
        public bool IsControlled;
        public bool WasIdle { get; internal set; }

        public Team LastHitBy = Team.Neutral;
        /// <summary>
        /// -1 means never hit; set on every ApplyAttack, but in TakeDamage only for positive
        /// amounts.
        /// </summary>
        public int LastHitTick = -1;
        /// <summary>Player id of the fighter last credited with damage to this one; 0 when none.</summary>
        public int LastHitByPlayer;
        public bool PendingPoint;

        public InputFrame RawInput;
        public InputFrame Input;
        /// <summary>This tick's action id (0 = idle).</summary>
        public int Action;
        public int LastAction;
        public Vector2 Cursor;
        public int AimOriginId;
        public float TickSpeed;
        public float Flash;
        public int ViewTargetId;

        /// <summary>
        /// Cleared at the start of every Update, so flags last one tick.
        /// </summary>
        public readonly HashSet<string> TickViewFlags = new HashSet<string>();
        public readonly List<Actor> OwnedActors = new List<Actor>();
        public readonly List<Actor> PendingActors = new List<Actor>();

        /// <summary>True only while this entity is inside its own Update.</summary>
        internal bool IsUpdatingSelf;

        private uint inputSeq;
        /// <summary>The input sequence this entity's visual effects belong to.</summary>
        public uint InputSeq
        {
            get => inputSeq;
            set
            {
                // Reassigning the same sequence returns early, so SpawnOrdinal keeps counting.
                if (value == inputSeq) return;
                inputSeq = value;
                // Effect ordinals count within one input sequence, so a new sequence starts them over.
                SpawnOrdinal = 0;
            }
        }
        public uint InputOrdinal;
        public int SpawnOrdinal;

        /// <summary>Number of Update calls since the last PreTick.</summary>
        public int TickUpdates { get; private set; }

        public MotionRecord Motion;

        /// <summary>This entity's motion record, but only while the world is predicting.</summary>
        internal override MotionRecord ActiveMotion
            => Motion != null && World != null && World.Mode == WorldMode.Prediction ? Motion : null;
        public bool HitPausedThisTick { get; internal set; }
        public int HitPauseTicks;
        /// <summary>When positive, replaces the respawn delay of the next ghost period.</summary>
        public int NextRespawnTicks;

        /// <summary>
        /// Copies the def's stats; Energy and Charge start at zero and health starts full.
        /// </summary>
        public Fighter(FighterDef def)
        {
            Def = def;
            InitFromDef(def);
            MaxHealth = def.MaxHealth;
            Health = MaxHealth;
            LastHealth = Health;
            MaxEnergy = def.MaxEnergy;
            MaxCharge = def.MaxCharge;
            RunSpeed = def.RunSpeed;
            DamageMultiplier = def.DamageMultiplier;
            TickSpeed = RunSpeed;
        }

        public bool UltReady => Energy >= MaxEnergy;
        public float HealthPercent => MaxHealth > 0 ? Health / MaxHealth : 0f;

        /// <summary>
        /// With LastAction 0 and Action 10, IsPress(10) is true; on the next tick both are 10, so
        /// it is false, and a held button registers once.
        /// </summary>
        public bool IsPress(int action) => LastAction != action && Action == action;
        public bool IsRelease(int action) => Action != action && LastAction == action;

        /// <summary>Multiplies this tick's speed - the knob for slows and charge penalties.</summary>
        public void ScaleSpeed(float factor) => TickSpeed *= factor;

        /// <summary>
        /// Resets the update counter, then runs the behaviour's pre-tick hook and logs any
        /// displacement it caused as script motion.
        /// </summary>
        internal void PreTick()
        {
            TickUpdates = 0;
            var p = Position;
            Def.Behaviour?.OnPreTick(this);
            ActiveMotion?.AddScript(0, Position - p);
        }

        /// <summary>
        /// The finally clears IsUpdatingSelf even if the update throws, so the flag never stays
        /// set.
        /// </summary>
        internal FighterTickResult Update()
        {
            TickUpdates++;
            IsUpdatingSelf = true;
            try { return UpdateInternal(); }
            finally { IsUpdatingSelf = false; }
        }
        private FighterTickResult UpdateInternal()
        {
            var motion = ActiveMotion;
            motion?.BeginUpdate();

            World.FlushPendingActors(this);

            ResetTickFlags();
            TickViewFlags.Clear();
            AimOriginId = 0;
            // Resetting to RunSpeed each tick means ScaleSpeed factors apply only to the current
            // tick.
            TickSpeed = RunSpeed;
            // Edits below change the Input copy, so RawInput keeps what the player sent.
            Input = RawInput;
            if (Input.Action == 11 && !Def.BothButtons) Input.Action = 2;

            // Flash fades by 0.01 per update with a floor of zero, so 0.5 reaches zero after 50
            // updates.
            Flash = Mathf.Max(0f, Flash - 0.01f);
            BaseUpdate();
            // Taken after BaseUpdate; all displacement from here until movement is logged as
            // script motion.
            var init = Position;
            ApplyStatusInputModifiers(ref Input);
            Cursor = Input.Aim;

            // Each force faster than 2 pushes one smoke event carrying its direction and speed.
            foreach (var f in Forces)
                if (f.Speed > 2f)
                    World.Events.Push(new SimEvent
                    {
                        Type = SimEventType.Smoke,
                        Position = Position,
                        Direction = f.Direction,
                        A = f.Speed,
                        ContextId = Id,
                        TargetId = Id,
                    });

            if (IsGhost)
            {
                // For a ghost, RespawnTotal 500 and a timer of 400 after the decrement give f =
                // 0.2, so with MaxHealth 100 health rises to at least 20. The Max calls stop it
                // from dropping and keep it at least 1.
                TickSpeed = World.GhostsWaitAtBase ? 0f : GhostSpeed;
                RespawnTimer--;
                if (RespawnTimer <= 0) Respawn();
                else
                {
                    // Fill health gradually as the respawn approaches.
                    var f = RespawnTotal > 0 ? (RespawnTotal - RespawnTimer) / (float)RespawnTotal : 1f;
                    Health = Mathf.Max(Health, Mathf.Max(1, (int)(MaxHealth * f)));
                }
            }

            if (Health <= 0 && !IsGhost && !Def.NonCombatant)
            {
                // Only a predicting world decides the death; otherwise the fighter stays
                // at zero health, unable to move or act.
                if (World.PredictDeaths)
                {
                    Die();
                    // Returns right after death, skipping clamping, the action update, mounting,
                    // acting and movement for this tick.
                    motion?.AddScript(0, Position - init);
                    return FighterTickResult.Died;
                }
                // Without prediction, a zero-health fighter stays in place, locked from moving and
                // acting.
                TickLocks |= LockFlags.Move | LockFlags.Act;
            }

            // Clamping happens after the ghost refill and the damage checks, so values outside the
            // range last only until this point.
            if (Energy > MaxEnergy) Energy = MaxEnergy;
            if (Energy < 0) Energy = 0;
            if (Health > MaxHealth) Health = MaxHealth;
            if (Health < 0) Health = 0;
            LastHealth = Health;

            // Saved before Action is overwritten, so IsPress and IsRelease compare against the
            // previous tick. Ghosts always get action 0.
            LastAction = Action;
            Action = IsGhost ? 0 : Input.Action;
            // Input action 127 resets the animation frame, hard-interrupts, locks acting for the
            // tick and clears the action.
            if (Input.Action == 127)
            {
                FrameCol = FrameRow = 0;
                HardInterrupt();
                TickLocks |= LockFlags.Act;
                Action = 0;
            }

            // IsPress means holding the key toggles once. An unexpired status that takes the mount
            // key blocks the toggle.
            if (World.MountsAllowed && (CanAct || HasStatus(SpawnProtectionStatus)) && IsPress(10) && !MountKeyTaken())
                ToggleMount();

            if (CanAct)
            {
                // WasIdle still holds last tick's value here, so the frame resets when an idle
                // fighter starts acting.
                if (WasIdle) { FrameCol = FrameRow = 0; }
                IdleBlocked = false;
                Def.Behaviour?.OnAct(this);
                WasIdle = Action == 0 && !Busy && !IdleBlocked;
            }

            motion?.AddScript(0, Position - init);
            if (CanRotate && !IsControlled) Rotation = Input.Facing;

            if (CanMove)
            {
                var before = Position;
                Move();
                // Only Move's displacement counts as input motion, which keeps it apart from the
                // hook displacement logged as script.
                if (motion != null) motion.InputDisp += Position - before;
            }

            motion?.RecordRegime(CanMove, TickSpeed);

            // Post-tick hook displacement is logged separately as script motion, before the hit
            // box is refreshed.
            var aj = Position;
            Def.Behaviour?.OnPostTick(this);
            motion?.AddScript(0, Position - aj);
            UpdateHitBox();
            return FighterTickResult.None;
        }

        public bool CastsStealthShadow => !Visible && !TickHidden && !IsDead && !IsGhost && !Def.NonCombatant;

        /// <summary>Whether this fighter's stealth shadow shows to another living combatant within the radius.</summary>
        public bool StealthShadowShowsTo(Fighter viewer, Vector2 at, Vector2 viewerAt, float radius)
            => CastsStealthShadow && viewer != null && viewer != this && !viewer.IsGhost && !viewer.Def.NonCombatant
                && radius > 0f && (at - viewerAt).sqrMagnitude <= radius * radius;

        private void Move()
        {
            // Normalising keeps diagonals from moving faster. Zero input stays zero, so one tick
            // moves exactly TickSpeed or nothing.
            var dir = SimMath.NormalizeOrZero(new Vector2(Input.MoveX, Input.MoveY));
            Position += dir * TickSpeed;
        }

        // ----------------------------------------------------- damage / attacks

        public void TakeDamage(float amount, Team fromTeam, Vector2 direction, int sourceId = 0)
        {
            float before = Health;
            // With no explicit source, the damage goes to the entity given by the event stream's
            // current context id.
            var source = World.Find(sourceId != 0 ? sourceId : World.Events.ContextId);

            // Damage between teammates at odds is scaled by the friendly-fire percent.
            if (amount > 0 && source != null && World.TeammatesAtOdds(this, source))
                amount = amount * World.FriendlyFirePercent / 100f;

            // The last team is recorded even for zero damage. With a friendly-fire percent of 50,
            // 40 damage from a teammate at odds is already reduced to 20 here.
            LastHitBy = fromTeam;
            if (amount > 0) LastHitTick = World.Tick;
            Health -= amount;
            CountDamage(before, source);

            // The number sits left of the fighter by half its scaled width and above it by 45
            // scaled units. The amount is truncated to an int.
            World.Events.Push(new SimEvent
            {
                Type = SimEventType.CombatNumber,
                Position = new Vector2(Position.x - BaseSize.x / 2 * FinalSizeMultiplier, Position.y - 45 * FinalSizeMultiplier),
                A = (int)amount,
                Team = fromTeam,
                EntityId = sourceId,
                TargetId = Id,
            });
            // The unrounded amount sets the blood power, which AddBlood caps at 200.
            AddBlood(direction, amount);
        }

        /// <summary>The one place damage is tallied: records the attacking player and
        /// credits the damage taken to the match stats.</summary>
        private void CountDamage(float before, Entity source)
        {
            // Damage from an actor is credited to its owner. A source without an owning fighter
            // clears the credit to 0.
            var atk = source as Fighter ?? source?.Owner;
            LastHitByPlayer = atk != null ? atk.PlayerId : 0;
            var stats = World.Stats;
            if (stats == null) return;
            // Overkill is not counted: with 30 health and 50 damage, health ends at -20 but only
            // 30 is tallied.
            var taken = Mathf.Min(before, before - Health);
            stats.Damage(this, atk, source is Actor a ? a.Def.Id : "", taken);
        }

        public void AddBlood(Vector2 direction, float power)
        {
            World.Events.Push(new SimEvent
            {
                Type = SimEventType.Blood,
                Position = Position,
                Direction = direction,
                A = Mathf.Min(power, 200f),
                B = FinalSizeMultiplier,
                Team = Team,
                EntityId = Id,
                TargetId = Id,
            });
        }

        public void ApplyAttack(Actor attack)
        {
            // Non-combatants also skip the hit-tick update, force and energy transfer.
            if (Def.NonCombatant) return;   // non-combatants take nothing
            LastHitTick = World.Tick;
            if (attack.Damage > 0)
            {
                LastHitBy = attack.Team;
                // Damage is truncated before and after scaling: 10.7 becomes 10, and with a
                // multiplier of 1.5 and a bonus of 1 it becomes 15.
                var damage = (int)attack.Damage;
                if (attack.Owner != null)
                    damage = (int)(damage * attack.Owner.DamageMultiplier * attack.Owner.DamageBonus);
                TakeDamage(damage, attack.Team, attack.Direction, attack.Id);
            }
            if (attack.Force != 0)
            {
                AddForce(attack.Direction, attack.Force, attack.ForceDecay);
                // Only a force from someone else's attack, not a level object, is an external cause.
                if (attack.Owner != this && !attack.IsLevelObject)
                    ExtCause |= ExtCause.Force;
            }
            // The owner gains the attack's energy unless this fighter and the attack are teammates
            // at odds. Update clamps the energy later.
            if (attack.Owner != null && !World.TeammatesAtOdds(this, attack))
                attack.Owner.Energy += attack.Energy;
        }

        public override void Interrupt()
        {
            Def.Behaviour?.OnInterrupt(this);
        }

        /// <summary>Clears the action state immediately.</summary>
        public override void HardInterrupt()
        {
            Action = 0;
            Busy = false;
            Def.Behaviour?.OnHardInterrupt(this);
        }

        // ------------------------------------------------------------------ state

        private void Die()
        {
            // Clears actions, statuses, immunities and forces before the event and hook run, so
            // OnDeath sees a reset fighter.
            HardInterrupt();
            ClearStatuses();
            Immunities.Clear();
            ClearForces();
            Lives--;
            IsUlt = false;
            ExtCause |= ExtCause.Lifecycle;
            World.Events.Push(new SimEvent
            {
                Type = SimEventType.FighterDied,
                Position = Position,
                A = Rotation,
                B = FinalSizeMultiplier,
                Team = Team,
                EntityId = Id,
                Id = Def.DeathEffect,
                TargetId = Id,
            });
            Def.Behaviour?.OnDeath(this);
            // Health 1 keeps the new ghost out of the zero-health branch on later updates, and the
            // ghost refill builds up from there.
            PendingPoint = true;
            IsGhost = true;
            Health = 1;
        }

        public void Respawn()
        {
            Health = MaxHealth;
            IsGhost = false;
            RespawnTimer = 0;
            ExtCause |= ExtCause.Lifecycle;
            // Protection is granted only if the content defines the status.
            var protection = World.Content.GetStatus(SpawnProtectionStatus);
            if (protection != null) AddStatus(protection, this, 75, 0f);
            Def.Behaviour?.OnRespawn(this);
        }

        private bool MountKeyTaken()
        {
            foreach (var s in Statuses)
                if (!s.Expired && s.Def.TakesMountKey) return true;
            return false;
        }

        private void ToggleMount()
        {
            // A mounted fighter dismounts, a fighter already mounting is left alone, and otherwise
            // mounting starts for 60 ticks.
            if (HasStatus(MountedStatus)) { RemoveStatus(MountedStatus); return; }
            if (HasStatus(MountingStatus)) return;
            var mounting = World.Content.GetStatus(MountingStatus);
            if (mounting != null) AddStatus(mounting, this, 60, 0f);
        }

        public void StartGhost(int respawnTicks)
        {
            // A positive NextRespawnTicks overrides the requested length once and is then cleared,
            // so with 300 set, StartGhost(500) waits 300 and the next call waits 500.
            if (NextRespawnTicks > 0) { respawnTicks = NextRespawnTicks; NextRespawnTicks = 0; }
            RespawnTimer = respawnTicks;
            RespawnTotal = respawnTicks;
        }

    }
}
