using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace ZenreNo.Agent;

/// <summary>
/// Shows a paired phone's notifications as native macOS notifications.
/// <para>
/// Accepted posts are queued and shown by a background worker; repeats of an unchanged
/// notification are dropped; bursts are collapsed into one summary line; and every
/// title and body is capped.
/// </para>
/// </summary>
public sealed class NotificationBridge : IHostedService, IDisposable
{
    private const int MaxTitle = 200;
    private const int MaxText = 2000;
    private const int MaxApp = 100;
    private const int MaxQueued = 50;
    private const int BurstLimit = 10;
    private const int BurstWindowMs = 10_000;
    private const int MaxRemembered = 500;
    private const long PhoneFreshMs = 10 * 60_000;
    private readonly IMacNotifier _notifier;
    private readonly ConfigStore _config;
    private readonly ClipboardBridge? _clipboard;
    private readonly Func<long> _clock;
    private readonly ILogger<NotificationBridge> _log;

    // everything below is shared between the request that posts a notification and the
    // worker that drains the queue. One lock covers all of it.
    private readonly Lock _gate = new();
    private readonly Queue<Post> _queue = [];
    private readonly Dictionary<string, string> _seen = new();
    private readonly Queue<string> _seenOrder = new();
    private readonly Dictionary<string, Window> _windows = new();
    // Icons per package; a notification's later deliveries come without one.
    private readonly Dictionary<string, byte[]> _icons = new();
    private readonly Queue<string> _iconOrder = new();
    private const int MaxIcons = 100;
    private readonly Func<IReadOnlyCollection<PhoneSeen>> _phones;
    internal TimeSpan IconCheck { get; init; } = TimeSpan.FromSeconds(30);
    private readonly SemaphoreSlim _wake = new(0);
    private readonly SemaphoreSlim _drain = new(1, 1);
    private CancellationTokenSource? _stop;
    private Task? _worker;

    internal NotificationBridge(IMacNotifier notifier, ConfigStore config, ClipboardBridge? clipboard,
                                Func<long> clock, ILogger<NotificationBridge> log,
                                Func<IReadOnlyCollection<PhoneSeen>>? phones = null)
    {
        _notifier = notifier;
        _config = config;
        _clipboard = clipboard;
        _clock = clock;
        _log = log;
        _phones = phones ?? PhoneRegistry.All;
    }

    /// <summary>Whether notifications are currently being bridged.</summary>
    public bool Enabled => _config.Get().Bridge.Notifications;

    /// <summary>Takes one notification from a paired phone. Does not block on drawing it.</summary>
    public NotifyResult Receive(PhoneNotification n, string deviceId)
    {
        var config = _config.Get().Bridge;
        if (!config.Notifications) return NotifyResult.Off;

        var isCall = n.Category is "call" or "missed_call";

        var app = Cut(string.IsNullOrWhiteSpace(n.App) ? n.Package ?? "" : n.App,
                      NotificationBridge.MaxApp);
        var title = Cut(n.Title ?? "", NotificationBridge.MaxTitle);
        var text = Cut(n.Text ?? "", NotificationBridge.MaxText);

        // The icon comes only with a notification's first delivery; remember it per package.
        var now = _clock();
        var icon = RememberIcon(n);

        lock (_gate)
        {
            // A notification the phone sends again unchanged is shown only once.
            var key = $"{deviceId}|{n.Key}";
            // Hashed after capping, so a change beyond MaxTitle or MaxText does not count as a
            // change.
            var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{title}\n{text}\n{n.Category}")));
            // A repeat returns before the code copy and the burst count, so it neither copies
            // again nor counts toward a burst.
            if (_seen.TryGetValue(key, out var before) && before == hash)
                return NotifyResult.Duplicate;
            // before is null only for a key not yet stored; a changed hash keeps the key's place,
            // so eviction goes by first sighting.
            if (before is null)
            {
                _seenOrder.Enqueue(key);
                while (_seenOrder.Count > MaxRemembered) _seen.Remove(_seenOrder.Dequeue());
            }
            _seen[key] = hash;
        }

        // It is copied as soon as it is recognised, not when the notification is shown,
        // so paste is available right away.
        string? copied = null;
        if (!isCall && config.CodesActive && _clipboard is not null)
        {
            // The title is searched only when the text yields no code and its result is not
            // ambiguous.
            var code = OneTimeCode.Search(n.Text ?? "").Code
                       ?? (OneTimeCode.Search(n.Text ?? "").Ambiguous ? null : OneTimeCode.Find(n.Title ?? ""));
            if (code is not null && _clipboard.WriteLocalOnly(code))
                copied = code;
        }

        lock (_gate)
        {
            if (!_windows.TryGetValue(app, out var window)) _windows[app] = window = new Window();

            // bursts are counted in receive time; arrivals older than the window no longer count.
            window.Times.RemoveAll(t => now - t >= BurstWindowMs);
            // HeldSince is set by the first held post only, so the summary comes due BurstWindowMs
            // after it, however many follow.
            if (window.Times.Count >= BurstLimit) { window.Held++; if (window.Held == 1) window.HeldSince = now; }
            else
            {
                // Held posts add no time, so the app is let through again once the earliest
                // counted arrival is BurstWindowMs old.
                window.Times.Add(now);

                _queue.Enqueue(Format(app, title, text, n.Category, deviceId, copied is not null, now, icon,
                                      isCall ? null : ReplaceId(deviceId, n.Key)));
                while (_queue.Count > MaxQueued) _queue.Dequeue();
            }
        }
        // Released even when the post was held, so the worker recomputes its wait and picks up the
        // new summary deadline.
        _wake.Release();
        return NotifyResult.Queued;
    }

    private Post Format(string app, string title, string text, string category, string deviceId,
                        bool codeCopied, long now, byte[] icon, string? id)
    {
        List<string> subtitle = [];
        if (category == "call") subtitle.Add("Incoming call");
        else if (category == "missed_call") subtitle.Add(app);
        else if (title.Length > 0) subtitle.Add(app);

        // only when more than one phone is around - otherwise every banner grows an extra line
        var fresh = _phones().Where(p => now - p.LastSeen <= PhoneFreshMs).ToList();
        if (fresh.Count > 1)
        {
            var model = fresh.FirstOrDefault(p => p.Id == deviceId)?.Model;
            if (!string.IsNullOrEmpty(model)) subtitle.Add(model!);
        }

        if (codeCopied) subtitle.Add("Code copied");
        return new(Title: title.Length > 0 ? title : app, Subtitle: string.Join(" · ", subtitle),
                   Body: text, Icon: icon, Id: id);
    }

    /// <summary>Shows what has been queued, then any burst summaries that are due.</summary>
    internal async Task DrainAsync()
    {
        // One drain at a time, so posts are shown in queue order.
        await _drain.WaitAsync();
        try
        {
            while (true)
            {
                // Turning the bridge off mid-drain drops what is left, along with burst windows
                // and remembered icons.
                if (!Enabled) { DropPending(); return; }
                Post? post;
                // Only the dequeue is locked; drawing happens outside it so Receive never waits on
                // a banner.
                lock (_gate) post = _queue.Count > 0 ? _queue.Dequeue() : null;
                if (post is null) break;
                await Show(post);
            }

            // a window that held notifications back summarises them once its burst window has passed
            List<KeyValuePair<string, int>> due = [];
            var now = _clock();
            lock (_gate)
            {
                foreach (var (k, w) in _windows)
                    // long enough that the summary waits for the burst to be over
                    if (w.Held > 0 && now - w.HeldSince >= BurstWindowMs) { due.Add(new(k, w.Held)); w.Held = 0; }
                // windows that have recorded nothing since the burst ended are taken back out
                foreach (var k in _windows.Where(w => w.Value.Held == 0 && w.Value.Times.All(t => now - t >= BurstWindowMs))
                                          .Select(w => w.Key).ToList())
                    _windows.Remove(k);
            }
            foreach (var (app, count) in due)
            {
                if (!Enabled) { DropPending(); return; }
                await Show(new Post($"{count} more from {app}", "", "", null));
            }
        }
        finally { _drain.Release(); }
    }

    private void DropPending()
    {
        lock (_gate)
        {
            _queue.Clear(); _windows.Clear();
            _icons.Clear(); _iconOrder.Clear();
        }
    }

    /// <summary>How long until the nearest held summary is due, if there is one.</summary>
    internal TimeSpan? NextSummaryDelay()
    {
        lock (_gate)
        {
            var now = _clock();
            long? due = null;
            foreach (var w in _windows.Values)
                if (w.Held > 0) due = Math.Min(due ?? long.MaxValue, w.HeldSince + BurstWindowMs - now);
            return due is null ? null : TimeSpan.FromMilliseconds(Math.Max(0, due.Value));
        }
    }

    private async Task Show(Post post)
    {
        try
        {
            var shown = await _notifier.PostAsync(post.Title, post.Subtitle, post.Body, post.Icon, post.Id, _stop?.Token ?? CancellationToken.None);
            if (!shown) _log.LogWarning("a phone notification could not be shown");
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { _log.LogWarning("showing a phone notification failed: {Error}", e.GetType().Name); }
    }

    /// <summary>
    /// The icon for a notification, remembering it under its package. The lock screen omits it
    /// after the notification's first delivery.
    /// </summary>
    private byte[]? RememberIcon(PhoneNotification n)
    {
        // Without a package there is nothing to file the icon under, so only the one sent is used.
        if (string.IsNullOrEmpty(n.Package)) return n.IconPng;
        lock (_gate)
        {
            var png = n.IconPng;
            if (png is not null)
            {
                // A replaced icon keeps its place in the order, so eviction beyond MaxIcons goes
                // by first arrival.
                if (!_icons.ContainsKey(n.Package)) _iconOrder.Enqueue(n.Package);
                _icons[n.Package] = png;
                while (_iconOrder.Count > MaxIcons) _icons.Remove(_iconOrder.Dequeue());
                return png;
            }
            return _icons.GetValueOrDefault(n.Package);
        }
    }

    private bool HoldsIcons { get { lock (_gate) return _icons.Count > 0; } }

    // Per phone and per key, so two phones' notifications with the same key stay apart.
    // The phone's id for this notice, for the notification centre.
    private static string ReplaceId(string deviceId, string key) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{deviceId}|{key}")))[..24].ToLowerInvariant();

    private static string Cut(string s, int max)
    {
        s = s.Replace('\0', ' ');
        if (s.Length <= max) return s;
        var cut = max - 1;
        // do not split a character in half; that prints as a replacement char
        if (char.IsHighSurrogate(s[cut - 1])) cut--;
        return s[..cut] + "…";
    }

    public Task StartAsync(CancellationToken ct)
    {
        // Warm the notifier up front so the first banner is not delayed; skipped while the bridge is off.
        if (Enabled) (_notifier as IWarmable)?.Warm();
        _stop = new();
        var token = _stop.Token;
        _worker = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                TimeSpan wait;
                // With a summary held, the worker wakes when it is due; otherwise, while icons are
                // remembered, it wakes every IconCheck so a drain can notice the bridge was turned
                // off and drop them; with neither, it sleeps until the next Receive.
                wait = NextSummaryDelay() ?? (HoldsIcons ? IconCheck : Timeout.InfiniteTimeSpan);
                // A timed-out wait also drains, which is how due summaries get shown without a new
                // post arriving.
                try { await _wake.WaitAsync(wait, token); await DrainAsync(); }
                catch (OperationCanceledException) { break; }
                catch (Exception e) { _log.LogWarning("the notification worker failed: {Error}", e.GetType().Name); }
            }
        }, CancellationToken.None);
        return Task.CompletedTask;
    }

    public async Task StopAsync(CancellationToken ct)
    {
        _stop?.Cancel();
        // Waits up to two seconds; a timeout or worker fault is ignored.
        if (_worker is not null) { try { await _worker.WaitAsync(TimeSpan.FromSeconds(2), ct); } catch { } }
    }

    public void Dispose() => _stop?.Dispose();

    private sealed record Post(string Title, string Subtitle, string Body, byte[]? Icon = null, string? Id = null);

    private sealed class Window
    {
        public readonly List<long> Times = new(); // when notifications arrived, for the burst count
        public int Held;                          // how many were not shown, for the summary
        public long HeldSince;
    }
}
