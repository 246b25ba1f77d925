using System;
using System.Collections.Generic;
using NoQuarter.Model;
using UnityEngine;

namespace NoQuarter.Server
{
    /// <summary>
    /// The server's lag compensation: given a target and the shooter's actor, hand the detector the target's
    /// body as it stood when the shooter fired, read from the hit box history.
    /// </summary>
    public sealed class LagCompensation : IHitBoxSource
    {
        /// <summary>Largest lead, in ticks, a rewind may cover.</summary>
        public const int MaxRewindTicks = 20;

        /// <summary>Ticks of slack added on top of the measured lead.</summary>
        public const int LeadSlackTicks = 14;

        /// <summary>
        /// History the rewinds read from; required, and held for this instance's lifetime.
        /// </summary>
        private readonly HitBoxHistory history;
        private World world;
        private float reach;
        /// <summary>Player -> rewind in quarter ticks; only positive rewinds are kept.</summary>
        private readonly Dictionary<int, int> rewindOf = new Dictionary<int, int>();
        private readonly HashSet<int> distinctRewinds = new HashSet<int>();
        /// <summary>
        /// int.MinValue marks Reach as not yet computed for the tick that BeginTick started.
        /// </summary>
        private int reachTick = int.MinValue;

        public LagCompensation(HitBoxHistory history)
        {
            this.history = history ?? throw new ArgumentNullException(nameof(history));
        }

        public long Rewinds { get; private set; }

        /// <summary>
        /// Must run before SetRewind each tick, since it clears every rewind of the previous tick.
        /// </summary>
        public void BeginTick(World world)
        {
            this.world = world;
            rewindOf.Clear();
            distinctRewinds.Clear();
            reachTick = int.MinValue;
        }

        /// <summary>Set one player's rewind for this tick from its reported view lag (quarter ticks), clamped
        /// by its lead. A player fed again replaces its reading.</summary>
        public void SetRewind(int playerId, int viewLag, int leadTicks)
        {
            int rewind = ClampViewLag(viewLag, leadTicks);
            // A zero or negative rewind is not stored, so RewindOf reports 0 and no rewind
            // happens.
            if (rewind <= 0) return;
            rewindOf[playerId] = rewind;
            distinctRewinds.Add(rewind);
        }

        /// <summary>This player's rewind this tick; 0 when it has none.</summary>
        public int RewindOf(int playerId) => rewindOf.TryGetValue(playerId, out int r) ? r : 0;

        /// <summary>The view lag clamped to the lead plus slack, both capped at MaxRewindTicks, in quarter ticks.</summary>
        public static int ClampViewLag(int viewLag, int leadTicks)
        {
            int leadClamp = Mathf.Min(Mathf.Max(0, leadTicks), MaxRewindTicks);
            // Example: a lead of 3 ticks gives min(20, 3 + 14) = 17 ticks, so the cap is 68
            // quarter ticks.
            int cap = Mathf.Min(MaxRewindTicks, leadClamp + LeadSlackTicks) * 4;
            return Mathf.Clamp(viewLag, 0, cap);
        }

        /// <summary>The lead in ticks from measured values: the round trip in ticks rounded up (capped at 60
        /// seconds, non-positive counts as none), plus the queued input capped at the queue's capacity, plus one.</summary>
        public static int MeasuredLeadTicks(double roundTripSeconds, int queueDepth)
        {
            double t = roundTripSeconds > 0 ? System.Math.Min(roundTripSeconds, 60d) : 0d;
            // Example: a 0.05 s round trip gives ceil(3) = 3 ticks. With queue depth 2, the lead
            // is 3 + 2 + 1 = 6. The epsilon stops float error from rounding an exact tick count
            // up.
            return (int)System.Math.Ceiling(t * 60d - 1e-9)
                + System.Math.Max(0, System.Math.Min(queueDepth, InputQueue.Capacity)) + 1;
        }

        /// <summary>
        /// The largest distance between where a living fighter is and where its history says it was at any
        /// rewind asked this tick; computed once per tick.
        /// </summary>
        public float Reach
        {
            get
            {
                if (world == null || distinctRewinds.Count == 0) return 0f;
                // Cached per world tick, so fighters that move later in the same tick do not
                // refresh the value.
                if (reachTick != world.Tick)
                {
                    reach = ComputeReach();
                    reachTick = world.Tick;
                }
                return reach;
            }
        }

        public bool TryGetHitBox(Entity target, Entity other, out HitShape hitBox)
        {
            // The live box is handed back whenever no rewind applies, so the caller can use hitBox
            // even when this returns false.
            hitBox = target.HitBox;
            if (rewindOf.Count == 0 || !(target is Fighter fighter) || !(other is Actor actor)) return false;
            // A fighter is never rewound against its own actors.
            var owner = actor.Owner;
            // Only the shooter's rewind matters; a shooter without one fights the present.
            if (owner == null || ReferenceEquals(owner, fighter) || !rewindOf.TryGetValue(owner.PlayerId, out int rewind)) return false;

            float rewindTicks = rewind / 4f;
            // Rewinds are quarter ticks, so 6 means 1.5 ticks back and time can fall between
            // ticks.
            float time = world.Tick - rewindTicks;
            if (!history.TryGet(fighter.Id, time, world.Tick, in fighter.HitBox, out hitBox)) return false;

            Rewinds++;
            return true;
        }

        /// <summary>The largest gap between where a living fighter is and where its history says it was at any
        /// asked rewind, plus how much larger its box was then. Fighters without a recorded box and
        /// non-finite gaps are left out.
        /// </summary>
        private float ComputeReach()
        {
            float measured = 0f;
            foreach (int rewind in distinctRewinds)
            {
                float time = world.Tick - rewind / 4f;
                foreach (var f in world.Fighters)
                {
                    if (f.IsDead) continue;
                    if (!history.TryGet(f.Id, time, world.Tick, in f.HitBox, out HitShape then)) continue;
                    float positionApart = (then.Center - f.HitBox.Center).magnitude
                        + Mathf.Max(0f, Extent(in then) - Extent(in f.HitBox));
                    if (SimLimits.IsFinite(positionApart)) measured = Mathf.Max(measured, positionApart);
                }
            }
            return measured;
        }

        private static float Extent(in HitShape box)
        {
            return Mathf.Sqrt(box.HalfWidth * box.HalfWidth + box.HalfLength * box.HalfLength);
        }
    }
}
