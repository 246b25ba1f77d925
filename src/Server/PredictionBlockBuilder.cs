/*
 * Fills a single reused PredictionState with a player's own fighter state for the lite prediction
 * path, so each returned block is overwritten by the next BuildLite. A per-player Window carries
 * what happened between builds. Observe marks any repeated input, and BuildLite turns that mark,
 * plus growth in the queue's trimmed count, into cause flags before resetting the window.
 * Non-finite numbers are replaced by fallbacks, and small counters are clamped before they go out.
 */
using System;
using System.Collections.Generic;
using NoQuarter.Model;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>Builds the lite prediction block for a player's own fighter, reusing one block for every call.</summary>
public sealed class PredictionBlockBuilder
{
    private const int MaxForces = 16;

    private readonly Dictionary<ushort, Window> windows = new();
    private readonly PredictionState block = new();
    /// <summary>
    /// Reused list of indices into the fighter's force list, filled by AddForces on each build.
    /// </summary>
    private readonly List<int> fastest = new(64);

    public long Built { get; private set; }

    public void Observe(ushort playerId, in SeatQueueStats stats)
    {
        Window window = WindowOf(playerId);
        // The mark stays set until the next BuildLite, so a repeat on any tick in between is still
        // reported.
        if (stats.Repeat != InputRepeat.Fresh)
            window.Repeated = true;
    }

    public void Forget(ushort playerId)
    {
        // A forgotten player starts over with a zero trimmed baseline, so on its next build its
        // whole trimmed count reads as dropped, capped at 15.
        windows.Remove(playerId);
    }

    public PredictionState BuildLite(ushort playerId, Fighter f, uint tick, uint ackInputSeq, in SeatQueueStats stats)
    {
        if (f == null)
            throw new ArgumentNullException(nameof(f));
        Window window = WindowOf(playerId);
        PredictionState state = block;
        state.Clear();
        state.Kind = PredKind.Lite;
        state.Tick = tick;
        state.AckInputSeq = ackInputSeq;
        state.OwnFighterId = f.Id;
        state.InputOrdinal = f.InputOrdinal;

        // Dropped inputs are the growth in the trimmed counter since the last build: 40 then 43
        // gives 3, and a counter below the baseline gives 0.
        long dropped = Math.Max(0L, stats.Trimmed - window.TrimmedBefore);
        state.InputRepeat = (byte)stats.Repeat;
        state.InputDropped = (int)Math.Min(dropped, 15L);
        state.QueueDepth = Math.Min(Math.Max(stats.Depth, 0), 7);
        // Reading the cause clears it on the fighter and on its owned actors, so each cause is
        // reported in one block only.
        state.ExtCause = (ushort)TakeExtCause(f, window.Repeated || stats.Repeat != InputRepeat.Fresh, dropped > 0);
        // The window resets only after its values are used, so the next build measures from this
        // one.
        window.Repeated = false;
        window.TrimmedBefore = stats.Trimmed;

        state.CanMove = f.CanMove;
        state.CanAct = f.CanAct;
        state.CanRotate = f.CanRotate;
        state.TickSpeed = Finite(f.TickSpeed, 0f);
        state.Updates = Math.Min(f.TickUpdates, 7);
        state.PendingTimeScale = Finite(f.TimeScale, 1f);
        state.UpdateBudget = Finite(f.UpdateBudget, 0f);
        state.HitPause = Math.Max(0, Math.Min(f.HitPauseTicks, 15));
        state.X = Finite(f.Position.x, 0f);
        state.Y = Finite(f.Position.y, 0f);
        state.Rotation = Finite(f.Rotation, 0f);

        UnityEngine.Vector2 center = f.HitBox.Center;
        if (SimLimits.IsFinite(center.x) && SimLimits.IsFinite(center.y))
        {
            // The box centre goes out only when it is finite and differs from the sent position.
            if (center.x != state.X || center.y != state.Y)
            {
                state.HasBox = true;
                state.BoxX = center.x;
                state.BoxY = center.y;
            }
        }

        AddForces(f, state);
        Built++;
        return state;
    }

    private Window WindowOf(ushort playerId)
    {
        if (!windows.TryGetValue(playerId, out Window window))
            windows[playerId] = window = new Window();
        return window;
    }

    private static ExtCause TakeExtCause(Fighter f, bool repeated, bool dropped)
    {
        ExtCause cause = f.ExtCause;
        f.ExtCause = ExtCause.None;
        foreach (Actor actor in f.OwnedActors)
        {
            cause |= actor.ExtCause;
            actor.ExtCause = ExtCause.None;
        }
        if (repeated)
            cause |= ExtCause.InputRepeat;
        if (dropped)
            cause |= ExtCause.InputDrop;
        return cause;
    }

    /// <summary>Adds the fighter's finite forces in their own order; past the limit, only the fastest are kept.</summary>
    private void AddForces(Fighter f, PredictionState state)
    {
        List<Force> forces = f.Forces;
        fastest.Clear();
        for (int index = 0; index < forces.Count; index++)
        {
            if (IsFinite(forces[index]))
                fastest.Add(index);
        }

        // Past 16 finite forces, the indices are sorted by Speed descending with index as
        // tie-break, the tail is cut, and the survivors are sorted back into list order. With 20
        // finite forces the 4 lowest speeds are dropped; Speed is compared as a signed value, not
        // as a magnitude.
        if (fastest.Count > MaxForces)
        {
            fastest.Sort((a, b) =>
            {
                int bySpeed = forces[b].Speed.CompareTo(forces[a].Speed);
                return bySpeed == 0 ? a.CompareTo(b) : bySpeed;
            });
            fastest.RemoveRange(MaxForces, fastest.Count - MaxForces);
            fastest.Sort();
            state.ForcesOverflow = true;
        }

        foreach (int index in fastest)
        {
            Force force = forces[index];
            state.Forces.Add(new ForceWire(force.Direction.x, force.Direction.y, force.Speed, force.Decay));
        }
    }

    private static bool IsFinite(Force f) =>
        SimLimits.IsFinite(f.Direction.x) && SimLimits.IsFinite(f.Direction.y) && SimLimits.IsFinite(f.Speed) && SimLimits.IsFinite(f.Decay);

    private static float Finite(float value, float fallback) =>
        SimLimits.IsFinite(value) ? value : fallback;

    private sealed class Window
    {
        public bool Repeated;
        public long TrimmedBefore;
    }
}
