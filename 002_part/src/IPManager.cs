using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;

public enum ADDRESSFAM { IPv4, IPv6 }

/// <summary>
/// This machine's address on the local network: the first address of the wanted family on an
/// interface that is up and not loopback, interfaces with a gateway first; loopback when none.
/// </summary>
public static class IPManager
{
    public static string GetIP(ADDRESSFAM addressFam)
    {
        var family = addressFam == ADDRESSFAM.IPv6 ? AddressFamily.InterNetworkV6 : AddressFamily.InterNetwork;
        var address = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderBy(n => n.GetIPProperties().GatewayAddresses.Count == 0)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Select(a => a.Address)
            .FirstOrDefault(a => a.AddressFamily == family);
        return address != null ? address.ToString() : addressFam == ADDRESSFAM.IPv6 ? "::1" : "127.0.0.1";
    }
}
