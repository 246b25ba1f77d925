using NoQuarter.Net;
using UnityEngine;

namespace NoQuarter.Server
{
    /// <summary>Per-seq counters so "client behind" and "server behind" stay separately visible.</summary>
    public sealed class InputQueueStats
    {
        /// <summary>
        /// Counted per sample, so a packet carrying five frames adds five here.
        /// </summary>
        public long Received;       // every sample offered, including redundant copies
        public long Duplicates;     // a redundant copy of one already queued
        public long Old;            // already simulated or skipped when its packet arrived
        public long FarFuture;      // never enqueued; a strike
        public long Gaps;           // taken frames whose seq did not follow the previous one
        public long Starved;        // ticks the seat ran on its own last frame
        public long Cleared;        // starved ticks that cleared the repeated action
        public long Trimmed;        // skipped when the queue grew past Capacity or MaxDepth
        public int DeepestQueue;    // reached, not current
    }

    /// <summary>
    /// One seat's input buffer: what to feed it on each sim tick. `Next()` returns the oldest unsimulated
    /// frame, or -- when none is ready -- a repeat of the last one. Sequence numbers too far ahead of what
    /// the client can have sent are rejected and counted as strikes.
    /// </summary>
    public sealed class InputQueue
    {
        /// <summary>Most entries held; beyond this the oldest is skipped.</summary>
        public const int Capacity = 8;

        /// <summary>Entries left queued after a tick; the rest are skipped.</summary>
        public const int MaxDepth = 3;

        /// <summary>How far past the newest known seq the client is trusted to be.</summary>
        public const int MaxAhead = 30;

        /// <summary>Consecutive starved ticks before a repeated Action is cleared.</summary>
        public const int ClearActionAfter = 6;

        /// <summary>How much faster than the sim tick the client's sequence numbers may advance.</summary>
        public const double RateTolerance = 1.10;

        /// <summary>Strikes inside the window that make Receive report a bad seq.</summary>
        public const int BadSeqStrikes = 3;

        /// <summary>The window those strikes must fit in.</summary>
        public const double BadSeqWindowSeconds = 10d;

        /// <summary>The reason given for a sample whose sequence number says nothing the server should simulate.</summary>
        public static readonly string BadSeqReason = Reasons.Make("protocol", "input seq");
        /// <summary>
        /// A frame paired with the prediction that arrived alongside it, so both are taken
        /// together.
        /// </summary>
        private struct Queued
        {
            public WireInputFrame Frame;
            public PredictedInput Prediction;
        }

        private readonly System.Collections.Generic.List<Queued> queued = new System.Collections.Generic.List<Queued>(Capacity);
        /// <summary>
        /// The aim starts as NaN, so the first repeated frame before any input has no usable aim.
        /// </summary>
        private WireInputFrame last = Idle();
        private PredictedInput lastPrediction;
        private uint consumed;    // newest seq actually simulated
        private uint skippedTo;   // newest seq discarded
        private int starved;      // ticks in a row with nothing fresh
        private int ticksSinceFresh; // ticks since a fresh frame was taken: widens the far-future window
        /// <summary>
        /// NaN marks a start time that has not been set yet; the first Receive replaces it.
        /// </summary>
        private double startedAt; // seconds: when the queue started, NaN until the first Receive when not supplied
        private readonly System.Collections.Generic.Queue<double> strikes = new System.Collections.Generic.Queue<double>();
        private InputRepeat lastRepeat = InputRepeat.Starved;

        public InputQueueStats Stats { get; } = new InputQueueStats();

        /// <summary>How the frame the most recent <see cref="Next"/> returned was obtained.</summary>
        public InputRepeat LastRepeat => lastRepeat;

        /// <summary>Without a start time the first Receive supplies it.</summary>
        public InputQueue()
            : this(double.NaN)
        { }

        public InputQueue(double startedAt)
        {
            this.startedAt = startedAt;
        }

        /// <summary>Newest seq simulated. Sent back as the ack so the client can shorten its send queue.</summary>
        public uint AckSeq => consumed;

        public int Depth => queued.Count;

        /// <summary>The prediction that came with the frame the last taken input carried.</summary>
        public PredictedInput LastPrediction => lastPrediction;

        public InputVerdict Receive(in NoQuarter.Net.Input input, double now)
        {
            // A packet without frames is accepted and leaves no trace, not even in the stats.
            if (input.Frames == null) return InputVerdict.Accepted;
            // The first Receive pins the start time, so the rate allowance begins counting from
            // that packet.
            if (double.IsNaN(startedAt)) startedAt = now;
            // The limit is computed once per packet, so every frame in the batch is judged against
            // the same window.
            uint limit = FarFutureLimit(now);
            bool badSeq = false;
            for (int i = 0; i < input.Frames.Length; i++)
            {
                // Frames run newest first: with NewestSeq 100 and three frames, the seqs are 100,
                // 99 and 98. Unsigned wrap below zero yields huge seqs, and those fall past the
                // limit.
                uint seq = input.NewestSeq - (uint)i;
                badSeq |= !Offer(seq, input.Frames[i], input.PredMode, limit);
            }
            // One strike per packet at most, however many of its frames were bad.
            return badSeq ? Strike(now) : InputVerdict.Accepted;
        }

        /// <summary>False for a sequence number that says nothing the server should simulate, which the caller
        /// strikes.</summary>
        private bool Offer(uint seq, in NoQuarter.Net.InputSample sample, PredMode mode, uint limit)
        {
            Stats.Received++;
            // Anything at or below the newer of consumed and skippedTo is behind the sim; it is
            // dropped quietly and never struck.
            if (seq <= System.Math.Max(consumed, skippedTo)) { Stats.Old++; return true; }

            // A seq this far past anything known is not jitter.
            if (seq > limit) { Stats.FarFuture++; return false; }

            // Keep sorted by seq; redundant copies may arrive out of order.
            int i = queued.Count;
            while (i > 0 && queued[i - 1].Frame.Seq >= seq) i--;
            // The walk stops at the first entry below seq, so an equal seq can only sit at index
            // i.
            if (i < queued.Count && queued[i].Frame.Seq == seq)
            {
                Stats.Duplicates++;
                return true;
            }
            queued.Insert(i, new Queued { Frame = ToFrame(seq, sample), Prediction = ToPrediction(mode, sample) });
            // Past Capacity the oldest entry is skipped, even when the entry just inserted was
            // that oldest one.
            if (queued.Count > Capacity)
            {
                Skip();
            }
            if (queued.Count > Stats.DeepestQueue) Stats.DeepestQueue = queued.Count;
            return true;
        }

        /// <summary>The newest seq this client may reach: past the newest known seq by the window, or what the
        /// elapsed time at the tolerated rate allows.</summary>
        private uint FarFutureLimit(double now)
        {
            // Each starved tick widens the window by one, so a client returning from a stall is
            // not struck for catching up.
            int window = MaxAhead + ticksSinceFresh;
            // Example: with consumed 100 and 2 starved ticks, this gives 100 + 30 + 2 = 132.
            int behind = (int)System.Math.Max(consumed, skippedTo) + window;
            double since = System.Math.Max(0d, now - startedAt);
            // Example: 10 s at 60 ticks/s × 1.10 allows seq 660; the cap keeps the addition below
            // from overflowing uint.
            uint elapsed = (uint)System.Math.Min((double)(uint.MaxValue - MaxAhead),
                System.Math.Ceiling(since * 60d * RateTolerance));
            // Whichever bound is larger wins, so a client keeping pace with wall time is never cut
            // back to the sequence window.
            return System.Math.Max((uint)behind, elapsed + (uint)MaxAhead);
        }

        private InputVerdict Strike(double now)
        {
            // Strikes older than the window fall off, so three bad packets count only when they
            // land within 10 s of each other.
            strikes.Enqueue(now);
            while (strikes.Count > 0 && now - strikes.Peek() > BadSeqWindowSeconds) strikes.Dequeue();
            return strikes.Count >= BadSeqStrikes ? InputVerdict.BadSeq : InputVerdict.Accepted;
        }

        /// <summary>Movement is reduced to its sign and the action clamped to the known range.</summary>
        private static WireInputFrame ToFrame(uint seq, in NoQuarter.Net.InputSample s)
        {
            return new WireInputFrame
            {
                Seq = seq,
                MoveX = (sbyte)System.Math.Sign(s.MoveX),
                MoveY = (sbyte)System.Math.Sign(s.MoveY),
                Action = (byte)Mathf.Clamp(s.Action, 0, 11),
                Aim = new Vector2(s.AimX, s.AimY),
            };
        }

        private static PredictedInput ToPrediction(PredMode mode, in NoQuarter.Net.InputSample s)
        {
            // Without a prediction mode, no predicted input is stored, even when the sample
            // carries prediction fields.
            if (mode == PredMode.Off) return PredictedInput.None;
            return new PredictedInput(mode, s.Facing, s.ViewLag, 0, s.HasPos, new Vector2(s.PosX, s.PosY));
        }

        /// <summary>Feed the oldest unsimulated frame, or a repeat of the last one if nothing is fresh.
        /// Called once per sim tick.</summary>
        public WireInputFrame Next()
        {
            // Only one frame is consumed per tick; any backlog beyond MaxDepth is dropped right
            // after.
            if (queued.Count > 0) TakeOldest();
            else RepeatLast();

            while (queued.Count > MaxDepth) Skip();
            return last;
        }

        private void TakeOldest()
        {
            Queued q = queued[0];
            queued.RemoveAt(0);
            // No gap is counted before the first seq has been taken or skipped. A skip that came
            // just before counts as continuity.
            if (System.Math.Max(consumed, skippedTo) > 0 && q.Frame.Seq != System.Math.Max(consumed, skippedTo) + 1) Stats.Gaps++;
            last = q.Frame;
            lastPrediction = q.Prediction;
            consumed = q.Frame.Seq;
            starved = 0;
            ticksSinceFresh = 0;
            lastRepeat = InputRepeat.Fresh;
        }

        private void RepeatLast()
        {
            starved++;
            ticksSinceFresh++;
            Stats.Starved++;
            lastRepeat = InputRepeat.Starved;
            // The action is cleared once, on the sixth starved tick in a row; movement and aim
            // keep repeating.
            if (starved >= ClearActionAfter && last.Action != 0)
            {
                last.Action = 0;
                Stats.Cleared++;
                lastRepeat = InputRepeat.Cleared;
            }
        }

        private void Skip()
        {
            // Max keeps skippedTo from moving backward.
            skippedTo = System.Math.Max(skippedTo, queued[0].Frame.Seq);
            queued.RemoveAt(0);
            Stats.Trimmed++;
        }

        private static WireInputFrame Idle()
        {
            return new WireInputFrame
            {
                Aim = new Vector2(float.NaN, float.NaN),
            };
        }
    }
}
