using System.Net;
using System.Net.Sockets;

namespace NoQuarter.Net;

/// <summary>An IPv4 address as one number, most significant octet first (10.0.0.1 is 0x0A000001).</summary>
public static class IPv4
{
    /// <summary>0 for an address that is not IPv4 (an IPv4-mapped IPv6 address counts as IPv4).</summary>
    public static uint Key(IPAddress address)
    {
        if (address == null) return 0;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily.InterNetwork) return 0;
        byte[] b = address.GetAddressBytes();
        return (uint)b[0] << 24 | (uint)b[1] << 16 | (uint)b[2] << 8 | b[3];
    }

    /// <summary>127.0.0.0/8.</summary>
    public static bool IsLoopback(uint key) => key >> 24 == 127;

    /// <summary>Loopback, 10/8, 172.16/12, 192.168/16 and link-local 169.254/16.</summary>
    public static bool IsPrivateOrLoopback(uint key)
        => IsLoopback(key) || key >> 24 == 10 || key >> 20 == 0xAC1 || key >> 16 == 0xC0A8 || key >> 16 == 0xA9FE;
}

/// <summary>
/// The endpoints a relay route stands under. They lie in 0.0.0.0/8, which no datagram ever comes
/// from, and carry the relay id: its high three bytes in the address, its low byte in the port.
/// </summary>
public static class NatWire
{
    public static bool IsVirtual(IPEndPoint endPoint)
        => endPoint != null && endPoint.AddressFamily == AddressFamily.InterNetwork && IPv4.Key(endPoint.Address) >> 24 == 0;

    public static IPEndPoint VirtualEndPoint(uint relayId)
        => new IPEndPoint(new IPAddress(new byte[] { 0, (byte)(relayId >> 24), (byte)(relayId >> 16), (byte)(relayId >> 8) }),
            (int)(relayId & 0xFF) + 1);
}
