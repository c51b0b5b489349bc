using System.Net.NetworkInformation;

namespace ZenreNo.Agent;

/// <summary>One snapshot of the host-ping monitor. Health is host ping only.</summary>
public sealed record PingSnapshot(string Host, double? Ms, double? AvgMs, double LossPct);

/// <summary>
/// Measures how long a ping to one host takes, every five seconds, and keeps the last sixty
/// samples. Nothing else about the host is checked or reported.
/// </summary>
public sealed class PingMonitor(ConfigStore? config = null) : BackgroundService
{
    internal const string DefaultHost = "1.1.1.1";
    readonly Queue<double?> _samples = new();
    volatile PingSnapshot? _snap;
    string? _host;

    /// <summary>
    /// After a host change, the old host's snapshot is hidden until the loop resets and samples the
    /// new one.
    /// </summary>
    public PingSnapshot? Snapshot() => _snap is { } s && s.Host == CurrentHost() ? s : null;

    string CurrentHost() => config is null ? DefaultHost : config.Get().Ping.Host;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var ping = new Ping();
        while (!ct.IsCancellationRequested)
        {
            var host = CurrentHost();
            // A changed host starts a fresh window: averages across two hosts describe neither.
            if (host != _host) { _host = host; _samples.Clear(); _snap = null; }
            // An empty host sends no pings, so the snapshot stays null.
            if (!string.IsNullOrEmpty(host)) Sample(await PingOnce(ping, host), host);
            // Delay throws TaskCanceledException on shutdown; BackgroundService treats it as normal.
            await Task.Delay(5000, ct);
        }
    }

    static async Task<double?> PingOnce(Ping ping, string host)
    {
        try
        {
            // Waits at most 2000 ms for a reply; a timeout is a non-success status and counts as a
            // loss.
            var reply = await ping.SendPingAsync(host, 2000);
            return reply.Status == IPStatus.Success ? reply.RoundtripTime : null;
        }
        catch { return null; } // unresolvable name, no route: the sample counts as a loss
    }

    internal void Sample(double? ms, string host)
    {
        _samples.Enqueue(ms);
        while (_samples.Count > 60) _samples.Dequeue();
        var ok = _samples.Where(s => s is not null).Select(s => s!.Value).ToList();
        // The queue is never empty here, so the division is safe. With 3 losses in 60, loss is
        // 5.0% and the average covers the other 57. When every sample is lost, the average is null
        // and loss is 100.
        _snap = new PingSnapshot(host, ms,
            ok.Count > 0 ? Math.Round(ok.Average(), 1) : null,
            Math.Round(100.0 * (_samples.Count - ok.Count) / _samples.Count, 1));
    }
}
