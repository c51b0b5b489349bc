using System.Collections.Concurrent;
using System.Linq;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;

namespace ZenreNo.Agent;

/// <summary>
/// Origin gate + anti-CSRF + page hardening, applied BEFORE routing.
///
/// Requests on the USB port are authorized by the USB link, requests on the LAN port by the
/// LAN policy. Everything else must be addressed to 127.0.0.1 or localhost, carry either no
/// Origin header or one of the same origins, may not touch /api/bridge, and must pass the
/// Sec-Fetch-* check unless it is the Spotify callback.
/// </summary>
sealed class RequestGate(int localPort, string[] sameOrigins, UsbLink usb,
    int? lanPort, ConfigStore config, Func<HttpContext, bool> spotifyCallback, ILogger log)
{
    /// <summary>
    /// True when the request says it comes from the iOS app: either the platform header is "ios"
    /// or the model header names an iOS device.
    /// </summary>
    internal static bool IsIosApp(IHeaderDictionary headers)
    {
        if (headers.TryGetValue("X-ZenreNo-Platform", out var p)
            && string.Equals(p.ToString().Trim(), "ios", StringComparison.OrdinalIgnoreCase)) return true;
        // The "iOS " prefix includes a trailing space. The trimmed model is matched
        // case-insensitively.
        if (headers.TryGetValue("X-ZenreNo-Model", out var m)
            && m.ToString().Trim() is var model
            && (model.StartsWith("iOS ", StringComparison.OrdinalIgnoreCase)
                || model.StartsWith("iPhone", StringComparison.OrdinalIgnoreCase)
                || model.StartsWith("iPad", StringComparison.OrdinalIgnoreCase)
                || model.StartsWith("iPod", StringComparison.OrdinalIgnoreCase))) return true;
        return false;
    }

    /// <summary>
    /// Every /api/bridge path except the notification test probe.
    /// </summary>
    public static bool IsBridgePath(PathString path)
        => path.StartsWithSegments("/api/bridge", StringComparison.OrdinalIgnoreCase)
           && !path.Equals("/api/bridge/notification/test", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when an HTTPS request on the USB port or the LAN port is authorized as the phone.
    /// </summary>
    public bool PhoneAllowed(int port, bool isHttps, string method, PathString path, string? origin, string? authorization)
    {
        // PhoneAllowed never accepts plain HTTP, and any port other than USB or LAN returns false.
        if (!isHttps) return false;
        if (port == usb.Port) return usb.Authorize(method, path, origin, authorization) == UsbLink.Access.Allowed;
        if (lanPort is int mirror && port == mirror)
            return Lan.AuthorizeRequest(config.Get().Lan, method, path, origin, authorization) == Lan.LanAccess.Phone;
        return false;
    }

    public async Task InvokeAsync(HttpContext ctx, Func<Task> next)
    {
        var origin = ctx.Request.Headers.Origin.ToString();
        // Plain HTTP on the USB or LAN port is not treated as phone traffic. It falls through to
        // the local checks below.
        if (ctx.Connection.LocalPort == usb.Port && ctx.Request.IsHttps)
        {
            var access = usb.Authorize(ctx.Request.Method, ctx.Request.Path, origin, ctx.Request.Headers.Authorization);
            if (access != UsbLink.Access.Allowed)
            {
                // Unauthorized maps to 401 and every other refusal to 403.
                ctx.Response.StatusCode = access == UsbLink.Access.Unauthorized ? 401 : 403;
                return;
            }
        }
        else if (lanPort is int lp && ctx.Connection.LocalPort == lp && ctx.Request.IsHttps)
        {
            var lan = config.Get().Lan;
            var access = Lan.AuthorizeRequest(lan, ctx.Request.Method, ctx.Request.Path, origin,
                ctx.Request.Headers.Authorization, ctx.Request.Query["token"]);
            if (access == Lan.LanAccess.Denied) { ctx.Response.StatusCode = 403; return; }
            // Webhook and pairing traffic returns here. It skips presence, version tracking and
            // the frame header.
            if (access is Lan.LanAccess.Webhook or Lan.LanAccess.PairingClaim)
            {
                // A pairing claim is unauthenticated, so its body is kept small.
                if (access == Lan.LanAccess.PairingClaim)
                    ctx.Features.Get<IHttpMaxRequestBodySizeFeature>()!.MaxRequestBodySize = 1024;
                ctx.Response.Headers.CacheControl = "no-store";
                await next();
                return;
            }
        }
        else
        {
            var hostName = ctx.Request.Host.Host;
            // && binds tighter than ||. The Spotify callback skips only the Sec-Fetch check and
            // still needs a local host, an allowed Origin and a non-bridge path. An empty Origin
            // passes.
            if (hostName is not "127.0.0.1" and not "localhost"
                || origin is not "" && !sameOrigins.Contains(origin)
                || IsBridgePath(ctx.Request.Path)
                || !spotifyCallback(ctx)
                   && BrowserGuard.IsForeign(ctx.Request.Headers["Sec-Fetch-Site"], ctx.Request.Headers["Sec-Fetch-Mode"], ctx.Request.Method, ctx.Request.Path))
            {
                ctx.Response.StatusCode = 403;
                return;
            }
        }

        // Any request from the app marks the phone as seen.
        if (ctx.Request.Headers.ContainsKey("X-ZenreNo-App"))
            Interlocked.Exchange(ref ApprovalStore.PhoneLastSeen, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        // Presence — every request that names its device updates the registry.
        if (ctx.Request.Headers.TryGetValue("X-ZenreNo-Device", out var dev))
        {
            // USB port is labelled "USB", the local port "local", and any other port, which here
            // can only be the LAN port, "Wi-Fi".
            var wvProblem = PhoneRegistry.Touch(dev.ToString(),
                ctx.Request.Headers["X-ZenreNo-Model"].ToString(),
                ctx.Connection.LocalPort == usb.Port ? "USB" : ctx.Connection.LocalPort == localPort ? "local" : "Wi-Fi",
                ctx.Request.Headers["X-ZenreNo-WebView"].ToString());
            if (wvProblem is not null) log.LogWarning("WebView: {Problem}", wvProblem);
        }

        // Track the phone's installed app version for the update card (not for the iOS app).
        if (!IsIosApp(ctx.Request.Headers)
            && ctx.Request.Headers.TryGetValue("X-ZenreNo-App", out var av)
            && av.ToString().Length is > 0 and < 32)
            UpdateService.AppVersion = av.ToString();

        ctx.Response.Headers.CacheControl = "no-store";
        // Only /panel pages may be framed, and then only by the same origin.
        ctx.Response.Headers["X-Frame-Options"] = ctx.Request.Path.StartsWithSegments("/panel")
            ? "SAMEORIGIN" : "DENY";
        await next();
    }
}
/// <summary>
/// Per-route request timings, kept in memory only.
/// </summary>
public sealed class RequestTimings(int keep = 200, int maxRoutes = 64)
{
    private sealed class Series
    {
        /// <summary>
        /// Count, Slow and Max cover all time, while percentiles use only the last keep samples.
        /// </summary>
        public long Count, Slow, Max;
        public readonly long[] Recent;
        public int Next, Filled;

        public Series(int keep) => Recent = new long[keep];
    }

    /// <summary>Requests at or above this many milliseconds count as slow.</summary>
    public const long SlowMs = 300;

    /// <summary>Bucket for routes beyond the route cap.</summary>
    public const string OtherRoute = "(other)";

    private readonly int _keep = keep;
    private readonly int _maxRoutes = maxRoutes;
    private readonly object _gate = new();
    private readonly Dictionary<string, Series> _routes = new();

    public void Add(string route, long ms)
    {
        lock (_gate)
        {
            // The OtherRoute check stops the recursion: once the cap is reached, new routes fold
            // into OtherRoute, which can always be created. The nested Add re-enters a lock this
            // thread already holds.
            if (!_routes.TryGetValue(route, out var s))
            {
                // Keep the number of routes bounded; anything past the cap is counted under OtherRoute.
                if (_routes.Count >= _maxRoutes && route != OtherRoute) { Add(OtherRoute, ms); return; }
                _routes[route] = s = new Series(_keep);
            }
            s.Count++;
            if (ms >= SlowMs) s.Slow++;
            if (ms > s.Max) s.Max = ms;
            // Recent is a ring buffer, so keep must be at least 1. A zero-length array would throw
            // here.
            s.Recent[s.Next] = ms;
            s.Next = (s.Next + 1) % _keep;
            if (s.Filled < _keep) s.Filled++;
        }
    }

    /// <summary>
    /// Rows come out ordered by all-time Count, highest first.
    /// </summary>
    public IReadOnlyList<Row> Summary()
    {
        lock (_gate)
            return _routes.Select(kv =>
            {
                var s = kv.Value;
                // Take(Filled) leaves out the unwritten zeros while the ring is still filling.
                // Sorting makes ring order irrelevant.
                var sorted = s.Recent.Take(s.Filled).Order().ToArray();
                // p50/p95 over the retained window, not all time.
                // For an even count the median is the mean of the two middle samples;
                // otherwise the nearest index (rounded half-up) is used.
                static long Pct(double q, long[] sorted) =>
                    sorted.Length == 0 ? 0 : sorted[(int)Math.Min(sorted.Length - 1, Math.Floor(q * (sorted.Length - 1) + 0.5))];
                // The median of an even count uses integer division, e.g. [10, 20, 30, 40] gives
                // (20 + 30) / 2 = 25. An empty window gives 0 through Pct.
                var p50 = sorted.Length % 2 == 0 && sorted.Length > 0
                    ? (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2
                    : Pct(0.5, sorted);
                const double Q95 = 0.95;
                // With 20 samples, p95 is index floor(0.95 * 19 + 0.5) = 18. With 5 samples it is
                // index 4, which is the window maximum.
                return new Row(kv.Key, s.Count, p50, Pct(Q95, sorted), s.Max, s.Slow);
            }).OrderByDescending(r => r.Count).ToList();
    }

    /// <summary>Method + route template, e.g. "GET /api/timings"; null when the request matched
    /// no route endpoint or the template has no raw text.</summary>
    public static string? RouteOf(Endpoint? endpoint, string method)
    {
        if (endpoint is not RouteEndpoint re || re.RoutePattern.RawText is not { } p) return null;
        return method + " " + p;
    }

    public sealed record Row(string Route, long Count, long P50Ms, long P95Ms, long MaxMs, long Slow);
}
