using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// The live sessions, found by connection or by player key, and the player ids they hold. The ids
/// are shared with the rooms' bots, so one allocator hands out both.
/// </summary>
public sealed class SessionTable
{
    private readonly List<Session> all = new();
    private readonly Dictionary<NetConnection, Session> byConnection = new();
    private readonly Dictionary<PlayerKey, Session> byKey = new();
    private int lastId;

    /// <summary>Player ids for sessions and bots alike.</summary>
    public IdAllocator PlayerIds { get; } = new();

    /// <summary>Live sessions in connect order.</summary>
    public IReadOnlyList<Session> All => all;
    public int Count => all.Count;

    /// <summary>Player ids taken right now, bots' included.</summary>
    public int LivePlayerIds => PlayerIds.LiveCount;

    /// <summary>A new session for a connection that passed its hello; null when no player id is free.</summary>
    public Session Add(NetConnection connection, in Hello hello, string name, SessionLimits limits, double now)
    {
        ushort playerId = PlayerIds.Allocate();
        if (playerId == 0) return null;
        var session = new Session(++lastId, connection, playerId, in hello, name, limits, now);
        all.Add(session);
        byConnection[connection] = session;
        byKey[session.Key] = session;
        return session;
    }

    /// <summary>Forgets a session and frees its player id; a second call does nothing.</summary>
    public void Remove(Session session)
    {
        if (!all.Remove(session)) return;
        byConnection.Remove(session.Connection);
        // A newer session under the same key is left where it is.
        if (byKey.TryGetValue(session.Key, out var held) && ReferenceEquals(held, session)) byKey.Remove(session.Key);
        PlayerIds.Free(session.PlayerId);
    }

    public Session Find(NetConnection connection) =>
        connection != null && byConnection.TryGetValue(connection, out var session) ? session : null;

    public Session FindByKey(PlayerKey key) => byKey.TryGetValue(key, out var session) ? session : null;

    /// <summary>Whether a live session shows this name, ignoring case.</summary>
    public bool IsNameTaken(string name)
    {
        foreach (var session in all)
            if (string.Equals(session.Name, name, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }
}
