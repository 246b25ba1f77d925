using System.Net;
using System.Net.NetworkInformation;
using NoQuarter.Net;

namespace NoQuarter.Server;

/// <summary>This machine's addresses on its local networks: what a LAN invite may carry.</summary>
public static class LocalAddresses
{
    /// <summary>True for the private IPv4 ranges (10/8, 172.16/12, 192.168/16) and link-local 169.254/16.</summary>
    public static bool IsPrivate(IPAddress address)
    {
        uint key = IPv4.Key(address);
        return IPv4.IsPrivateOrLoopback(key) && !IPv4.IsLoopback(key);
    }

    /// <summary>The private IPv4 addresses of the interfaces that are up, each once.</summary>
    public static List<IPAddress> PrivateIPv4()
    {
        var found = new List<IPAddress>();
        foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            foreach (UnicastIPAddressInformation unicast in nic.GetIPProperties().UnicastAddresses)
                if (IsPrivate(unicast.Address) && !found.Contains(unicast.Address)) found.Add(unicast.Address);
        }
        return found;
    }
}
