using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>
/// The single place room logic is allowed to emit packets:
/// everything addresses a Session, nothing touches a socket.
/// </summary>
public sealed class Outbox
{
    private readonly NetPeer peer;

    public Outbox(NetPeer peer) => this.peer = peer;

    /// <summary>Datagrams handed to the transport so far (each copy counts).</summary>
    public long MessagesSent { get; private set; }

    public void Send<T>(Session to, in T message) where T : struct, INetMessage
    {
        // A null or ended session is skipped silently and is not counted.
        if (to == null || to.Ended) return;
        peer.Send(to.Connection, MessageCodec.Encode(message), MessageInfo.Get(message.Type).Delivery);
        MessagesSent++;
    }

    public void Broadcast<T>(IReadOnlyList<Session> to, in T message) where T : struct, INetMessage
    {
        // An empty list returns before encoding, so no bytes are built for nobody.
        if (to.Count == 0) return;
        SendToAll(to, MessageCodec.Encode(message), MessageInfo.Get(message.Type).Delivery);
    }

    /// <summary>Replication sends its own frames (ServerConfig.FullEvery controls the tiers),
    /// so state, delta and upkeep ride here.</summary>
    public void SendBytes(Session to, byte[] bytes, Delivery delivery)
    {
        if (to == null || to.Ended) return;
        peer.Send(to.Connection, bytes, delivery);
        MessagesSent++;
    }

    public void SendToAll(IReadOnlyList<Session> to, byte[] bytes, Delivery delivery)
    {
        // Each recipient goes through SendBytes, so ended sessions are skipped and each copy adds
        // one to MessagesSent.
        foreach (var session in to) SendBytes(session, bytes, delivery);
    }
}
