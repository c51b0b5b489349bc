/*
 * Polls the Steam Web API for one configured account's friends and presence, and publishes the
 * result as a single immutable snapshot that readers trim per request. ExecuteAsync wakes every
 * five seconds. It resets all per-account state when Steam is disabled or the SteamID/key change,
 * and calls Refresh only when _nextPoll is due, backing off after errors and 429 responses.
 * Refresh reloads the friend list at most every 15 minutes, fetches player summaries in batches on
 * each poll, records presence changes as activity events, then publishes. Snapshot and AvatarAsync
 * compare the published SteamId/ApiKey pair against current config before returning data. Avatars
 * come only from allowed Steam CDN hosts and are cached in memory under a byte budget guarded by a
 * generation counter.
 */
using System.Linq; using System.Net.Http; using System.Text.RegularExpressions;
using System.Collections.Concurrent; using System.Diagnostics;
using System.Net; using System.Net.Http.Headers; using System.Security.Cryptography;
using System.Runtime.InteropServices; using System.Text; using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting; using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

public sealed class SteamMonitor : BackgroundService {
  /// <summary>
  /// Pairs a snapshot with the trimmed SteamId and key it was built for, so readers can compare
  /// both against config from one volatile read.
  /// </summary>
  private sealed record PublishedSnapshot(SteamSnapshot Value, string? SteamId, string? ApiKey);
  /// <summary>Test seam: the Web API client.</summary>
  internal static HttpClient Http = CreateApiHttp();
  private static readonly HttpClient AvatarHttp = CreateAvatarHttp();
  private static readonly TimeSpan PollEvery = TimeSpan.FromMinutes(1);
  private static readonly TimeSpan FriendsEvery = TimeSpan.FromMinutes(15);
    /// <summary>
    /// Redirects are not followed, and MaxResponseContentBufferSize makes ReadAsStringAsync fail on
    /// bodies over ApiMaxResponseBytes.
    /// </summary>
    private static HttpClient CreateApiHttp() { var apiHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(20) }; apiHttp.MaxResponseContentBufferSize = ApiMaxResponseBytes; return apiHttp; }
    private static HttpClient CreateAvatarHttp() { var avatarHttp = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(10) }; avatarHttp.MaxResponseContentBufferSize = AvatarMaxBytes; return avatarHttp; }
  private const int SummaryBatchSize = 100;
  internal const int MaxOnlineFriends = 100;
  internal const int MaxOfflineFriends = 50;
  internal const int ApiMaxResponseBytes = 2 * 1024 * 1024;
  private const int AvatarMaxBytes = 512 * 1024;
  /// <summary>
  /// Total cache budget; when a new avatar would exceed it, the whole cache is cleared rather than
  /// evicting single entries.
  /// </summary>
  private const long AvatarCacheLimit = 8 * 1024 * 1024;
    /// <summary>
    /// Bumping the generation makes any download that started before the reset drop its result
    /// instead of caching it.
    /// </summary>
    private void ResetAvatarCache() { lock (_avatarLock) { _avatars.Clear(); _avatarBytes = 0; _avatarGeneration++; } }
  /// <summary>
  /// Disconnected snapshot with zero counts, no timestamp and empty lists, optionally carrying a
  /// user-facing error.
  /// </summary>
  private static SteamSnapshot Empty(string? error = null) => new(false, error, 0, 0, null, [], []);
  private static readonly TimeSpan MaxRateLimitDelay = TimeSpan.FromMinutes(15);
  private readonly ConfigStore cfg; private readonly ILogger<SteamMonitor> log;
  // Updated only after the displayed values are known to match the matching config + key pair.
  private volatile PublishedSnapshot _published;
  private string? _steamId, _apiKey;
  private string? _resolvedAccountId;
  private string[] _friendIds; private DateTime _friendsAt, _nextPoll;
  /// <summary>
  /// Last seen (state, game, game id) per friend id, compared on each poll to detect changes for
  /// the activity log.
  /// </summary>
  private readonly Dictionary<string, (int State, string Game, string GameId)> _lastPresence;
  private readonly List<SteamActivityEvent> _activity;
  /// <summary>
  /// False after any reset, so the first poll only seeds _lastPresence and emits no events.
  /// </summary>
  private bool _hasPresenceBaseline;
  /// <summary>
  /// Consecutive 429 responses; drives the exponential backoff in RateLimitDelay and is cleared by
  /// any other outcome.
  /// </summary>
  private int _rateLimitFailures;
  private readonly object _avatarLock;
  private readonly Dictionary<string, (byte[] Bytes, string MediaType)> _avatars;
  private long _avatarBytes, _avatarGeneration;
  public SteamMonitor(ConfigStore config, ILogger<SteamMonitor> log) {
    cfg = config; this.log = log; _published = new PublishedSnapshot(Empty(null), null, null);
    _friendIds = []; _friendsAt = DateTime.MinValue; _nextPoll = DateTime.MinValue;
    _lastPresence = new(StringComparer.Ordinal); _activity = [];
    _avatarLock = new(); _avatars = new(StringComparer.Ordinal);
  }
  internal static bool WidgetWanted(AgentConfig cfg) =>
    cfg.Widgets(true).Any(w => w.Type is "steam" or "steam-activity");

  /// <summary>
  /// Online friends come first, capped at 100, followed by up to 50 friends whose State is 0 or
  /// null. For example, with 130 online and 80 offline and includeOffline set, 150 entries remain,
  /// while TotalFriends and OnlineCount keep their untruncated values. Updated is always cleared.
  /// </summary>
  internal static SteamSnapshot ProjectSnapshot(SteamSnapshot value, bool includeFriends,
    bool includeOffline, bool includeActivity) {
    SteamFriend[] friends = !includeFriends ? [] :
      value.Friends.Where(f => f.State > 0).Take(MaxOnlineFriends)
        .Concat(includeOffline ? value.Friends.Where(f => !(f.State > 0)).Take(MaxOfflineFriends) : [])
        .ToArray();
    return value with { TotalFriends = includeFriends ? value.TotalFriends : 0,
      OnlineCount = includeFriends ? value.OnlineCount : 0,
      Updated = null, Friends = friends, Activity = includeActivity ? value.Activity : [] };
  }
  /// <summary>
  /// Returns Empty when the published pair no longer matches trimmed config, for example right
  /// after the key is edited and before the next poll publishes.
  /// </summary>
  public SteamSnapshot Snapshot(bool includeFriends, bool includeOffline, bool includeActivity) {
    var c = cfg.Get(); var p = _published;
    if (!c.Steam.Enabled || !WidgetWanted(c) || p.SteamId != (c.Steam.SteamId?.Trim() ?? "") ||
        p.ApiKey != (c.Steam.ApiKey?.Trim() ?? "")) return Empty();
    return ProjectSnapshot(p.Value, includeFriends, includeOffline, includeActivity);
  }
  /// <summary>
  /// Re-reads config on each call; Refresh and AvatarAsync call it after awaits so work started for
  /// old settings is abandoned.
  /// </summary>
  private bool IsActive(string steamId, string apiKey) { var a = cfg.Get(); var c = a.Steam;
    return c.Enabled && WidgetWanted(a) && (c.SteamId?.Trim() ?? "") == steamId && (c.ApiKey?.Trim() ?? "") == apiKey; }
  protected override async Task ExecuteAsync(CancellationToken ct) {
    while (!ct.IsCancellationRequested) {
      var c = cfg.Get(); var st = c.Steam;
      // Steam disabled or no Steam widget: clear everything, and clear avatars only if credentials
      // were previously held.
      if (!st.Enabled || !WidgetWanted(c)) {
        if (_steamId is not null || _apiKey is not null) ResetAvatarCache();
        _published = new(Empty(), null, null); _steamId = _apiKey = null; _resolvedAccountId = null;
        _friendIds = []; _friendsAt = DateTime.MinValue; _nextPoll = DateTime.MinValue; _rateLimitFailures = 0;
        _lastPresence.Clear(); _activity.Clear(); _hasPresenceBaseline = false;
        await Task.Delay(TimeSpan.FromSeconds(5), ct); continue; }
      var steamId = st.SteamId?.Trim() ?? ""; var apiKey = st.ApiKey?.Trim() ?? "";
      // A changed ID or key discards the friends, presence baseline, activity, backoff and avatars
      // of the previous pair.
      if (steamId != _steamId || apiKey != _apiKey) {
        _steamId = steamId; _apiKey = apiKey; _friendIds = []; _friendsAt = DateTime.MinValue;
        _resolvedAccountId = null;
        _nextPoll = DateTime.MinValue; _rateLimitFailures = 0;
        _lastPresence.Clear(); _activity.Clear(); _hasPresenceBaseline = false;
        ResetAvatarCache();
        _published = new(Empty(), null, null); }
      // The guidance error is tagged with the current pair so Snapshot will show it.
      if (steamId.Length == 0 || apiKey.Length == 0) {
        _published = new(Empty("Add your SteamID64 and Web API key in Settings › General › Steam"), steamId, apiKey);
        await Task.Delay(TimeSpan.FromSeconds(5), ct); continue; }
      if (DateTime.UtcNow >= _nextPoll) try {
        if (IsActive(steamId, apiKey)) {
          // Only a 17-digit numeric ID is polled; anything else is reported with the message below
          // and retried after two minutes.
          if (steamId.Length != 17 || !steamId.All(char.IsAsciiDigit)) {
            throw new SteamErrorException("Save the Steam profile URL in Settings to resolve it to a SteamID64");
          }
          // Kept until credentials change; here it is always the same value as steamId.
          _resolvedAccountId ??= steamId;
          await Refresh(_resolvedAccountId, apiKey, steamId, ct);
        }
        _rateLimitFailures = 0;
        _nextPoll = DateTime.UtcNow + PollEvery;
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
      catch (Exception e) {
        // The key is stripped from the message before it is published or logged.
        var message = Redact(UserError(e), apiKey);
        var old = _published;
        // Keeps the last good data for the same pair, marked disconnected, so the widget still
        // shows friends alongside the error.
        var last = old.SteamId == steamId && old.ApiKey == apiKey ? old.Value : Empty();
        _published = new(last with { Connected = false, Error = message }, steamId, apiKey);
        // 429 responses back off exponentially or per Retry-After; every other failure waits a
        // fixed two minutes.
        if (e is SteamErrorException { StatusCode: HttpStatusCode.TooManyRequests } rateLimited) {
          _rateLimitFailures++; _nextPoll = DateTime.UtcNow +
            RateLimitDelay(_rateLimitFailures, rateLimited.RetryAfter);
        } else { _rateLimitFailures = 0; _nextPoll = DateTime.UtcNow.AddMinutes(2); }
        log.LogInformation("steam: {Msg}", message);
      }
      // Fixed five-second tick; the actual poll cadence comes from _nextPoll.
      await Task.Delay(TimeSpan.FromSeconds(5), ct);
    }
  }
  /// <summary>
  /// steamId is the account queried; settingsSteamId and apiKey identify the config pair used for
  /// IsActive checks and publishing.
  /// </summary>
  private async Task Refresh(string steamId, string apiKey, string settingsSteamId, CancellationToken ct) {
    if (!IsActive(settingsSteamId, apiKey)) return;
    // _friendsAt is MinValue after any reset, so the first poll always loads the friend list.
    var fresh = DateTime.UtcNow - _friendsAt < FriendsEvery;
    if (!fresh) {
      if (!IsActive(settingsSteamId, apiKey)) return;
      var f = await Request("ISteamUser/GetFriendList/v1/", $"steamid={Uri.EscapeDataString(steamId)}&relationship=friend", apiKey, ct);
      if (!IsActive(settingsSteamId, apiKey)) return;
      // Only distinct 17-digit numeric IDs are kept; a missing friendslist node yields an empty
      // list.
      _friendIds = f["friendslist"]?["friends"]?.AsArray().Select(f => Text(f?["steamid"]))
        .OfType<string>().Where(s => s.Length == 17 && s.All(char.IsAsciiDigit)).Distinct(StringComparer.Ordinal).ToArray() ?? [];
      _friendsAt = DateTime.UtcNow;
      var currentIds = _friendIds.ToHashSet(StringComparer.Ordinal);
      // Presence for removed friends is dropped, so a friend who is re-added later starts without
      // a baseline and produces no event on return.
      foreach (var id in _lastPresence.Keys.Where(id => !currentIds.Contains(id)).ToArray()) _lastPresence.Remove(id);
    }
    // The friend-list operation is the low-frequency source; every poll refreshes bounded player snapshots.
    var list = new List<SteamFriend>();
    // For example, 250 friend IDs produce three requests of 100, 100 and 50.
    for (var at = 0; at < _friendIds.Length; at += SummaryBatchSize) {
      if (!IsActive(settingsSteamId, apiKey)) return;
      var ids = string.Join(',', _friendIds.Skip(at).Take(SummaryBatchSize).Select(Uri.EscapeDataString));
      var p = await Request("ISteamUser/GetPlayerSummaries/v2/", "steamids=" + ids, apiKey, ct);
      if (!IsActive(settingsSteamId, apiKey)) return;
      // Players without a steamid are skipped; a missing players array counts as empty.
      foreach (var n in p["response"]?["players"]?.AsArray() ?? new JsonArray()) { var id = Text(n?["steamid"]); if (id is null) continue;
        list.Add(new SteamFriend(id, Text(n?["personaname"]) ?? "", PresenceState(n), Text(n?["gameextrainfo"]),
          Text(n?["gameid"]), AvatarUrl(n),
          Number(n?["lastlogoff"]) is > 0 and var t ? t : null)); }
    }
    // Online first, then friends with a game, then by name ignoring case.
    var sorted = list.OrderByDescending(f => f.State > 0).ThenByDescending(f => !string.IsNullOrWhiteSpace(f.Game))
      .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    _hasPresenceBaseline = RecordActivity(sorted, _lastPresence, _activity, _hasPresenceBaseline,
      DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    if (!IsActive(settingsSteamId, apiKey)) return;
    var onlineCount = CountOnline(sorted);
    // TotalFriends counts friend-list IDs, not the players the summaries actually returned.
    _published = new(new(true, null, _friendIds.Length, onlineCount, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
      sorted, _activity.ToArray()), settingsSteamId, apiKey);
  }
  /// Records the latest presence changes in at most 20 activity events. The first snapshot only
  /// establishes the baseline. Only meaningful changes among loaded Steam friends are retained.
  internal static bool RecordActivity(IReadOnlyList<SteamFriend> friends,
    IDictionary<string, (int State, string Game, string GameId)> lastPresence,
    IList<SteamActivityEvent> activity, bool hasPresenceBaseline, long now) {
    // Friends with a null State are skipped entirely: they neither produce events nor update the
    // baseline.
    foreach (var f in friends) {
      if (f.State is not {} state) continue;
      var current = (state, f.Game, f.GameId);
      if (hasPresenceBaseline && lastPresence.TryGetValue(f.Id, out var previous)) {
        // A game change counts as "playing" and takes precedence over "online". For example,
        // previous (0, null, null) to current (1, "X", "123") yields "playing". A move from state
        // 1 to state 3 without a game change yields no event.
        var startedGame = !string.IsNullOrWhiteSpace(f.Game) && (f.Game != previous.Game || f.GameId != previous.GameId);
        var kind = startedGame ? "playing" : previous.State == 0 && state > 0 ? "online"
          : previous.State > 0 && state == 0 ? "offline" : null;
        if (kind is not null) {
          // Newest events go first, and the list is trimmed back to 20 entries.
          activity.Insert(0, new SteamActivityEvent(f.Id, f.Name, f.Avatar, kind,
            f.Game, now));
          while (activity.Count > 20) activity.RemoveAt(activity.Count - 1);
        }
      }
      lastPresence[f.Id] = current;
    }
    // Always true, so after one call the baseline exists, even if the list was empty.
    return true;
  }
  /// <summary>
  /// Null when personastate is absent; a non-numeric value becomes 0 through Number.
  /// </summary>
  internal static int? PresenceState(JsonNode? player) => player?["personastate"] is {} n ? Number(n) : null;
  internal static int CountOnline(IReadOnlyList<SteamFriend> friends) =>
    friends.Count(friend => friend.State is > 0);
  /// <summary>
  /// Serves only avatars of IDs present in the published friends or activity, using the URL stored
  /// there, so callers cannot choose the fetched address.
  /// </summary>
  public async Task<(byte[] Bytes, string MediaType)?> AvatarAsync(string id, CancellationToken ct) {
    var p = _published;
    if (p.SteamId is null || p.ApiKey is null || !IsActive(p.SteamId, p.ApiKey) ||
        id.Length != 17 || !id.All(char.IsAsciiDigit)) return null;
    var avatarUrl = p.Value.Friends.FirstOrDefault(f => f.Id == id)?.Avatar ??
      p.Value.Activity.FirstOrDefault(e => e.Id == id)?.Avatar;
    if (avatarUrl is null || !IsSafeAvatarUrl(avatarUrl)) return null;
    long generation;
    lock (_avatarLock) {
      generation = _avatarGeneration;
      // A cache hit is returned only if the published pair is still the active config.
      if (_avatars.TryGetValue(avatarUrl, out var cached)) return IsActive(p.SteamId, p.ApiKey) ? cached : null;
    }
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
    try {
      // Caps the whole download, headers and body, at ten seconds on top of the caller's token.
      cts.CancelAfter(TimeSpan.FromSeconds(10));
      using var response = await AvatarHttp.GetAsync(avatarUrl,
        HttpCompletionOption.ResponseHeadersRead, cts.Token);
      // A declared length over the limit is rejected before reading; an undeclared length is
      // enforced by the loop below.
      if (!response.IsSuccessStatusCode ||
          response.Content.Headers.ContentLength is > AvatarMaxBytes) return null;
      var mediaType = response.Content.Headers.ContentType?.MediaType;
      if (mediaType is not ("image/jpeg" or "image/png" or "image/webp" or "image/gif")) return null;
      await using var input = await response.Content.ReadAsStreamAsync(cts.Token);
      // Read in bounded chunks. Missing Content-Length or hostile streaming cannot force a
      // larger allocation than AvatarMaxBytes, and the partial buffer is discarded immediately.
      using var stream = new MemoryStream((int)(response.Content.Headers.ContentLength ?? 0));
      var chunk = new byte[81920];
      while (true) {
        // Reads at most one byte past the limit, so an oversized body is detected without reading
        // further. For example, with 512 KiB already stored, remaining is 1, and one more byte
        // returns null.
        var remaining = AvatarMaxBytes + 1L - stream.Length;
        var count = await input.ReadAsync(chunk.AsMemory(0, (int)Math.Min(chunk.Length, remaining)), cts.Token);
        if (count == 0) break;
        if (stream.Length + count > AvatarMaxBytes) return null;
        await stream.WriteAsync(chunk.AsMemory(0, count), cts.Token);
      }
      var bytes = stream.ToArray();
      if (bytes.Length is 0 or > AvatarMaxBytes || !IsActive(p.SteamId, p.ApiKey)) return null;
      lock (_avatarLock) {
        // A generation mismatch means a reset happened during the download, so the bytes may
        // belong to an old account.
        if (generation != _avatarGeneration || !IsActive(p.SteamId, p.ApiKey)) return null;
        // Another concurrent request may have cached the same URL first; its entry is reused.
        if (_avatars.TryGetValue(avatarUrl, out var cached)) return cached;
        if (_avatarBytes + bytes.Length > AvatarCacheLimit) { _avatars.Clear(); _avatarBytes = 0; }
        var item = (bytes, mediaType);
        _avatars[avatarUrl] = item; _avatarBytes += bytes.Length;
        return item;
      }
    } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
    catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
  }
  private static string? SafeAvatarUrl(string? value) =>
    IsSafeAvatarUrl(value) ? value : null;
  internal static string Redact(string message, string apiKey) =>
    string.IsNullOrEmpty(apiKey) ? message : message.Replace(apiKey, "[redacted]", StringComparison.Ordinal);
  /// <summary>
  /// Prefers the full, then medium, then small image, taking the first one that passes
  /// IsSafeAvatarUrl.
  /// </summary>
  private static string? AvatarUrl(JsonNode? player) => new[] { "avatarfull", "avatarmedium", "avatar" }
    .Select(key => SafeAvatarUrl(Text(player?[key]))).FirstOrDefault(v => v is not null);
  /// <summary>
  /// Requires HTTPS on the default port, no user info, and a host that is a subdomain of
  /// steamstatic.com (the bare domain fails) or the one named CDN host.
  /// </summary>
  internal static bool IsSafeAvatarUrl(string? value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
    uri.Scheme == Uri.UriSchemeHttps && uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) &&
    (uri.Host.EndsWith(".steamstatic.com", StringComparison.OrdinalIgnoreCase) ||
      uri.Host.Equals("steamcdn-a.akamaihd.net", StringComparison.OrdinalIgnoreCase));
  /// <summary>
  /// Returns either (SteamId, null) or (null, vanity name). Accepted forms are a bare 17-digit ID,
  /// a steamcommunity.com /profiles/ link, an /id/ link, or a bare custom name.
  /// </summary>
  internal static SteamProfileReference ParseProfileReference(string input) {
    var value = input.Trim();
    if (value is { Length: 17 } && value.All(char.IsAsciiDigit)) return new(value, null);
    if (Uri.TryCreate(value, UriKind.Absolute, out var uri)) {
      if (uri.Scheme is not ("http" or "https") ||
          !uri.IsDefaultPort || uri.UserInfo.Length != 0 ||
          (!uri.Host.Equals("steamcommunity.com", StringComparison.OrdinalIgnoreCase) &&
           !uri.Host.Equals("www.steamcommunity.com", StringComparison.OrdinalIgnoreCase)))
        throw new SteamErrorException("Enter a SteamID64 or a steamcommunity.com profile link");
      var path = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
      if (path.Length >= 2 && path[0].Equals("profiles", StringComparison.OrdinalIgnoreCase)) {
        if (path[1].Length == 17 && path[1].All(char.IsAsciiDigit)) return new(path[1], null);
        throw new SteamErrorException("That Steam profile link does not contain a public profile ID");
      }
      if (path.Length >= 2 && path[0].Equals("id", StringComparison.OrdinalIgnoreCase))
        try { value = Uri.UnescapeDataString(path[1]); }
        catch (UriFormatException) { throw new SteamErrorException("Enter a valid Steam custom profile link"); }
      else throw new SteamErrorException("That Steam profile link does not contain a public profile ID");
    }
    // Also validates the unescaped /id/ segment; for example, an encoded slash that decodes to '/'
    // is rejected.
    if (value.Length == 0 || value.Contains('/') || value.Any(char.IsWhiteSpace))
      throw new SteamErrorException("Enter a SteamID64 or a Steam custom profile link");
    return new(null, value);
  }
  /// <summary>
  /// Numeric references return without a request; custom names need success == 1 and a 17-digit
  /// steamid from ResolveVanityURL.
  /// </summary>
  internal static async Task<string> ResolveAccountId(string input, string apiKey, CancellationToken ct) {
    var reference = ParseProfileReference(input);
    if (reference.SteamId is { } steamId) return steamId;
    var vanity = reference.VanityName!;
    var response = await Request("ISteamUser/ResolveVanityURL/v1/", "vanityurl=" + Uri.EscapeDataString(vanity), apiKey, ct);
    var payload = response["response"]; var resolved = Text(payload?["steamid"]);
    if (Number(payload?["success"]) != 1 || resolved is not { Length: 17 } || !resolved.All(char.IsAsciiDigit))
      throw new SteamErrorException("Steam could not find that custom profile URL");
    return resolved;
  }
  private static async Task<JsonNode> Request(string method, string query, string apiKey, CancellationToken ct) {
    // The key travels in a header rather than in the query string, so the URL carries no secret.
    using var request = new HttpRequestMessage(HttpMethod.Get, "https://api.steampowered.com/" + method + "?" + query);
    request.Headers.TryAddWithoutValidation("x-webapi-key", apiKey);
    using var response = await Http.SendAsync(request, ct);
    if (!response.IsSuccessStatusCode) {
      var retryAfter = RetryAfterDelay(response.Headers.RetryAfter, DateTimeOffset.UtcNow);
      throw ApiStatusError(response.StatusCode, method, retryAfter);
    }
    try {
      var body = await response.Content.ReadAsStringAsync(ct);
      // A body of JSON null parses to a null node and is reported as an empty response.
      return JsonNode.Parse(body) ?? throw new SteamErrorException("Steam returned an empty response.");
    } catch (JsonException e) {
      throw new SteamErrorException("Steam returned an unreadable response.", null, null, e);
    }
  }
  /// <summary>
  /// A 401 from GetFriendList is read as a private friend list; a 403 or any other 401 is read as a
  /// rejected key.
  /// </summary>
  internal static SteamErrorException ApiStatusError(HttpStatusCode statusCode, string method,
    TimeSpan? retryAfter = null) => statusCode switch {
      HttpStatusCode.Forbidden => new(
        "Steam rejected the Web API key. Check it in Settings › General › Steam.", statusCode),
      HttpStatusCode.Unauthorized when method.Contains("GetFriendList", StringComparison.Ordinal) => new(
        "Steam could not read the friend list. Check the API key and profile, and set your Steam " +
          "friend list to Public.", statusCode),
      HttpStatusCode.Unauthorized => new(
        "Steam rejected the Web API key. Check it in Settings › General › Steam.", statusCode),
      HttpStatusCode.TooManyRequests => new(
        "Steam is rate limiting requests. The agent will retry automatically.", statusCode, retryAfter),
      _ => new SteamErrorException(
        $"Steam Web API is temporarily unavailable (HTTP {(int)statusCode}).", statusCode)
    };
  /// <summary>
  /// Delta wins over Date; the result is clamped to 1 s through 15 min, so a date in the past
  /// becomes one second.
  /// </summary>
  internal static TimeSpan? RetryAfterDelay(RetryConditionHeaderValue? value, DateTimeOffset now) {
    var delay = value?.Delta ?? (value?.Date is { } date ? date - now : null);
    return delay is null ? null : ClampRetryDelay(delay.Value);
  }
  /// <summary>
  /// Failures 1 through 4 give 1, 2, 4 and 8 minutes; 5 or more give 16, capped to 15. Retry-After
  /// is used only when longer; for example, a third failure advising 10 minutes waits 10 instead of
  /// 4.
  /// </summary>
  internal static TimeSpan RateLimitDelay(int failures, TimeSpan? retryAfter) {
    var exponent = Math.Clamp(failures - 1, 0, 4);
    var exponential = TimeSpan.FromMinutes(Math.Min(1 << exponent, 15));
    return retryAfter is { } advised && ClampRetryDelay(advised) > exponential
      ? ClampRetryDelay(advised) : exponential;
  }
  private static TimeSpan ClampRetryDelay(TimeSpan delay) =>
    TimeSpan.FromSeconds(Math.Clamp(delay.TotalSeconds, 1, MaxRateLimitDelay.TotalSeconds));
  /// <summary>
  /// SteamErrorException messages pass through unchanged; other exceptions map to fixed messages
  /// that carry no exception text.
  /// </summary>
  internal static string UserError(Exception ex) => ex switch {
    SteamErrorException e => e.Message,
    HttpRequestException => "Could not reach Steam. Check the internet connection and try again.",
    OperationCanceledException => "Steam did not respond in time. Try again later.",
    JsonException or InvalidDataException => "Steam returned an unreadable response.",
    _ => "Could not refresh Steam data. Check Steam settings and try again."
  };
  /// <summary>
  /// GetValue&lt;string&gt; throws for non-string JSON, so numbers fall back to their JSON text.
  /// </summary>
  private static string? Text(JsonNode? n)
  { try { return n?.GetValue<string>(); } catch { return n?.ToString(); } }
  /// <summary>
  /// Non-integer nodes fall back to parsing their text, for example the string "76" gives 76; null
  /// or unparseable values give 0.
  /// </summary>
  private static int Number(JsonNode? n) { try { return n?.GetValue<int>() ?? 0; } catch { return int.TryParse(n?.ToString(), out var v) ? v : 0; } }
}
