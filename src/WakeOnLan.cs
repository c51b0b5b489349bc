using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZenreNo.Agent;

/// <summary>
/// Wake-on-LAN: the magic packet the wake shortcut sends, and this machine's own adapter
/// addresses, which the phone keeps so it can wake this computer later.
/// </summary>
public static class WakeOnLan
{
    /// <summary>The usual Wake-on-LAN port; "discard" on most hosts.</summary>
    public const int Port = 9;

    /// <summary>
    /// Sends the magic packet. args is "MAC [address[:port]]": the MAC in any of the usual forms
    /// (colons, dashes, dots or none), then an optional broadcast address, 255.255.255.255 when
    /// none is given. Null when sent; otherwise why not.
    /// </summary>
    public static string? Wake(string? args)
    {
        var parts = (args ?? "").Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return "no MAC address to wake";
        if (ParseMac(parts[0]) is not { } mac) return $"\"{parts[0]}\" is not a MAC address";
        var target = new IPEndPoint(IPAddress.Broadcast, Port);
        if (parts.Length > 1 && !IPEndPoint.TryParse(parts[1], out target!))
            return $"\"{parts[1]}\" is not an address";
        if (target.Port == 0) target.Port = Port;
        try
        {
            using var udp = new UdpClient(target.AddressFamily) { EnableBroadcast = true };
            udp.Send(MagicPacket(mac), target);
            return null;
        }
        catch (SocketException ex)
        {
            return "the wake packet could not be sent: " + ex.Message;
        }
    }

    /// <summary>Six 0xFF bytes, then the MAC sixteen times: 102 bytes.</summary>
    internal static byte[] MagicPacket(byte[] mac)
    {
        var packet = new byte[6 + 16 * 6];
        packet.AsSpan(0, 6).Fill(0xFF);
        for (var i = 0; i < 16; i++) mac.CopyTo(packet, 6 + i * 6);
        return packet;
    }

    /// <summary>Twelve hex digits, with or without ':', '-' or '.' between them.</summary>
    internal static byte[]? ParseMac(string text)
    {
        var hex = text.Replace(":", "").Replace("-", "").Replace(".", "");
        if (hex.Length != 12 || !hex.All(Uri.IsHexDigit)) return null;
        return Convert.FromHexString(hex);
    }

    /// <summary>
    /// The MACs of this machine's adapters that are up, in "AA:BB:CC:DD:EE:FF" form, without
    /// duplicates. Loopback, tunnels and the virtual adapters Lan leaves out are skipped.
    /// </summary>
    public static IReadOnlyList<string> LocalMacs()
    {
        var macs = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType is NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel) continue;
            var hasIpv4Gateway = nic.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
            if (Lan.ShouldSkipAdapter(nic.Description + " " + nic.Name, hasIpv4Gateway)) continue;
            var bytes = nic.GetPhysicalAddress().GetAddressBytes();
            if (bytes.Length != 6 || bytes.All(b => b == 0)) continue;
            macs.Add(string.Join(":", bytes.Select(b => b.ToString("X2"))));
        }
        return macs.Distinct().ToList();
    }
}
