/*
 * Reports what a Plex player on this computer is playing and starts playback on it, talking over
 * HTTP to both the player and the configured Plex server. Snapshot and Check go through Latest,
 * which serves a cached Entry under five seconds old or, behind a one-slot gate, calls Read. Read
 * polls the player timeline, checks the server identity, fetches the play queue, and builds a JSON
 * view plus a map from upcoming queue item ids to metadata keys. Act relies on those keys or on a
 * server-created play queue, then sends the player a command, and it clears the cached snapshot on
 * every exit. Settings are reread and compared after each await so that a change mid-request is
 * reported instead of mixed into the answer.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ZenreNo.Agent;

public sealed class PlexControl : IDisposable
{
    public const string DefaultPlayerUrl = "http://127.0.0.1:32500";
    /// <summary>
    /// Made once per process as 32 lowercase hex characters and sent on every request, so the
    /// server and the player see one stable client for the life of the process.
    /// </summary>
    private static readonly string ClientId = RandomNumberGenerator.GetHexString(32, true);
    /// <summary>
    /// The \A and \z anchors match the whole string, so "/library/metadata/123" passes while
    /// "/library/metadata/123/children" or a value with a trailing newline does not.
    /// </summary>
    private static readonly Regex MetadataKey = new(@"\A/library/metadata/\d{1,12}\z", RegexOptions.CultureInvariant);
    private const string NotConfigured = "Connect Plex in desktop settings";
    private const string PlayerDown = "Start Caldera Amp (or another Plex player) on this computer";
    private const string ServerDown = "The Plex server is unavailable";
    private const string Unreadable = "Plex sent an answer that could not be read";
    private const string NoWidget = "Add a Plex widget to an enabled page";
    private const string NoPlaylistWidget = "Add a Plex playlists widget to an enabled page";
    private const string SettingsChanged = "The Plex settings changed; try again";
    /// <summary>
    /// Caps every response body in bytes; Send checks it against Content-Length and again while
    /// streaming.
    /// </summary>
    private const int MaxBody = 1_000_000;
    private readonly ConfigStore _config;
    private readonly HttpClient _http;
    private readonly Func<long> _now;
    private readonly TimeSpan _stall;
    /// <summary>
    /// Volatile because Cached reads it outside the gate and Act clears it from any thread.
    /// </summary>
    private volatile Entry? _snapshot;
    /// <summary>
    /// Last connected entry, which Keep may serve in place of a transient failure.
    /// </summary>
    private volatile Entry? _good;
    /// <summary>
    /// Pairs the server URL with its machine identifier in one reference, so a reader never sees an
    /// id matched to the wrong URL.
    /// </summary>
    private volatile Tuple<string, string>? _identity;
    private long _command;

    /// <summary>
    /// The HttpClient timeout is infinite because Send applies its own stall limit to each request.
    /// </summary>
    public PlexControl(ConfigStore config) : this(config, new HttpClient(NewPlexHandler()) { Timeout = Timeout.InfiniteTimeSpan }) { }
    internal PlexControl(ConfigStore config, HttpClient http, Func<long>? now = null, TimeSpan? stall = null)
    {
        _config = config;
        _http = http;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _stall = stall ?? TimeSpan.FromSeconds(8);
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx reaches the non-success branch of Send; pooled
    /// connections are replaced after five minutes.
    /// </summary>
    internal static SocketsHttpHandler NewPlexHandler() => new()
    {
        AllowAutoRedirect = false,
        PooledConnectionLifetime = TimeSpan.FromMinutes(5),
    };

    // A page counts only when this widget is in it; nothing polls Plex without the widget.
    internal static bool Shown(AgentConfig cfg) => cfg.Widgets(true).Any(w => w.Type is "plex-queue" or "plex-playlists");

    /// <summary>
    /// A playlists widget with a non-empty ids array counts only when the id is one of its string
    /// entries; a missing, empty or non-array ids option counts for every id. With ids ["7","9"],
    /// id "9" passes and "8" fails unless another widget lets it through.
    /// </summary>
    internal static bool PlaylistShown(AgentConfig cfg, string id) =>
        cfg.Widgets(true).Where(w => w.Type == "plex-playlists").Any(w =>
            w.Opt("ids") is { ValueKind: JsonValueKind.Array } array && array.GetArrayLength() > 0
                ? array.EnumerateArray().Any(e => e.ValueKind == JsonValueKind.String && e.GetString() == id)
                : true);

    public static string? NormalizeUrl(string? value)
    {
        var url = (value ?? "").Trim().TrimEnd('/');
        // Rejects empty or overlong input, spaces, control characters, a query or a fragment
        // before parsing.
        if (url.Length is 0 or > 2048 || url.Any(c => c <= ' ' || c is '?' or '#')) return null;
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && uri.UserInfo.Length == 0
            && uri.Host.Length > 0
                ? url
                : null;
    }

    private Settings Current()
    {
        // Settings is a record, so comparing two results of this method compares Url, Token and
        // Player by value; the rest of the class uses that to detect changed settings.
        var c = _config.Get().Controls;
        static bool Control(char ch) => char.IsControl(ch);
        // An invalid server URL becomes "", which callers treat as not configured, while an
        // invalid player URL falls back to the default.
        return new(NormalizeUrl(c.PlexUrl) ?? "", new string((c.PlexToken ?? "").Where(ch => !Control(ch)).ToArray()).Trim(), NormalizeUrl(c.PlexPlayerUrl) ?? DefaultPlayerUrl);
    }

    /// <summary>
    /// Accepts 1 to 12 ASCII digits with no sign; ids go through this before they are put into
    /// URLs.
    /// </summary>
    private static bool Digits(string? value) =>
        value is { Length: > 0 and <= 12 } && value.All(char.IsAsciiDigit);
    /// <summary>
    /// Gives the text of a JSON primitive, so a numeric id 5 becomes "5", and gives null for
    /// objects and arrays.
    /// </summary>
    private static string? Text(JsonNode? node) => node is JsonValue ? node.ToString() : null;
    private static string Cap(string? s, int max) => s is null ? "" : s.Length <= max ? s : s[..max];
    private long NextCommand() => Interlocked.Increment(ref _command);

    /// <summary>
    /// With server true the request carries the token and asks for JSON, and every failure throws;
    /// with server false a non-success status returns (false, "") so the caller decides.
    /// </summary>
    private async Task<(bool Ok, string Body)> Send(HttpMethod method, string url, bool server, string? token, CancellationToken ct)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(_stall); // a stalled connection closes; cancellation alone can't free a hung socket
        try
        {
            using var request = new HttpRequestMessage(method, url);
            if (server) request.Headers.TryAddWithoutValidation("Accept", "application/json");
            request.Headers.TryAddWithoutValidation("X-Plex-Client-Identifier", ClientId);
            request.Headers.TryAddWithoutValidation("X-Plex-Product", "ZenreNo");
            if (server) request.Headers.TryAddWithoutValidation("X-Plex-Token", token!);
            // Reading only the headers first lets the body be streamed and capped below instead of
            // buffered whole.
            using var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            if (server && response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new PlexError("Check the Plex token in desktop settings");
            if (!response.IsSuccessStatusCode)
            {
                var code = (int)response.StatusCode;
                // 5xx and 3xx statuses count as transient; other 4xx such as 404 do not, so Keep
                // drops the last good entry.
                if (server) throw new PlexError(ServerDown, code >= 500 || code is >= 300 and < 400);
                return (false, "");
            }
            // Rejects early when the declared length is too large; the loop below covers a missing
            // or wrong length.
            if (response.Content.Headers.ContentLength is > MaxBody) throw new PlexError(Unreadable);
            await using var stream = await response.Content.ReadAsStreamAsync(limit.Token);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            int read;
            while ((read = await stream.ReadAsync(chunk, limit.Token)) > 0)
            {
                // For example, 990,000 bytes buffered plus a 16,384-byte chunk exceeds the cap and
                // fails the whole read.
                if (buffer.Length + read > MaxBody) throw new PlexError(Unreadable);
                buffer.Write(chunk, 0, read);
            }
            // GetBuffer avoids a copy, and the length bound skips the unused tail of the buffer.
            return (true, System.Text.Encoding.UTF8.GetString(buffer.GetBuffer(), 0, (int)buffer.Length));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (HttpRequestException ex) when (server && (ex.HttpRequestError == HttpRequestError.SecureConnectionError
            || ex.InnerException is System.Security.Authentication.AuthenticationException))
        { throw new PlexError("The Plex server certificate is not trusted"); }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        { throw new PlexError(server ? ServerDown : PlayerDown, true); }
    }

    /// <summary>
    /// The message is shown to the user; Transient marks failures that Keep may cover with the last
    /// good entry.
    /// </summary>
    private sealed class PlexError : Exception
    {
        public PlexError(string message, bool transient = false) : base(message) => Transient = transient;
        public bool Transient { get; }
    }

    /// <summary>
    /// JsonNode.Parse throws JsonException on malformed text, and callers catch it as an unreadable
    /// answer.
    /// </summary>
    private static JsonObject Container(string body) =>
        JsonNode.Parse(body) is JsonObject root && root["MediaContainer"] is JsonObject c
            ? c
            : throw new PlexError(Unreadable);

    /// <summary>
    /// A missing Metadata array gives an empty list, but any non-object element makes the whole
    /// reply unreadable.
    /// </summary>
    private static List<JsonObject> Items(JsonObject container)
    {
        var items = new List<JsonObject>();
        if (container["Metadata"] is JsonArray array)
            foreach (var node in array) items.Add(node as JsonObject ?? throw new PlexError(Unreadable));
        return items;
    }

    private async Task<string> Identity(Settings s, bool fresh, CancellationToken ct)
    {
        // Reuses the identifier only while the server URL is unchanged; fresh forces a new
        // /identity request.
        if (!fresh && _identity is { } known && known.Item1 == s.Url) return known.Item2;
        var (_, body) = await Send(HttpMethod.Get, s.Url + "/identity", true, s.Token, ct);
        var id = Text(Container(body)["machineIdentifier"]);
        if (string.IsNullOrEmpty(id) || id.Length > 128) throw new PlexError(Unreadable);
        _identity = Tuple.Create(s.Url, id);
        return id;
    }

    // A 200 with an empty state is how Plex reports a player with nothing loaded; that is not an error.
    private async Task<XElement?> Timeline(Settings s, CancellationToken ct)
    {
        // A failed status from the player becomes a transient PlayerDown error.
        var (ok, body) = await Send(HttpMethod.Get, $"{s.Player}/player/timeline/poll?wait=0&commandID={NextCommand()}", false, null, ct);
        if (!ok) throw new PlexError(PlayerDown, true);
        // DTDs raise XmlException, and no external resources are resolved.
        using var reader = XmlReader.Create(new StringReader(body), new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        // Returns null when there is no root or no Timeline with type "music", which Read treats
        // as idle.
        return XDocument.Load(reader).Root?.Elements("Timeline").FirstOrDefault(e => (string?)e.Attribute("type") == "music");
    }


    private static JsonObject Track(Item item) => new()
    {
        ["id"] = item.Id,
        ["name"] = item.Name,
        ["artist"] = item.Artist,
    };

    private static JsonObject Idle(bool playing, string? error = null)
    {
        var v = new JsonObject
        {
            ["connected"] = true,
            ["playing"] = playing,
            ["current"] = null,
            ["queue"] = new JsonArray(),
        };
        if (error is not null) v["error"] = error;
        return v;
    }

    /// <summary>
    /// Turns Plex and parse failures into a disconnected entry instead of throwing; only the
    /// caller's cancellation escapes.
    /// </summary>
    private async Task<Entry> Read(Settings s, CancellationToken ct)
    {
        var keys = new Dictionary<string, string>();
        var transient = false;
        JsonObject value;
        try
        {
            if (s.Url.Length == 0 || s.Token.Length == 0)
                throw new PlexError(NotConfigured);
            var timeline = await Timeline(s, ct);
            var state = (string?)timeline?.Attribute("state");
            var active = timeline is not null
                && state is "playing" or "paused" or "buffering";
            // While the player is idle every uncached read refetches the identity; while it is
            // active the cached one is reused.
            var machine = await Identity(s, fresh: !active, ct);
            var playing = state == "playing";
            var playQueueId = (string?)timeline?.Attribute("playQueueID");
            // The order matters: inactive gives idle, a timeline from another server gives idle
            // with a message, and a non-numeric queue id gives idle but keeps the playing flag.
            if (timeline is null || state is not ("playing" or "paused" or "buffering"))
                value = Idle(false);
            else if ((string?)timeline.Attribute("machineIdentifier") != machine)
                value = Idle(playing, "The player is playing from another Plex server");
            else if (!Digits(playQueueId))
                value = Idle(playing);
            else
            {
                var (_, body) = await Send(HttpMethod.Get, $"{s.Url}/playQueues/{playQueueId}", true, s.Token, ct);
                var container = Container(body);
                var all = new List<Item>();
                foreach (var entry in Items(container))
                {
                    var id = Text(entry["playQueueItemID"]);
                    var key = Text(entry["key"]);
                    // Entries without a numeric id or a proper metadata key are dropped, so they
                    // can never become skip targets.
                    if (!Digits(id) || key is null || !MetadataKey.IsMatch(key)) continue;
                    all.Add(new(id!, key, Cap(Text(entry["title"]), 200),
                        Cap(Text(entry["grandparentTitle"]) ?? Text(entry["originalTitle"]), 200)));
                }
                // If the current item is absent, current is null and the queue is empty; with 40
                // items and the current one at index 5, the queue holds indexes 6 through 35.
                var at = all.FindIndex(i => i.Id == (string?)timeline.Attribute("playQueueItemID"));
                var queue = at < 0 ? [] : all.Skip(at + 1).Take(30).ToList();
                // Keys cover only the upcoming items shown, so play-queued can jump only to
                // something the user sees.
                foreach (var item in queue) keys[item.Id] = item.Key;
                value = new()
                {
                    ["connected"] = true,
                    ["playing"] = playing,
                    ["current"] = at < 0 ? null : Track(all[at]),
                    ["queue"] = new JsonArray([.. queue.Select(i => (JsonNode?)Track(i))]),
                };
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is PlexError or JsonException or XmlException or InvalidOperationException or FormatException or ArgumentException)
        {
            value = new() { ["connected"] = false, ["error"] = ex is PlexError ? ex.Message : Unreadable };
            // A failed read keeps no keys, so nothing can be acted on from it.
            keys.Clear();
            transient = ex is PlexError { Transient: true };
        }
        return new(value, s, keys, _now(), transient);
    }

    private Entry? Cached(Settings s)
    {
        var snapshot = _snapshot;
        return snapshot is not null && snapshot.Settings == s && _now() - snapshot.ReadAt < 5_000
            ? snapshot
            : null;
    }

    private Entry Keep(Entry entry)
    {
        // A connected entry becomes the new fallback.
        if (entry.Value["connected"]?.GetValue<bool>() == true)
        {
            _good = entry;
            return entry;
        }
        if (!entry.Transient)
        {
            // A lasting failure such as a bad token clears the fallback, so old state is not shown
            // again.
            _good = null;
            return entry;
        }
        var good = _good;
        // A transient failure within 60 seconds of a good read under the same settings returns the
        // good value stamped with the new time, so it stays cached another five seconds; a good
        // read at 0 covers a failure at 59,000.
        return good is not null && good.Settings == entry.Settings && _now() - good.ReadAt < 60_000
            ? new Entry(good.Value, good.Settings, good.Keys, entry.ReadAt)
            : entry;
    }

    private async Task<Entry> Latest(CancellationToken ct)
    {
        // Checked before the gate so cached reads never wait on one in progress.
        if (Cached(Current()) is { } fresh) return fresh;
        await _readGate.WaitAsync(ct);
        try
        {
            for (var attempt = 0; ; attempt++)
            {
                var s = Current();
                // Checked again after the wait, so callers queued behind one read share its
                // result.
                if (Cached(s) is { } accepted) return accepted;
                var entry = await Read(s, ct);
                // Stored only if the settings held across the read; otherwise the loop reads once
                // more with the new settings.
                if (Current() == s) return _snapshot = Keep(entry);
                // A change during the read is never served or pooled as the earlier settings' answer.
                if (attempt > 0)
                    return new(new()
                    {
                        ["connected"] = false,
                        ["error"] = SettingsChanged,
                    }, s, new Dictionary<string, string>(), _now(), false);
            }
        }
        finally { _readGate.Release(); }
    }

    /// <summary>
    /// Answers without contacting Plex unless a Plex widget is on an enabled page; Check skips that
    /// test.
    /// </summary>
    public async Task<JsonObject> Snapshot(CancellationToken ct) =>
        Shown(_config.Get())
            ? (await Latest(ct)).Value
            : new() { ["connected"] = false, ["error"] = NoWidget };

    public async Task<JsonObject> Check(CancellationToken ct) => (await Latest(ct)).Value;
    /// <summary>
    /// One slot, so at most one Read runs at a time.
    /// </summary>
    private readonly SemaphoreSlim _readGate = new(1, 1);

    public async Task<JsonNode> Playlists(CancellationToken ct)
    {
        var s = Current();
        // An unconfigured server gives an empty array, and errors give an object with an error
        // field, so callers can tell them apart by node type.
        if (s.Url.Length == 0 || s.Token.Length == 0) return new JsonArray();
        try
        {
            var (_, body) = await Send(HttpMethod.Get, s.Url + "/playlists?playlistType=audio", true, s.Token, ct);
            var lists = new JsonArray();
            foreach (var item in Items(Container(body)))
            {
                var id = Text(item["ratingKey"]);
                // Keeps at most 500 playlists whose ratingKey is numeric.
                if (Digits(id) && lists.Count < 500) lists.Add(new JsonObject { ["id"] = id, ["name"] = Cap(Text(item["title"]), 200) });
            }
            return lists;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is PlexError or JsonException or InvalidOperationException or FormatException or ArgumentException)
        { return new JsonObject { ["error"] = ex is PlexError ? ex.Message : Unreadable }; }
    }

    /// <summary>
    /// Widget checks run first, so a hidden control never reaches Plex.
    /// </summary>
    public async Task<DeckResult> Act(string action, string? id, CancellationToken ct)
    {
        try
        {
            var s = Current();
            if (action == "play-queued" && !Shown(_config.Get())) return new(false, NoWidget);
            if (action == "playlist" && !PlaylistShown(_config.Get(), id ?? "")) return new(false, NoPlaylistWidget);
            if (action == "play-queued")
            {
                if (!Digits(id)) return new(false, "That queue item is no longer available");
                var state = await Latest(ct);
                if (state.Value["connected"]?.GetValue<bool>() != true)
                    return new(false, state.Value["error"]?.GetValue<string>() ?? ServerDown);
                // The entry may have been read under newer settings than those captured above.
                if (state.Settings != s) return new(false, SettingsChanged);
                // Only ids in the latest entry's keys, meaning the next 30 upcoming items, can be
                // skipped to.
                if (!state.Keys.TryGetValue(id!, out var key)) return new(false, "That queue item is no longer available");
                return await Command(s, $"skipTo?type=music&key={Uri.EscapeDataString(key)}&playQueueItemID={id}", ct);
            }
            if (action == "playlist")
            {
                // The id names a configured action of kind "plex-playlist", whose Target holds the
                // playlist id.
                var configured = _config.Get().Controls.Actions.FirstOrDefault(a => a.Id == id && a.Kind == "plex-playlist");
                if (configured is null) return new(false, "Choose a Plex playlist in desktop settings");
                if (!configured.Enabled) return new(false, "Control is disabled");
                if (!Digits(configured.Target)) return new(false, "Choose a Plex playlist in desktop settings");
                if (s.Url.Length == 0 || s.Token.Length == 0) return new(false, NotConfigured);
                var machine = await Identity(s, false, ct);
                // Settings are rechecked after each await so the command never mixes two
                // configurations.
                if (Current() != s) return new(false, SettingsChanged);
                var (_, body) = await Send(HttpMethod.Post,
                    $"{s.Url}/playQueues?type=audio&playlistID={configured.Target}&shuffle=0&continuous=0&repeat=0",
                    true, s.Token, ct);
                var container = Container(body);
                var playQueueId = Text(container["playQueueID"]);
                var selected = Text(container["playQueueSelectedMetadataItemID"]);
                // Prefers the selected metadata item and falls back to the first queue item's key.
                var first = Digits(selected) ? "/library/metadata/" + selected : Text(Items(container).FirstOrDefault()?["key"]);
                if (!Digits(playQueueId) || first is null || !MetadataKey.IsMatch(first)) throw new PlexError(Unreadable);
                if (Current() != s) return new(false, SettingsChanged);
                var server = new Uri(s.Url);
                return await Command(s, $"playMedia?type=music&machineIdentifier={Uri.EscapeDataString(machine)}"
                    + $"&protocol={server.Scheme}&address={Uri.EscapeDataString(server.Host)}&port={server.Port}"
                    + $"&key={Uri.EscapeDataString(first)}&containerKey={Uri.EscapeDataString($"/playQueues/{playQueueId}?own=1")}&offset=0", ct);
            }
            return new(false, "Unknown Plex control");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is PlexError or JsonException or InvalidOperationException or FormatException or ArgumentException)
        { return new(false, ex is PlexError ? ex.Message : Unreadable); }
        finally { _snapshot = null; }
    }

    private async Task<DeckResult> Command(Settings s, string pathAndQuery, CancellationToken ct)
    {
        // The path already carries a query, so commandID is appended with "&"; a transport failure
        // throws PlexError, which Act catches.
        var (ok, _) = await Send(HttpMethod.Get, $"{s.Player}/player/playback/{pathAndQuery}&commandID={NextCommand()}", false, null, ct);
        return ok ? new(true) : new(false, "The Plex player refused the command");
    }

    public void Dispose() {
        _http.Dispose();
        _readGate.Dispose();
    }

    /// <summary>
    /// Value equality of this record is what detects changed settings.
    /// </summary>
    private sealed record Settings(string Url, string Token, string Player);
    /// <summary>
    /// Keys maps upcoming queue item ids to metadata keys; ReadAt is in the clock's milliseconds.
    /// </summary>
    private sealed record Entry(JsonObject Value, Settings Settings, IReadOnlyDictionary<string, string> Keys, long ReadAt, bool Transient = false);
    private sealed record Item(string Id, string Key, string Name, string Artist);
}
