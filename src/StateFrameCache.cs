using System.Text.Json;

namespace ZenreNo.Agent;

// Build only when broadcast/refresh sequence (or rare Poke signal) changes, with a tiny retention
// window for refresh-key changes that escape those hooks.
internal sealed class StateFrameCache(
    Func<object> build,
    JsonSerializerOptions options,
    long maxAgeMs = 100,
    Func<long>? clock = null)
{
    /// <summary>
    /// The default clock is milliseconds since boot, which is unaffected by wall-clock changes.
    /// </summary>
    private readonly Func<long> _now = clock ?? (() => Environment.TickCount64);
    private readonly object _gate = new();
    private string? _frame;
    private long _builtAt;
    private long _builtSeq = -1;
    private long _builtSignal = -1;

    public int Builds { get; private set; }

    public string Get(long eventSeq, long signal = 0)
    {
        lock (_gate)
        {
            var now = _now();
            // The frame is rebuilt on a new sequence or signal, or once it is maxAgeMs old. With
            // 100, a frame built at 5000 is reused through 5099 and rebuilt at 5100.
            if (_frame == null || eventSeq != _builtSeq || signal != _builtSignal || now - _builtAt >= maxAgeMs)
            {
                // Preserve the historical encoder/newline bytes exactly.
                _frame = "event: state\ndata: " + JsonSerializer.Serialize(build(), options) + "\n\n";
                _builtAt = now;
                _builtSeq = eventSeq;
                _builtSignal = signal;
                Builds++;
            }
            return _frame;
        }
    }
}
