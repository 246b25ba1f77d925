using System.Net;

namespace NoQuarter.Server;

/// <summary>
/// What one network address may do however many sessions it opens: chat lines per window, one room
/// created per CreateGameSeconds, one join or quick match per JoinGameSeconds.
/// </summary>
public sealed class IpLimits
{
    private readonly ServerConfig config;
    private readonly Dictionary<IPAddress, Queue<double>> chat = new();
    private readonly Dictionary<IPAddress, double> lastCreate = new();
    private readonly Dictionary<IPAddress, double> lastJoin = new();

    public IpLimits(ServerConfig config) => this.config = config;

    /// <summary>One chat line from this address: at most ChatLinesPerIp in ChatWindowSeconds (0 turns it off).</summary>
    public bool TryChat(IPAddress address, double now)
    {
        if (config.ChatLinesPerIp <= 0) return true;
        if (!chat.TryGetValue(address, out var times)) chat[address] = times = new Queue<double>();
        while (times.Count > 0 && now - times.Peek() >= config.ChatWindowSeconds) times.Dequeue();
        if (times.Count >= config.ChatLinesPerIp) return false;
        times.Enqueue(now);
        return true;
    }

    /// <summary>Whether this address may create a room now; Created charges it.</summary>
    public bool CanCreate(IPAddress address, double now) =>
        !lastCreate.TryGetValue(address, out var at) || now - at >= config.CreateGameSeconds;

    public void Created(IPAddress address, double now) => lastCreate[address] = now;

    /// <summary>One join or quick match from this address, charged when allowed.</summary>
    public bool TryJoin(IPAddress address, double now)
    {
        if (lastJoin.TryGetValue(address, out var at) && now - at < config.JoinGameSeconds) return false;
        lastJoin[address] = now;
        return true;
    }

    /// <summary>Forgets addresses whose windows have all run out.</summary>
    public void Prune(double now)
    {
        foreach (var address in chat.Where(p => p.Value.Count == 0 || now - p.Value.Last() >= config.ChatWindowSeconds).Select(p => p.Key).ToList())
            chat.Remove(address);
        foreach (var address in lastCreate.Where(p => now - p.Value >= config.CreateGameSeconds).Select(p => p.Key).ToList())
            lastCreate.Remove(address);
        foreach (var address in lastJoin.Where(p => now - p.Value >= config.JoinGameSeconds).Select(p => p.Key).ToList())
            lastJoin.Remove(address);
    }
}
