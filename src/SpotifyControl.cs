using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// Spotify playback through the Web API. Sign-in is the authorization-code flow with PKCE, so only
/// the app's client id is needed; the refresh token is kept in the config (Controls.SpotifyToken)
/// and the access token only in memory.
/// </summary>
public sealed class SpotifyControl : IDisposable
{
    private const string Accounts = "https://accounts.spotify.com";
    private const string Api = "https://api.spotify.com/v1";
    private const string Scopes = "user-read-playback-state user-modify-playback-state user-read-currently-playing";
    private const string NotConfigured = "Connect Spotify in desktop settings";
    private const string NoClientId = "Add the Spotify client id in desktop settings";
    private const string Down = "Spotify is unavailable";
    private const string Unreadable = "Spotify sent an answer that could not be read";
    private const string NoDevice = "Open Spotify on a device first";
    /// <summary>A started sign-in is honoured for ten minutes.</summary>
    private static readonly TimeSpan PendingFor = TimeSpan.FromMinutes(10);
    /// <summary>Spotify ids are 22 base-62 characters.</summary>
    private static readonly Regex SpotifyId = new(@"\A[0-9A-Za-z]{22}\z", RegexOptions.CultureInvariant);
    private static readonly Regex PlaylistRef = new(@"(?:spotify:playlist:|open\.spotify\.com/playlist/)([0-9A-Za-z]{22})", RegexOptions.CultureInvariant);
    private readonly ConfigStore _config;
    private readonly HttpClient _http;
    private readonly Func<long> _now;
    private readonly ConcurrentDictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    /// <summary>One token refresh at a time, so a rotated refresh token is never used twice.</summary>
    private readonly SemaphoreSlim _tokenGate = new(1, 1);
    private volatile Access? _access;
    private volatile Entry? _snapshot;

    public SpotifyControl(ConfigStore config, AgentEndpoint endpoint)
        : this(config, new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) }) { Timeout = TimeSpan.FromSeconds(10) },
            endpoint.SettingsUrl + "api/controls/spotify/callback") { }
    internal SpotifyControl(ConfigStore config, HttpClient http, string redirectUri, Func<long>? now = null)
    {
        _config = config;
        _http = http;
        RedirectUri = redirectUri;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>The callback address the Spotify app must list; Spotify accepts loopback only by IP.</summary>
    public string RedirectUri { get; }

    private string ClientId => (_config.Get().Controls.SpotifyClientId ?? "").Trim();
    private string RefreshToken => (_config.Get().Controls.SpotifyToken ?? "").Trim();

    /// <summary>Starts a sign-in and gives the address to open in the browser.</summary>
    public string Begin()
    {
        var client = ClientId;
        if (client.Length == 0) throw new InvalidOperationException(NoClientId);
        foreach (var (key, old) in _pending)
            if (_now() > old.ExpiresAt) _pending.TryRemove(key, out _);
        var state = Base64Url(RandomNumberGenerator.GetBytes(24));
        var verifier = Base64Url(RandomNumberGenerator.GetBytes(48));
        _pending[state] = new(verifier, client, _now() + (long)PendingFor.TotalMilliseconds);
        var challenge = Base64Url(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return $"{Accounts}/authorize?client_id={Uri.EscapeDataString(client)}&response_type=code"
            + $"&redirect_uri={Uri.EscapeDataString(RedirectUri)}&scope={Uri.EscapeDataString(Scopes)}"
            + $"&state={state}&code_challenge_method=S256&code_challenge={challenge}";
    }

    public bool HasPendingState(string? state) =>
        state is not null && _pending.TryGetValue(state, out var p) && _now() <= p.ExpiresAt;

    /// <summary>
    /// Finishes a sign-in. False when the state is unknown or expired, or Spotify refused the code;
    /// each state is good for one try.
    /// </summary>
    public async Task<bool> Complete(string state, string code, CancellationToken ct)
    {
        if (!_pending.TryRemove(state, out var p) || _now() > p.ExpiresAt) return false;
        var (status, body) = await Token(new()
        {
            ["grant_type"] = "authorization_code",
            ["code"] = code,
            ["redirect_uri"] = RedirectUri,
            ["client_id"] = p.ClientId,
            ["code_verifier"] = p.Verifier,
        }, ct);
        if (status == HttpStatusCode.BadRequest) return false;
        if (status != HttpStatusCode.OK) throw new SpotifyError(Down, true);
        var access = ReadAccess(body);
        var refresh = Text(JsonNode.Parse(body)?["refresh_token"]);
        if (string.IsNullOrEmpty(refresh)) throw new SpotifyError(Unreadable);
        if (!StoreToken(refresh)) throw new SpotifyError("The Spotify sign-in could not be saved");
        _access = access with { Refresh = refresh };
        _snapshot = null;
        return true;
    }

    /// <summary>Forgets the sign-in. Spotify has no revocation call; the app can be removed in the account page.</summary>
    public Task Disconnect(CancellationToken ct)
    {
        _access = null;
        _snapshot = null;
        if (RefreshToken.Length > 0 && !StoreToken(null)) throw new InvalidOperationException("The Spotify sign-in could not be removed");
        return Task.CompletedTask;
    }

    /// <summary>Writes the refresh token into the config, retrying when another save came between.</summary>
    private bool StoreToken(string? token)
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var version = _config.Version;
            var node = JsonSerializer.SerializeToNode(_config.Get(), ConfigStore.WriteOpts)!.AsObject();
            if (node["controls"] is not JsonObject controls) node["controls"] = controls = new JsonObject();
            controls["spotifyToken"] = token;
            if (_config.Save(node.ToJsonString(), version, out _) is null) return true;
        }
        return false;
    }

    private static string Base64Url(byte[] bytes) =>
        Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    private static string? Text(JsonNode? node) => node is JsonValue ? node.ToString() : null;
    private static string Cap(string? s, int max) => s is null ? "" : s.Length <= max ? s : s[..max];

    private async Task<(HttpStatusCode Status, string Body)> Token(Dictionary<string, string> form, CancellationToken ct)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, Accounts + "/api/token") { Content = new FormUrlEncodedContent(form) };
            using var response = await _http.SendAsync(request, ct);
            return (response.StatusCode, await response.Content.ReadAsStringAsync(ct));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
        { throw new SpotifyError(Down, true); }
    }

    private Access ReadAccess(string body)
    {
        var root = JsonNode.Parse(body) as JsonObject ?? throw new SpotifyError(Unreadable);
        var token = Text(root["access_token"]);
        if (string.IsNullOrEmpty(token)) throw new SpotifyError(Unreadable);
        var seconds = root["expires_in"] is JsonValue v && v.TryGetValue<int>(out var n) ? n : 3600;
        // A minute early, so a token never runs out between the check and the call.
        return new(token, _now() + Math.Max(0, seconds - 60) * 1000L, RefreshToken);
    }

    /// <summary>A usable access token, refreshed from the stored refresh token when it ran out.</summary>
    private async Task<string> AccessToken(bool renew, CancellationToken ct)
    {
        var refresh = RefreshToken;
        if (ClientId.Length == 0 || refresh.Length == 0) throw new SpotifyError(NotConfigured);
        // An access token obtained for another refresh token (after a disconnect or a new sign-in) is not used.
        if (!renew && _access is { } a && a.Refresh == refresh && _now() < a.ExpiresAt) return a.Token;
        await _tokenGate.WaitAsync(ct);
        try
        {
            if (!renew && _access is { } b && b.Refresh == refresh && _now() < b.ExpiresAt) return b.Token;
            var (status, body) = await Token(new()
            {
                ["grant_type"] = "refresh_token",
                ["refresh_token"] = refresh,
                ["client_id"] = ClientId,
            }, ct);
            // A refused refresh token means the sign-in was withdrawn: it must be made again.
            if (status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized) throw new SpotifyError(NotConfigured);
            if (status != HttpStatusCode.OK) throw new SpotifyError(Down, true);
            var access = ReadAccess(body);
            // Spotify may rotate the refresh token; the new one replaces the stored one.
            if (Text(JsonNode.Parse(body)?["refresh_token"]) is { Length: > 0 } rotated && rotated != refresh && StoreToken(rotated))
                access = access with { Refresh = rotated };
            _access = access;
            return access.Token;
        }
        finally { _tokenGate.Release(); }
    }

    /// <summary>One Web API call; an expired access token is renewed once and the call repeated.</summary>
    private async Task<(HttpStatusCode Status, string Body)> Send(HttpMethod method, string path, JsonObject? json, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            var token = await AccessToken(attempt > 0, ct);
            HttpStatusCode status;
            string body;
            try
            {
                using var request = new HttpRequestMessage(method, Api + path);
                request.Headers.Authorization = new("Bearer", token);
                if (json is not null) request.Content = new StringContent(json.ToJsonString(), Encoding.UTF8, "application/json");
                else if (method != HttpMethod.Get) request.Content = new ByteArrayContent([]);
                using var response = await _http.SendAsync(request, ct);
                status = response.StatusCode;
                body = await response.Content.ReadAsStringAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException)
            { throw new SpotifyError(Down, true); }
            if (status == HttpStatusCode.Unauthorized && attempt == 0) continue;
            return status switch
            {
                HttpStatusCode.Unauthorized => throw new SpotifyError(NotConfigured),
                HttpStatusCode.Forbidden => throw new SpotifyError("Spotify refused: playback control needs Spotify Premium"),
                HttpStatusCode.NotFound => throw new SpotifyError(NoDevice),
                HttpStatusCode.TooManyRequests => throw new SpotifyError("Spotify is busy; try again shortly", true),
                >= HttpStatusCode.InternalServerError => throw new SpotifyError(Down, true),
                >= HttpStatusCode.BadRequest => throw new SpotifyError("Spotify refused the command"),
                _ => (status, body),
            };
        }
    }

    private sealed class SpotifyError : Exception
    {
        public SpotifyError(string message, bool transient = false) : base(message) => Transient = transient;
        public bool Transient { get; }
    }

    private static JsonObject? Track(JsonNode? item)
    {
        var uri = Text(item?["uri"]);
        if (item is not JsonObject || uri is null || uri.Length > 200) return null;
        var artists = item["artists"] is JsonArray list
            ? string.Join(", ", list.Select(a => Text(a?["name"])).Where(n => !string.IsNullOrEmpty(n)))
            : Text(item["show"]?["name"]);
        return new() { ["id"] = uri, ["name"] = Cap(Text(item["name"]), 200), ["artist"] = Cap(artists, 200) };
    }

    private async Task<Entry> Read(CancellationToken ct)
    {
        JsonObject value;
        var queued = new HashSet<string>(StringComparer.Ordinal);
        try
        {
            var (status, body) = await Send(HttpMethod.Get, "/me/player", null, ct);
            // 204 is Spotify's answer when no device is active.
            var player = status == HttpStatusCode.NoContent || body.Length == 0 ? null : JsonNode.Parse(body) as JsonObject;
            var playing = player?["is_playing"] is JsonValue p && p.TryGetValue<bool>(out var on) && on;
            var queue = new JsonArray();
            JsonObject? current = Track(player?["item"]);
            if (player is not null)
            {
                var (_, listed) = await Send(HttpMethod.Get, "/me/player/queue", null, ct);
                var root = JsonNode.Parse(listed) as JsonObject ?? throw new SpotifyError(Unreadable);
                current = Track(root["currently_playing"]) ?? current;
                if (root["queue"] is JsonArray items)
                    foreach (var item in items)
                        // The upcoming 30 are listed and become the play-queued targets.
                        if (queue.Count < 30 && Track(item) is { } t) { queue.Add(t); queued.Add((string)t["id"]!); }
            }
            value = new()
            {
                ["connected"] = true,
                ["playing"] = playing,
                ["current"] = current,
                ["queue"] = queue,
            };
            if (player is null) value["error"] = NoDevice;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) when (ex is SpotifyError or JsonException or InvalidOperationException or FormatException)
        {
            value = new() { ["connected"] = false, ["error"] = ex is SpotifyError ? ex.Message : Unreadable };
            queued.Clear();
        }
        return new(value, queued, _now(), RefreshToken);
    }

    /// <summary>One read at a time; a read under three seconds old is shared.</summary>
    private readonly SemaphoreSlim _readGate = new(1, 1);
    private async Task<Entry> Latest(CancellationToken ct)
    {
        await _readGate.WaitAsync(ct);
        try
        {
            if (_snapshot is { } s && s.Refresh == RefreshToken && _now() - s.ReadAt < 3_000) return s;
            return _snapshot = await Read(ct);
        }
        finally { _readGate.Release(); }
    }

    public async Task<JsonObject> Snapshot(CancellationToken ct) => (await Latest(ct)).Value;

    public async Task<DeckResult> Act(string action, string? id, CancellationToken ct)
    {
        try
        {
            switch (action)
            {
                case "play": await Send(HttpMethod.Put, "/me/player/play", null, ct); break;
                case "pause": await Send(HttpMethod.Put, "/me/player/pause", null, ct); break;
                case "next": await Send(HttpMethod.Post, "/me/player/next", null, ct); break;
                case "previous": await Send(HttpMethod.Post, "/me/player/previous", null, ct); break;
                case "play-queued":
                {
                    // Only a track listed in the latest queue may be played from here.
                    var state = await Latest(ct);
                    if (state.Value["connected"]?.GetValue<bool>() != true)
                        return new(false, state.Value["error"]?.GetValue<string>() ?? Down);
                    if (id is null || !state.Queued.Contains(id)) return new(false, "That queue item is no longer available");
                    await Send(HttpMethod.Put, "/me/player/play", new() { ["uris"] = new JsonArray(id) }, ct);
                    break;
                }
                case "playlist":
                {
                    var configured = _config.Get().Controls.Actions.FirstOrDefault(a => a.Id == id && a.Kind == "playlist");
                    if (configured is null) return new(false, "Choose a Spotify playlist in desktop settings");
                    if (!configured.Enabled) return new(false, "Control is disabled");
                    var target = configured.Target.Trim();
                    var playlist = SpotifyId.IsMatch(target) ? target : PlaylistRef.Match(target) is { Success: true } m ? m.Groups[1].Value : null;
                    if (playlist is null) return new(false, "Choose a Spotify playlist in desktop settings");
                    await Send(HttpMethod.Put, "/me/player/play", new() { ["context_uri"] = "spotify:playlist:" + playlist }, ct);
                    break;
                }
                default: return new(false, "Unknown Spotify control");
            }
            return new(true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (SpotifyError ex) { return new(false, ex.Message); }
        finally { _snapshot = null; }
    }

    public void Dispose()
    {
        _http.Dispose();
        _tokenGate.Dispose();
        _readGate.Dispose();
    }

    private sealed record Pending(string Verifier, string ClientId, long ExpiresAt);
    private sealed record Access(string Token, long ExpiresAt, string Refresh);
    private sealed record Entry(JsonObject Value, IReadOnlySet<string> Queued, long ReadAt, string Refresh);
}
