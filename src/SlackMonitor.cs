using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>
/// Slack, read with the user's token: the direct and group messages of the last day, and the
/// messages that mention the user. Polls once a minute while Slack is turned on; Slack's own
/// rate-limit waits are kept. Message text leaves the agent only while a widget asks for it.
/// </summary>
public sealed class SlackMonitor(ConfigStore config, ILogger<SlackMonitor> log) : BackgroundService
{
    internal const string Api = "https://slack.com/api/";
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);
    internal static readonly TimeSpan Window = TimeSpan.FromDays(1);
    internal const int MaxItems = 50;
    internal const int MaxConversations = 15;

    /// <summary>The scopes the reads above need; anything else the token grants is extra.</summary>
    internal static readonly string[] NeededScopes =
        ["im:history", "im:read", "mpim:history", "mpim:read", "users:read", "search:read"];

    /// <summary>Test seam: the handler the Slack client sends through.</summary>
    internal HttpMessageHandler? HttpHandler { get; init; }
    private HttpClient? _http;
    private HttpClient Http => _http ??= new(HttpHandler ?? new SocketsHttpHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private volatile SlackSnapshot _snap = new(false, null, null, 0, false, Array.Empty<SlackMessage>());
    private volatile string[] _scopes = [];
    private readonly Dictionary<string, string> _names = new();
    private string? _token;

    public SlackSnapshot Snapshot(bool textWanted)
    {
        var s = _snap;
        return textWanted ? s : s with { Items = s.Items.Select(m => m with { Text = "" }).ToList() };
    }

    /// <summary>Text is sent unless every Slack widget turned it off.</summary>
    public static bool TextWanted(AgentConfig cfg)
        => cfg.Widgets(true).Any(w => w.Type == "slack" && w.Bool("text") != false);

    /// <summary>The scopes the token grants beyond what the agent reads, sorted.</summary>
    public string[] ExtraScopes() => _scopes.Except(NeededScopes, StringComparer.Ordinal).Order(StringComparer.Ordinal).ToArray();

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            var wait = Interval;
            try { await RefreshAsync(ct); }
            catch (SlackErrorException ex) when (ex.RateLimited)
            {
                wait = ex.RetryAfter is { } after && after > wait ? after : wait;
            }
            await Task.Delay(wait, ct);
        }
    }

    internal async Task RefreshAsync(CancellationToken ct)
    {
        var cfg = config.Get().Slack;
        if (!cfg.Enabled || string.IsNullOrWhiteSpace(cfg.Token))
        {
            _snap = new(false, cfg.Enabled ? "Add a Slack token in Settings" : null, null, 0, false, Array.Empty<SlackMessage>());
            _scopes = [];
            return;
        }
        // Names learnt under another token may be another workspace's.
        if (_token != cfg.Token) { _names.Clear(); _token = cfg.Token; }
        try
        {
            var items = await ReadAsync(cfg.Token, ct);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var sorted = items.OrderByDescending(m => m.At).ToList();
            _snap = new(true, null, now, sorted.Count, sorted.Count > MaxItems, sorted.Take(MaxItems).ToList());
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            log.LogDebug("slack: {Msg}", ex.Message);
            var prior = _snap;
            // A bad token clears what was seen; anything else keeps it beside the error.
            _snap = ex is SlackErrorException { Auth: true }
                ? new(false, "Slack rejected the token", prior.Updated, 0, false, Array.Empty<SlackMessage>())
                : prior with { Connected = false, Error = ex.Message };
            StateSignal.Poke();
            if (ex is SlackErrorException { RateLimited: true }) throw;
            return;
        }
        StateSignal.Poke();
    }

    private async Task<List<SlackMessage>> ReadAsync(string token, CancellationToken ct)
    {
        using var auth = await CallAsync(token, "auth.test", "", ct);
        var me = Str(auth.RootElement, "user_id") ?? "";
        var oldest = DateTimeOffset.UtcNow.Subtract(Window).ToUnixTimeSeconds();
        var items = new List<SlackMessage>();

        using var list = await CallAsync(token, "conversations.list", "types=im,mpim&exclude_archived=true&limit=200", ct);
        var conversations = list.RootElement.TryGetProperty("channels", out var ch) && ch.ValueKind == JsonValueKind.Array
            ? ch.EnumerateArray().Select(c => c.Clone()).Take(MaxConversations).ToList() : [];
        foreach (var c in conversations)
        {
            var id = Str(c, "id");
            if (id is null) continue;
            var isIm = c.TryGetProperty("is_im", out var im) && im.ValueKind == JsonValueKind.True;
            var title = isIm ? await NameAsync(token, Str(c, "user"), ct) : Str(c, "name") ?? id;
            using var history = await CallAsync(token, "conversations.history",
                $"channel={Uri.EscapeDataString(id)}&oldest={oldest}&limit=20", ct);
            if (!history.RootElement.TryGetProperty("messages", out var msgs) || msgs.ValueKind != JsonValueKind.Array) continue;
            foreach (var m in msgs.EnumerateArray())
            {
                var user = Str(m, "user");
                // The user's own messages and bot or join notices are not news to them.
                if (user is null || user == me || Str(m, "subtype") is not null) continue;
                items.Add(new SlackMessage(isIm ? "dm" : "group", await NameAsync(token, user, ct), title,
                    Ts(Str(m, "ts")), Str(m, "text") ?? ""));
            }
        }

        // Mentions need search:read; a token without it reads the conversations alone.
        if (me.Length > 0 && _scopes.Contains("search:read"))
        {
            using var found = await CallAsync(token, "search.messages",
                $"query={Uri.EscapeDataString($"<@{me}>")}&sort=timestamp&sort_dir=desc&count=20", ct);
            if (found.RootElement.TryGetProperty("messages", out var sm)
                && sm.TryGetProperty("matches", out var matches) && matches.ValueKind == JsonValueKind.Array)
                foreach (var m in matches.EnumerateArray())
                {
                    var at = Ts(Str(m, "ts"));
                    if (Str(m, "user") == me || at < oldest * 1000) continue;
                    var channel = m.TryGetProperty("channel", out var cc) ? Str(cc, "name") ?? Str(cc, "id") ?? "" : "";
                    items.Add(new SlackMessage("mention", Str(m, "username") ?? await NameAsync(token, Str(m, "user"), ct),
                        channel, at, Str(m, "text") ?? ""));
                }
        }
        return items;
    }

    /// <summary>A user's display name, then real name, then the id; cached per token.</summary>
    private async Task<string> NameAsync(string token, string? user, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(user)) return "";
        if (_names.TryGetValue(user, out var known)) return known;
        using var info = await CallAsync(token, "users.info", "user=" + Uri.EscapeDataString(user), ct);
        var u = info.RootElement.TryGetProperty("user", out var uu) ? uu : default;
        var profile = u.ValueKind == JsonValueKind.Object && u.TryGetProperty("profile", out var p) ? p : default;
        var name = new[] { Str(profile, "display_name"), Str(profile, "real_name"), Str(u, "name") }
            .FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? user;
        return _names[user] = name;
    }

    /// <summary>One Web API call. Slack's "ok": false and HTTP 429 become a SlackErrorException;
    /// the granted scopes are read from every answer's X-OAuth-Scopes.</summary>
    private async Task<JsonDocument> CallAsync(string token, string method, string query, CancellationToken ct)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, Api + method + (query.Length > 0 ? "?" + query : ""));
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var resp = await Http.SendAsync(req, ct);
        if (resp.StatusCode == HttpStatusCode.TooManyRequests)
            throw new SlackErrorException("Slack asked to slow down", "ratelimited", true, resp.Headers.RetryAfter?.Delta);
        if (resp.Headers.TryGetValues("X-OAuth-Scopes", out var scopes))
            _scopes = string.Join(',', scopes).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (!resp.IsSuccessStatusCode) throw new SlackErrorException($"Slack answered {(int)resp.StatusCode}");
        var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
        if (doc.RootElement.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True) return doc;
        var code = Str(doc.RootElement, "error");
        doc.Dispose();
        throw new SlackErrorException("Slack: " + (code ?? "unknown error"), code, code == "ratelimited");
    }

    /// <summary>Slack's "1700000000.000200" message stamp as Unix milliseconds.</summary>
    private static long Ts(string? ts)
        => double.TryParse(ts, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var s)
            ? (long)(s * 1000) : 0;

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
