using System.Collections.Concurrent;
using System.Net.Http;
using System.Text;
using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>Agent half of the phone's llama-swap monitor (Monitoring tab). Probes llama-swap at the
/// configured base URL and serves one snapshot to any number of phones from memory. Never proxies:
/// only the fixed api/version, v1/models and api/metrics/activity endpoints are read, and api/events
/// only for its "inflight" messages.</summary>
public sealed class LlamaSwapMonitor(ConfigStore? config, ILogger<LlamaSwapMonitor> log) : BackgroundService
{
    /// <summary>Provides the config so the loop sleeps for the configured refresh interval each pass;
    /// null for the test harness, which only drives RefreshAsync directly.</summary>
    private readonly ConfigStore? _config = config;
    private readonly ILogger<LlamaSwapMonitor> _log = log;
    /// <summary>
    /// Rows requested per activity page.
    /// </summary>
    internal const int ActivityWindow = 999;
    /// <summary>The host is configurable, so every probe body is capped.</summary>
    internal const int MaxBodyBytes = 1048576;
    /// <summary>A single SSE line is buffered in full before its terminator arrives, so the size cap
    /// MUST be enforced while reading, not after: otherwise a peer could withhold a newline and
    /// allocate unbounded memory. An oversized line is dropped, not parsed.</summary>
    internal const int MaxLineChars = 65536;
    /// <summary>How many activity pages one refresh reads at most; a day that needs more is reported
    /// with unknown counts rather than an under-count.</summary>
    internal const int MaxActivityPages = 20;
    private System.Net.Http.HttpClient? _http, _sseHttp;
    private volatile PublishedSnapshot? _published;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private CancellationTokenSource? _activeRefresh;
    // These two are replaced (never reset) on each wake; every waiter reads one snapshot first.
    private CancellationTokenSource _streamWake = new();
    private CancellationTokenSource _pollWake = new();
    private int _addressGeneration;
    private CancellationTokenSource? _activeRead;
    private Uri? _lastUrl;
    private readonly object _inflightLock = new();
    private readonly List<LlamaSwapInflight> _inflight = [];
    /// <summary>The agent's own first-seen clock per in-flight request id, so a request whose terminal
    /// event never arrives is dropped once it is older than MaxInflightAge.</summary>
    private readonly Dictionary<string, DateTime> _firstSeen = [];
    internal static readonly TimeSpan MaxInflightAge = TimeSpan.FromHours(1);
    /// <summary>Per-operation budgets; the matching init properties below let tests shorten them.</summary>
    internal static readonly TimeSpan MaxStreamLifetime = TimeSpan.FromMinutes(10);
    internal static readonly TimeSpan MaxHeaderWait = TimeSpan.FromSeconds(15);
    internal static readonly TimeSpan MaxRestCall = TimeSpan.FromSeconds(15);
    /// <summary>Tests supply the URL, time or a message handler through these internal properties;
    /// production sets none of them.</summary>
    internal string? UrlOverride { get; set; }
    internal HttpMessageHandler? HttpHandler { get; init; }
    /// <summary>In-flight ages use UtcNow; Now only supplies the local day start for the activity
    /// window.</summary>
    internal Func<DateTime> Now { get; init; } = () => DateTime.Now;
    internal Func<DateTime> UtcNow { get; init; } = () => DateTime.UtcNow;
    internal TimeSpan StreamLifetime { get; init; } = MaxStreamLifetime;
    internal TimeSpan HeaderWait { get; init; } = MaxHeaderWait;
    internal TimeSpan RestCallTimeout { get; init; } = MaxRestCall;
    internal TimeSpan StreamRetryMin { get; init; } = TimeSpan.FromSeconds(1);
    internal TimeSpan StreamRetryMax { get; init; } = TimeSpan.FromSeconds(30);

    internal LlamaSwapMonitor(ILogger<LlamaSwapMonitor> log) : this(null, log) { }

    private HttpClient Http => _http ??= NewHttpClient(HttpHandler);
    /// <summary>A second client for api/events: an SSE response is expected to outlive any fixed
    /// request timeout, so it is bounded by HeaderWait and StreamLifetime instead of Http's 8s.</summary>
    private HttpClient SseHttp => _sseHttp ??= NewHttpClient(HttpHandler, infinite: true);
    private static HttpClient NewHttpClient(HttpMessageHandler? handler, bool infinite = false)
    {
        // Redirects are not followed, so a 3xx response is treated as a failure.
        HttpClient h = new(handler ?? new SocketsHttpHandler { AllowAutoRedirect = false })
        {
            Timeout = infinite ? Timeout.InfiniteTimeSpan : TimeSpan.FromSeconds(8)
        };
        // RestCallTimeout still wraps every REST call; the buffer cap matches the explicit body cap.
        h.MaxResponseContentBufferSize = MaxBodyBytes;
        // Identifies the agent on the requests it makes to llama-swap.
        h.DefaultRequestHeaders.UserAgent.ParseAdd("ZenreNo/" + AppPaths.Version);
        return h;
    }
    /// <summary>The published snapshot for the current URL only, or null.</summary>
    public LlamaSwapSnapshot? Snapshot()
    {
        if (HasAddress && _published is { } s && UrlMatches(s.Url)) return s.Snapshot;
        return null;
    }
    /// <summary>The snapshot together with the current in-flight list, both only while the URL they
    /// were read for is still the configured one.</summary>
    public (LlamaSwapSnapshot? Snapshot, IReadOnlyList<LlamaSwapInflight> Inflight) ReadForPhone()
    {
        var pub = _published;
        // Without a connected snapshot, no in-flight list is returned.
        if (!HasAddress || pub is null || !UrlMatches(pub.Url)) return (null, Array.Empty<LlamaSwapInflight>());
        if (!pub.Snapshot.Connected) return (pub.Snapshot, Array.Empty<LlamaSwapInflight>());
        var inflight = Inflight;
        // Reread the URL after reading the in-flight list so a pair read across an address change is
        // rejected rather than relied on.
        return UrlMatches(pub.Url) ? (pub.Snapshot, inflight) : (null, Array.Empty<LlamaSwapInflight>());
    }
    public bool HasAddress { get { return Uri.TryCreate(Url(), UriKind.Absolute, out Uri? u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps); } }

    /// <summary>The in-flight fields sent to the phone: id, model and elapsed time.</summary>
    public sealed record LlamaSwapInflightView(string Id, string Model, int ElapsedMs);

    public static IReadOnlyList<LlamaSwapInflightView> InflightView(IReadOnlyList<LlamaSwapInflight> inflight) =>
        inflight.Select(r => new LlamaSwapInflightView(r.Id, r.Model, r.ElapsedMs)).ToList();
    public IReadOnlyList<LlamaSwapInflight> Inflight { get {
            lock (_inflightLock)
            {
                var now = UtcNow();
                // Stale entries are pruned only when this property is read. The age is measured on
                // the agent's clock from the backdated first-seen time: a request first reported
                // at 3,480,000 ms (58 min) is dropped about 2 min later.
                var stale = _inflight.Where(r => now - _firstSeen[r.Id] > MaxInflightAge).Select(r => r.Id).ToList();
                foreach (var id in stale) _firstSeen.Remove(id);
                _inflight.RemoveAll(r => stale.Contains(r.Id));
                // ElapsedMs is recomputed from first-seen rather than taken from the last event,
                // and clamped to 0..int.MaxValue so clock steps cannot make it negative or
                // overflow.
                return _inflight.Select(r => r with { ElapsedMs = (int)Math.Min(Math.Max(0, (now - _firstSeen[r.Id]).TotalMilliseconds), int.MaxValue) }).ToList();
            }
        } }
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Without a config there is nothing to poll; the test harness drives RefreshAsync
        // directly.
        if (_config is null) return;
        Task poll = PollLoopAsync(stoppingToken), stream = StreamLoopAsync(stoppingToken), addrWatch = AddressWatchAsync(stoppingToken);
        await Task.WhenAll(poll, stream, addrWatch);
    }
    /// <summary>Refreshes, then waits the refresh interval on a snapshot of _pollWake linked with ct, so
    /// a wake cuts the wait short without ending the loop.</summary>
    private async Task PollLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // The wake source is read before the refresh, not after, so a wake that fires while
            // the refresh runs has already cancelled the captured token and the delay below ends
            // at once. Reading it after the refresh would lose that wake.
            var wake = Volatile.Read(ref _pollWake);
            await RefreshAsync(ct);
            using CancellationTokenSource waitCt = CancellationTokenSource.CreateLinkedTokenSource(ct, wake.Token);
            // Only a wake is swallowed here; a host stop ends the loop.
            try { await Task.Delay(TimeSpan.FromSeconds(RefreshSeconds()), waitCt.Token); } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
        }
    }
    /// <summary>
    /// Defaults to 60 s and is held to 10..3600 s; a configured 5 becomes 10.
    /// </summary>
    private int RefreshSeconds() => Math.Clamp(_config!.Get()?.LlamaSwap.RefreshSeconds ?? 60, 10, 3600);
    private void WakePoll() { var prior = Interlocked.Exchange(ref _pollWake, new CancellationTokenSource()); prior.Cancel(); }

    /// <summary>Samples the configured URL and refresh interval every second. An interval change wakes
    /// the poll loop; an address change drops the stream and in-flight state, wakes the stream loop and
    /// starts a fresh refresh.</summary>
    private async Task AddressWatchAsync(CancellationToken ct)
    {
        Uri? last = BaseOf(Url());
        int lastInterval = RefreshSeconds();
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
            int interval = RefreshSeconds();
            if (interval != lastInterval) { lastInterval = interval; WakePoll(); }
            Uri? u = BaseOf(Url());
            // Equals handles null, so a move between no valid address and a valid one also counts
            // as a change.
            if (!Equals(u, last))
            {
                last = u;
                // Order matters: the refresh is cancelled first so it cannot publish under the old
                // URL. Then the stream ends, the list is cleared, and the stream loop is woken to
                // reconnect at once.
                CancelRefresh();
                EndStream();
                ClearInflight();
                WakeStream();
                int gen = ++_addressGeneration;
                _ = RefreshAfterAddressChangeAsync(ct, gen);
            }
        }
    }

    /// <summary>The address watcher's fire-and-forget refresh. Skipped when a newer address change has
    /// already happened; its cancellation is swallowed so it never faults unobserved.</summary>
    private async Task RefreshAfterAddressChangeAsync(CancellationToken ct, int generation)
    {
        if (generation != _addressGeneration) return;
        try { await RefreshAsync(ct); } catch (OperationCanceledException) { }
    }

    /// <summary>An absolute http(s) URL, or null — the same test HasAddress applies.</summary>
    private static Uri? BaseOf(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out Uri? u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps)
            ? u : null;

    /// <summary>One api/events connection for the current base URL; reconnects on loss with a backoff
    /// that doubles from StreamRetryMin up to StreamRetryMax. Waits on a snapshot of _streamWake so an
    /// address change interrupts the backoff and resets it.</summary>
    private async Task StreamLoopAsync(CancellationToken ct)
    {
        TimeSpan backoff = StreamRetryMin;
        while (!ct.IsCancellationRequested)
        {
            // Read before connecting, for the same reason as in the poll loop: a wake during a
            // long stream read still cuts the following backoff short.
            var wake = Volatile.Read(ref _streamWake);
            bool ok = false;
            try
            {
                if (Uri.TryCreate(Url(), UriKind.Absolute, out Uri? u) && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps))
                { await StreamOnceAsync(u, ct); ok = true; }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e) { _log.LogDebug(e, "llama-swap events stream failed"); ClearInflight(); }
            // After a failure the wait doubles before it is used, so with the defaults the waits
            // run 2, 4, 8, 16, 30, 30 s. A stream that ended normally, including one that reached
            // StreamLifetime, reconnects after StreamRetryMin. With no valid address, ok stays
            // false and the wait grows to StreamRetryMax until a wake resets it.
            backoff = ok ? StreamRetryMin : TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, StreamRetryMax.Ticks));
            using CancellationTokenSource waitCt = CancellationTokenSource.CreateLinkedTokenSource(ct, wake.Token);
            try { await Task.Delay(backoff, waitCt.Token); } catch (OperationCanceledException) when (!ct.IsCancellationRequested) { }
            // A wake means a new address, so the backoff starts over.
            if (wake.IsCancellationRequested) backoff = StreamRetryMin;
        }
    }
    /// <summary>Reads api/events once. The read registers its own token in _activeRead so EndStream can
    /// end it without cancelling ct; the finally removes only this registration. The response headers
    /// get a short deadline (HeaderWait) and the body a separate, longer one (StreamLifetime).</summary>
    internal async Task StreamOnceAsync(Uri baseUri, CancellationToken ct = default)
    {
        using CancellationTokenSource readCt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            // Registered before the URL check so that an EndStream racing this call either finds
            // this source or is followed by a URL mismatch below. There is no window where the
            // read escapes both.
            Volatile.Write(ref _activeRead, readCt);
            if (!UrlMatches(baseUri)) return;
            Uri sse = new(baseUri, "api/events");
            using HttpRequestMessage req = new(HttpMethod.Get, sse);
            req.Headers.Accept.ParseAdd("text/event-stream");
            // The header deadline only bounds the wait for the response headers below.
            using CancellationTokenSource headerDeadline = new(HeaderWait);
            using CancellationTokenSource headerCt = CancellationTokenSource.CreateLinkedTokenSource(ct, readCt.Token, headerDeadline.Token);
            using HttpResponseMessage res = await SseHttp.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, headerCt.Token);
            // Both failures are caught by StreamLoopAsync, which clears the in-flight list and
            // backs off.
            if (!res.IsSuccessStatusCode) throw new HttpRequestException($"llama-swap /api/events -> {(int)res.StatusCode}");
            if (!string.Equals(res.Content.Headers.ContentType?.MediaType, "text/event-stream", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("llama-swap /api/events -> " + (res.Content.Headers.ContentType?.MediaType ?? "no content type"));
            // The lifetime deadline starts only once the headers are back.
            using CancellationTokenSource lifetime = new(StreamLifetime);
            using CancellationTokenSource streamCt = CancellationTokenSource.CreateLinkedTokenSource(readCt.Token, lifetime.Token);
            // A new connection starts from an empty in-flight list.
            ClearInflight();
            using Stream stream = await res.Content.ReadAsStreamAsync(ct);
            using StreamReader reader = new(stream);
            // ct is passed separately so a host stop propagates, while streamCt ending by
            // EndStream or by lifetime is swallowed in ReadLoopAsync and counts as a normal end.
            try { await ReadLoopAsync(reader, baseUri, ct, streamCt); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        }
        finally { Interlocked.CompareExchange(ref _activeRead, null, readCt); }
    }
    /// <summary>Applies each "inflight" event until the stream ends, the URL changes or the read is
    /// cancelled.</summary>
    private async Task ReadLoopAsync(StreamReader reader, Uri baseUri, CancellationToken ct, CancellationTokenSource readCt)
    {
        try
        {
            // The URL is checked before each line, so a changed address ends the read at the next
            // line.
            while (!ct.IsCancellationRequested && UrlMatches(baseUri))
            {
                string? line = await ReadLineCappedAsync(reader, readCt.Token);
                if (line is null) break;
                if (!line.StartsWith("data:", StringComparison.Ordinal)) continue;
                // The SSE payload follows "data:"; its "data" member may be JSON text in a string
                // or an inline object, and both reach ApplyInflightEvent as text.
                string data = line["data:".Length..].TrimStart();
                JsonDocument doc;
                try { doc = JsonDocument.Parse(data); }
                catch (JsonException) { continue; }
                using (doc)
                {
                    if (doc.RootElement.ValueKind != JsonValueKind.Object) continue;
                    if (!doc.RootElement.TryGetProperty("type", out JsonElement t) || t.ValueKind != JsonValueKind.String || t.GetString() != "inflight") continue;
                    if (!doc.RootElement.TryGetProperty("data", out JsonElement d)) continue;
                    switch (d.ValueKind)
                    {
                        case JsonValueKind.String:
                            ApplyInflightEvent(d.GetString(), baseUri, readCt.Token);
                            break;
                        case JsonValueKind.Object:
                            ApplyInflightEvent(d.GetRawText(), baseUri, readCt.Token);
                            break;
                    }
                }
            }
        }
        // A cancellation caused by ct propagates; one from the read's own token just ends the read.
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { }
    }
    /// <summary>Reads one line with ReadAsync into a StringBuilder and stops buffering past
    /// MaxLineChars. An over-cap line returns "" (a line the caller skips, since it never starts with
    /// "data:") after being discarded up to the newline so the next line is not contaminated by its
    /// tail; null is the end-of-stream sentinel.</summary>
    private static async Task<string?> ReadLineCappedAsync(StreamReader reader, CancellationToken ct)
    {
        StringBuilder line = new();
        char[] one = new char[1];
        bool oversized = false;
        while (true)
        {
            // One character per call is cheap because StreamReader buffers the underlying stream.
            int n = await reader.ReadAsync(one.AsMemory(0, 1), ct);
            // At end of stream, a partial line is still returned; an empty remainder gives null.
            if (n == 0) return oversized ? "" : line.Length == 0 ? null : TrimCr(line).ToString();
            char c = one[0];
            if (c == '\n') return oversized ? "" : TrimCr(line).ToString();
            if (!oversized)
            {
                // With the cap at 65536, a line of exactly 65536 characters is kept; the next
                // character marks it oversized and frees the buffer.
                if (line.Length >= MaxLineChars) { oversized = true; line.Clear(); }
                else line.Append(c);
            }
        }
    }
    /// <summary>
    /// Strips the '\r' of a CRLF terminator.
    /// </summary>
    private static StringBuilder TrimCr(StringBuilder line) { if (line.Length > 0 && line[^1] == '\r') line.Length--; return line; }
    /// <summary>Whether the configured URL is still baseUri.</summary>
    private bool UrlMatches(Uri baseUri) => Uri.TryCreate(Url(), UriKind.Absolute, out Uri? u) && u == baseUri;
    /// <summary>Cancels the active reader's own token (never ct). Swapped to null before cancelling so
    /// only a newer registration can be published afterwards.</summary>
    private void EndStream() { var a = Interlocked.Exchange(ref _activeRead, null); try { a?.Cancel(); } catch (ObjectDisposedException) { } }
    /// <summary>Wakes StreamLoopAsync out of its reconnect delay without cancelling ExecuteAsync's token.</summary>
    private void WakeStream() { var prior = Interlocked.Exchange(ref _streamWake, new CancellationTokenSource()); prior.Cancel(); }
    /// <summary>Cancels the refresh in progress, so an address change stops it before it publishes
    /// under the old URL.</summary>
    private void CancelRefresh() { var prior = Interlocked.Exchange(ref _activeRefresh, null); try { prior?.Cancel(); } catch (ObjectDisposedException) { } }
    /// <summary>Applies one snapshot/upsert/remove event under _inflightLock. An event from a cancelled
    /// read, or read for a URL that is no longer the configured one, is dropped.</summary>
    internal void ApplyInflightEvent(string? payload, Uri? from = null, CancellationToken stream = default)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(payload ?? "");
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return;
            string? op = doc.RootElement.TryGetProperty("operation", out JsonElement o) && o.ValueKind == JsonValueKind.String ? o.GetString() : null;
            lock (_inflightLock)
            {
                // Checked under the same lock that ClearInflight takes. An event parsed just
                // before an address change therefore either lands before the clear or is dropped,
                // and never repopulates the list afterwards.
                if (stream.IsCancellationRequested || (from is not null && !UrlMatches(from))) return; // a stream read just before a URL change or EndStream must not survive it
                DateTime now = UtcNow();
                // The first-seen time is backdated by the elapsed time the proxy reports and kept
                // across later upserts. A request first reported at 4000 ms is dated 4 s before
                // now, and its age keeps counting from there.
                void add(LlamaSwapInflight r) { if (!_firstSeen.ContainsKey(r.Id)) _firstSeen[r.Id] = now - TimeSpan.FromMilliseconds(r.ElapsedMs); _inflight.Add(r); }
                if (op == "snapshot")
                {
                    if (!doc.RootElement.TryGetProperty("requests", out JsonElement reqs) || reqs.ValueKind != JsonValueKind.Array) return;
                    // A snapshot replaces the whole list, including first-seen times.
                    _inflight.Clear(); _firstSeen.Clear();
                    foreach (JsonElement e in reqs.EnumerateArray()) { LlamaSwapInflight? r = Entry(e); if (r is not null) add(r); }
                    return;
                }
                if (op == "upsert")
                {
                    if (doc.RootElement.TryGetProperty("request", out JsonElement rq) && Entry(rq) is { } r)
                    { _inflight.RemoveAll(x => x.Id == r.Id); add(r); }
                    return;
                }
                if (op == "remove")
                {
                    if (doc.RootElement.TryGetProperty("id", out JsonElement id) && IdOf(id) is { } gone)
                    { _inflight.RemoveAll(x => x.Id == gone); _firstSeen.Remove(gone); }
                    return;
                }
            }
        }
        catch (Exception e) { _log.LogDebug(e, "llama-swap in-flight event did not parse"); }
    }
    /// <summary>Ids arrive as strings or integral numbers; both are kept as strings. A number that is
    /// not an exact 64-bit integer is rejected.</summary>
    private static string? IdOf(JsonElement id) => id.ValueKind switch
    {
        JsonValueKind.String => id.GetString(),
        JsonValueKind.Number => id.TryGetInt64(out long v) ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
        _ => null
    };

    private static LlamaSwapInflight? Entry(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("id", out JsonElement id)) return null;
        // Numeric 42 and string "42" name the same request.
        string? rid = IdOf(id); if (rid is null) return null;
        // A missing count reads as 0; a present one that is not an integer rejects the row.
        if (N("elapsed_ms") is not { } elapsedMs || N("resp_bytes") is not { } respBytes) return null;
        return new LlamaSwapInflight(rid, S("model"), S("req_path"), (int)Math.Min(elapsedMs, int.MaxValue), respBytes);
        string S(string k) => e.TryGetProperty(k, out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        long? N(string k)
        {
            // Missing means 0; present but not an integer rejects the row.
            if (!e.TryGetProperty(k, out JsonElement v)) return 0;
            if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt64(out long l)) return null;
            return l;
        }
    }
    private void ClearInflight() { lock (_inflightLock) { _inflight.Clear(); _firstSeen.Clear(); } }
    private sealed record PublishedSnapshot(Uri Url, LlamaSwapSnapshot Snapshot);
    internal async Task RefreshAsync(CancellationToken ct = default)
    {
        string url = Url();
        if (!Uri.TryCreate(url, UriKind.Absolute, out Uri? baseUri) || (baseUri.Scheme != Uri.UriSchemeHttp && baseUri.Scheme != Uri.UriSchemeHttps))
        {
            CancelRefresh();
            // With no usable address, everything is dropped. _lastUrl is cleared so the next valid
            // address is not treated as a change from an older one.
            _published = null; EndStream(); ClearInflight(); _lastUrl = null;
            return;
        }
        // Once the URL differs from the one every prior publish/stream was keyed to, those are stale.
        if (_lastUrl is not null && _lastUrl != baseUri)
        {
            CancelRefresh(); EndStream(); ClearInflight(); WakeStream();
            _published = null;
        }
        _lastUrl = baseUri;
        using CancellationTokenSource refreshCt = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bool gateHeld = false;
        try
        {
            // One refresh at a time. The poll loop and an address-change refresh can overlap. A
            // refresh waiting here is not yet registered for CancelRefresh, so it relies on the
            // URL check right after taking the gate.
            await _gate.WaitAsync(refreshCt.Token);
            gateHeld = true;
            Volatile.Write(ref _activeRefresh, refreshCt);
            // Rechecked after the gate, because the address may have changed while waiting.
            if (!UrlMatches(baseUri)) return;
            JsonElement? version = await GetAsync(baseUri, "api/version", refreshCt.Token);
            // GetAsync returns null for a bad status, oversize body or timeout; transport and
            // parse errors reach the general catch below. Both paths publish Offline and drop the
            // stream.
            if (version is null)
            {
                if (UrlMatches(baseUri) && !refreshCt.IsCancellationRequested)
                { EndStream(); ClearInflight(); Publish(baseUri, Offline()); }
                return;
            }
            // A failed model list yields an empty loaded list, not an offline snapshot.
            JsonElement? models = await GetOptionalAsync(baseUri, "v1/models", refreshCt.Token);
            var (requests, tokens, outputTokens, lastRequestAt, tokensPerSec) = await ReadActivityAsync(baseUri, refreshCt.Token);
            // Every await above may have spanned an address change, so the URL is checked again
            // before publishing.
            if (refreshCt.IsCancellationRequested || !UrlMatches(baseUri)) return;
            // Count and list come from one read so they agree.
            var inflight = Inflight;
            Publish(baseUri, new LlamaSwapSnapshot(true, null, ParseVersion(version), ParseLoadedModels(models), tokensPerSec, requests, tokens, outputTokens, lastRequestAt, inflight.Count, inflight));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (OperationCanceledException)
        {
            // This refresh was cancelled by CancelRefresh: whatever a newer refresh publishes stands.
        }
        catch (Exception e)
        {
            _log.LogDebug(e, "llama-swap refresh failed");
            if (!refreshCt.IsCancellationRequested && UrlMatches(baseUri))
            { EndStream(); ClearInflight(); Publish(baseUri, Offline()); }
        }
        finally
        {
            if (gateHeld) _gate.Release();
            Interlocked.CompareExchange(ref _activeRefresh, null, refreshCt);
        }
    }
    /// <summary>
    /// Checked again at the write, so a snapshot is never stored under a URL that is no longer
    /// configured.
    /// </summary>
    private void Publish(Uri baseUri, LlamaSwapSnapshot snapshot) { if (UrlMatches(baseUri)) _published = new PublishedSnapshot(baseUri, snapshot); }
    /// <summary>
    /// Null counts mean unknown, not zero.
    /// </summary>
    private LlamaSwapSnapshot Offline() => new(false, "offline", null, Array.Empty<string>(), null, null, null, null, null, 0, Array.Empty<LlamaSwapInflight>());
    private string Url() => (UrlOverride ?? _config?.Get()?.LlamaSwap.Url ?? "").Trim();
    /// <summary>One REST read under RestCallTimeout; null for a non-success status, an oversized body
    /// or a timeout.</summary>
    private async Task<JsonElement?> GetAsync(Uri baseUri, string path, CancellationToken ct)
    {
        using CancellationTokenSource deadline = new(RestCallTimeout);
        using CancellationTokenSource reqCt = CancellationTokenSource.CreateLinkedTokenSource(ct, deadline.Token);
        try
        {
            using HttpResponseMessage res = await Http.GetAsync(new Uri(baseUri, path), HttpCompletionOption.ResponseHeadersRead, reqCt.Token);
            if (!res.IsSuccessStatusCode) return null;
            // A longer Content-Length is rejected before any body byte is buffered; an absent one (a
            // chunked response) is capped while reading below instead.
            if (res.Content.Headers.ContentLength is { } cl && cl > MaxBodyBytes) return null;
            using Stream stream = await res.Content.ReadAsStreamAsync(reqCt.Token);
            using MemoryStream ms = new();
            byte[] buffer = new byte[16384];
            while (true)
            {
                int n = await stream.ReadAsync(buffer, reqCt.Token);
                if (n == 0) break;
                // A body of exactly MaxBodyBytes is accepted; one byte more returns null.
                if (ms.Length + n > MaxBodyBytes) return null;
                ms.Write(buffer, 0, n);
            }
            ms.Position = 0;
            using JsonDocument doc = await JsonDocument.ParseAsync(ms, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip }, reqCt.Token);
            // Cloned because the document is disposed on return.
            return doc.RootElement.Clone();
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
    }
    private async Task<JsonElement?> GetOptionalAsync(Uri baseUri, string path, CancellationToken ct)
    {
        try { return await GetAsync(baseUri, path, ct); }
        catch (Exception e) when (e is HttpRequestException or JsonException or IOException) { _log.LogDebug(e, "llama-swap {Path} unavailable", path); return null; }
    }
    private static string? ParseVersion(JsonElement? el) => el is { } e && e.ValueKind == JsonValueKind.Object && e.TryGetProperty("version", out JsonElement v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static List<string> ParseLoadedModels(JsonElement? el)
    {
        List<string> loaded = new();
        if (el is not { } e || e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array) return loaded;
        foreach (JsonElement m in data.EnumerateArray())
        {
            if (m.ValueKind != JsonValueKind.Object) continue;
            // Only a model whose status.value is "loaded" is listed.
            bool isLoaded = m.TryGetProperty("status", out JsonElement status) && status.ValueKind == JsonValueKind.Object
                && status.TryGetProperty("value", out JsonElement sv) && sv.ValueKind == JsonValueKind.String && sv.GetString() == "loaded";
            if (isLoaded && m.TryGetProperty("id", out JsonElement id) && id.ValueKind == JsonValueKind.String) loaded.Add(id.GetString()!);
        }
        return loaded;
    }
    private static long? Num(JsonElement o, string key) =>
        o.TryGetProperty(key, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long n) ? n : null;
    /// <summary>Reads today's activity (local day) page by page: request count, input and output
    /// tokens, the newest row's timestamp and the first row's tokens/s. Rows newer than the first
    /// page's newest id, and ids already counted, are skipped so rows arriving while paging are not
    /// counted twice. A failed page, a changed total or running past MaxActivityPages leaves the counts
    /// unknown. With no row for today, the latest row overall supplies the timestamp and tokens/s.</summary>
    private async Task<(int? Requests, long? Tokens, long? OutputTokens, DateTime? LastCompletedAt, double? TokensPerSec)> ReadActivityAsync(Uri baseUri, CancellationToken ct)
    {
        DateTime startLocalDate = Now().Date;
        // Local midnight with its UTC offset in round-trip form, escaped so the offset's '+' and
        // the colons survive the query string.
        string start = Uri.EscapeDataString(new DateTimeOffset(startLocalDate).ToString("o", System.Globalization.CultureInfo.InvariantCulture));
        JsonElement? first = await GetOptionalAsync(baseUri, $"api/metrics/activity?start={start}&limit={ActivityWindow}&page=1", ct);
        if (first is not { } firstEl || firstEl.ValueKind != JsonValueKind.Object || !firstEl.TryGetProperty("data", out JsonElement data) || data.ValueKind != JsonValueKind.Array)
            return (null, null, null, null, null);
        // Only a non-negative Int32 total is trusted; otherwise paging ends on an empty page.
        int? total = firstEl.TryGetProperty("total", out JsonElement t) && t.ValueKind == JsonValueKind.Number && t.TryGetInt32(out int tv) && tv >= 0 ? tv : null;

        long inputTokens = 0, outputTokens = 0, counted = 0, consumed = 0;
        DateTime? lastCompletedAt = null;
        double? tokensPerSec = null;
        bool tpsTaken = false, clipped = false, complete = true;
        HashSet<long> seen = new();
        long? newestId = null;
        for (int page = 1; ; page++)
        {
            if (page == 1)
            {
                foreach (JsonElement row in data.EnumerateArray())
                    if (RowIdOf(row) is { } id && (newestId is null || id > newestId)) newestId = id;
            }
            else
            {
                JsonElement? pageEl = await GetOptionalAsync(baseUri, $"api/metrics/activity?start={start}&limit={ActivityWindow}&page={page}", ct);
                if (pageEl is not { } r || r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("data", out data) || data.ValueKind != JsonValueKind.Array)
                { complete = false; break; }
                // Without row ids a moved total means the pages no longer line up.
                if (newestId is null && total is { } before && r.TryGetProperty("total", out JsonElement pt) && pt.ValueKind == JsonValueKind.Number
                    && pt.TryGetInt32(out int pageTotal) && pageTotal != before)
                { complete = false; break; }
            }
            int skipped = 0;
            foreach (JsonElement row in data.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object) { skipped++; continue; }
                // Page 1 has 999 rows; if one new row arrives meanwhile, page 2 starts with the
                // last row of the old page 1, which the seen set skips. Rows newer than page 1's
                // newest id are skipped likewise. When page 1 had no ids, newestId is null, the
                // lifted comparison is false, and only duplicates are skipped.
                if (RowIdOf(row) is { } id && ((page > 1 && id > newestId) || !seen.Add(id))) { skipped++; continue; }
                // Tokens/s comes from the first counted object row.
                if (!tpsTaken) { tpsTaken = true; tokensPerSec = TpsOf(row); }
                if (TimestampOf(row) is { } ts)
                {
                    if (lastCompletedAt is null || ts > lastCompletedAt) lastCompletedAt = ts;
                    // An earlier-than-today row means paging has passed midnight, so counting
                    // stops here. The row is not counted, but as the first row seen it can still
                    // supply the timestamp and tokens/s.
                    if (ts < startLocalDate) { clipped = true; break; }
                }
                counted++;
                if (row.TryGetProperty("tokens", out JsonElement tokens) && tokens.ValueKind == JsonValueKind.Object)
                {
                    inputTokens += Num(tokens, "input_tokens") ?? 0;
                    outputTokens += Num(tokens, "output_tokens") ?? 0;
                }
            }
            if (clipped) break;
            // Only rows not skipped are measured against total, so duplicates and shifted-in new
            // rows do not end paging early.
            consumed += data.GetArrayLength() - skipped;
            if (total is { } all)
            {
                if (consumed >= all) break;
                // A known total not yet reached but with an empty page means the pages shifted, so
                // the counts are unknown.
                if (data.GetArrayLength() == 0) { complete = false; break; }
            }
            else if (data.GetArrayLength() == 0) break;
            // At most 20 × 999 = 19,980 rows are read per refresh.
            if (page >= MaxActivityPages) { complete = false; break; }
        }
        // The latest-row lookup runs only when today provably has no rows: a total of 0, or no
        // total with a complete, empty count.
        if (lastCompletedAt is null && (total == 0 || (total is null && complete && counted == 0)))
        {
            if (await GetOptionalAsync(baseUri, "api/metrics/activity?limit=1&page=1", ct) is { } latest && latest.ValueKind == JsonValueKind.Object
                && latest.TryGetProperty("data", out JsonElement latestData) && latestData.ValueKind == JsonValueKind.Array && latestData.GetArrayLength() > 0
                && latestData[0].ValueKind == JsonValueKind.Object)
            {
                tokensPerSec = TpsOf(latestData[0]);
                lastCompletedAt = TimestampOf(latestData[0]);
            }
        }
        // Requests uses the server's total unless paging was clipped or no total came back.
        // Otherwise it falls back to the rows counted, and only when paging completed. For
        // example, total 1500 with paging unclipped reports 1500 even if the page cap was hit.
        int? requests = !clipped && total is not null ? total : complete ? (int)Math.Min(counted, int.MaxValue) : (int?)null;
        return (requests, complete ? inputTokens : (long?)null, complete ? outputTokens : (long?)null, lastCompletedAt, tokensPerSec);
    }
    private static long? RowIdOf(JsonElement entry) => entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("id", out JsonElement id) || id.ValueKind != JsonValueKind.Number
        || !id.TryGetInt64(out long v) ? null : v;
    private static double? TpsOf(JsonElement entry) => entry.ValueKind != JsonValueKind.Object
        || !entry.TryGetProperty("tokens", out JsonElement tok) || tok.ValueKind != JsonValueKind.Object
        || !tok.TryGetProperty("tokens_per_second", out JsonElement tps)
        || tps.ValueKind != JsonValueKind.Number || !tps.TryGetDouble(out double t) || !double.IsFinite(t) ? null : t;
    private static DateTime? TimestampOf(JsonElement entry) => entry.ValueKind != JsonValueKind.Object || !entry.TryGetProperty("timestamp", out JsonElement s)
        || s.ValueKind != JsonValueKind.String
        || !DateTime.TryParse(s.GetString(), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime u)
        ? null : u.ToLocalTime();

    /// <summary>
    /// The clients are created lazily, so either may still be null.
    /// </summary>
    public override void Dispose() { _http?.Dispose(); _sseHttp?.Dispose(); _gate.Dispose(); base.Dispose(); }
}
