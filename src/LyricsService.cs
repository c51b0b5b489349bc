/*
 * Looks up song lyrics from LRCLIB for a media snapshot and caches each answer per song. ForAsync
 * cleans the tags with CleanQuery and SplitArtistAlbum, builds a lowercase key, and either serves
 * a fresh cache entry or joins or starts a shared LookUp task. LookUp calls Fetch, which tries
 * each Queries variant against /api/get and then /api/search, ranking search hits with Best.
 * Remember stores every outcome with its own lifetime. Failures grow a shared quiet window that
 * blocks all requests until it passes, and all shared state sits behind _gate.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

public sealed partial class LyricsService : IDisposable
{
    public const string Host = "https://lrclib.net";

    /// <summary>
    /// Upper bound on cached songs; Remember evicts the entries that expire soonest to stay within
    /// it.
    /// </summary>
    internal const int CacheSize = 100;
    /// <summary>
    /// One minute, the backoff after the first failure in a row; each further failure doubles it.
    /// </summary>
    internal const long FirstBackoffMs = 60_000;
    /// <summary>
    /// Thirty minutes: the backoff ceiling, and the cache lifetime of every answer that is neither
    /// found lyrics nor "off".
    /// </summary>
    internal const long MaxBackoffMs = 30 * 60_000;

    private readonly ConfigStore _config;
    private readonly ILogger<LyricsService> _log;
    private readonly HttpClient _http;
    /// <summary>
    /// Every time in _cache and _quietUntil is a reading of this clock in milliseconds, so they
    /// must all come from the same source.
    /// </summary>
    private readonly Func<long> _clock;
    /// <summary>
    /// Guards _cache, _pending, _failures and _quietUntil; every read and write of them happens
    /// under this lock.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Song key to its answer and the clock time it expires; entries past Until are pruned on the
    /// next access.
    /// </summary>
    private readonly Dictionary<string, (LyricsResult Result, long Until)> _cache = new();
    /// <summary>
    /// In-flight lookups by song key, so concurrent callers for the same song share one request.
    /// </summary>
    private readonly Dictionary<string, Task<LyricsResult>> _pending = new();
    /// <summary>
    /// Consecutive failed lookups, capped at 16; reset to zero after any lookup that completes
    /// without throwing.
    /// </summary>
    private int _failures;
    private long _quietUntil; // no request before this time once LRCLIB refused or failed

    public LyricsService(ConfigStore config, ILogger<LyricsService> log, HttpMessageHandler? handler = null,
        Func<long>? clock = null)
    {
        _config = config;
        _log = log;
        // The default clock is Environment.TickCount64, a monotonic millisecond count.
        _clock = clock ?? (() => Environment.TickCount64);
        // The default handler follows no redirects and decompresses every supported encoding. A
        // handler passed in replaces these settings, but the 10-second request timeout and 2 MiB
        // body cap still apply.
        _http = new HttpClient(handler ?? new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10), AllowAutoRedirect = false,
                                                                   AutomaticDecompression = DecompressionMethods.All })
        { BaseAddress = new Uri(Host), Timeout = TimeSpan.FromSeconds(10),
          MaxResponseContentBufferSize = 2 * 1024 * 1024 };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"ZenreNo/{AppPaths.Version} (+https://zenreno.example)");
    }

    public bool Wanted(string deviceId, string widget)
    {
        // Lookup happens only when the device's lyrics widget exists and its lookup flag is
        // explicitly true; a missing widget or flag means no.
        var cfg = PanelWidgets.Find(_config.Get(), deviceId, widget, "lyrics");
        return cfg != null && cfg.Bool("lookup") == true;
    }

    public async Task<LyricsResult> ForAsync(MediaSnapshot? media, string deviceId, string widget, CancellationToken ct)
    {
        if (!Wanted(deviceId, widget)) return new LyricsResult("off");
        if (media == null || string.IsNullOrWhiteSpace(media.Title)) return new LyricsResult("idle");

        // Players label the artist as an album for OST sets ("Two Steps From Hell — Archangel").
        var (artist, album) = ((media.Artist ?? "").Trim(), media.Album?.Trim() ?? "");
        // Keeps the original artist field after a split; it goes into the cache key, so a split
        // song never shares an entry with one whose artist and album came separately.
        string? combined = null;
        if (album.Length == 0 && SplitArtistAlbum(artist) is { } parts)
            (combined, artist, album) = (artist, parts.Artist, parts.Album);

        var (title, cleaned) = CleanQuery(media.Title, artist);
        if (title.Length == 0) return new LyricsResult("idle");
        // Duration rounds to whole seconds, e.g. 200,499 ms gives 200; an unknown duration becomes
        // 0, which later turns off the duration filter.
        var seconds = media.DurMs > 0 ? (int)Math.Round(media.DurMs / 1000.0) : 0;

        // The key is lowercased, so tags differing only in case share one cache entry and one
        // pending lookup.
        string key = KeyOf(title, cleaned, album, seconds, combined);
        Task<LyricsResult> task;
        lock (_gate)
        {
            long now = _clock();
            // Pruning first keeps expired entries from answering a request.
            Prune(now);
            if (_cache.TryGetValue(key, out var hit) && hit.Until > now) return hit.Result with { Title = title, Artist = cleaned };
            // A completed task still in the slot, because its cleanup continuation has not run
            // yet, is not reused; a new lookup starts instead.
            if (!_pending.TryGetValue(key, out task!) || task.IsCompleted)
            {
                // The caller's token is not passed, so the lookup runs to the end even if this
                // caller stops waiting.
                task = Task.Run(() => LookUp(title, cleaned, album, seconds, combined));
                _pending[key] = task;
                // Only the task that still holds the slot clears it.
                _ = task.ContinueWith(done => { lock (_gate) { if (_pending.TryGetValue(key, out var t) && t == done) _pending.Remove(key); } },
                                      TaskScheduler.Default);
            }
        }
        // Cancelling ct ends only this caller's wait; the shared task keeps running and still
        // fills the cache.
        var result = await task.WaitAsync(ct);
        // Lookups are shared between identical songs, so answer with the newcomer's own tags.
        return result with { Title = title, Artist = cleaned };
    }

    /// <summary>
    /// Every path ends in Remember, so success and failure alike stay cached until their lifetime
    /// runs out.
    /// </summary>
    private async Task<LyricsResult> LookUp(string title, string artist, string album, int seconds, string? combined = null)
    {
        // Nothing on the wire while LRCLIB is refusing us.
        long left = PausedFor();
        // While paused, an "error" answer is cached for exactly the remaining pause, so the song
        // is retried when the pause ends.
        if (left > 0) return Remember(title, artist, album, seconds, new LyricsResult("error"), left, combined);

        LyricsResult result;
        long keep;
        try
        {
            result = await Fetch(title, artist, album, seconds, combined);
            // Found lyrics are kept for six hours, everything else but "off" for the longest backoff.
            keep = result.Status switch { "ok" => 6L * 60 * 60_000, "off" => 0, _ => MaxBackoffMs };
            // Reaching the service without an exception resets the ladder, even when the answer
            // was not_found or a search failed.
            lock (_gate) _failures = 0;
        }
        catch (LrclibPausedException pause)
        {
            // Deliberately silent — this is what keeps a refusing service from flooding the log.
            result = new LyricsResult("error");
            // Cached only for the pause's remaining time, with no change to the failure count.
            keep = pause.LeftMs;
        }
        catch (Exception ex)
        {
            _log.LogWarning("lyrics: LRCLIB lookup failed: {Msg} ({Cause})", ex.Message, ex.GetBaseException().Message);
            result = new LyricsResult("error");
            lock (_gate)
            {
                // Ladder example: failures 1, 2 and 3 give 60, 120 and 240 seconds; the sixth
                // would be 1,920 seconds and is capped at 1,800. The cap of 16 keeps the shift far
                // below the width of a long.
                _failures = Math.Min(_failures + 1, 16);
                keep = Math.Min(FirstBackoffMs << (_failures - 1), MaxBackoffMs);
                // A Retry-After from a 403 or 429 wins when it is longer than the ladder step.
                if (ex is LrclibRefusedException { RetryAfter: { } cool })
                    keep = Math.Max((long)cool.TotalMilliseconds, keep);
                // The quiet window only grows, so a shorter backoff from a concurrent failure
                // cannot end an earlier, longer pause.
                _quietUntil = Math.Max(_quietUntil, _clock() + keep);
            }
        }
        return Remember(title, artist, album, seconds, result, keep, combined);
    }

    /// <summary>
    /// Includes expired entries not yet pruned.
    /// </summary>
    internal int CachedSongs { get { lock (_gate) return _cache.Count; } }

    /// <summary>
    /// Milliseconds left in the quiet window, never negative; 0 means requests may go out.
    /// </summary>
    private long PausedFor() { lock (_gate) return Math.Max(0, _quietUntil - _clock()); }

    private void Prune(long now)
    {
        foreach (var k in _cache.Where(kv => kv.Value.Until <= now).Select(kv => kv.Key).ToList())
            _cache.Remove(k);
    }

    /// <summary>
    /// Remember must build the same key as ForAsync, which holds because LookUp receives the
    /// cleaned values.
    /// </summary>
    private static string KeyOf(string title, string artist, string album, int seconds, string? combined) =>
        string.Join('\n', artist, title, album, seconds, combined ?? "").ToLowerInvariant();

    private LyricsResult Remember(string title, string artist, string album, int seconds,
                                  LyricsResult result, long keep, string? combined = null)
    {
        string key = KeyOf(title, artist, album, seconds, combined);
        lock (_gate)
        {
            long now = _clock();
            Prune(now);
            // When full and the key is new, drops the soonest-expiring entries until one slot is
            // free; with 100 live entries, one goes. An existing key is overwritten without
            // eviction.
            if (_cache.Count >= CacheSize && !_cache.ContainsKey(key))
                foreach (var victim in _cache.OrderBy(kv => kv.Value.Until).Take(_cache.Count - CacheSize + 1).Select(kv => kv.Key).ToList())
                    _cache.Remove(victim);
            _cache[key] = (result, now + keep);
        }
        return result;
    }

    private async Task<LyricsResult> Fetch(string title, string artist, string album, int seconds, string? combined = null)
    {
        // Variants are tried in order, each with its own 12-second deadline; the first variant
        // yielding lyrics ends the loop.
        foreach (var (t, a) in Queries(title, artist))
        {
            // One deadline over both attempts — this request must answer inside the hook's timeout.
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(CancellationToken.None);
            cts.CancelAfter(TimeSpan.FromSeconds(12));

            // Synced lyrics live on /api/get; /api/search finds what /api/get cannot identify.
            var q = $"track_name={Uri.EscapeDataString(t)}&artist_name={Uri.EscapeDataString(a)}";
            // Album and duration are sent only when known, so an unknown duration never sends
            // duration=0.
            var get = $"/api/get?{q}{(album.Length > 0 ? $"&album_name={Uri.EscapeDataString(album)}" : "")}{(seconds > 0 ? $"&duration={seconds}" : "")}";
            using var first = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Get, get), cts.Token);
            // Rate limiting or a ban aborts all remaining variants by throwing, which LookUp turns
            // into a backoff.
            if (first.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.Forbidden)
                throw Refused(first);
            // A non-success /api/get, such as not found, is no error here; the search below runs
            // next.
            if (first.IsSuccessStatusCode)
            {
                var body = await first.Content.ReadAsStringAsync(cts.Token);
                using var getDoc = JsonDocument.Parse(body);
                var entry = FromEntry(getDoc.RootElement);
                if (entry != null) return entry;
            }

            using var search = await _http.SendAsync(new HttpRequestMessage(HttpMethod.Get, $"/api/search?{q}"), cts.Token);
            if (search.StatusCode is HttpStatusCode.TooManyRequests or HttpStatusCode.Forbidden)
                throw Refused(search);
            // A failed search ends the whole lookup with "error" instead of trying the next
            // variant.
            if (!search.IsSuccessStatusCode) return new LyricsResult("error");
            var searchBody = await search.Content.ReadAsStringAsync(cts.Token);
            using var doc = JsonDocument.Parse(searchBody);
            // Hits are ranked against this variant's title and artist, not the original ones.
            if (Best(doc.RootElement, seconds, t, a) is { } found) return found;
        }
        return new LyricsResult("not_found");
    }

    internal static IEnumerable<(string Title, string Artist)> Queries(string title, string artist)
    {
        string first = FirstArtist(artist), noSuffix = WithoutTrailingGroups(title);
        if (noSuffix == title && first == artist) return [(title, artist)];

        // Example: "Song (Live)" by "A & B" gives (Song (Live), A & B), (Song (Live), A), (Song, A
        // & B), (Song, A), then (Song, "") for a title-only search; Distinct drops repeats, as
        // when the artist is already empty.
        var variants = new List<(string Title, string Artist)>
        {
            (title, artist),
        };
        if (first != artist) variants.Add((title, first));
        if (noSuffix != title)
        {
            variants.Add((noSuffix, artist));
            if (first != artist) variants.Add((noSuffix, first));
        }
        variants.Add((noSuffix, ""));
        return variants.Distinct();
    }

    /// <summary>"Two Steps From Hell — Archangel" typed as one artist field = the real artist —
    /// the album.</summary>
    internal static (string Artist, string Album)? SplitArtistAlbum(string artist)
    {
        // Needs a spaced em dash with non-empty text on both sides after trimming; a leading dash
        // or an empty half gives null.
        int at = artist.IndexOf(" — ", StringComparison.Ordinal);
        if (at <= 0) return null;
        string a = artist[..at].Trim(), album = artist[(at + 3)..].Trim();
        return a.Length > 0 && album.Length > 0 ? (a, album) : null;
    }

    /// <summary>First name of a collab/feature credit, without a trailing bracketed group.</summary>
    internal static string FirstArtist(string artist)
    {
        string singer = artist.Trim();
        // Cuts at the first of these separators; one at position 0 is ignored. "A & B" gives "A",
        // and "A (C)" loses its group to give "A".
        int cut = singer.IndexOfAny(['/', '、', '&', ';', '；', ',']);
        if (cut > 0) singer = singer[..cut].Trim();
        return TrailingGroup().Replace(singer, "").Trim();
    }

    internal static string WithoutTrailingGroups(string title)
    {
        var t = title.Trim();
        // Strips groups from the end one at a time: "Song (Live) [Remix]" becomes "Song". A title
        // that is only a group, like "(Intro)", is kept rather than emptied.
        while (true)
        {
            var next = TrailingGroup().Replace(t, "").Trim();
            if (next == t || next.Length == 0) return t;
            t = next;
        }
    }

    private static LrclibRefusedException Refused(HttpResponseMessage res)
    {
        // Retry-After may be a delay or a date; a date becomes a delay from now, and a zero,
        // negative or missing value leaves RetryAfter null.
        var wait = res.Headers.RetryAfter?.Delta ?? res.Headers.RetryAfter?.Date - DateTimeOffset.UtcNow;
        return new((int)res.StatusCode, wait is { Ticks: > 0 } ? wait : null);
    }

    internal static LyricsResult? Best(JsonElement results, int seconds, string title = "", string artist = "")
    {
        if (results.ValueKind != JsonValueKind.Array) return null;
        // An exact title match outranks an exact artist match.
        int Tag(JsonElement e) => (title.Length > 0 && string.Equals(Str(e, "trackName"), title, StringComparison.OrdinalIgnoreCase) ? 2 : 0)
                                + (artist.Length > 0 && string.Equals(Str(e, "artistName"), artist, StringComparison.OrdinalIgnoreCase) ? 1 : 0);
        // Ranks by match score, then synced over plain-only, then closest duration. With a known
        // duration, entries more than 5 seconds off, or with no numeric duration (gap 999), are
        // dropped: for 200 seconds, 203 stays and 206 goes.
        return results.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.Object)
            .Select(e => (E: e, Parsed: FromEntry(e), Gap: e.TryGetProperty("duration", out var d) && d.ValueKind == JsonValueKind.Number ? Math.Abs(d.GetDouble() - seconds) : (double)999))
            .Where(x => x.Parsed != null && (seconds <= 0 || x.Gap <= 5))
            .OrderByDescending(x => Tag(x.E))
            .ThenByDescending(x => x.Parsed!.Synced != null)
            .ThenBy(x => seconds > 0 ? x.Gap : 0)
            .Select(x => x.Parsed).FirstOrDefault();
    }

    internal static LyricsResult? FromEntry(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        bool instrumental = e.TryGetProperty("instrumental", out var iv) && iv.ValueKind == JsonValueKind.True;
        string? synced = StrOrNull(e, "syncedLyrics"), plain = StrOrNull(e, "plainLyrics");
        // An entry counts only when instrumental or carrying non-empty synced or plain lyrics;
        // StrOrNull turns empty strings into null.
        if (!instrumental && synced == null && plain == null) return null;
        return new LyricsResult("ok", null, null, synced, plain, instrumental);
    }

    internal static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? (v.GetString() ?? "").Trim() : "";
    internal static string? StrOrNull(JsonElement o, string name) =>
        o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && v.GetString() is { Length: > 0 } s ? s : null;

    /// <summary>
    /// Removes bracketed groups that start with a media word, so "Song (Official Video)" becomes
    /// "Song"; groups like "(Live)" stay.
    /// </summary>
    [GeneratedRegex(@"\s*[\(\[](?:official|lyric|lyrics|audio|video|hd|hq|4k|visualizer|visualiser|music video|clip officiel|videoclip|mv)[^\)\]]*[\)\]]",
        RegexOptions.IgnoreCase)]
    private static partial Regex Extras();
    // A trailing bracketed group — ASCII () and [], fullwidth （） and 【】.
    [GeneratedRegex(@"\s*(?:\([^()]*\)|\[[^\[\]]*\]|（[^（）]*）|【[^【】]*】)\s*$")]
    private static partial Regex TrailingGroup();
    [GeneratedRegex(@"\s+")] private static partial Regex Spaces();

    /// Strip media decorations from the title and channel suffixes from the artist,
    /// and split a duplicated "Artist - Title" in two.
    internal static (string Title, string Artist) CleanQuery(string title, string artist)
    {
        string t = Extras().Replace(title, "").Trim(), a = (artist ?? "").Trim();
        // " - Topic" is eight characters, so "Name - Topic" becomes "Name".
        if (a.EndsWith(" - Topic", StringComparison.OrdinalIgnoreCase)) a = a[..^8].Trim();
        // Case-sensitive, unlike the Topic check; the length test keeps an artist named just
        // "VEVO".
        if (a.EndsWith("VEVO", StringComparison.Ordinal) && a.Length > 4) a = a[..^4].Trim();

        int sep = t.IndexOf(" - ", StringComparison.Ordinal);
        if (sep > 0)
        {
            string head = t[..sep].Trim(), tail = t[(sep + 3)..].Trim();
            bool same = a.Contains(head, StringComparison.OrdinalIgnoreCase) || head.Contains(a, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(Spaces().Replace(head, ""), Spaces().Replace(a, ""), StringComparison.OrdinalIgnoreCase);
            // "Head - Tail" splits only when no artist is known or the head looks like the artist,
            // by containment either way or equality ignoring spaces. Example: artist "NameVEVO"
            // with title "Name - Song" ends as artist "Name", title "Song".
            if (tail.Length > 0 && (a.Length == 0 || same)) { a = head; t = tail; }
        }
        // Runs of whitespace collapse to one space in both results.
        return (Spaces().Replace(t, " ").Trim(), Spaces().Replace(a, " ").Trim());
    }
    /// <summary>
    /// Disposing the client also disposes its handler, including one passed to the constructor.
    /// </summary>
    public void Dispose() => _http.Dispose();
}
/// <summary>
/// Carries the milliseconds left in a pause; LookUp caches its error answer for exactly that long
/// without counting a failure.
/// </summary>
internal sealed class LrclibPausedException : Exception
{
    public LrclibPausedException(long leftMs) : base("LRCLIB is paused after a failure") => LeftMs = leftMs;
    public long LeftMs { get; }
}

/// <summary>
/// Refused builds this from a 403 or 429 with the status code and any positive Retry-After.
/// </summary>
public sealed class LrclibRefusedException(int status, TimeSpan? retryAfter = null) : HttpRequestException($"LRCLIB refused the request ({status})")
{
    /// The refusal's `Retry-After`; honored over the backoff ladder.
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
