using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace PCController;

/// <summary>LAN facts for the heartbeat, the wake-on-LAN relay and the resume wait.</summary>
public static class NetworkInfoHelper
{
    /// <summary>True for a link-local 169.254.x.x address.</summary>
    public static bool IsApipa(string? ip)
    {
        // Null, unparsable and IPv6 input all give false; surrounding spaces are trimmed first.
        if (!IPAddress.TryParse(ip?.Trim(), out var address) || address.AddressFamily != AddressFamily.InterNetwork)
            return false;
        var bytes = address.GetAddressBytes();
        return bytes[0] == 169 && bytes[1] == 254;
    }

    /// <summary>
    /// MAC (AA:BB:CC:DD:EE:FF) and IPv4 of the first up Ethernet adapter with a usable IPv4; nulls
    /// when there is none.
    /// </summary>
    public static void GetPrimaryMacAndIpv4(out string? mac, out string? ipv4)
    {
        mac = null;
        ipv4 = null;
        try
        {
            // Only Ethernet adapters count, never Wi-Fi; the first match in the order the system
            // lists them wins.
            foreach (var nic in EthernetUp())
            {
                var address = nic.GetIPProperties().UnicastAddresses
                    .Select(a => a.Address)
                    .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork
                        && !IPAddress.IsLoopback(a) && !IsApipa(a.ToString()));
                if (address == null)
                    continue;
                // For example, bytes 00 1A 2B 3C 4D 5E become "00:1A:2B:3C:4D:5E".
                mac = string.Join(":", nic.GetPhysicalAddress().GetAddressBytes().Select(b => b.ToString("X2")));
                ipv4 = address.ToString();
                return;
            }
        }
        catch (Exception ex)
        {
            // Both values are set together just before returning, so a failure leaves both null.
            Logger.LogWarning(nameof(NetworkInfoHelper), "Could not read network adapters", ex.Message);
        }
    }

    public static bool IsEthernetLinkUp()
    {
        try
        {
            // This checks only that a link is up; the adapter may still have no usable address.
            return EthernetUp().Any();
        }
        catch (Exception ex)
        {
            Logger.LogWarning(nameof(NetworkInfoHelper), "Could not read network adapters", ex.Message);
            return false;
        }
    }

    private static System.Collections.Generic.IEnumerable<NetworkInterface> EthernetUp() =>
        NetworkInterface.GetAllNetworkInterfaces().Where(n =>
            n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType == NetworkInterfaceType.Ethernet);
}
