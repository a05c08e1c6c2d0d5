/*
 * Wakes a machine on the LAN by broadcasting a Wake-on-LAN magic packet to UDP port 9 over several
 * routes, so that at least one reaches the target's subnet. SendMagicPacket parses the MAC and
 * builds the packet. It then sends to a broadcast address derived from the optional IPv4 hint,
 * from each usable physical adapter bound to its own address, and finally as an unbound global
 * broadcast. It counts successful sends for the log and warns when no Ethernet adapter is up or no
 * usable LAN address was found.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace PCController;

public static class WolSender
{
    /// <summary>
    /// Fire-and-forget. Failures are only logged, and the returned task never faults.
    /// </summary>
    public static Task SendMagicPacketAsync(string mac, string? hintIpv4 = null)
    {
        // Runs on the thread pool and catches every exception, so the returned task completes
        // normally even when sending fails.
        return Task.Run(() =>
        {
            try
            {
                SendMagicPacket(mac, hintIpv4);
            }
            catch (Exception ex)
            {
                Logger.LogWarning(nameof(WolSender), "WOL failed", ex.Message);
            }
        });
    }

    public static void SendMagicPacket(string mac, string? hintIpv4 = null)
    {
        var macBytes = ParseMac(mac);
        if (macBytes == null)
        {
            Logger.LogWarning(nameof(WolSender), "Invalid MAC", mac);
            return;
        }

        var packet = BuildPacket(macBytes);
        var sent = 0;
        var useHint = hintIpv4;
        // A link-local (APIPA) hint is discarded, and the remaining routes are used.
        if (!string.IsNullOrWhiteSpace(useHint) && NetworkInfoHelper.IsApipa(useHint))
        {
            Logger.LogWarning(nameof(WolSender), "Ignoring APIPA WOL hint", useHint);
            useHint = null;
        }

        if (!string.IsNullOrWhiteSpace(useHint) && IPAddress.TryParse(useHint, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
        {
            try
            {
                var bytes = ip.GetAddressBytes();
                bytes[3] = 255;
                var broadcast = new IPAddress(bytes);
                sent += SendBound(packet, new IPEndPoint(broadcast, 9));
            }
            catch { /* ignore */ }
        }

        var hasEthernetUp = false;
        var hasLanBroadcast = false;
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;
            var name = (nic.Name + " " + nic.Description).ToLowerInvariant();
            // Adapters whose name or description mentions a virtualisation, container or VPN
            // product are skipped, as are adapters whose MAC starts with the fixed prefix below.
            if (name.Contains("hyper-v") || name.Contains("vethernet") || name.Contains("wsl") ||
                name.Contains("docker") || name.Contains("virtualbox") || name.Contains("vmware") ||
                name.Contains("tailscale") || name.Contains("vpn"))
                continue;

            var nicMac = nic.GetPhysicalAddress()?.GetAddressBytes();
            if (nicMac is { Length: >= 3 } && nicMac[0] == 0x00 && nicMac[1] == 0x15 && nicMac[2] == 0x5D)
                continue;

            // Any Ethernet adapter that is up counts here, before its addresses are checked, which
            // lets the two warnings below tell an adapter that is down apart from an adapter with
            // no usable address.
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
                hasEthernetUp = true;

            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;
                if (IPAddress.IsLoopback(addr.Address))
                    continue;
                if (NetworkInfoHelper.IsApipa(addr.Address.ToString()))
                    continue;
                hasLanBroadcast = true;
                try
                {
                    var bytes = addr.Address.GetAddressBytes();
                    bytes[3] = 255;
                    var broadcast = new IPAddress(bytes);
                    // Binding the sender to this address makes the broadcast leave through this
                    // adapter. Each usable address adds two sends: the subnet broadcast and
                    // 255.255.255.255.
                    sent += SendBound(packet, new IPEndPoint(broadcast, 9), localBind: addr.Address);
                    // Also use global broadcast from this NIC
                    sent += SendBound(packet, new IPEndPoint(IPAddress.Broadcast, 9), localBind: addr.Address);
                }
                catch { /* ignore */ }
            }
        }

        if (!hasEthernetUp)
            Logger.LogWarning(nameof(WolSender), "No Ethernet NIC Up",
                "WOL may fail — check LAN cable on this PC (relay)");
        else if (!hasLanBroadcast)
            Logger.LogWarning(nameof(WolSender), "Ethernet Up but no usable LAN IP",
                "Only APIPA or no IPv4 — WOL broadcast may miss cafe subnet");

        try
        {
            using var udp = new UdpClient();
            udp.EnableBroadcast = true;
            udp.Send(packet, packet.Length, new IPEndPoint(IPAddress.Broadcast, 9));
            sent++;
        }
        catch { /* ignore */ }

        Logger.LogInfo(nameof(WolSender), "Magic packet sent", $"mac={FormatMac(macBytes)} sends={sent} hintIp={useHint ?? "-"} (rawHint={hintIpv4 ?? "-"})");
    }

    /// <summary>
    /// Returns 1 on a successful send and 0 on any failure, so callers can add up the results;
    /// local port 0 lets the OS pick the port.
    /// </summary>
    private static int SendBound(byte[] packet, IPEndPoint target, IPAddress? localBind = null)
    {
        try
        {
            using UdpClient sender = localBind != null
                ? new UdpClient(new IPEndPoint(localBind, 0))
                : new UdpClient();
            sender.EnableBroadcast = true;
            sender.Send(packet, packet.Length, target);
            return 1;
        }
        catch
        {
            return 0;
        }
    }

    private static byte[] BuildPacket(byte[] macBytes)
    {
        // Magic packet layout: six 0xFF bytes followed by the six-byte MAC repeated 16 times, 6 +
        // 16 × 6 = 102 bytes.
        var packet = new byte[102];
        for (var i = 0; i < 6; i++)
            packet[i] = 0xFF;
        for (var r = 0; r < 16; r++)
            Buffer.BlockCopy(macBytes, 0, packet, 6 + r * 6, 6);
        return packet;
    }

    private static byte[]? ParseMac(string? mac)
    {
        if (string.IsNullOrWhiteSpace(mac))
            return null;
        // Dashes become colons, so AA-BB-CC-DD-EE-FF and aa:bb:cc:dd:ee:ff both parse. A MAC
        // without separators splits into one part and returns null, as does any part that is not a
        // hex byte.
        var parts = mac.Trim().Replace("-", ":").ToUpperInvariant().Split(':');
        if (parts.Length != 6)
            return null;
        try
        {
            return parts.Select(p => Convert.ToByte(p, 16)).ToArray();
        }
        catch
        {
            return null;
        }
    }

    private static string FormatMac(byte[] mac) => string.Join(":", mac.Select(b => b.ToString("X2")));
}
