using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using Microsoft.AspNetCore.Http;

namespace ZenreNo.Agent;

/// <summary>
/// The phone's USB way in: an HTTPS port on loopback that adb reverse forwards the phone's
/// localhost to. Each attached phone hands over its own key through the app's content provider
/// (read by AdbReverse) and in return is given Pin, the certificate fingerprint to trust.
/// Only a request bearing one of those keys gets through.
/// </summary>
public sealed class UsbLink(int port, string pin)
{
    /// <summary>The authority of the app's provider that holds its key and takes the pin.</summary>
    public const string KeyAuthority = "net.zennotec.zenreno.deskpanel.usb";

    public enum Access { Allowed, Unauthorized, Forbidden }

    readonly ConcurrentDictionary<string, string> _keys = new(StringComparer.Ordinal);

    public int Port { get; } = port;

    /// <summary>The certificate fingerprint the phone pins for this port.</summary>
    public string Pin { get; } = pin;

    /// <summary>Any free port on loopback at this moment.</summary>
    public static int FreeLoopbackPort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    public void SetKey(string serial, string key) => _keys[serial] = key;

    public void Forget(string serial) => _keys.TryRemove(serial, out _);

    /// <summary>
    /// A browser page (any Origin) is refused outright; otherwise the Bearer key must be one a
    /// phone handed over.
    /// </summary>
    public Access Authorize(string method, PathString path, string? origin, string? authorization)
    {
        if (!string.IsNullOrEmpty(origin)) return Access.Forbidden;
        return _keys.Values.Any(k => k.Length > 0 && Lan.Matches(authorization, k)) ? Access.Allowed : Access.Unauthorized;
    }

    /// <summary>True when the request carries the key of the phone with this serial.</summary>
    public bool MatchesPhone(string? serial, string? authorization) =>
        !string.IsNullOrEmpty(serial) && _keys.TryGetValue(serial, out var key) && key.Length > 0
        && Lan.Matches(authorization, key);

    /// <summary>Whether `dumpsys package` shows the app declaring the key provider.</summary>
    public static bool OwnsKeyProvider(string dumpsysPackage) =>
        dumpsysPackage.Contains("[" + KeyAuthority + "]", StringComparison.Ordinal)
        || dumpsysPackage.Contains("authority=" + KeyAuthority, StringComparison.Ordinal);

    /// <summary>
    /// The key from `content query` output ("Row: 0 key=…"); null for "No result found.", an
    /// error, or a value that is not a plain token.
    /// </summary>
    public static string? ParseKey(string contentQuery)
    {
        foreach (var line in contentQuery.Split('\n'))
        {
            var at = line.IndexOf("key=", StringComparison.Ordinal);
            if (!line.TrimStart().StartsWith("Row:", StringComparison.Ordinal) || at < 0) continue;
            var value = line[(at + 4)..].Split(',')[0].Trim();
            return value.Length is >= 16 and <= 256 && value.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_' or '=' or '+' or '/')
                ? value : null;
        }
        return null;
    }

    /// <summary>The app's versionName from `dumpsys package`, or null.</summary>
    public static string? ParseVersionName(string dumpsysPackage)
    {
        foreach (var line in dumpsysPackage.Split('\n'))
        {
            var t = line.Trim();
            if (t.StartsWith("versionName=", StringComparison.Ordinal) && t["versionName=".Length..].Trim() is { Length: > 0 } v)
                return v;
        }
        return null;
    }
}
