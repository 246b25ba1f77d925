/*
 * Decides tick by tick whether to ask the mode script for HUD values and which recipients get
 * them. BeginTick must run first each tick to fix whether this is a sampling tick and what its
 * sample index is. For then samples each team's slot at most once per tick and checks a
 * per-recipient record of team, last sample and repeat deadline. Changed values go out for a few
 * samples; unchanged ones go only to new or returning recipients, or on refresh samples.
 */
using System;
using System.Collections.Generic;
using MoonSharp.Interpreter;
using NoQuarter.Model;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>Samples a mode script's HUD state once per team every few ticks. A recipient gets the values when they changed
/// recently, when it has just started or switched teams, or on the periodic refresh.</summary>
public sealed class ModeHudSampler
{
    public const int SampleTicks = 6;
    public const int Repeats = 2;
    public const int RefreshTicks = 60;

    private readonly HudSchema schema;
    private int sample;
    private bool sampling;
    private bool refresh;
    private readonly Slot[] slots = new Slot[8];
    private readonly Dictionary<ushort, Seen> seen = new();
    private int tick = -1;

    public ModeHudSampler(HudSchema schema)
    {
        this.schema = schema ?? HudSchema.Empty;
        for (int index = 0; index < slots.Length; index++)
            slots[index] = new Slot();
    }

    public bool Active => schema.Count > 0;

    /// <summary>How many times the mode script was asked for its HUD state.</summary>
    public int Calls { get; private set; }

    public void BeginTick(int tick, int fullEvery)
    {
        this.tick = tick;
        int every = Math.Max(1, fullEvery);
        // The stride is SampleTicks rounded up to a multiple of fullEvery. With fullEvery 4,
        // (6+3)/4*4 gives 8, so ticks 0, 8 and 16 sample and tick 17 belongs to sample 2; a
        // fullEvery of 0 or less counts as 1 and gives a stride of 6.
        int stride = (SampleTicks + every - 1) / every * every;
        sampling = Active && tick % stride == 0;
        sample = tick / stride;
        // A refresh sample comes every ceil(60/stride) samples, so a stride of 8 refreshes on
        // every 8th sample, which is every 64 ticks.
        int refreshEvery = Math.Max(1, (RefreshTicks + stride - 1) / stride);
        refresh = sampling && sample % refreshEvery == 0;
    }

    /// <summary>The HUD values one recipient on one team (-1 for none) gets this tick, or null for none.</summary>
    public IReadOnlyList<HudValue> For(Match match, ushort recipient, int team)
    {
        // Team -1 uses slot 0 and teams 0 to 6 use slots 1 to 7; any other team gets nothing.
        if (!sampling || team < -1 || team + 1 >= slots.Length)
            return null;
        Slot slot = slots[team + 1];
        if (slot.SampledTick != tick)
            Sample(match, team, slot);

        // A recipient is fresh when it was never seen, is on a different team, or missed the
        // previous sample, and freshness grants it this sample and the next two through Until.
        bool fresh = !seen.TryGetValue(recipient, out Seen last) || last.Team != team || last.Sample < sample - 1;
        Seen now = new() { Team = team, Sample = sample, Until = fresh ? sample + Repeats : last.Until };
        seen[recipient] = now;

        if (!slot.Has)
            return null;
        // Values stop after more than Repeats unchanged samples. If they changed at sample 10,
        // they still go out at 12 but not at 13, unless 13 is a refresh sample or the recipient is
        // still within its Until.
        if (sample - slot.ChangedSample > Repeats && !refresh && sample > now.Until)
            return null;
        return slot.Values;
    }

    private void Sample(Match match, int team, Slot slot)
    {
        // The slot is marked before the script is called, so a missing mode or a non-table answer
        // is not retried for other recipients this tick, and the slot keeps its last values.
        slot.SampledTick = tick;
        IModeBehaviour mode = match?.Rules.ModeScript;
        if (mode == null)
            return;
        Calls++;
        if (mode.GetHudState(match, team) is not Table state)
            return;

        // New values are built in the spare list, and on a change the two lists swap, so sampling
        // reuses the same two lists rather than allocating.
        List<HudValue> values = slot.Spare;
        values.Clear();
        foreach (string key in schema.Keys)
            values.Add(HudSampler.ValueOf(state.Get(key), 96));
        if (slot.Has && Same(values, slot.Values))
            return;

        slot.Spare = slot.Values;
        slot.Values = values;
        slot.Has = true;
        slot.ChangedSample = sample;
    }

    private static bool Same(List<HudValue> left, List<HudValue> right)
    {
        if (left.Count != right.Count)
            return false;
        for (int index = 0; index < left.Count; index++)
        {
            HudValue a = left[index];
            HudValue b = right[index];
            if (a.Tag != b.Tag)
                return false;
            switch (a.Tag)
            {
                case HudTag.Bool:
                    if (a.Bool != b.Bool)
                        return false;
                    break;
                case HudTag.Number:
                    // Equals is used rather than == so that NaN matches NaN and an unchanged NaN
                    // does not count as a change on every sample.
                    if (!a.Number.Equals(b.Number))
                        return false;
                    break;
                case HudTag.String:
                    if (!string.Equals(a.Text, b.Text, StringComparison.Ordinal))
                        return false;
                    break;
            }
        }
        return true;
    }

    private sealed class Slot
    {
        public bool Has;
        public List<HudValue> Values = new();
        public List<HudValue> Spare = new();
        public int SampledTick = -1;
        public int ChangedSample = -1073741824;
    }

    private struct Seen
    {
        public int Team;
        public int Sample;
        public int Until;
    }
}
