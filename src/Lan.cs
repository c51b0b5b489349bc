using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ZenreNo.Agent;

/// <summary>
/// What the LAN listener needs to serve beyond loopback: the machine's own addresses on the network,
/// and the self-signed certificate that lets the Android app pin it.
/// </summary>
public static class Lan
{
    /// <summary>
    /// Loads the stored certificate, or makes and stores a new one when the file is missing or will
    /// not load. A new one has a new key, so its fingerprint changes and a phone pinned to the old
    /// one no longer matches.
    /// </summary>
    public static X509Certificate2 Certificate(string? configDir = null)
    {
        var dir = string.IsNullOrEmpty(configDir) ? AppPaths.ConfigDir : configDir;
        var pfxPath = Path.Combine(dir, "lan-cert.pfx");
        if (File.Exists(pfxPath))
        {
            // Applied on every load, not only when the file is first written.
            AppPaths.RestrictToOwner(pfxPath);
            try
            {
                // Any load failure falls through to the regeneration below.
                return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, password: null,
                    keyStorageFlags: X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
            }
            catch { /* corrupt: regenerate it */ }
        }

        using var key = ECDsa.Create(System.Security.Cryptography.ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest(
            $"CN=ZenreNo agent ({Environment.MachineName})", key, HashAlgorithmName.SHA256);
        // Marks the certificate as a leaf rather than a CA, used for signing only, with the
        // server-authentication purpose.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection { new("1.3.6.1.5.5.7.3.1") }, false));
        // Starting a day back tolerates a clock on either end that runs behind; twenty years keeps
        // the pin from expiring in normal use.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(20));

        Directory.CreateDirectory(dir);
        using (var stream = AppPaths.CreatePrivate(pfxPath))
        {
            // Exported without a password, so the private key is guarded only by the file's access
            // rights.
            stream.Write(cert.Export(X509ContentType.Pfx));
        }

        // Reloaded from the file so the returned certificate has the same key flags as one loaded
        // at start-up; the one built here is disposed when the method returns.
        return X509CertificateLoader.LoadPkcs12FromFile(pfxPath, password: null,
            keyStorageFlags: X509KeyStorageFlags.UserKeySet | X509KeyStorageFlags.Exportable);
    }

    /// SHA-256 of the certificate's DER bytes, lower-case hex. The app pins this.
    public static string Fingerprint(X509Certificate2 cert) =>
        Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant();

    /// <summary>
    /// Only reached off Windows, since RunsUnderSupervisor returns before asking for the parent
    /// there.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc")]
    private static extern int getppid();

    /// <summary>
    /// True when the reported parent is the service manager (launchd on macOS, systemd on
    /// Linux) rather than someone's terminal.
    /// </summary>
    internal static bool RunsUnderSupervisor(Func<string, string?>? env = null, Func<string?>? parentName = null)
    {
        if (OperatingSystem.IsWindows()) return false;
        env ??= Environment.GetEnvironmentVariable;
        parentName ??= ParentName;
        if (OperatingSystem.IsMacOS())
        {
            // XPC_SERVICE_NAME alone is not the test: a process started from a shell under
            // launchd inherits it too; only a launchd parent shows launchd started this process.
            var xpc = env("XPC_SERVICE_NAME");
            // An empty value or "0" counts as not set.
            return xpc is { Length: > 0 } && xpc != "0" && parentName() == "launchd";
        }
        // Every system that is neither Windows nor macOS takes this test, and it needs /proc to
        // name the parent.
        return !string.IsNullOrEmpty(env("INVOCATION_ID")) && parentName() == "systemd";
    }

    /// <summary>The name of this process's parent, or null when it cannot be told.</summary>
    private static string? ParentName()
    {
        try
        {
            var ppid = getppid();
            // macOS has no /proc, so only PID 1 is taken to be launchd; any other parent is
            // reported as unknown.
            if (OperatingSystem.IsMacOS()) return ppid == 1 ? "launchd" : null;
            // The comm file ends in a newline, hence Trim. A missing /proc entry throws and yields
            // null, which makes the supervisor check false.
            return File.ReadAllText($"/proc/{ppid}/comm").Trim();
        }
        catch { return null; }
    }

    /// <summary>Why a port cannot be listened on, if it cannot.</summary>
    public static string? PortProblem(int port, IPAddress? address = null)
    {
        try
        {
            // Binds and releases at once, so null only means the port was free at that moment.
            // Port 0 asks for any free port and so reports no problem.
            var listener = new System.Net.Sockets.TcpListener(address ?? IPAddress.Any, port);
            try { listener.Start(); } finally { listener.Dispose(); }
            return null;
        }
        catch (System.Net.Sockets.SocketException se)
        {
            // Only socket errors map to a reason; any other exception reaches the caller.
            return se.SocketErrorCode switch
            {
                System.Net.Sockets.SocketError.AccessDenied => "reserved",
                System.Net.Sockets.SocketError.AddressAlreadyInUse => "in-use",
                _ => "failed",
            };
        }
    }

    /// <summary>
    /// The machine's own candidate IPv4 addresses: private-range ones first, then Tailscale
    /// 100.x ones (the CGNAT range, 100.64.0.0/10), without duplicates. Loopback, down
    /// adapters and gateway-less virtual adapters are skipped; a Tailscale adapter is never skipped.
    /// </summary>
    public static IReadOnlyList<string> Addresses()
    {
        var lan = new List<string>();
        var ts = new List<string>();
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up) continue;
            if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback) continue;
            var desc = nic.Description + " " + nic.Name;
            // Matched on description or name. A Tailscale adapter bypasses the virtual-adapter
            // filter whatever its gateway.
            var selfIsTailscale = desc.Contains("Tailscale", StringComparison.OrdinalIgnoreCase);
            var props = nic.GetIPProperties();
            // Only an IPv4 gateway counts, so a virtual adapter with an IPv6-only gateway is still
            // skipped.
            var hasIpv4Gateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (!selfIsTailscale && ShouldSkipAdapter(desc, hasIpv4Gateway)) continue;
            foreach (var addr in props.UnicastAddresses)
            {
                if (addr.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork) continue;
                var v4 = addr.Address.GetAddressBytes();
                if (v4[0] == 100 && v4[1] is >= 64 and <= 127) { ts.Add(addr.Address.ToString()); continue; }   // Tailscale
                // Only 10/8, 172.16/12 and 192.168/16 are kept; link-local 169.254.x and public
                // addresses are dropped.
                if (v4[0] == 10 || (v4[0] == 172 && v4[1] is >= 16 and <= 31) || (v4[0] == 192 && v4[1] == 168)) lan.Add(addr.Address.ToString());
            }
        }
        // Distinct keeps the first occurrence, so private-range addresses stay ahead of Tailscale
        // ones.
        return lan.Concat(ts).Distinct().ToList();
    }

    /// Does this adapter get excluded from LAN candidate addresses?
    /// Machine-local virtual/bridged adapters are skipped, but only when they carry no IPv4
    /// gateway: a VPN, a "Hyper-V" NIC or a Bluetooth tether that routes real traffic keeps.
    /// A pure VM switch carries none and still goes, which keeps 172.16/12 NAT ranges out
    /// unless the adapter routes real traffic.
    internal static bool ShouldSkipAdapter(string desc, bool hasIpv4Gateway) =>
        !hasIpv4Gateway && (desc.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
            || desc.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
            || desc.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
            || desc.Contains("WSL", StringComparison.OrdinalIgnoreCase)
            || desc.Contains("VMware", StringComparison.OrdinalIgnoreCase)
            || desc.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase));

    /// <summary>Constant-time bearer token match.</summary>
    public static bool Matches(string? header, string token)
    {
        // The scheme is matched case-sensitively, with exactly one space. With an empty token a
        // bare "Bearer " header would match, so callers must rule out an empty token first.
        if (header is null || !header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        var given = System.Text.Encoding.UTF8.GetBytes(header["Bearer ".Length..]);
        var want = System.Text.Encoding.UTF8.GetBytes(token);
        return CryptographicOperations.FixedTimeEquals(given, want);
    }

    /// <summary>Constant-time equality against an expected token, for the query-slot webhook credential.</summary>
    public static bool MatchesQuery(string? given, string token) =>
        !string.IsNullOrEmpty(given)
        && CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(given),
            System.Text.Encoding.UTF8.GetBytes(token));

    /// <summary>
    /// The routes the phone may reach over the LAN; everything else stays loopback-only.
    /// </summary>
    public static bool AllowedOverLan(Microsoft.AspNetCore.Http.PathString path) =>
        path == "/api/controls/spotify/state" || path.StartsWithSegments("/api/controls/spotify/action")
        || path == "/api/controls/plex/state" || path.StartsWithSegments("/api/controls/plex/action")
        || path == "/api/controls/state"
        || path == "/api/controls/levels" || path == "/api/controls/listen"
        || path.StartsWithSegments("/api/controls/radio-logo")
        || path.StartsWithSegments("/api/controls/command") || path.StartsWithSegments("/api/controls/obs")
        || path.StartsWithSegments("/api/state") || path.StartsWithSegments("/api/config")
        || path.StartsWithSegments("/api/art") || path.StartsWithSegments("/api/media") || path.StartsWithSegments("/api/volume") || path.StartsWithSegments("/api/quotas") || path == "/api/stocks" || path == "/api/stocks/minutes" || path == "/api/guba" || path == "/api/lyrics" || path == "/api/wallpaper" || path == "/api/llamaswap" || path == "/api/mqtt/status" || path.StartsWithSegments("/api/mqtt/action") || path.StartsWithSegments("/api/work") || path.StartsWithSegments("/api/procs") || path.StartsWithSegments("/api/run") || path.StartsWithSegments("/api/apps") || path.StartsWithSegments("/api/shortcuts/icon") || path.StartsWithSegments("/api/console") || path == "/api/dictate"
        || path == "/api/steam/library" || path == "/api/steam/cover" || path == "/api/steam/launch" || path.StartsWithSegments("/api/widget")
        || path.StartsWithSegments("/api/calendar") || path.StartsWithSegments("/api/feeds")
        || path.StartsWithSegments("/api/photos") || path == "/api/camera"
        || path == "/api/spectrum"
        || path.StartsWithSegments("/api/docker")
        || path.StartsWithSegments("/api/obs")
        || path.StartsWithSegments("/api/discord")
        || path == "/api/steam" || path == "/api/steam/avatar"
        || path == "/api/slack"
        || path.StartsWithSegments("/api/batteries")
        || path.StartsWithSegments("/api/ha/states") || path.StartsWithSegments("/api/ha/toggle")
        || path.StartsWithSegments("/api/approvals")
        || path.StartsWithSegments("/api/rules/pause")
        || path.StartsWithSegments("/api/phone/battery")
        || path.StartsWithSegments("/api/stream")
        || path.StartsWithSegments("/api/trackpad")
        || path == "/api/pair/claim"                                  // redeeming a pairing QR
        || path == "/api/wake/macs"
        || path == "/api/bridge/clipboard"                           // the two-way clipboard bridge
        || path == "/api/bridge/stream"
        || path == "/api/bridge/notification"                        // the phone's notifications landing on this machine
        || IsWebhook(path);

    /// <summary>The one POST a not-yet-paired app may send.</summary>
    public static bool IsPairingClaim(string method, Microsoft.AspNetCore.Http.PathString path) =>
        method == "POST" && path == "/api/pair/claim";

    /// <summary>The webhook-credential routes, shared by the phone (Bearer) and webhook callers (?token=).</summary>
    public static bool IsWebhook(Microsoft.AspNetCore.Http.PathString path) =>
        path.StartsWithSegments("/api/push") || path.StartsWithSegments("/api/notify")
        || path.StartsWithSegments("/api/goto") || path.StartsWithSegments("/api/refresh");

    /// <summary>
    /// Decides how a LAN request is let in: as the phone, as a webhook, as a pairing claim,
    /// or not at all.
    /// </summary>
    internal static LanAccess AuthorizeRequest(LanConfig lan, string method,
        Microsoft.AspNetCore.Http.PathString path, string origin,
        string? authorization, string? queryToken = null)
    {
        // A request with any origin is refused, as is any route not listed for the LAN.
        if (!lan.Enabled || origin != "" || !AllowedOverLan(path))
            return LanAccess.Denied;
        // When both slots hold the same value, both empty included, the phone check is skipped, so
        // that value opens only the webhook routes.
        var sameSlot = string.Equals(lan.Token, lan.WebhookToken, StringComparison.Ordinal);
        // Checked before the webhook test, so the phone's token on a webhook route is let in as
        // the phone.
        if (!sameSlot && !string.IsNullOrEmpty(lan.Token) && Matches(authorization, lan.Token))
            return LanAccess.Phone;
        // The webhook token is accepted as a Bearer header or as the ?token= query value, and only
        // on webhook routes.
        if (IsWebhook(path) && !string.IsNullOrEmpty(lan.WebhookToken)
            && (Matches(authorization, lan.WebhookToken) || MatchesQuery(queryToken, lan.WebhookToken)))
            return LanAccess.Webhook;
        // Needs no credential: the method and route alone decide.
        if (IsPairingClaim(method, path))
            return LanAccess.PairingClaim;
        return LanAccess.Denied;
    }

    public static IPAddress Any => IPAddress.Any;

    /// <summary>
    /// Denied is the enum's default value.
    /// </summary>
    internal enum LanAccess { Denied, Phone, Webhook, PairingClaim }
}
