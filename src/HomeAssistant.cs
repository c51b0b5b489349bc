using System.Net.Http.Headers;
using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>
/// One entity's state as a widget shows it. LastChanged is Unix milliseconds, 0 when unknown.
/// </summary>
public sealed record HaEntity(string Id, string State, string Name, string? Unit,
    string? DeviceClass, string? Icon, long LastChanged);

/// <summary>
/// One entity in the settings' picker: its id, friendly name and whether a touch can switch it.
/// </summary>
public sealed record HaListing(string Id, string Name, bool Switchable);

/// <summary>
/// Talks to Home Assistant's REST API on behalf of the widgets.
/// Everything is server‑side — the phone never sees the token or
/// has to reach the HA server itself.
/// </summary>
/// <remarks>
/// Reads go to <c>/api/states</c>. When the caller only wants a few
/// entities the server still pulls the whole state list (one HTTP
/// round trip anyway) and filters — there is no per‑entity
/// endpoint on the REST API. To keep the home from being hammered
/// the response is cached for a few seconds; widgets poll on their
/// own schedule and most polls land inside the cache window.
/// </remarks>
public sealed class HomeAssistant
{
    /// <summary>Shared client with a short timeout, so an unreachable
    /// Home Assistant never hangs the agent.</summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    private readonly ConfigStore _config;
    private readonly ILogger<HomeAssistant> _log;

    public HomeAssistant(ConfigStore config, ILogger<HomeAssistant> log)
    {
        _config = config;
        _log = log;
    }

    /// <summary>The Home Assistant widgets, over any screen.</summary>
    private static IEnumerable<WidgetConfig> Widgets(AgentConfig cfg) =>
        cfg.Widgets(enabledPagesOnly: true).Where(w => w.Type == "ha");

    /// <summary>Is this entity one a touch may switch, on at least one
    /// dashboard's widget? Only entities a dashboard is configured
    /// to show can be switched — a webview's POST must not reach
    /// anything in the home.</summary>
    private static bool ControlAllowed(AgentConfig cfg, string id) =>
        Widgets(cfg).Any(w => ItemsOf(w).Any(i => i.control && i.id == id));

    // Cache of the last /api/states answer, keyed by server and entity set.
    // HA pushes state changes to its own frontend over websockets;
    // a polled REST API can't do that, and the widget's own timer
    // matches a refresh interval anyway — what the poll saves is
    // the per‑poll work on both ends.
    private Dictionary<string, HaEntity> _states = new();
    /// <summary>
    /// MinValue marks the cache stale, so the next read always refetches.
    /// </summary>
    private DateTime _statesAt = DateTime.MinValue;
    private string _cacheKey = "";
    /// <summary>
    /// This holds the URL and token the cached states came from. It is separate from _cacheKey so a
    /// failed read can tell a server change from an entity-set change.
    /// </summary>
    private string _statesServer = "";
    private string? _error;
    /// <summary>
    /// This one semaphore guards every cache field and serializes refreshes with invalidations.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    private const int MaxItems = 200;

    /// <summary>
    /// A widget's items — <c>{id, control}</c> where <c>control</c> allows
    /// switching an entity a dashboard only shows. New settings store
    /// the set as JSON; comma lists stay read‑only.
    /// </summary>
    public static IEnumerable<(string id, bool control)> ItemsOf(WidgetConfig w)
    {
        // This is the default for items without their own control flag, and for every id in the
        // comma list.
        bool widgetControl = w.Bool("control") ?? false;
        // An empty array falls through to the comma list, so "items": [] still reads "entities".
        if (w.Opt("items") is { ValueKind: JsonValueKind.Array } arr && arr.GetArrayLength() > 0)
        {
            var seen = new HashSet<string>();
            foreach (var el in arr.EnumerateArray())
            {
                // The cap counts accepted ids, not array elements. Skipped or duplicate entries
                // don't use up the 200.
                if (seen.Count >= MaxItems) yield break;
                if (el.ValueKind != JsonValueKind.Object ||
                    !el.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.String) continue;
                string sid = idEl.GetString()!.Trim();
                // Ids without a dot are dropped. For a duplicate the first entry wins, so a later
                // entry with control true does not grant switching.
                if (!sid.Contains('.') || !seen.Add(sid)) continue;
                // A control value that is not a JSON boolean, such as the string "true", falls
                // back to the widget default.
                bool control = el.TryGetProperty("control", out var ctrl)
                    ? (ctrl.ValueKind is JsonValueKind.True or JsonValueKind.False ? ctrl.GetBoolean() : widgetControl)
                    : widgetControl;
                yield return (sid, control);
            }
            yield break;
        }
        // Comma, newline, space and semicolon all separate ids here. Duplicates are kept, and Take
        // counts only ids that contain a dot.
        foreach (var legacy in (w.Str("entities") ?? "")
            .Split(new[] { ',', '\n', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Where(e => e.Contains('.')).Take(MaxItems))
            yield return (legacy, widgetControl);
    }

    /// <summary>A widget's entity ids.</summary>
    public static IEnumerable<string> EntitiesOf(WidgetConfig w) =>
        ItemsOf(w).Select(i => i.id);

    /// <summary>Look up entity states. The listed entities plus `unknown`
    /// placeholders for ids that don't exist (HA omits those, and the
    /// widget wants to show them as offline rather than disappear).</summary>
    public async Task<object> StatesAsync(IEnumerable<string> ids)
    {
        var cfg = _config.Get();
        var ha = cfg.HomeAssistant;
        if (string.IsNullOrWhiteSpace(ha.Url) || string.IsNullOrWhiteSpace(ha.Token))
            return new { configured = false, error = "Set up Home Assistant in Settings › General", entities = Array.Empty<HaEntity>() };

        // Ids outside every enabled HA widget are absent from found, so they get no placeholder
        // either.
        var (error, found) = await ReadStatesAsync(cfg, ids);
        // The placeholder uses the id as its name and a timestamp of 0.
        var states = found.Select(s => s.entity ??
            new HaEntity(s.id, "unknown", s.id, null, null, null, 0)).ToList();
        return new { configured = true, error, entities = states };
    }

    /// <summary>Mark the cache stale so the next read goes to the server.
    /// Any in-flight poll lands first (the semaphore queues), so the
    /// change that triggered this is in the answer from here.</summary>
    private async Task InvalidateStatesAsync()
    {
        // The reset happens under the lock, so it lands after any refresh in progress. Otherwise
        // that refresh's own timestamp would overwrite it and the switch would stay hidden for up
        // to three seconds.
        await _lock.WaitAsync();
        try { _statesAt = DateTime.MinValue; } finally { _lock.Release(); }
    }

    /// <summary>The shared read feeding StatesAsync and ToggleAsync. One
    /// cache (three seconds, keyed by server and entity set) and one
    /// semaphore, so a switch validates against a state it actually
    /// observed and never overlaps a poll's cache refresh.
    /// Freshness is what HA reported last; it does not promise the
    /// app is polling HA now.</summary>
    private async Task<(string? error, List<(string id, HaEntity? entity)> found)>
        ReadStatesAsync(AgentConfig cfg, IEnumerable<string> ids, bool fresh = false)
    {
        var ha = cfg.HomeAssistant;
        var widgets = HomeAssistant.Widgets(cfg);
        // This is the union over all enabled HA widgets, so one cached answer serves every
        // widget's poll. The ids passed in only narrow what is returned.
        var wanted = widgets.SelectMany(EntitiesOf).ToHashSet();
        // The token is part of the key, so changing only the token counts as another server and
        // clears states on failure.
        string key = ha.Url.TrimEnd('/') + "\n" + ha.Token;
        // The ordinal sort makes the key independent of widget order. Widgets listing
        // "light.b,light.a" and "light.a" both end in "light.a,light.b".
        string cacheKey = key + "\n" + string.Join(',', wanted.OrderBy(x => x, StringComparer.Ordinal));
        await _lock.WaitAsync();
        try
        {
            // A refetch happens when forced, when the answer is older than three seconds, or when
            // the server or entity set differs from the cached one.
            if (fresh || DateTime.UtcNow - _statesAt > TimeSpan.FromSeconds(3) ||
                _cacheKey != cacheKey)
            try
            {
                using var req = Request(HttpMethod.Get, "/api/states", ha);
                using var resp = await Http.SendAsync(req);
                if (!resp.IsSuccessStatusCode)
                    throw new HttpRequestException($"Home Assistant answered {(int)resp.StatusCode} {resp.ReasonPhrase}");
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
                var dict = new Dictionary<string, HaEntity>();
                foreach (var el in doc.RootElement.EnumerateArray())
                {
                    var id = el.GetProperty("entity_id").GetString()!;
                    if (!wanted.Contains(id)) continue;
                    var attrs = el.TryGetProperty("attributes", out var a) ? a : default;
                    // last_changed is RFC 3339, UTC‑naive — send it on as the ms clock the dashboard already uses.
                    long last = el.TryGetProperty("last_changed", out var lc) &&
                                DateTimeOffset.TryParse(lc.GetString(), out var lt)
                                ? lt.ToUnixTimeMilliseconds() : 0;
                    dict[id] = new HaEntity(id, el.GetProperty("state").GetString() ?? "",
                        Attr("friendly_name", attrs) ?? id,
                        Attr("unit_of_measurement", attrs), Attr("device_class", attrs),
                        Attr("icon", attrs), last);
                }
                // The cache fields change together only after the whole answer parsed. A throw
                // midway leaves the previous states in place.
                _states = dict; _statesServer = key; _error = null;
                _cacheKey = cacheKey;
                _statesAt = DateTime.UtcNow;
            }
            catch (Exception ex)
            {
                // TaskCanceledException is what the shared client throws when its 10-second
                // timeout runs out.
                _error = ex is TaskCanceledException ? "Home Assistant did not answer" : ex.Message;
                // A failure on the same server keeps the previous states, which are served with
                // the error. Only a changed URL or token empties them.
                if (_statesServer != key)
                {
                    // Never show one Home Assistant's states after the URL changed.
                    _states = new Dictionary<string, HaEntity>();
                    _statesServer = key;
                }
                // A failed read stamps the time and key too, so an unreachable server is retried
                // at most once every three seconds rather than on every poll.
                _statesAt = DateTime.UtcNow;
                _cacheKey = cacheKey;
                _log.LogDebug("home assistant: {Msg}", _error);
            }

            // The result follows the order of ids. An id that no enabled widget lists is dropped
            // here, with no placeholder.
            var found = ids.Where(wanted.Contains).Select(id =>
                (id: id, entity: _states.TryGetValue(id, out var s) ? s : null))
                    .ToList();
            return (_error, found);
        }
        finally { _lock.Release(); }
    }

    /// <summary>The outcome of a switch: the error, if any, and whether
    /// the request was sent.</summary>
    internal sealed record PowerSwitchResult(string? Error, bool Submitted);

    /// <summary>Turn an HA entity on or off with the saved settings.</summary>
    public async Task<string?> SwitchAsync(string id, bool on)
    {
        var result = await SwitchAsync(id, on, _config.Get().HomeAssistant);
        return result.Error;
    }

    /// <summary>Turn an HA entity on or off server‑side — the fallback
    /// for plugs the device RPC can't reach (these stock plugs drop
    /// device RPCs once they go to sleep and only answer over HA's
    /// MQTT switch entity, which is reachable any time).
    /// An acknowledgement does not prove the physical plug has changed
    /// because several integrations optimistically report a target
    /// state before their own transport confirms it.</summary>
    internal async Task<PowerSwitchResult> SwitchAsync(string id, bool on, HomeAssistantConfig settings)
    {
        // These checks run before any request, so their results report Submitted false.
        if (!id.Contains('.')) return new("not an entity id", false);
        if (!Uri.TryCreate(settings.Url, UriKind.Absolute, out var switchUrl) ||
            switchUrl.Scheme is not ("http" or "https"))
            return new("Home Assistant address must be an absolute HTTP or HTTPS URL", false);
        // Use the settings the caller validated, not a newer settings document.
        bool submitted = false;
        try
        {
            using var req = Request(HttpMethod.Post,
                "/api/services/homeassistant/" + (on ? "turn_on" : "turn_off"), settings);
            req.Content = new StringContent(JsonSerializer.Serialize(new { entity_id = id }),
                System.Text.Encoding.UTF8, "application/json");
            // Once the send starts, the request may have reached HA even if no answer follows, so
            // a later failure still reports Submitted true.
            submitted = true;
            using var resp = await Http.SendAsync(req);
            _statesAt = DateTime.MinValue;
            return new(resp.IsSuccessStatusCode ? null
                : $"Home Assistant answered {(int)resp.StatusCode}", true);
        }
        catch (Exception ex) { return new(ex is TaskCanceledException ? "Home Assistant did not answer" : ex.Message, submitted); }
    }

    public async Task<object> ListEntitiesAsync()
    {
        var ha = _config.Get().HomeAssistant;
        if (string.IsNullOrWhiteSpace(ha.Url) || string.IsNullOrWhiteSpace(ha.Token))
            return new { configured = false, error = "Set up Home Assistant in Settings › General", entities = Array.Empty<object>() };
        try
        {
            using var req = Request(HttpMethod.Get, "/api/states");
            using var resp = await Http.SendAsync(req);
            if (!resp.IsSuccessStatusCode)
                return new { configured = true, error = $"Home Assistant answered {(int)resp.StatusCode} {resp.ReasonPhrase}", entities = Array.Empty<object>() };
            using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync());
            var list = new List<HaListing>();
            foreach (var el in doc.RootElement.EnumerateArray())
            {
                var id = el.GetProperty("entity_id").GetString();
                if (id is null) continue;
                string? name = null;
                if (el.TryGetProperty("attributes", out var a) && a.ValueKind == JsonValueKind.Object
                    && a.TryGetProperty("friendly_name", out var f) && f.ValueKind == JsonValueKind.String)
                    name = f.GetString();
                // An id without a dot takes the whole id as its domain.
                list.Add(new HaListing(id, name ?? id, Switchable(id.Split('.')[0])));
            }
            // Sorting ordinally keeps the listing order stable between calls.
            return new
            {
                configured = true,
                error = (string?)null,
                entities = list.OrderBy(x => x.Id, StringComparer.Ordinal).ToList()
            };
        }
        catch (Exception ex)
        {
            return new
            {
                configured = true,
                error = ex is TaskCanceledException ? "Home Assistant did not answer" : ex.Message,
                entities = Array.Empty<object>()
            };
        }
    }

    /// <summary>
    /// Every domain here has a case in ToggleAsync's mapping. Keep both in step, or the listing
    /// offers switches that ToggleAsync refuses.
    /// </summary>
    private static bool Switchable(string domain) => domain is
        "light" or "switch" or "automation" or "script" or "scene" or "input_boolean" or "fan" or "siren" or
        "humidifier" or "cover" or "media_player" or "vacuum" or "lock" or "button" or "input_button" or "group";

    /// <summary>Act on an entity — a private shortcut to a first-party
    /// service, never a proxy to the HA API. On/off entities (light,
    /// switch, input_boolean, fan, siren, humidifier, group,
    /// automation) go to the homeassistant domain's toggle; covers,
    /// media players, scenes, scripts and buttons use their own
    /// service; lock and vacuum need the state to pick the opposite
    /// action first. Buttons are stateless push-once actions, so push
    /// reports success when the request is submitted rather than
    /// claiming to know the device completed the action.</summary>
    public async Task<string?> ToggleAsync(string id)
    {
        var cfg = _config.Get();
        // Only an entity a dashboard shows may be switched from a
        // touch — the panel can POST from anything it loads.
        if (!ControlAllowed(cfg, id))
            return "switching this entity is not allowed in the widget's settings";
        var ha = cfg.HomeAssistant;
        if (string.IsNullOrWhiteSpace(ha.Url) || string.IsNullOrWhiteSpace(ha.Token) ||
            !Uri.TryCreate(ha.Url, UriKind.Absolute, out var u) ||
            u.Scheme is not ("http" or "https"))
            return "Set up Home Assistant in Settings › General";
        // The domain is the text before the first dot, for example "lock" from "lock.front_door".
        var domain = id.Split('.')[0];
        string state = "";
        if (domain is "lock" or "vacuum")
        {
            // Locks and vacuums are the only entities whose service
            // depends on the current state. Check a state observed
            // under the same semaphore as /api/states, then refuse
            // anything but a real state (a failed or stale refresh
            // would invert the command above).
            var (stateError, found) = await ReadStatesAsync(cfg, [id], true);
            // With fresh set, this error comes from this very read, not from an earlier cached
            // failure.
            if (stateError is not null) return stateError;
            // ControlAllowed already placed the id in a widget, so found holds it. A null entity
            // means HA omitted it.
            var st = found.FirstOrDefault().entity;
            if (st is null || st.State is "unavailable" or "unknown" || string.IsNullOrWhiteSpace(st.State))
                return "Home Assistant does not report this entity's state";
            state = st.State;
            // The settings are read again after the state read because they may have changed
            // during the await. Checking permission and server again means a state from the old
            // server, or a permission since removed, is never acted on.
            var fresh = _config.Get();
            if (!ControlAllowed(fresh, id))
                return "switching this entity is not allowed in the widget's settings";
            if (fresh.HomeAssistant.Url != ha.Url || fresh.HomeAssistant.Token != ha.Token)
                return "Home Assistant settings changed; try again";
        }
        (string svcDomain, string service) = domain switch
        {
            "light" or "switch" or "input_boolean" or "fan" or "siren" or "humidifier"
                or "group" or "automation" => ("homeassistant", "toggle"),
            "cover" => ("cover", "toggle"),
            "media_player" => ("media_player", "media_play_pause"),
            "scene" => ("scene", "turn_on"),
            "script" => ("script", "turn_on"),
            "button" => ("button", "press"),
            "input_button" => ("input_button", "press"),
            "lock" => ("lock", state == "locked" ? "unlock" : "lock"),
            "vacuum" => ("vacuum", state == "cleaning" ? "return_to_base" : "start"),
            _ => ("", ""),
        };
        // An unknown domain maps to an empty service and is refused before any request is made.
        if (service == "") return $"{domain} entities cannot be switched";
        bool submitted = false;
        try
        {
            // This uses the settings captured and validated at the start of the call.
            using var req = Request(HttpMethod.Post, $"/api/services/{svcDomain}/{service}", ha);
            req.Content = new StringContent(JsonSerializer.Serialize(new { entity_id = id }),
                System.Text.Encoding.UTF8, "application/json");
            // This is set before the send because HA may act on a request whose response then
            // fails or times out. The cache is then invalidated in every such case.
            submitted = true;
            using var resp = await Http.SendAsync(req);
            _log.LogInformation("home assistant: {Service} {Id} -> {Code}",
                $"{svcDomain}.{service}", id, (int)resp.StatusCode);
            return resp.IsSuccessStatusCode ? null
                : $"Home Assistant answered {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            return ex is TaskCanceledException
                ? "Home Assistant did not answer"
                : ex.Message;
        }
        finally
        {
            // The phone's poll reads what is in the cache, not what HA
            // last reported — a switch made from the touch must reach
            // it as soon as the next poll does, not whenever the cache
            // ages out.
            if (submitted) await InvalidateStatesAsync();
        }
    }

    /// <summary>Test credentials without saving them.</summary>
    public static async Task<string> TestAsync(string url, string token)
    {
        try
        {
            // The URL is not validated first. A malformed address throws, and its message is
            // returned as the result.
            using var req = new HttpRequestMessage(HttpMethod.Get, url.TrimEnd('/') + "/api/");
            req.Headers.Authorization = new("Bearer", token);
            using var resp = await Http.SendAsync(req);
            return resp.IsSuccessStatusCode ? "Connected"
                : resp.StatusCode == System.Net.HttpStatusCode.Unauthorized ? "The token was rejected"
                : $"Home Assistant answered {(int)resp.StatusCode}";
        }
        catch (Exception ex)
        {
            return ex is TaskCanceledException ? "No answer (check the address)" : ex.Message;
        }
    }

    /// <summary>
    /// Without explicit settings, the saved config is read at the moment the request is built.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string path, HomeAssistantConfig? settings = null)
    {
        var ha = settings ?? _config.Get().HomeAssistant;
        var req = new HttpRequestMessage(method, ha.Url.TrimEnd('/') + path);
        req.Headers.Authorization = new("Bearer", ha.Token);
        return req;
    }

    /// <summary>
    /// A default JsonElement, as from a missing attributes property, is not an object, so this
    /// returns null instead of throwing.
    /// </summary>
    private static string? Attr(string n, JsonElement a) =>
        a.ValueKind == JsonValueKind.Object && a.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    // ------------------------------------------------------------------
    //  Dashboard and view listing over Home Assistant's own websocket
    //  API. The lovelace/config websocket command walks the views in
    //  their listed order.

    public async Task<object> ListDashboardsAsync()
    {
        var ha = _config.Get().HomeAssistant;
        if (string.IsNullOrWhiteSpace(ha.Url) || string.IsNullOrWhiteSpace(ha.Token) ||
            !Uri.TryCreate(ha.Url.TrimEnd('/') + "/api/websocket", UriKind.Absolute, out var endpoint) ||
            endpoint.Scheme is not ("http" or "https"))
            return new { configured = false, error = "Set up Home Assistant in Settings › General", views = Array.Empty<object>() };
        // One 15-second budget covers connect, auth and every command together. The HttpClient
        // timeout does not apply to the websocket.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        var ct = timeout.Token;
        try
        {
            using var ws = new System.Net.WebSockets.ClientWebSocket();
            // Map the http/https address onto the websocket transport.
            await ws.ConnectAsync(new UriBuilder(endpoint) {
                Scheme = endpoint.Scheme == "https" ? "wss" : "ws" }.Uri, ct);
            int nextId = 0;

            /// Receive one complete websocket text message as parsed
            /// JSON (the configs run to megabytes).
            async Task<JsonElement> WsReceiveAsync()
            {
                using var buffer = new MemoryStream();
                var chunk = new byte[16 * 1024];
                System.Net.WebSockets.WebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(new ArraySegment<byte>(chunk), ct);
                    if (r.MessageType == System.Net.WebSockets.WebSocketMessageType.Close)
                        throw new InvalidOperationException("Home Assistant closed the connection");
                    buffer.Write(chunk, 0, r.Count);
                    // The cap is 8 MiB (8 << 20) per message, checked after each 16 KiB chunk, so
                    // the buffer can pass it by up to one chunk before the throw.
                    if (buffer.Length > 8 << 20) throw new InvalidOperationException("Home Assistant sent too much");
                }
                while (!r.EndOfMessage);
                using var doc = JsonDocument.Parse(buffer.ToArray());
                // The clone is needed because the parsed document is disposed on return.
                return doc.RootElement.Clone();
            }

            Task WsSendAsync(Dictionary<string, object?> message) =>
                ws.SendAsync(new ArraySegment<byte>(JsonSerializer.SerializeToUtf8Bytes(message)),
                    System.Net.WebSockets.WebSocketMessageType.Text, true, ct);

            // Send one id'd command and return the result message once
            // it comes back success — or (error_code, message) once it
            // doesn't. Messages carrying another id are skipped over.
            async Task<(JsonElement? result, string? errorCode, string? errorMessage)> WsCommandAsync(
                Dictionary<string, object?> command)
            {
                // Ids start at 1 and must increase within one connection.
                int id = ++nextId;
                command["id"] = id;
                await WsSendAsync(command);
                while (true)
                {
                    var msg = await WsReceiveAsync();
                    // Events and replies to other ids are skipped, so this loops until its own
                    // reply arrives or ct expires.
                    if (!msg.TryGetProperty("id", out var mid) ||
                        mid.ValueKind != JsonValueKind.Number || mid.GetInt32() != id) continue;
                    if (msg.TryGetProperty("success", out var ok) && ok.ValueKind == JsonValueKind.True)
                        return (msg.TryGetProperty("result", out var r) ? r : default(JsonElement?), null, null);
                    var err = msg.TryGetProperty("error", out var e) && e.ValueKind == JsonValueKind.Object
                        ? e : default;
                    // A missing code or message gets a default text, so the error strings are
                    // never null on failure.
                    return (null, Attr("code", err) ?? "unknown_error", Attr("message", err) ?? "no reason given");
                }
            }

            string? problem = null;
            // Drain the hello, authorize, then send commands; every
            // reply is matched against its id.
            await WsReceiveAsync();
            // Auth must be the first message after the hello; commands are sent only after
            // auth_ok.
            await WsSendAsync(new Dictionary<string, object?> { ["type"] = "auth", ["access_token"] = ha.Token });
            var auth = await WsReceiveAsync();
            // Anything other than auth_ok, including an unexpected message, is reported as a
            // rejected token.
            if (!auth.TryGetProperty("type", out var authType) || authType.GetString() != "auth_ok")
                return new
                {
                    configured = true,
                    error = "The token was rejected",
                    // The address the phone would use and its alternatives,
                    // so the panel can show them.
                    phoneUrl = HaAddress.ForPhone(ha.Url),
                    alternatives = HaAddress.Alternatives(HaAddress.ForPhone(ha.Url)),
                    views = Array.Empty<object>()
                };

            // The Overview (the panel at "/") plus every storage
            // dashboard HA lists. The synthetic Overview is always
            // first and labeled "Overview"; listed dashboards carry
            // their own title. Each dashboard's views are walked in
            // listed order, one output entry per page: dashboard
            // title › page title, url_path/path from HA.
            var dashboards = new List<(string url, string name)> { (null!, "Overview") };
            var (listed, _, listedMessage) = await WsCommandAsync(new Dictionary<string, object?>
                { ["type"] = "lovelace/dashboards/list" });
            // A failed dashboard list is recorded, and the walk goes on with the Overview alone.
            if (listedMessage is not null)
                problem = "Home Assistant did not list its dashboards: " + listedMessage;
            if (listed is { ValueKind: JsonValueKind.Array } list)
                foreach (var x in list.EnumerateArray())
                    if (x.TryGetProperty("url_path", out var u) && u.GetString() is { Length: > 0 } up)
                    {
                        var title = x.TryGetProperty("title", out var tt) &&
                                    tt.GetString() is { Length: > 0 } tstr ? tstr : up;
                        // A default dashboard listed under "lovelace" renames the Overview instead
                        // of adding a second entry for the same config.
                        if (up == "lovelace") dashboards[0] = (null!, title); // the default lists by key
                        else dashboards.Add((up, title));
                    }

            var views = new List<object>();
            foreach (var (url, name) in dashboards)
            {
                string root = url ?? "lovelace"; // default dashboard's path is the key itself
                var cfgCmd = new Dictionary<string, object?> { ["type"] = "lovelace/config" };
                if (url is not null) cfgCmd["url_path"] = url;
                int listedViews = 0;
                var (config, configCode, configMessage) = await WsCommandAsync(cfgCmd);
                // config_not_found is expected for a dashboard with no saved config and is not
                // reported. Only the first problem is kept.
                if (configMessage is not null && configCode != "config_not_found" && problem is null)
                    problem = "Home Assistant did not give the views of " + name + ": " + configMessage;
                if (config is { ValueKind: JsonValueKind.Object } c &&
                    c.TryGetProperty("views", out var vs) && vs.ValueKind == JsonValueKind.Array)
                    foreach (var v in vs.EnumerateArray())
                    {
                        // The third view with no path gets index "2" and the output path
                        // "lovelace/2". The index counts every view, titled or not.
                        string path = v.TryGetProperty("path", out var p) && p.GetString() is { Length: > 0 } ps
                            ? ps : listedViews.ToString(System.Globalization.CultureInfo.InvariantCulture); // untitled pages route by index
                        string viewTitle = v.TryGetProperty("title", out var vt) && vt.GetString() is { Length: > 0 } vs2
                            ? vs2 : path;
                        views.Add(new { path = root + "/" + path, name = name + " › " + viewTitle });
                        listedViews++;
                    }
                // A dashboard with no views still gets one entry at its root, named without a page
                // title.
                if (listedViews == 0) // no views listed / created — an empty dashboard (default landing)
                    views.Add(new { path = root, name });
            }
            try
            {
                // Closing has its own two seconds because ct may be nearly spent. Close failures
                // are ignored since the result is already complete.
                using var closing = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await ws.CloseAsync(System.Net.WebSockets.WebSocketCloseStatus.NormalClosure, null, closing.Token);
            }
            catch { }
            return new { configured = true, error = problem,
                phoneUrl = HaAddress.ForPhone(ha.Url),
                alternatives = HaAddress.Alternatives(HaAddress.ForPhone(ha.Url)),
                views };
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Home Assistant dashboards");
            return new
            {
                configured = true,
                error = ex is OperationCanceledException ? "Home Assistant did not answer" : ex.Message,
                phoneUrl = HaAddress.ForPhone(ha.Url),
                alternatives = HaAddress.Alternatives(HaAddress.ForPhone(ha.Url)),
                views = Array.Empty<object>()
            };
        }
    }
}
