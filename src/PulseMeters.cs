// Level meters for audio streams: `parec` records each stream, a thread of the
// stream's own meter reads its PCM, and a meter nobody asks about anymore is
// stopped by the sweep.

using System.Buffers.Binary;
using System.Diagnostics;
using System.Threading;

namespace ZenreNo.Agent;

/// <summary>
/// Meters live in _meters under _gate, while Stop is always called outside that lock. A key has at
/// most one meter, and its retry mark sits in _retryAt.
/// </summary>
internal sealed class PulseMeters : IDisposable
{
    /// The format every feed is read in, whatever the server used on its side.
    internal const int Rate = 8000;
    internal const int Channels = 2;

    private static readonly string[] Common =
    [
        "--raw", "--format=s16le", $"--rate={Rate}", $"--channels={Channels}", "--latency-msec=50",
        // one client, always the same: audio settings keep one row for ZenreNo
        // instead of one per run
        "--client-name=ZenreNo", "--stream-name=ZenreNo level meter",
        // a meter whose stream goes away ends instead of moving to another one
        "--property=node.dont-reconnect=true", "--property=node.dont-fallback=true",
    ];

    internal sealed record Feed(Stream Output, Action Stop);

    /// Peak absolute value of a chunk, scaled to 0..1.
    internal static double Peak(ReadOnlySpan<byte> chunk)
    {
        var max = 0;
        // i + 1 < Length reads whole 16-bit samples only. A trailing odd byte is ignored, and an
        // empty chunk gives 0.
        for (var i = 0; i + 1 < chunk.Length; i += 2)
        {
            // The cast to int comes before Abs because Math.Abs(short.MinValue) throws. With the
            // cast, -32768 becomes 32768, which gives exactly 1.0.
            var sample = Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(chunk[i..]));
            if (sample > max) max = sample;
        }
        return Math.Min(1.0, max / 32768.0);
    }

    // 20 chunks of 400 frames at 8 kHz: the level is the loudest chunk heard in
    // the last second
    internal const int ChunkFrames = 400;
    internal const int WindowChunks = 20;
    internal const int WindowMs = 1000;
    // Peek looks at the last 150 ms; a meter nobody asked about for five seconds is stopped.
    internal const int PeekMs = 150;
    internal const int IdleMs = 5000;
    // One per stream: a problem with the audio system must not spawn an uncapped number.
    internal const int MaxMeters = 32;
    // A meter that ends soon after it started (parec rejecting a flag, say)
    // must not be restarted in a loop: its key waits RetryMs first.
    internal const int QuickEndMs = 2000;
    internal const int RetryMs = 5000;

    // One stream's meter: a ring of the last WindowChunks chunk peaks, with the
    // time each of them was read.
    private sealed class Meter(PulseMeters owner, string key, Feed feed)
    {
        public string Key => key;
        // The last AskedAt of this stream is the sweep's only reference point:
        // where it came from must be the same clock the sweep decides in.
        public long AskedAt;
        public long StartedAt; // and the same for a meter that ends early
        public double Level => Within(WindowMs);

        /// The loudest chunk read inside the last `ms` milliseconds.
        public double Within(int ms)
        {
            var now = owner._now();
            lock (_window)
            {
                var max = 0.0;
                for (var i = 0; i < _window.Length; i++)
                    if (now - _readAt[i] <= ms && _window[i] > max) max = _window[i];
                return max;
            }
        }
        public void Run() => owner.StartReader(Read);
        private void Read()
        {
            // 400 frames × 2 channels × 2 bytes = 1600 bytes, which is 50 ms at 8000 Hz. 20 chunks
            // cover 1000 ms.
            var buf = new byte[ChunkFrames * Channels * 2];
            try
            {
                // The flag is checked once per chunk. A blocked Read ends when Stop kills parec
                // and the pipe closes.
                while (Volatile.Read(ref _stopped) == 0)
                {
                    var got = 0;
                    while (got < buf.Length)
                    {
                        var n = feed.Output.Read(buf, got, buf.Length - got);
                        // A partial chunk at the end of the stream is dropped, not measured.
                        if (n <= 0) return; // parec ended, or its pipe did
                        got += n;
                    }
                    var peak = Peak(buf);
                    var now = owner._now();
                    lock (_window)
                    {
                        _window[_next] = peak;
                        _readAt[_next] = now;
                        _next = (_next + 1) % _window.Length;
                    }
                }
            }
            catch { /* a pipe that went away ends the meter below */ }
            finally { owner.Ended(this); Stop(); }
        }
        // Whoever stops it first stops the feed; later calls do nothing.
        public void Stop()
        {
            // The exchange makes feed.Stop, which kills and disposes the process, run exactly
            // once, even when Sweep, Retain, Dispose and the reader all call this.
            if (Interlocked.Exchange(ref _stopped, 1) == 0) feed.Stop();
        }
        private readonly double[] _window = new double[WindowChunks];
        private readonly long[] _readAt = new long[WindowChunks];
        private int _next;
        private int _stopped;
    }

    private readonly Lock _gate = new();
    private readonly Func<IReadOnlyList<string>, Feed?> _start;
    private readonly Func<long> _now;
    private readonly Dictionary<string, Meter> _meters = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _retryAt = new(StringComparer.Ordinal);
    private readonly Timer _sweep;
    private bool _disposed;

    internal PulseMeters(Func<IReadOnlyList<string>, Feed?> start, Func<long>? now = null)
    {
        _start = start;
        // AskedAt, StartedAt and _retryAt all use this one millisecond clock. A test can pass its
        // own.
        _now = now ?? (static () => Environment.TickCount64);
        // The timer is created paused. The first meter arms it, and Sweep pauses it again once no
        // meters remain.
        _sweep = new Timer(_ => Sweep(), null, -1, -1);
    }

    /// Starts a meter's read loop; by default on a background thread of its own.
    internal Action<ThreadStart> StartReader { get; init; } = read =>
    {
        new Thread(read) { IsBackground = true, Name = "ZenreNo meter" }.Start();
    };

    /// The default: `parec` on Linux, and no tool means no meters.
    public static PulseMeters? TryCreate()
    {
        if (!OperatingSystem.IsLinux()) return null;
        var parec = Sh.Which("parec");
        if (parec == null) return null;
        return new PulseMeters(args => Start(parec, args));
    }

    /// parec arguments that record a monitor source.
    internal static IReadOnlyList<string> OutputArgs(string monitorSource) =>
        [.. Common, $"--device={monitorSource}"];

    /// parec arguments that record a single stream (sink input).
    internal static IReadOnlyList<string> StreamArgs(string sinkInput) =>
        [.. Common, $"--monitor-stream={sinkInput}"];

    private static Feed? Start(string path, IReadOnlyList<string> args)
    {
        Process? process = null;
        try
        {
            var psi = new ProcessStartInfo(path)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // neutral cwd, the same as every other child process
                WorkingDirectory = AppPaths.NeutralCwd,
            };
            // ArgumentList passes each argument unsplit, so "ZenreNo level meter" stays one
            // argument.
            foreach (var a in args) psi.ArgumentList.Add(a);
            process = Process.Start(psi);
            if (process == null) return null;
            // stderr is drained so that parec never blocks on a full stderr pipe.
            _ = process.StandardError.BaseStream.CopyToAsync(Stream.Null); // reports only
            return new Feed(process.StandardOutput.BaseStream, () =>
            {
                // Kill(true) also ends any children of parec.
                try { if (!process.HasExited) process.Kill(true); }
                catch { /* already gone */ }
                process.Dispose();
            });
        }
        catch
        {
            // If anything failed after Process.Start, the started parec is killed, not left
            // running.
            try { if (process != null && !process.HasExited) process.Kill(true); }
            catch { /* already gone */ }
            process?.Dispose();
            return null;
        }
    }

    /// The stream's level in 0..1, 0 if it cannot be measured. The first call
    /// per key starts the meter; every later answer comes from the loudest chunk
    /// of the last second, and asking keeps the meter from being swept.
    public double Level(string key, Func<IReadOnlyList<string>> args)
    {
        using var _ = _gate.EnterScope();
        if (_disposed) return 0;
        if (!_meters.TryGetValue(key, out var meter))
        {
            var now = _now();
            // The key is still within RetryMs of a failed start or a quick end, for example 5000
            // ms after the mark was set.
            if (_retryAt.TryGetValue(key, out var at) && now < at) return 0; // cooling off after a dying meter
            _retryAt.Remove(key);
            // Only running meters count toward the cap of 32. Past it, new keys read 0 until a
            // meter is swept or retired.
            if (_meters.Count >= MaxMeters) return 0;
            var feed = _start(args());
            if (feed == null) { _retryAt[key] = now + RetryMs; return 0; } // flag rejected, or no PulseAudio now
            meter = new Meter(this, key, feed) { StartedAt = now };
            try
            {
                // If the thread cannot start, Read never runs and its finally never fires, so Stop
                // is called here instead.
                meter.Run();
            }
            catch // no thread: a cap on how many threads may exist, say
            {
                meter.Stop();
                _retryAt[key] = now + RetryMs; // the same "try again later" as a meter that would not start
                return 0;
            }
            // The meter is stored only once its thread is running.
            _meters[key] = meter;
            // Change restarts a 1 s period on every new meter.
            _sweep.Change(WindowMs, WindowMs);
        }
        // Both new and existing meters are marked as asked. A new meter reads 0 until its first 50
        // ms chunk is in.
        meter.AskedAt = _now();
        return meter.Level;
    }

    /// The level an already-running meter has over the last PeekMs, without
    /// creating one and without counting as asked: `null` for a stream that
    /// has no meter.
    public double? Peek(string key)
    {
        using var _ = _gate.EnterScope();
        // This leaves AskedAt untouched, so a meter that is only peeked is swept after IdleMs.
        return !_disposed && _meters.TryGetValue(key, out var m) ? m.Within(PeekMs) : null;
    }

    internal int Running { get { using (_gate.EnterScope()) return _meters.Count; } }

    /// Every second: a meter nobody has asked about for `IdleMs` is stopped.
    internal void Sweep()
    {
        List<Meter> stale;
        using (_gate.EnterScope())
        {
            var now = _now();
            // A meter asked at t=1000 is stale from t=6001 on, because 6001 − 1000 > 5000.
            stale = [.. _meters.Values.Where(m => now - m.AskedAt > IdleMs)];
            foreach (var m in stale) _meters.Remove(m.Key);
            // nothing left to watch: the timer pauses
            if (_meters.Count == 0 && !_disposed) _sweep.Change(-1, -1);
        }
        // Stopping runs outside _gate, so killing processes never holds up Level or the reader's
        // Ended.
        foreach (var m in stale) m.Stop();
    }

    // A meter whose feed ended leaves its slot; one that ended soon after it
    // started also marks its key, so the next Level() does not restart it at once.
    private void Ended(Meter meter)
    {
        using (_gate.EnterScope())
        {
            // The key may already hold a newer meter if Sweep or Retain dropped this one and Level
            // started another. A meter dropped that way sets no retry mark either.
            if (!_meters.TryGetValue(meter.Key, out var current) || current != meter) return;
            // the key still holds this meter, not a newer one
            _meters.Remove(meter.Key);
            var now = _now();
            // Example: a meter started at 10000 and ended at 11500 lived 1500 ms, which is under
            // 2000, so its key waits until 16500.
            if (now - meter.StartedAt < QuickEndMs) _retryAt[meter.Key] = now + RetryMs;
        }
    }

    /// Stops every meter whose key is not in `keys`, and forgets the retry
    /// marks of those keys.
    public void Retain(IReadOnlySet<string> keys)
    {
        List<Meter> lost;
        using (_gate.EnterScope())
        {
            lost = [.. _meters.Values.Where(m => !keys.Contains(m.Key))];
            foreach (var m in lost) _meters.Remove(m.Key);
            // Marks for keys no longer listed are dropped, so _retryAt cannot grow without bound.
            foreach (var k in _retryAt.Keys.Where(k => !keys.Contains(k)).ToList()) _retryAt.Remove(k);
        }
        foreach (var m in lost) m.Stop();
    }

    public void Dispose()
    {
        List<Meter> all;
        using (_gate.EnterScope())
        {
            // A second Dispose does nothing.
            if (_disposed) return;
            _disposed = true;
            all = [.. _meters.Values];
            _meters.Clear();
        }
        // A Sweep already running sees _disposed and leaves the timer alone.
        _sweep.Dispose();
        foreach (var m in all) m.Stop();
    }
}
