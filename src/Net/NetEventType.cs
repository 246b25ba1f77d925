/*
 * Transport event kinds, int-backed; the default value zero is Connected.
 */
namespace NoQuarter.Net;

public enum NetEventType
{
    Connected,
    Disconnected,
    Data,
    DiscoveryResponse,
    Punched,
}
