using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>One entry in the store's event log: a sequence number, its kind, an optional payload
/// and the time it was recorded (milliseconds since the Unix epoch).</summary>
public sealed record PanelEvent(long Seq, string Kind, JsonElement? Data, long At);

/// <summary>Key-value push from relay machines: /push/* is a blind pipe both ways (raw JSON bodies,
/// no envelope, HTTP status mirrors upstream), and the UI watches changes over WebSocket.</summary>
public sealed partial class PushStore : IDisposable
{
    /// <summary>
    /// 65536 bytes is the 64 KB in the error messages.
    /// </summary>
    public const int MaxBytes = 65536;

    public const int MaxDepth = 32;

    private readonly string _dataPath;

    private readonly ILogger<PushStore> _log;

    private readonly System.Threading.Timer _saveTimer;

    private long _seq;

    private int _savePending;

    private bool _disposed;

    private const int MaxItems = 200;

    private const int MaxEvents = 50;

    private const int SaveDelayMs = 2000;

    private const int MaxSaveRetryMs = 30000;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, PushItem> _items = new();

    private readonly System.Threading.Lock _setLock = new();

    private readonly System.Threading.Lock _evLock = new();

    private readonly LinkedList<PanelEvent> _events = [];

    private long _version = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    private readonly System.Threading.Lock _persistLock = new();

    private int _saveRetryMs = SaveDelayMs;

    private static readonly JsonSerializerOptions WebJson = new JsonSerializerOptions(JsonSerializerDefaults.Web);

    public PushStore(ILogger<PushStore> log, string? dataPath = null)
    {
        _log = log;
        // A full path, so the ".tmp" file sits beside the target and the move stays on one volume.
        _dataPath = Path.GetFullPath(dataPath ?? Path.Combine(AppPaths.ConfigDir, "data.json"));
        // A missing or unreadable file leaves the store empty; the next save writes it anew.
        _saveTimer = new System.Threading.Timer(_ => Persist(), null, System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
        try
        {
            if (File.Exists(_dataPath))
            {
                using var doc = JsonDocument.Parse(File.ReadAllText(_dataPath));
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                    foreach (var e in doc.RootElement.EnumerateObject())
                    {
                        // Entries whose key fails the key rule, or whose value is not an object,
                        // are skipped and vanish on the next save.
                        if (!ValidKey(e.Name)) continue;
                        if (e.Value.ValueKind != JsonValueKind.Object) continue;
                        PushItem? item;
                        try { item = JsonSerializer.Deserialize<PushItem>(e.Value); }
                        // one malformed entry must not abort the load of every valid entry
                        // around it
                        catch (JsonException) { continue; }
                        // An Undefined Data means the entry had no data field at all.
                        if (item is not null && item.Data.ValueKind != JsonValueKind.Undefined)
                        {
                            // the enumerator's JsonElement dies with the document above, so the
                            // stored value must own its bytes
                            _items[e.Name] = item with { Data = item.Data.Clone() };
                        }
                    }
            }
        }
        catch (Exception ex) { log.LogWarning("could not read {Path}: {Msg}", _dataPath, ex.Message); }
    }

    /// <summary>Milliseconds since the Unix epoch; always strictly greater than any earlier
    /// value this instance handed out, even when the clock stands still or moves backwards.</summary>
    public long Version
    {
        get
        {
            // Purge first, so expirations advance the version before it is read.
            PurgeExpired();

            return Interlocked.Read(ref _version);
        }
    }

    public long Seq => Interlocked.Read(ref _seq);

    public static bool ValidKey(string key) => KeyRegex().IsMatch(key);

    public IReadOnlyDictionary<string, PushItem> Snapshot()
    {
        PurgeExpired();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Filters again with a later clock reading, so an item that expires between the purge and
        // here is still left out.
        return _items.Where(kv => kv.Value.ExpiresAt is null || kv.Value.ExpiresAt > now).ToDictionary(kv => kv.Key, kv => kv.Value);
    }

    public PushItem? Get(string key) => Snapshot().GetValueOrDefault(key);

    public string? Set(string key, JsonElement data, int? ttlSec = null)
    {
        if (!ValidKey(key))
            return "key must be 1-64 characters: letters, digits, '.', '_' or '-'";
        if (Depth(data) > MaxDepth)
            return $"value nested too deeply (max {MaxDepth} levels of arrays and objects)";
        PurgeExpired();
        // A numeric "ttl" field inside the value applies only when no explicit TTL was given. A
        // non-integer or out-of-range ttl is ignored.
        if (ttlSec is null && data.ValueKind == JsonValueKind.Object && data.TryGetProperty("ttl", out var te)
            && te.ValueKind == JsonValueKind.Number && te.TryGetInt32(out var t))
            ttlSec = t;
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // the caller's element dies with its request document – everything stored must own
        // its bytes
        var owned = data.Clone();
        // A TTL of zero or less means no expiry. Example: ttlSec 30 with now 1_000 expires at
        // 31_000.
        var item = new PushItem(owned, now, ttlSec is > 0 ? now + ttlSec.Value * 1000L : null);
        lock (_setLock)
        {
            // Replacing an existing key is still allowed at the cap. Only new keys are refused.
            if (!_items.ContainsKey(key) && _items.Count >= MaxItems)
                return $"too many keys (max {MaxItems}); delete some first";
            var at = NextVersion();
            JsonElement pushPayload;
            // The payload is built before anything changes, so a value that fails to serialize
            // leaves the items, the version and the event log untouched.
            try
            {
                pushPayload = JsonSerializer.SerializeToElement(new { baseVersion = at.BaseVersion, version = at.Version, key, item }, WebJson);
            }
            catch (Exception e) when (e is JsonException or InvalidOperationException)
            {
                return "value cannot be sent to the phone: " + e.Message;
            }
            _items[key] = item;
            Interlocked.Exchange(ref _version, at.Version);
            Enqueue("push", pushPayload);
        }
        ScheduleSave();
        // Raised after the lock is released, so handlers that read the store do not run while it
        // is held.
        Emitted?.Invoke();
        return null;
    }

    public bool Remove(string key)
    {
        using (_setLock.EnterScope())
        {
            if (!_items.TryRemove(key, out _)) return false;
            var at = AdvanceVersion();
            EnqueuePushChange(new { baseVersion = at.BaseVersion, version = at.Version, key, item = (PushItem?)null });
        }
        ScheduleSave();
        Emitted?.Invoke();
        return true;
    }

    public void Clear()
    {
        using (_setLock.EnterScope())
        {
            _items.Clear();
            var at = AdvanceVersion();
            EnqueuePushChange(new { baseVersion = at.BaseVersion, version = at.Version, clear = true });
        }
        ScheduleSave();
        Emitted?.Invoke();
    }

    /// <summary>Fires after any change to items or events, so WebSocket clients are pushed
    /// right away instead of at best the first poll tick. Runs on the caller's thread.</summary>
    public event Action? Emitted;

    /// <summary>Record an agent event.</summary>
    public PanelEvent Emit(string kind, JsonElement? data = null)
    {
        var e = Enqueue(kind, data);
        Emitted?.Invoke();
        return e;
    }

    private PanelEvent Enqueue(string kind, JsonElement? data = null)
    {
        using (_evLock.EnterScope())
        {
            // The sequence number is taken under the event lock, so Seq values grow strictly in
            // list order.
            var e = new PanelEvent(++_seq, kind, data?.Clone(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            _events.AddLast(e);
            // the oldest push event goes first, since the items themselves hold the current
            // state; other events only go when no push event is left
            while (_events.Count > MaxEvents)
            {
                // A linear scan, but the list never holds more than MaxEvents + 1 entries.
                var victim = _events.FirstOrDefault(x => x.Kind == "push");
                if (victim is null) _events.RemoveFirst(); else _events.Remove(victim);
            }
            return e;
        }
    }

    public IReadOnlyList<PanelEvent> Since(long seq)
    {
        // Events older than 60 s are hidden from readers even while they are still in the list.
        var cutoff = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - 60_000;
        using (_evLock.EnterScope())
            return _events.Where(e => e.Seq > seq && e.At > cutoff).ToList();
    }

    /// <summary>Drop every item whose TTL has run out. Runs lazily under each read path (Version,
    /// Snapshot) and under writes, so no background timer thread is needed.</summary>
    private void PurgeExpired()
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        List<string>? dead = null;
        using (_setLock.EnterScope())
        {
            foreach (var kv in _items)
                if (kv.Value.ExpiresAt is { } x && x <= now && _items.TryRemove(kv))
                {
                    (dead ??= []).Add(kv.Key);
                }
            if (dead is null)
                return;
            var at = AdvanceVersion();
            EnqueuePushChange(new { baseVersion = at.BaseVersion, version = at.Version, remove = dead });
        }
        ScheduleSave();
        Emitted?.Invoke();
    }

    private (long BaseVersion, long Version) NextVersion()
    {
        var old = Interlocked.Read(ref _version);
        // Example: old 5000 with the clock reading 4990 (or 5000) gives 5001, and with the clock
        // at 5200 it gives 5200.
        return (old, Math.Max(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), old + 1));
    }

    private (long BaseVersion, long Version) AdvanceVersion()
    {
        var at = NextVersion();
        Interlocked.Exchange(ref _version, at.Version);
        return at;
    }

    private static int Depth(JsonElement e)
    {
        var d = 0;
        if (e.ValueKind == JsonValueKind.Object)
            foreach (var p in e.EnumerateObject()) d = Math.Max(d, Depth(p.Value));
        else if (e.ValueKind == JsonValueKind.Array)
            foreach (var c in e.EnumerateArray()) d = Math.Max(d, Depth(c));
        else return 0;
        return d + 1;
    }

    /// <summary>Write the whole bag after a debounce window. Only the call that flips "pending"
    /// from 0 to 1 arms the timer; later changes are covered by that same tick.</summary>
    private void ScheduleSave()
    {
        // Only the caller that flips pending from 0 to 1 arms the timer. Later callers rely on
        // that same tick.
        if (Interlocked.Exchange(ref _savePending, 1) == 0)
            // under the persist lock so this can never re-arm the timer after Dispose stopped it
            using (_persistLock.EnterScope())
                if (!_disposed) _saveTimer.Change(SaveDelayMs, System.Threading.Timeout.Infinite);
    }

    private void EnqueuePushChange(object payload) =>
        Enqueue("push", JsonSerializer.SerializeToElement(payload, WebJson));

    /// <summary>Timer callback: saving happens under the persist lock and only while not
    /// disposed – Dispose itself writes the last save.</summary>
    private void Persist()
    {
        using (_persistLock.EnterScope())
            if (!_disposed) SavePending();
    }

    public void Dispose()
    {
        using (_persistLock.EnterScope())
        {
            // A second Dispose does nothing. The first one writes any pending change itself,
            // because the timer is stopped.
            if (_disposed) return;
            _disposed = true;
            _saveTimer.Dispose();
            SavePending();
        }
    }

    /// <summary>Called under the persist lock. Claims the pending save and writes the snapshot;
    /// on failure it claims the save back and re-arms the timer with a delay that doubles on
    /// each failure, capped at 30 s.</summary>
    private void SavePending()
    {
        // The save is claimed before the write, so a change made during the write sets pending
        // again and arms another save.
        if (Interlocked.Exchange(ref _savePending, 0) == 0) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_dataPath)!);
            var tmp = _dataPath + ".tmp";
            // owner-only, like the other stores
            AppPaths.WriteAllTextPrivate(tmp, JsonSerializer.Serialize(Snapshot()));
            // the temp file moves into place atomically, so a crash can never leave the bag
            // truncated
            File.Move(tmp, _dataPath, true);
            _saveRetryMs = SaveDelayMs;
        }
        catch (Exception ex)
        {
            // After Dispose a failed save is not retried, and pending stays 0.
            if (!_disposed)
            {
                // claim the write again and re-arm the timer with the retry delay
                Interlocked.Exchange(ref _savePending, 1);
                _saveTimer.Change(_saveRetryMs, System.Threading.Timeout.Infinite);
                // Retry delays run 2000, 4000, 8000, 16000, then 30000 ms. A successful save
                // resets them to 2000.
                _saveRetryMs = Math.Min(2 * _saveRetryMs, MaxSaveRetryMs);
            }
            try { _log.LogWarning("could not save pushed data: {Msg}", ex.Message); }
            catch { }  // the logger can be disposed already (e.g. completing during shutdown)
        }
    }

    /// <summary>The ?value= parameter, or the request body: parsed as JSON when it is declared
    /// as JSON, otherwise read as a scalar text value. Error is an envelope message when set.</summary>
    public static async Task<(JsonElement? Value, string? Error)> ReadBody(HttpRequest req)
    {
        if (req.Query.TryGetValue("value", out var v))
            return (Parse(v.ToString()), null);
        // ContentLength is null for chunked bodies, so this check passes them and the read loop
        // below enforces the limit.
        if (req.ContentLength > MaxBytes)
            return (null, $"body too large (max {MaxBytes / 1024} KB)");
        // One byte more than the limit, so an oversized body without a Content-Length is caught
        // once the read stops at 65537 bytes.
        var buf = new byte[MaxBytes + 1];
        int n = 0, r;
        while (n < buf.Length && (r = await req.Body.ReadAsync(buf.AsMemory(n), req.HttpContext.RequestAborted)) > 0)
            n += r;
        if (n > MaxBytes)
            return (null, $"body too large (max {MaxBytes / 1024} KB)");
        using var reader = new StreamReader(new MemoryStream(buf, 0, n));
        var body = (await reader.ReadToEndAsync()).Trim();
        // a declared-JSON body must BE JSON rather than be stored as a string
        if (req.ContentType?.Contains("json", StringComparison.OrdinalIgnoreCase) == true)
        {
            // An empty body declared as JSON is stored as JSON null. Clone gives an element that
            // does not depend on the parsed document.
            try { return (JsonDocument.Parse(body == "" ? "null" : body).RootElement.Clone(), null); }
            catch (JsonException e) { return (null, "invalid JSON: " + e.Message); }
        }
        return (Parse(body), null);
    }

    /// <summary>Interpret plain text (?value= and plain-text bodies) as a scalar: a number
    /// becomes a number, true/false a boolean, anything else a string.</summary>
    public static JsonElement ParseValue(string text) => Parse(text);

    private static JsonElement Parse(string text)
    {
        // "NaN" and "Infinity" parse as doubles but JSON cannot hold them, so they stay strings.
        // "1e3" becomes 1000.
        if (double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var n) && double.IsFinite(n))
            return JsonSerializer.SerializeToElement(n);
        // The match is case-sensitive, so "True" stays a string.
        if (text == "true" || text == "false")
            return JsonSerializer.SerializeToElement(text == "true");
        return JsonSerializer.SerializeToElement(text);
    }

    [System.Text.RegularExpressions.GeneratedRegex(@"^[A-Za-z0-9_.\-]{1,64}$")]
    private static partial System.Text.RegularExpressions.Regex KeyRegex();
}

/// <summary>Lets outside events (WebSocket pushes, pushed values) cut short how long an agent
/// loop waits before its next poll. Several waits can be pending at once; each ping completes
/// the shared task they all wait on and puts a fresh one in its place.</summary>
public static class Wake
{
    private static TaskCompletionSource _tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static long _count;

    /// <summary>How many pings there have been so far.</summary>
    public static long Count => Interlocked.Read(ref _count);

    /// <summary>The task Now completes next; every waiter fetches it before waiting, so no ping
    /// that landed while a check was running is lost.</summary>
    public static Task Pending => _tcs.Task;

    public static void Now()
    {
        Interlocked.Increment(ref _count);
        // a waiter's continuation must never run inline on the code raising the ping (an HTTP
        // request, the WebSocket reader, a store update) – the ping point guards its locks
        Interlocked.Exchange(ref _tcs, new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously))
            .TrySetResult();
    }

    /// <summary>
    /// Fetches the wake task at call time, so a ping that came before this call does not end the
    /// delay. Callers that must not miss such a ping take Pending first and use the overload below.
    /// </summary>
    public static Task Delay(TimeSpan delay, CancellationToken ct) => Delay(delay, ct, _tcs.Task);

    /// <summary>Like Delay, but the caller takes the wake task up front: a ping that lands after
    /// the previous check's results are known (possibly while the work in between still runs)
    /// must end this delay, not be swapped away by a fetch that happens later.</summary>
    public static async Task Delay(TimeSpan delay, CancellationToken ct, Task wake)
    {
        // WhenAny never throws, and a cancelled Task.Delay only shows up as a finished task. The
        // next line turns cancellation into an exception, whether the delay, a ping or the token
        // ended the wait.
        await Task.WhenAny(Task.Delay(delay, ct), wake);
        ct.ThrowIfCancellationRequested();
    }
}
