using System.Net;

namespace NoQuarter.Net;

/// <summary>
/// An event from the transport, with the payload left as raw bytes for the
/// consumer to decode.
/// </summary>
public struct NetEvent
{
    /// <summary>
    /// Type selects the kind of event and is listed in NetEventType.
    /// </summary>
    public NetEventType Type;

    /// <summary>Handle for the peer that produced this event.</summary>
    public NetConnection Connection;
    public IPEndPoint EndPoint;
    public byte[] Data;
    public Delivery Delivery;
    public string Reason;
    public uint Tag;
}
