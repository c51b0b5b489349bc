using System.Security.Cryptography;
using System.Text;

namespace ZenreNo.Agent;

/// <summary>One occurrence, already expanded for recurrence and the configured window.</summary>
/// <remarks>Times are UTC milliseconds since the Unix epoch.</remarks>
public sealed record CalendarEvent(string Title, long Start, long End, bool AllDay, string? Location, string? Calendar, string? Color)
{
    /// <summary>Which subscription this came from — a fixed-width hash of its URL.</summary>
    internal string Source { get; init; } = "";

    /// <summary>A fixed-width handle for a configured feed, stable for as long as the URL is unchanged.</summary>
    internal static string SourceOf(string url) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.Trim()))).Substring(0, 16);
}

/// <summary>What the calendar panel consumes.</summary>
/// <remarks><c>Errors</c> is surfaced rather than swallowed: a stale panel is acceptable, an invisible one
/// is not, and the cause of that should not have to be guessed.</remarks>
public sealed record CalendarSnapshot(IReadOnlyList<CalendarEvent> Events, long Updated, IReadOnlyList<string> Errors);

/// <summary>Fetches configured iCalendar feeds and keeps a merged, expanded view of them.</summary>
/// <remarks>
/// One failed feed never empties the snapshot: its previous occurrences are kept, the failure is
/// kept in <c>Errors</c>, and the remaining feeds carry on. Polling is slow (10 minutes).
/// </remarks>
public sealed class CalendarMonitor(ConfigStore config, ILogger<CalendarMonitor> log) : BackgroundService
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(20) };
    private const int DaysAhead = 14;

    private volatile CalendarSnapshot _snap = new(Array.Empty<CalendarEvent>(), 0, Array.Empty<string>());
    private ConfigStore _config = config;
    private ILogger<CalendarMonitor> _log = log;

    private string _sourcesKey = "";
    private readonly Dictionary<string, List<CalendarEvent>> _lastGood = new();

    public CalendarSnapshot Snapshot() => _snap;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenreNo");
        // MinValue makes the first pass fetch immediately.
        var next = DateTime.MinValue;
        // A change in this count since the last refresh forces a fetch.
        var wakes = Wake.Count;
        while (!ct.IsCancellationRequested)
        {
            var srcs = _config.Get().Calendars.Where(c => !string.IsNullOrWhiteSpace(c.Url)).ToList();
            // Re-fetch when the configured feeds change or a wake is signalled, not on the timer alone, so
            // adding a calendar appears without waiting out the interval.
            var key = string.Join("|", srcs.Select(s => s.Url + s.Name + s.Color));
            if (key != _sourcesKey || DateTime.UtcNow >= next || Wake.Count != wakes)
            {
                _sourcesKey = key;
                wakes = Wake.Count;
                await Refresh(srcs, ct);
                // The deadline is taken after the fetch finishes, so a slow refresh does not
                // shorten the next interval.
                next = DateTime.UtcNow.AddMinutes(10);
            }
            await Wake.Delay(TimeSpan.FromSeconds(3), ct);
        }
    }

    private async Task Refresh(List<CalendarSource> sources, CancellationToken ct)
    {
        var events = new List<CalendarEvent>();
        var errors = new List<string>();
        // Starting at the previous UTC midnight keeps an event that began yesterday and is still
        // running. The window ends at midnight 14 days after today's start, 15 days in all.
        var from = DateTime.UtcNow.Date.AddDays(-1);
        var to = from.AddDays(DaysAhead + 1);
        string body, source;
        List<CalendarEvent> parsed;
        foreach (var src in sources)
        {
            var name = string.IsNullOrWhiteSpace(src.Name) ? "Calendar" : src.Name;
            try
            {
                // Most feed issuers publish `webcal://`; HttpClient only speaks http and https,
                // so it has to be rewritten to a scheme it can fetch over.
                var url = src.Url.Trim();
                if (url.StartsWith("webcal://", StringComparison.OrdinalIgnoreCase)) url = "https://" + url[9..];
                body = await Http.GetStringAsync(url, ct);
                source = CalendarEvent.SourceOf(src.Url);
                parsed = Ics.Parse(body, from, to)
                    .Select(e => e with { Calendar = name, Color = src.Color ?? "#60a5fa", Source = source }).ToList();
                // The cache is replaced only after the whole feed has been fetched and parsed.
                _lastGood[src.Url] = parsed;
                events.AddRange(parsed);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                errors.Add($"{name}: {ex.Message}");
                // Keep showing what was last known rather than dropping the feed until it comes back.
                if (_lastGood.TryGetValue(src.Url, out var prev)) events.AddRange(prev);
            }
        }
        // Forget cached feeds that are no longer configured.
        foreach (var stale in _lastGood.Keys.Except(sources.Select(s => s.Url)).ToList()) _lastGood.Remove(stale);

        // Readers take the snapshot through one reference swap on a volatile field, so they see
        // the old or the new one, never a half-built one.
        _snap = new CalendarSnapshot(
            events.OrderBy(e => e.Start).ThenBy(e => e.Title).ToList(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            errors);
        if (sources.Count > 0)
            _log.LogInformation("calendars: {Count} events{Errors}", events.Count,
                errors.Count > 0 ? "; " + string.Join("; ", errors) : "");
    }

    /// <summary>The timed event happening now, if there is one.</summary>
    public CalendarEvent? Current(string[] names)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Events are sorted by start, so this picks the earliest-started ongoing event. An empty
        // names array matches every title; otherwise a case-insensitive substring match suffices.
        return _snap.Events.FirstOrDefault(e =>
            !e.AllDay && e.Start <= now && e.End > now &&
            (names.Length == 0 || names.Any(n => e.Title.Contains(n, StringComparison.OrdinalIgnoreCase))));
    }

    /// <summary>The timed events starting soonest within <paramref name="minutes"/>.</summary>
    public IReadOnlyList<CalendarEvent> StartingSoon(string[] names, int minutes) =>
        StartingNext(_snap.Events, names, minutes, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>Every event starting at the soonest moment that has one within <paramref name="minutes"/>:
    /// a meeting that spans two calendars is two events, and "starting now" should name both rather than
    /// whichever the feed happens to list first.</summary>
    internal static IReadOnlyList<CalendarEvent> StartingNext(
        IEnumerable<CalendarEvent> events, string[] names, int minutes, long nowMs)
    {
        // Only starts strictly after now count, and the upper bound is inclusive. The long
        // multiply avoids int overflow: 15 minutes gives 900,000 ms.
        var inRange = events.Where(e => !e.AllDay && e.Start > nowMs && e.Start - nowMs <= minutes * 60_000L &&
             (names.Length == 0 || names.Any(n => e.Title.Contains(n, StringComparison.OrdinalIgnoreCase)))).ToList();
        if (inRange.Count == 0) return Array.Empty<CalendarEvent>();
        var first = inRange.Min(e => e.Start);
        return inRange.Where(e => e.Start == first).ToList();
    }

    /// <summary>One of the events <see cref="StartingNext"/> would name, for callers that only have the feed order to go on.</summary>
    internal static CalendarEvent? StartingSoon(
        IEnumerable<CalendarEvent> events, string[] names, int minutes, long nowMs)
        => StartingNext(events, names, minutes, nowMs).FirstOrDefault();
}
