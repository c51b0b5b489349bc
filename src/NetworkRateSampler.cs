using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

// Remembers the counters and the instant they were read, so each reading gives the rate over the
// interval since the last.
internal sealed class NetworkRateSampler(
    Func<IReadOnlyList<string>, Dictionary<string, (long Received, long Sent)>> read, ILogger log)
{
    /// <summary>
    /// Null until the first successful read; no rate is worked out before one.
    /// </summary>
    private Dictionary<string, (long Received, long Sent)>? _before;
    private long _beforeAt;
    private bool _failing;

    public (double Received, double Sent) Rate { get; private set; }

    // The rate between the previous reading and this one; the first reading only sets the
    // baseline. A read the operating system refuses keeps the last rate instead of letting the
    // exception through, and is logged once until the counters can be read again.
    public (double Received, double Sent) Sample(IReadOnlyList<string> chosen, long timestamp)
    {
        Dictionary<string, (long, long)> now;
        // A failed read leaves the baseline and its instant as they were, so the next good read
        // gives the rate over the whole gap.
        try { now = read(chosen); }
        catch (Exception e)
        {
            if (!_failing) log.LogWarning(
                "network counters could not be read ({Type}: {Message}); the rate keeps its last value and they are read again each second",
                e.GetType().Name, e.Message);
            _failing = true;
            return Rate;
        }
        if (_failing) log.LogInformation("network counters can be read again");
        _failing = false;
        // The timestamps come off the stopwatch counter, so their difference over its frequency
        // is the time between the two reads; the floor keeps the divisor above zero.
        if (_before is not null)
            Rate = SystemMonitor.NetworkRates(_before, now,
                Math.Max(0.001, (timestamp - _beforeAt) / (double)System.Diagnostics.Stopwatch.Frequency));
        _before = now;
        _beforeAt = timestamp;
        return Rate;
    }
}
