using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// One session's message budgets (RateLimits): a token bucket per delivery that drops what is over
/// the steady rate, a one-second arrival count that marks a flood, and the chat and mode-command
/// allowances.
/// </summary>
public sealed class SessionLimits
{
    /// <summary>Mode commands: a burst of this many, refilled at this many a second.</summary>
    private const double ModeCommandsPerSecond = 10;

    private readonly ServerConfig config;
    private readonly TokenBucket reliable, unreliable, modeCommands;
    private double windowStart;
    private int reliableInWindow, unreliableInWindow;
    private readonly Queue<double> chatTimes = new();

    public SessionLimits(ServerConfig config, double now)
    {
        this.config = config;
        reliable = new TokenBucket(RateLimits.ReliablePerSecond, RateLimits.ReliableBurst, now);
        unreliable = new TokenBucket(RateLimits.InputPerSecond, RateLimits.InputPerSecond, now);
        modeCommands = new TokenBucket(ModeCommandsPerSecond, ModeCommandsPerSecond, now);
        windowStart = now;
    }

    /// <summary>One arriving message: Accept, Drop when over the steady rate, Flood past the flood ceiling.</summary>
    public Admission Admit(double now, Delivery delivery)
    {
        if (now - windowStart >= 1.0)
        {
            windowStart = now;
            reliableInWindow = unreliableInWindow = 0;
        }
        if (delivery == Delivery.Reliable)
        {
            if (++reliableInWindow > RateLimits.FloodPerSecond) return Admission.Flood;
            return TakeOne(reliable, now) ? Admission.Accept : Admission.Drop;
        }
        if (++unreliableInWindow > RateLimits.InputFloodPerSecond) return Admission.Flood;
        return TakeOne(unreliable, now) ? Admission.Accept : Admission.Drop;
    }

    /// <summary>One chat line: at most ChatLinesPerSession in ChatWindowSeconds (0 turns the limit off).</summary>
    public bool TryChat(double now)
    {
        if (config.ChatLinesPerSession <= 0) return true;
        while (chatTimes.Count > 0 && now - chatTimes.Peek() >= config.ChatWindowSeconds) chatTimes.Dequeue();
        if (chatTimes.Count >= config.ChatLinesPerSession) return false;
        chatTimes.Enqueue(now);
        return true;
    }

    /// <summary>One mode command, within its own small bucket.</summary>
    public bool TryModeCommand(double now) => TakeOne(modeCommands, now);

    private static bool TakeOne(TokenBucket bucket, double now)
    {
        if (!bucket.Has(1, now)) return false;
        bucket.Take(1);
        return true;
    }
}
