using System.Diagnostics;

namespace ZenreNo.Agent;

/// <summary>One story from a feed. <c>Feed</c> and <c>Category</c> come from the configured source,
/// not the document; <c>Time</c> is Unix milliseconds, 0 when the feed gave no readable date.</summary>
public sealed record FeedItem(string Id, string Title, string Feed, long Time, string? Link, string Category);

/// <summary>What the feeds widget consumes: the newest stories of every feed, merged.</summary>
public sealed record FeedSnapshot(IReadOnlyList<FeedItem> Items, long Updated, IReadOnlyList<string> Errors);

/// <summary>Fetches the configured RSS and Atom feeds and keeps a merged view of them.</summary>
/// <remarks>
/// As with the calendars, one failed feed keeps its last stories and reports its error, and the
/// others carry on. Polling is every 15 minutes, sooner when the feed list changes or a wake is
/// signalled.
/// </remarks>
public sealed class FeedMonitor : BackgroundService
{
    private static readonly HttpClient Http = NewHttp();
    /// <summary>Stories kept from one feed, and in the merged list.</summary>
    private const int PerFeed = 30;
    private const int MaxItems = 100;
    /// <summary>The parser stops at 8 million characters; the download stops at as many bytes.</summary>
    private const int MaxBytes = 8 * 1024 * 1024;

    private readonly ConfigStore _config;
    private readonly ILogger<FeedMonitor> _log;
    private volatile FeedSnapshot _snap = new(Array.Empty<FeedItem>(), 0, Array.Empty<string>());
    private string _sourcesKey = "";
    private readonly Dictionary<string, List<FeedItem>> _lastGood = new();

    public FeedMonitor(ConfigStore config, ILogger<FeedMonitor> log)
    {
        _config = config;
        _log = log;
        StartProcess = psi => { using var p = Process.Start(psi); };
    }

    /// <summary>Seam for the tests: starting the browser.</summary>
    internal Action<ProcessStartInfo> StartProcess { get; init; }

    public FeedSnapshot Snapshot() => _snap;

    /// <summary>Opening a story on the computer is a remote action, so it is off until a feeds
    /// widget on an enabled page turns it on.</summary>
    public bool OpenAllowed() =>
        _config.Get().Widgets(true).Any(w => w.Type == "feeds" && w.Bool("allowOpen") == true);

    /// <summary>Opens a story's link in the computer's browser. Null when started, else why not.</summary>
    public string? Open(string id)
    {
        if (!OpenAllowed()) return "Opening stories on the computer is off: turn it on in the feeds widget's settings";
        var item = _snap.Items.FirstOrDefault(i => i.Id == id);
        if (item is null) return "That story is no longer in the feed";
        // Only an http(s) link reaches the browser, and it goes as one argument without a shell.
        if (item.Link is null || FeedParser.SafeLink(item.Link) is not { } uri) return "That story has no link";
        var address = FeedParser.LaunchAddress(uri);
        try
        {
            ProcessStartInfo psi;
            if (OperatingSystem.IsWindows())
                psi = new ProcessStartInfo { FileName = address, UseShellExecute = true };
            else
            {
                psi = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "/usr/bin/open" : "xdg-open")
                    { UseShellExecute = false, CreateNoWindow = true };
                psi.ArgumentList.Add(address);
            }
            StartProcess(psi);
            return null;
        }
        catch (Exception ex)
        {
            _log.LogWarning("could not open a feed story: {Msg}", ex.Message);
            return "The browser could not be started";
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // MinValue makes the first pass fetch immediately.
        var next = DateTime.MinValue;
        var wakes = Wake.Count;
        while (!ct.IsCancellationRequested)
        {
            var srcs = _config.Get().Feeds.Where(f => !string.IsNullOrWhiteSpace(f.Url)).ToList();
            // A changed feed list is fetched at once rather than after the interval.
            var key = string.Join("|", srcs.Select(s => s.Url + s.Name + s.Category));
            if (key != _sourcesKey || DateTime.UtcNow >= next || Wake.Count != wakes)
            {
                _sourcesKey = key;
                wakes = Wake.Count;
                await Refresh(srcs, ct);
                next = DateTime.UtcNow.AddMinutes(15);
            }
            await Wake.Delay(TimeSpan.FromSeconds(3), ct);
        }
    }

    private async Task Refresh(List<FeedSource> sources, CancellationToken ct)
    {
        var items = new List<FeedItem>();
        var errors = new List<string>();
        foreach (var src in sources)
        {
            var url = src.Url.Trim();
            var name = string.IsNullOrWhiteSpace(src.Name) ? "Feed" : src.Name;
            try
            {
                if (FeedParser.SafeLink(url) is not { } uri) throw new InvalidOperationException("the address is not an http or https URL");
                var body = await Fetch(uri, ct);
                // The feed's URL is its key, so the same story in two feeds gets two ids.
                var parsed = FeedParser.Parse(body, uri, url, PerFeed)
                    .Select(i => i with { Feed = name, Category = src.Category ?? "" }).ToList();
                _lastGood[src.Url] = parsed;
                items.AddRange(parsed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                errors.Add($"{name}: {ex.Message}");
                // The last stories stay until the feed comes back.
                if (_lastGood.TryGetValue(src.Url, out var prev)) items.AddRange(prev);
            }
        }
        foreach (var stale in _lastGood.Keys.Except(sources.Select(s => s.Url)).ToList()) _lastGood.Remove(stale);

        // Newest first; undated stories keep their feed order after the dated ones. A story listed
        // twice in one feed is shown once.
        _snap = new FeedSnapshot(
            items.DistinctBy(i => i.Id).OrderByDescending(i => i.Time).Take(MaxItems).ToList(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            errors);
        if (sources.Count > 0)
            _log.LogInformation("feeds: {Count} stories{Errors}", items.Count,
                errors.Count > 0 ? "; " + string.Join("; ", errors) : "");
    }

    private static async Task<byte[]> Fetch(Uri uri, CancellationToken ct)
    {
        using var res = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        if (res.Content.Headers.ContentLength > MaxBytes) throw new InvalidDataException("the feed is too large");
        await using var stream = await res.Content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        var buffer = new byte[81920];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            if (ms.Length + n > MaxBytes) throw new InvalidDataException("the feed is too large");
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    private static HttpClient NewHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(20) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenreNo");
        return http;
    }
}
