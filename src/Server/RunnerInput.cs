/*
 * Three value types carry one player's input for a tick: the client's prediction, the state of its
 * seat's input queue, and RunnerInput, which combines the two with the wire frame and converts to
 * the simulation's InputFrame.
 */
using NoQuarter.Model;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>What a client predicted for one tick: its mode, facing, view lag, lead and, when finite, its position.</summary>
public readonly struct PredictedInput
{
    /// <summary>
    /// All fields are at their defaults, with no position.
    /// </summary>
    public static readonly PredictedInput None;

    public readonly PredMode Mode;
    public readonly float Facing;
    public readonly int ViewLag;
    public readonly int LeadTicks;
    public readonly bool HasPos;
    public readonly UnityEngine.Vector2 Pos;

    public PredictedInput(PredMode mode, float facing, int viewLag, int leadTicks)
        : this(mode, facing, viewLag, leadTicks, false, default)
    {
    }

    public PredictedInput(PredMode mode, float facing, int viewLag, int leadTicks, bool hasPos, UnityEngine.Vector2 pos)
    {
        Mode = mode;
        Facing = facing;
        ViewLag = viewLag;
        LeadTicks = leadTicks;
        // A position counts only when both coordinates are finite; otherwise Pos is reset to
        // default, so a non-finite position is never stored.
        HasPos = hasPos && SimLimits.IsFinite(pos.x) && SimLimits.IsFinite(pos.y);
        Pos = HasPos ? pos : default;
    }

    /// <summary>
    /// Facing is sent only when prediction is on and the value is finite.
    /// </summary>
    public bool SendsFacing => Mode != PredMode.Off && SimLimits.IsFinite(Facing);

    public bool WantsRewind => Mode == PredMode.Full;

    /// <summary>
    /// The copy keeps the already-checked position, while WithoutPos below drops it.
    /// </summary>
    public PredictedInput WithLead(int leadTicks) => new(Mode, Facing, ViewLag, leadTicks, HasPos, Pos);

    public PredictedInput WithoutPos() => new(Mode, Facing, ViewLag, LeadTicks);
}

/// <summary>The state of one seat's input queue when its input was taken.</summary>
public readonly struct SeatQueueStats
{
    /// <summary>
    /// Zero depth, zero trimmed count and the default repeat value.
    /// </summary>
    public static readonly SeatQueueStats None;

    public readonly InputRepeat Repeat;
    public readonly int Depth;
    public readonly long Trimmed;

    public SeatQueueStats(InputRepeat repeat, int depth, long trimmed)
    {
        Repeat = repeat;
        Depth = depth;
        Trimmed = trimmed;
    }

    /// <summary>
    /// Takes a snapshot of the queue at the moment of the call.
    /// </summary>
    public static SeatQueueStats Of(InputQueue queue) => new(queue.LastRepeat, queue.Depth, queue.Stats.Trimmed);
}

/// <summary>One player's input for a tick, with its prediction and its queue state.</summary>
public readonly struct RunnerInput
{
    public readonly ushort PlayerId;
    public readonly WireInputFrame Frame;
    public readonly PredictedInput Prediction;
    public readonly SeatQueueStats Queue;

    public RunnerInput(ushort playerId, WireInputFrame frame, PredictedInput prediction)
        : this(playerId, frame, prediction, SeatQueueStats.None)
    {
    }

    public RunnerInput(ushort playerId, WireInputFrame frame, PredictedInput prediction, SeatQueueStats queue)
    {
        PlayerId = playerId;
        Frame = frame;
        Prediction = prediction;
        Queue = queue;
    }

    /// <summary>
    /// NaN is passed for the facing when the prediction does not supply one.
    /// </summary>
    public InputFrame ToInputFrame(Fighter fighter, UnityEngine.Rect aimBounds) =>
        Frame.ToInputFrame(fighter, aimBounds, Prediction.SendsFacing ? Prediction.Facing : float.NaN);
}
