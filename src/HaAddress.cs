namespace ZenreNo.Agent;

using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

/// <summary>
/// What the phone actually needs to reach Home Assistant.
///
/// The agent runs on the Windows box, which resolves <c>*.local</c> with mDNS,
/// so the MDNS/AVAHI host name the user types works there. The phone is plain
/// Android — no mDNS, no AVAHI — so the same URL is just NXDOMAIN on it.
///
/// <see cref="ForPhone"/> strips credentials from the URL and leaves the host
/// alone. <see cref="Alternatives"/> resolves a <c>.local</c> name ourselves
/// into numeric IPv4 URLs the phone can use instead.
/// </summary>
public static class HaAddress
{
    /// <summary>
    /// The URL with any user-info removed but the rest left alone.
    ///
    /// Resolving the host to an IP here would change the origin the frontend
    /// talks to, so the host name is kept as typed.
    /// </summary>
    public static string? ForPhone(string? url)
    {
        var s = url?.Trim();
        if (!Uri.TryCreate(s, UriKind.Absolute, out var u) || u.Scheme is not "http" and not "https")
            return null;

        // With no user-info, the trimmed input is returned exactly as typed.
        if (u.UserInfo.Length == 0) return s;
        // A URL's auth lives on Uri.UserInfo, and UriBuilder carries it over from
        // the Uri it's built from. Clear it explicitly rather than trust that.
        var clean = new UriBuilder(u) { UserName = "", Password = "" }.Uri.ToString();
        // UriBuilder appends "/" to a URL with no path; only keep that if the
        // user typed one, so a same-origin check against either form matches.
        return s!.EndsWith('/') ? clean : clean.TrimEnd('/');
    }

    /// <summary>LAN-reachable IPv4 addresses for a `.local` URL's host — the numeric names the phone can use instead.</summary>
    public static string[] Alternatives(string? url, Func<string, string[]>? resolve = null)
    {
        if (!Uri.TryCreate(url?.Trim(), UriKind.Absolute, out var u)
            || u.Scheme is not "http" and not "https"
            || !u.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            return [];

        // This keeps or drops the trailing slash the same way ForPhone does.
        var slash = url!.Trim().EndsWith('/');
        return (resolve ?? (h => Lookup(h)))(u.Host)
            .Select(ip =>
            {
                var built = new UriBuilder(u) { Host = ip }.Uri.ToString();
                return slash ? built : built.TrimEnd('/');
            })
            .Distinct()
            .ToArray();
    }

    /// <remarks>Caching is mandatory, not an optimisation: a live lookup costs up to 2s of thread-pool time.</remarks>
    private static readonly ConcurrentDictionary<string, (string[] Ips, DateTime At, DateTime LastFound)> Resolved = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>A successful resolution is worth keeping for hours: losing the address is far worse than resolving a static HA host once per restart.</summary>
    internal static readonly TimeSpan KeepFound = TimeSpan.FromHours(6);

    internal static string[] Lookup(string host, Func<string, Task<IPAddress[]>>? dns = null, DateTime? now = null)
    {
        var t = now ?? DateTime.UtcNow;
        // A success is trusted for 10 minutes (and its address kept for hours).
        // Never found is only 1 minute: on first boot the host may still be
        // joining the network, and a long negative cache would outlive that.
        Resolved.TryGetValue(host, out var hit);
        // A missing key leaves Ips null. A cached success older than KeepFound is looked up again,
        // even within its 10-minute window.
        if (hit.Ips is not null
            && t - hit.At < TimeSpan.FromMinutes(hit.Ips.Length == 0 ? 1 : 10)
            && (hit.Ips.Length == 0 || t - hit.LastFound < KeepFound)) return hit.Ips;

        // An empty result is cached as never found unless a known-good answer exists.
        var ips = Array.Empty<string>();
        try
        {
            // The short timeout caps the worst case — a dead `.local` query can
            // otherwise sit for seconds.
            var task = (dns ?? (h => Dns.GetHostAddressesAsync(h, AddressFamily.InterNetwork)))(host);
            // A timeout leaves ips empty, the same as not found. A faulted task throws out of Wait
            // and is caught below.
            if (task.Wait(TimeSpan.FromSeconds(2)))
                ips = [.. task.Result
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    .Select(a => a.ToString())];
        }
        catch { }

        // A failed lookup must not erase a known-good answer.
        if (ips.Length == 0 && hit.Ips is { Length: > 0 } && t - hit.LastFound < KeepFound)
        {
            // Back-dating At by 9 minutes leaves one minute of the 10-minute window, so the old
            // answer is served for a minute before the next retry. For example, a failure at 12:00
            // stores At 11:51 and retries after 12:01. LastFound stays unchanged, so the 6-hour
            // limit still counts from the last real success.
            Resolved[host] = (hit.Ips, t - TimeSpan.FromMinutes(9), hit.LastFound);
            return hit.Ips;
        }
        // For an empty result LastFound is never read, because the cache check skips it when Ips
        // is empty.
        Resolved[host] = (ips, t, t);
        return ips;
    }
}
