namespace ZenreNo.Agent;

/// <summary>
/// One usage window of a coding tool. Percent may pass 100; ResetsAt is Unix milliseconds and
/// WindowSeconds the window's length. The pace fields come from CodexBar only.
/// </summary>
public sealed record QuotaLimit(
    string Label,
    double Percent,
    long? ResetsAt,
    long? WindowSeconds,
    string Severity,
    string? ResetText = null,
    double? PaceDeltaPercent = null,
    double? ExpectedPercent = null,
    bool? WillLastToReset = null);

/// <summary>
/// One coding tool's usage limits as last read. UpdatedAt is Unix milliseconds; Codex is the local
/// Codex CLI reading carried beside a CodexBar reading that supersedes it.
/// </summary>
public sealed record QuotaProvider(
    string Id,
    string Name,
    string Plan,
    IReadOnlyList<QuotaLimit> Limits,
    string? Summary,
    long? UpdatedAt,
    string? Error,
    QuotaProvider? Codex = null,
    string? Source = null);

/// <summary>The providers and the cost overview, read together.</summary>
public sealed record QuotaSample(IReadOnlyList<QuotaProvider> Providers, QuotaOverview? Overview);

/// <summary>
/// The coding tools' usage limits: CodexBar's `usage` for every provider it knows, and the local
/// Codex CLI's own app-server reading as the fallback for Codex. Reads once a minute; the cost
/// overview only while a quota widget asks for it.
/// </summary>
public sealed class QuotaMonitor(ConfigStore config, ILogger<QuotaMonitor> log) : BackgroundService
{
    internal static readonly TimeSpan Interval = TimeSpan.FromMinutes(1);

    private readonly object _lock = new();
    private IReadOnlyList<QuotaProvider> _external = Array.Empty<QuotaProvider>();
    private QuotaProvider? _local;
    private QuotaOverview? _overview;

    /// <summary>Every provider, with Codex chosen between CodexBar and the local CLI.</summary>
    public IReadOnlyList<QuotaProvider> Snapshot()
    {
        lock (_lock) return Combine(_external, _local, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>The 30-day cost overview, only while a widget shows it and it is fresh.</summary>
    public QuotaOverview? Overview()
    {
        QuotaOverview? overview;
        lock (_lock) overview = _overview;
        return CodexBar.SelectOverview(overview, config.Get().ShowQuotaOverview(),
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    public QuotaSample Sample() => new(Snapshot(), Overview());

    internal static IReadOnlyList<QuotaProvider> Combine(IReadOnlyList<QuotaProvider> external,
        QuotaProvider? local, long now)
    {
        var list = external.Where(p => p.Id != "codex").ToList();
        var codex = CodexBar.Select(local!, external.FirstOrDefault(p => p.Id == "codex")!, now);
        if (codex is not null) list.Insert(0, codex);
        return list;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await RefreshAsync(ct);
            await Task.Delay(Interval, ct);
        }
    }

    internal async Task RefreshAsync(CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        if (ToolProcess.Find("codexbar") is { } bar)
        {
            try
            {
                var latest = await CodexBar.ReadAsync(bar, ct);
                lock (_lock) _external = CodexBar.Merge(_external, latest, now);
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log.LogDebug("codexbar usage: {Msg}", ex.Message);
                // A failed run marks every known provider failed; Merge keeps the fresh ones held.
                lock (_lock) _external = CodexBar.Merge(_external,
                    _external.Select(p => p with { Limits = Array.Empty<QuotaLimit>(), Error = ex.Message }).ToList(), now);
            }
            if (config.Get().ShowQuotaOverview())
                try
                {
                    var overview = await CodexBar.ReadCostAsync(bar, ct);
                    if (overview is not null) lock (_lock) _overview = overview;
                }
                catch (Exception ex) when (!ct.IsCancellationRequested) { log.LogDebug("codexbar cost: {Msg}", ex.Message); }
        }
        else lock (_lock) _external = Array.Empty<QuotaProvider>();

        if (CodexQuota.Find() is { } codex)
        {
            try
            {
                var reading = await CodexQuota.ReadAsync(codex, ct);
                lock (_lock) _local = reading;
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                log.LogDebug("codex quota: {Msg}", ex.Message);
                lock (_lock) _local = _local is null
                    ? new QuotaProvider("codex", "Codex", "Codex", Array.Empty<QuotaLimit>(), null, null, ex.Message)
                    : _local with { Error = ex.Message };
            }
        }
        else lock (_lock) _local = null;
        StateSignal.Poke();
    }
}
