using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>
/// Relays the permission requests of every running OpenCode server to the phone. Each server
/// (the OpenCode plugin's instance) names its URL and password in a service.json; its pending
/// requests are read with `GET /api/permission` and answered with
/// `POST /api/permission/{id}/reply` ({"reply": "once" | "always" | "reject"}). A request that
/// leaves the server's list was answered in OpenCode itself, and its card is taken down.
/// </summary>
public sealed class OpenCodeApprovals(ConfigStore cfg, ApprovalStore approvals, ILogger<OpenCodeApprovals> log) : BackgroundService
{
    /// <summary>One running server: its base URL and the password for Basic auth as "opencode".</summary>
    public sealed record ServiceInfo(string Url, string Password);

    const string Source = "OpenCode";
    const int PollMs = 2000;

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(5) };

    /// <summary>Cards on the phone, by server URL and request id; cancelling one takes it down.</summary>
    readonly ConcurrentDictionary<(string Url, string Id), CancellationTokenSource> _asking = new();

    /// <summary>
    /// The service.json an OpenCode instance writes under its state directory:
    /// $XDG_STATE_HOME/opencode, else ~/.local/state/opencode; on Windows a missing
    /// XDG_STATE_HOME falls back to the local application data folder. Null when no home is known.
    /// </summary>
    internal static string? ServicePath(string? homeDir = null, string? xdgStateHome = null, string? localAppData = null)
    {
        var state = xdgStateHome ?? Environment.GetEnvironmentVariable("XDG_STATE_HOME");
        if (string.IsNullOrEmpty(state) && OperatingSystem.IsWindows())
            state = localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (string.IsNullOrEmpty(state))
        {
            var home = homeDir ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (string.IsNullOrEmpty(home)) return null;
            state = Path.Combine(home, ".local", "state");
        }
        return Path.Combine(state, "opencode", "service.json");
    }

    /// <summary>The URL and password a service.json names; null when it is missing, unreadable or
    /// lacks either, or the URL is not http(s).</summary>
    internal static ServiceInfo? ReadService(string path)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            var url = Str(root, "url")?.TrimEnd('/');
            var password = Str(root, "password");
            if (url is null || password is null
                || !Uri.TryCreate(url, UriKind.Absolute, out var u) || u.Scheme is not ("http" or "https")) return null;
            return new ServiceInfo(url, password);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { return null; }
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await PollAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogWarning("opencode approvals: {Error}", ex.Message); }
            try { await Task.Delay(PollMs, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
        foreach (var cts in _asking.Values)
            try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    /// <summary>One pass: every server's pending requests become cards, and cards whose request
    /// is gone are taken down.</summary>
    internal async Task PollAsync(CancellationToken ct, IEnumerable<ServiceInfo>? services = null)
    {
        var c = cfg.Get().OpenCode;
        var seen = new HashSet<(string, string)>();
        if (c.PhoneApprovals)
        {
            foreach (var service in services ?? Services(c.WatchWsl))
            {
                List<OpenCodePermission> pending;
                try { pending = await PendingAsync(service, ct); }
                catch (Exception ex) when (ex is HttpRequestException or JsonException or TaskCanceledException && !ct.IsCancellationRequested)
                {
                    // An unreachable server keeps its cards until the next pass finds it again.
                    foreach (var key in _asking.Keys.Where(k => k.Url == service.Url)) seen.Add(key);
                    continue;
                }
                foreach (var p in pending)
                {
                    var key = (service.Url, p.Id);
                    seen.Add(key);
                    if (_asking.ContainsKey(key)) continue;
                    var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    if (!_asking.TryAdd(key, cts)) { cts.Dispose(); continue; }
                    _ = AskAsync(service, p, c, cts);
                }
            }
        }
        // Answered in OpenCode, the server gone, or approvals turned off: the card goes.
        foreach (var (key, cts) in _asking)
            if (!seen.Contains(key))
                // A card settling meanwhile may have disposed its source already.
                try { cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    static List<ServiceInfo> Services(bool wsl)
    {
        var found = new List<ServiceInfo>();
        foreach (var path in OpenCodeServices.Discover(wslEnabled: false))
            if (ReadService(path) is { } info) found.Add(info);
        foreach (var (_, info) in OpenCodeServices.WslServices(wsl)) found.Add(info);
        return found;
    }

    static HttpRequestMessage Request(HttpMethod method, ServiceInfo service, string path)
    {
        var req = new HttpRequestMessage(method, service.Url + path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Basic",
            Convert.ToBase64String(Encoding.UTF8.GetBytes($"opencode:{service.Password}")));
        return req;
    }

    /// <summary>The server's pending permission requests, as `{"data": [...]}`.</summary>
    internal static async Task<List<OpenCodePermission>> PendingAsync(ServiceInfo service, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, service, "/api/permission");
        using var res = await Http.SendAsync(req, ct);
        if (!res.IsSuccessStatusCode) return [];
        using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
        var list = new List<OpenCodePermission>();
        if (doc.RootElement.ValueKind != JsonValueKind.Object || !doc.RootElement.TryGetProperty("data", out var data)
            || data.ValueKind != JsonValueKind.Array) return list;
        foreach (var e in data.EnumerateArray())
        {
            if (Str(e, "id") is not { Length: > 0 } id) continue;
            list.Add(new OpenCodePermission(id, Str(e, "sessionID") ?? "", Str(e, "action") ?? "tool",
                Strings(e, "resources"), Str(e, "message") ?? "", Str(e, "directory") ?? "",
                Strings(e, "save") is { Length: > 0 } save ? save : null));
        }
        return list;
    }

    async Task AskAsync(ServiceInfo service, OpenCodePermission p, OpenCodeConfig c, CancellationTokenSource cts)
    {
        try
        {
            if (c.OnlyWhenAway && Idle.Seconds() < 60)
            {
                approvals.Skipped(Source, "the computer is in use (Only when I am away)");
                // The card is kept as asked, so the request is not offered again every pass.
                await Task.Delay(Timeout.Infinite, cts.Token);
                return;
            }
            var answer = await approvals.AskAsync(Card(p, c, approvals.AgentNow()), cts.Token);
            var reply = answer switch { "allow" => "once", "always" => "always", "deny" => "reject", _ => null };
            // No answer leaves the request to OpenCode's own prompt.
            if (reply is null || cts.IsCancellationRequested) return;
            using var req = Request(HttpMethod.Post, service, $"/api/permission/{Uri.EscapeDataString(p.Id)}/reply");
            req.Content = new StringContent(JsonSerializer.Serialize(new { reply }), Encoding.UTF8, "application/json");
            using var res = await Http.SendAsync(req, cts.Token);
            if (!res.IsSuccessStatusCode)
                log.LogWarning("opencode: {Url} refused the answer to {Id}: {Status}", service.Url, p.Id, (int)res.StatusCode);
        }
        catch (OperationCanceledException) { }
        catch (HttpRequestException ex) { log.LogWarning("opencode: answering {Id} at {Url} failed: {Error}", p.Id, service.Url, ex.Message); }
        finally
        {
            // Only after the reply, so the next pass does not ask again for a request still listed.
            await Task.Delay(PollMs * 2).ConfigureAwait(false);
            if (_asking.TryRemove((service.Url, p.Id), out var done)) done.Dispose();
        }
    }

    /// <summary>The phone card for one request. `always` is offered only when the request names
    /// what it would save, and only after the countdown.</summary>
    internal static Approval Card(OpenCodePermission p, OpenCodeConfig c, long now)
    {
        var dir = p.Directory.Trim();
        var detail = string.Join("\n", new[] { p.Message }.Concat(p.Resources).Where(s => s.Length > 0).Distinct());
        if (detail.Length > ClaudeHook.MaxQuestionDetail) detail = detail[..ClaudeHook.MaxQuestionDetail] + "…";
        return new Approval(ApprovalStore.NewId(), Source, p.SessionId, ClaudeHook.ProjectName(dir),
            dir.Length <= 1000 ? dir : "…" + dir[^999..],
            p.Action switch
            {
                "bash" => "Run a command",
                "edit" => "Edit a file",
                "webfetch" => "Fetch a web page",
                _ => "Use " + p.Action,
            },
            detail, null, now, now + Math.Clamp(c.TimeoutSec, 10, 3600) * 1000L,
            "permission", null, false, p.Save is { Length: > 0 }, now + Math.Max(0, c.AlwaysCountdownSec) * 1000L,
            p.Save is { Length: > 0 } save ? string.Join(", ", save) : null,
            p.Action is not ("read" or "glob" or "grep" or "list"), false);
    }

    static string? Str(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    static string[] Strings(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.Array
            ? [.. v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)]
            : [];
}
