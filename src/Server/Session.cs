using System.Net;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// One connected player: the connection, who the hello said they are, where they are now (lobby,
/// room, match) and their message budgets. SessionTable makes and forgets them.
/// </summary>
public sealed class Session
{
    public Session(int id, NetConnection connection, ushort playerId, in Hello hello, string name,
        SessionLimits limits, double now)
    {
        Id = id;
        Connection = connection;
        // Kept from the connect, so bans and limits always see the address the session began on.
        Address = connection.EndPoint.Address;
        PlayerId = playerId;
        Key = hello.PlayerKey;
        BuildId = hello.BuildId ?? "";
        Name = name;
        Limits = limits;
        LastActivity = now;
    }

    /// <summary>The session's serial number on this server, for the log.</summary>
    public int Id { get; }
    public NetConnection Connection { get; }
    public IPAddress Address { get; }
    public ushort PlayerId { get; }
    public PlayerKey Key { get; }
    public string BuildId { get; }
    /// <summary>The display name, unique on the server.</summary>
    public string Name { get; }
    public SessionLimits Limits { get; }

    /// <summary>Online in the lobby, in a room, in its match, or ended.</summary>
    public SessionState State = SessionState.Online;
    /// <summary>The room the session is in, or null.</summary>
    public Room Room;
    /// <summary>When the last admitted message arrived.</summary>
    public double LastActivity;
    /// <summary>The earliest time the next chat error line may go out.</summary>
    public double NextErrorLineAt;
    /// <summary>The match serial this session last reported a prediction fault for (0: none).</summary>
    public ushort FaultReportedForMatch;

    public bool Ended => State == SessionState.Ended;

    /// <summary>The connection's round trip in milliseconds, as the wire carries it (0..1023).</summary>
    public int PingMs => (int)Math.Round(Math.Clamp(Connection.RoundTrip * 1000.0, 0, NoQuarter.Net.Limits.MaxPingMs));

    public override string ToString() => $"#{Id} {Name}";
}
