using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>
/// OpenCode sessions, read from every running OpenCode server through its
/// credentialed HTTP API (`GET /api/session`) and merged into one list.
/// </summary>
static class OpenCodeSessions
{
    /// <summary>The activity window: sessions last updated longer ago are
    /// left out.</summary>
    const int Hours = 3;

    /// <summary>Cap on sessions emitted in one snapshot.</summary>
    const int MaxSessions = 50;

    /// <summary>Cap on sessions taken from any one instance's feed.</summary>
    const int MaxPerService = 50;

    /// <summary>The handler <see cref="Http"/> is currently built on — see
    /// <see cref="HttpHandler"/>.</summary>
    static HttpMessageHandler _handlerUsed;

    static HttpClient _http;

    static readonly object HttpLock = new();

    /// <summary>The handler the HTTP client is built on; when null, a default
    /// <see cref="HttpClientHandler"/> is used.</summary>
    internal static HttpMessageHandler HttpHandler { get; set; }

    static HttpClient Http
    {
        get
        {
            lock (HttpLock)
            {
                // Reference comparison, so assigning a new handler rebuilds the client on the next
                // read, while assigning the same instance again keeps it. Disposing the old client
                // also disposes the handler it was built on.
                if (_http == null || !ReferenceEquals(_handlerUsed, HttpHandler))
                {
                    _http?.Dispose();
                    _handlerUsed = HttpHandler;
                    _http = NewHttpClient(_handlerUsed
                        ?? new HttpClientHandler());
                }
                return _http;
            }
        }
    }

    static HttpClient NewHttpClient(HttpMessageHandler handler)
    {
        // Servers are read one after another, so each one that never answers adds up to 5 s to a
        // snapshot.
        var http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(5) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenreNo/" + AppPaths.Version);
        return http;
    }

    /// <summary>
    /// Reads the OpenCode sessions that were active within <see cref="Hours"/>,
    /// merged from every running server's HTTP API (empty when there is none),
    /// newest first and capped at <see cref="MaxSessions"/>.
    /// </summary>
    /// <param name="log">Where a warning goes; may be null (the TUI poll).</param>
    /// <param name="nowMs">Wall-clock in Unix milliseconds for the activity test;
    /// settable so a snapshot reads it once.</param>
    internal static async Task<List<AgentSession>> ReadAsync(ILogger log = null,
        CancellationToken ct = default, IEnumerable<OpenCodeApprovals.ServiceInfo> services = null,
        long? nowMs = null, bool wslEnabled = false, bool titles = false)
    {
        IEnumerable<OpenCodeApprovals.ServiceInfo> list = services ?? Services(wslEnabled);
        var now = nowMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // 3 hours is 10,800,000 ms before now.
        var cutoff = now - (long)Hours * 3600 * 1000;
        var sessions = new List<AgentSession>();
        foreach (var service in list)
        {
            // A server without a password is skipped, because the request needs Basic credentials.
            if (string.IsNullOrEmpty(service.Password)) continue;
            try
            {
                sessions.AddRange(await ReadServiceAsync(Http, service, cutoff, ct,
                    titles: titles));
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log?.LogWarning("opencode: reading {Url} failed: {Error}",
                    service.Url, ex.Message);
            }
        }
        // Newest by created time (Since), not by last update, so a long-running session that is
        // still active can be cut by the cap.
        return sessions.OrderByDescending(s => s.Since)
            .Take(MaxSessions).ToList();
    }

    /// <summary>Re-scan for running servers only every <see cref="ServiceScanMs"/>,
    /// or when the WSL setting changes.</summary>
    const int ServiceScanMs = 60_000;
    static readonly object ServicesLock = new();
    /// <summary>
    /// Starting one interval below zero makes the first call always rescan, because TickCount64 is
    /// never negative.
    /// </summary>
    static long _nextServiceScan = -ServiceScanMs; // force an initial scan
    static List<OpenCodeApprovals.ServiceInfo> _cachedServices = [];
    static bool _cachedWithWsl;
    static List<OpenCodeApprovals.ServiceInfo> Services(bool wslEnabled = false)
    {
        lock (ServicesLock)
        {
            // A change to the WSL setting forces a rescan at once, without waiting out the
            // interval.
            if (Environment.TickCount64 >= _nextServiceScan
                || wslEnabled != _cachedWithWsl)
            {
                _nextServiceScan = Environment.TickCount64 + ServiceScanMs;
                _cachedWithWsl = wslEnabled;
                var found = new List<OpenCodeApprovals.ServiceInfo>();
                foreach (var url in OpenCodeServices.Discover())
                {
                    var info = OpenCodeApprovals.ReadService(url);
                    if (info != null) found.Add(info);
                }
                foreach (var (_, info) in
                    OpenCodeServices.WslServices(wslEnabled))
                    found.Add(info);
                _cachedServices = found;
            }
            // Returns a copy, so a caller changing its list never alters the cache.
            return [.. _cachedServices];
        }
    }

    /// <summary>
    /// Reads the sessions of one running OpenCode server with one GET against
    /// `/api/session`; empty for a refused password or an unsuccessful status.
    /// Sessions last updated before <paramref name="cutoff"/> are skipped. With
    /// <paramref name="titles"/>, a session's own title stands in for its short id.
    /// </summary>
    internal static async Task<List<AgentSession>> ReadServiceAsync(
        HttpClient http, OpenCodeApprovals.ServiceInfo service, long cutoff,
        CancellationToken ct, long? nowMs = null, bool titles = false)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get,
            $"{service.Url}/api/session");
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(
                Encoding.UTF8.GetBytes($"opencode:{service.Password}")));
        using var response = await http.SendAsync(req, ct);
        // A refused password or an error status yields no sessions and no warning. Only a thrown
        // error is logged.
        if (response.StatusCode == System.Net.HttpStatusCode.Unauthorized
            || !response.IsSuccessStatusCode) return [];
        var body = await response.Content.ReadAsStringAsync(ct);
        // A malformed body throws here, and the caller reports it as a warning.
        using var doc = JsonDocument.Parse(body);
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Array) return [];
        var list = new List<AgentSession>();
        foreach (var e in data.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            var id = Str(e, "id");
            var updated = Obj(e, "time") is { } t ? Long(t, "updated") : null;
            // Entries without an id or an integral updated time are dropped.
            if (id is null || updated == null
                || updated < cutoff) continue;
            var time = Obj(e, "time");
            // Created time, else fall back to updated — never blank.
            var since = Obj(e, "time") is { } tc && Long(tc, "created") is { } c
                ? c : updated.Value;
            // A turn is open when the latest busy or compacting mark is newer
            // than the last idle mark (or there is no idle mark at all).
            var busy = time is { } tm ? Long(tm, "busy") : (long?)null;
            var idle = time is { } tm2 ? Long(tm2, "idle") : (long?)null;
            var compacting = time is { } tm3 ? Long(tm3, "compacting") : (long?)null;
            // A compacting mark counts only when it is newer than the busy mark. For example, busy
            // 100, compacting 150 and idle 120 give 150, which is newer than idle, so the turn is
            // open.
            var latestOpen = compacting is { } cm && (busy is null || cm > busy) ? cm : busy;
            // With no busy or compacting mark, no turn is open, even without an idle mark.
            var awaitingInput = latestOpen is { } lo && (idle is null || lo > idle);
            var loc = Obj(e, "location");
            var directory = loc is { } l ? Str(l, "directory") : null;
            // The last folder of the session directory; trailing separators are trimmed first, so
            // "C:\repo\" gives "repo".
            var cli = Path.GetFileName((directory ?? "").TrimEnd('\\', '/'));
            if (cli.Length == 0) cli = "opencode";
            // The last turn's outcome, only while no turn is open.
            var command = awaitingInput ? null : Str(e, "outcome") switch
            {
                "succeeded" => "completed",
                "interrupted" => "aborted",
                "failed" => "failed",
                _ => null,
            };
            // Token breakdown — input, output, cache read and write are summed
            // as the total; reasoning is reported on its own.
            var tokens = Obj(e, "tokens");
            // A missing or non-integral count counts as zero, so the total never lacks a part.
            var inputTokens = tokens is { } ti ? Long(ti, "input") ?? 0L : 0L;
            var outputTokens = tokens is { } to2 ? Long(to2, "output") ?? 0L : 0L;
            var cacheRead = tokens is { } tt && Obj(tt, "cache") is { } cr ? Long(cr, "read") ?? 0L : 0L;
            var cacheWrite = tokens is { } tu && Obj(tu, "cache") is { } cw ? Long(cw, "write") ?? 0L : 0L;
            var reasoning = tokens is { } tr ? Long(tr, "reasoning") ?? 0L : 0L;
            // Model label; empty when none.
            var model = Obj(e, "model") is { } m ? Str(m, "id") : null;
            // Title: the session's own title; empty or blank counts as none.
            var titleRaw = Str(e, "title");
            var title = titleRaw is { Length: > 0 } nt && nt.Trim().Length > 0
                ? nt.Trim() : null;
            // The cap applies after trimming.
            if (title is { Length: > 200 }) title = title[..200]; // character cap
            list.Add(new AgentSession(
                "opencode:" + id,
                "opencode",
                titles ? title ?? ShortId(id)
                    : ShortId(id),
                cli,
                awaitingInput ? "busy" : "idle",
                null,
                updated.Value,
                since,
                null,
                model,
                null,
                inputTokens + outputTokens + cacheRead + cacheWrite,
                inputTokens,
                outputTokens,
                cacheRead,
                reasoning,
                null,
                null,
                awaitingInput ? busy : null,
                command,
                null,
                titles ? title : null,
                null,
                null));
        }
        return list;
    }

    /// <summary>The last six characters of a session id (e.g. "ses_at3x8k1Nw"
    /// → "x8k1Nw").</summary>
    internal static string ShortId(string id) =>
        id.Length <= 6 ? id : id[^6..];

    static JsonElement? Obj(JsonElement e, string p) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Object
            ? v : null;

    static string Str(JsonElement e, string p) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// A fractional number, or one outside the long range, reads as null, not as an error.
    /// </summary>
    static long? Long(JsonElement e, string p) =>
        e.ValueKind == JsonValueKind.Object
        && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt64(out var n) ? n : null;
}
