using System.Net;

namespace NoQuarter.Net;

/// <summary>
/// Decides where a relayed datagram goes.
/// </summary>
public interface IRelayForwarder
{
    /// <summary>
    /// Given the sender, relay id, datagram length and current time, returns the destination.
    /// </summary>
    IPEndPoint Forward(IPEndPoint from, uint relayId, int length, double now);
}

public enum MatchDecode { Ok, Stale, Invalid }
