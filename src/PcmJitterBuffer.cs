namespace ZenreNo.Agent;

/// <summary>
/// Playback-side jitter buffer. It decouples the producer's and the consumer's clocks:
/// it holds back until a configurable target depth is reached, plays silence through any
/// underrun, and discards from the front when the producer gets ahead rather than letting
/// latency accumulate.
/// </summary>
public sealed class PcmJitterBuffer
{
    private readonly byte[] _ring;
    private readonly System.Threading.Lock _gate = new();
    private int _start;
    private int _count;
    private bool _primed;
    private int _target;
    private int _max;
    private float _peakNow;
    private float _peakLast;
    private long _peakSince;
    private double _gain = 1;

    /// <summary>Monotonic clock in milliseconds; a hook for tests.</summary>
    internal Func<long> Clock { get; set; } = () => Environment.TickCount64;

    /// <summary>
    /// The ring holds at least one second whatever is passed: 1000 × 192 = 192000 bytes. The
    /// defaults hold back 50 ms (9600 bytes) and trim above 150 ms (28800 bytes).
    /// </summary>
    public PcmJitterBuffer(int targetMs = 50, int maxMs = 150, int capacityMs = 1000)
    {
        _ring = new byte[Align(Math.Max(capacityMs, 1000) * ScrcpyAudio.BytesPerMs)];
        Configure(targetMs, maxMs, 1);
    }

    public int TargetBytes { get { lock (_gate) return _target; } }
    public int MaxBytes { get { lock (_gate) return _max; } }
    public bool Muted { get; set; }

    /// <summary>Bytes discarded to hold the latency ceiling: the price of staying live.</summary>
    public long DroppedBytes { get; private set; }
    /// <summary>Times the buffer ran dry and had to prime again.</summary>
    public long Underruns { get; private set; }
    public float Peak { get; private set; }
    public int BufferedBytes { get { lock (_gate) return _count; } }
    public int BufferedMs => BufferedBytes / ScrcpyAudio.BytesPerMs;
    /// <summary>
    /// Rounds down to whole stereo frames so a cut never splits a frame: 7 bytes become 4.
    /// </summary>
    private static int Align(int bytes) => bytes / ScrcpyAudio.BytesPerFrame * ScrcpyAudio.BytesPerFrame;

    public void Configure(int targetMs, int maxMs, double gain)
    {
        lock (_gate)
        {
            targetMs = Math.Clamp(targetMs, 10, 500);
            // The ceiling stays at least 20 ms above the target: target 100 with max 50 gives a
            // max of 120.
            maxMs = Math.Clamp(maxMs, targetMs + 20, 900);
            _target = Align(targetMs * ScrcpyAudio.BytesPerMs);
            _max = Math.Min(Align(maxMs * ScrcpyAudio.BytesPerMs), _ring.Length);
            _gain = double.IsFinite(gain) ? Math.Clamp(gain, 0, 8) : 1;
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _start = 0;
            _count = 0;
            _primed = false;
        }
    }

    public void Write(ReadOnlySpan<byte> pcm)
    {
        if (Muted) { Clear(); return; }
        lock (_gate)
        {
            pcm = pcm[..Align(pcm.Length)];
            int overflow;
            // A write longer than the ring keeps only its newest ring-length bytes.
            if (pcm.Length > _ring.Length) pcm = pcm[(pcm.Length - _ring.Length)..];
            overflow = _count + pcm.Length - _ring.Length;
            if (overflow > 0) Drop(overflow);
            var writeAt = (_start + _count) % _ring.Length;
            var tail = Math.Min(pcm.Length, _ring.Length - writeAt);
            pcm[..tail].CopyTo(_ring.AsSpan(writeAt));
            pcm[tail..].CopyTo(_ring);
            _count += pcm.Length;
            // Past the ceiling, trim back to the target rather than to the ceiling, so latency
            // falls in one step instead of on every write.
            if (_count > _max) Drop(_count - _target);
        }
    }

    /// <summary>Drops from the front so something fresh is buffered rather than stale.</summary>
    private void Drop(int bytes)
    {
        bytes = Math.Min(Align(bytes + ScrcpyAudio.BytesPerFrame - 1), _count);
        _start = (_start + bytes) % _ring.Length;
        _count -= bytes;
        DroppedBytes += bytes;
    }

    /// <summary>Fills <paramref name="dst"/> with the next window; never blocks.</summary>
    public void Read(Span<byte> dst)
    {
        var written = 0;
        double gain;
        lock (_gate)
        {
            gain = _gain;
            if (Muted)                     // consume too, so unmuting does not release a burst
            {
                _start = 0;
                _count = 0;
                _primed = false;
            }
            // Plays silence until the target depth has built up after a start, Clear or underrun.
            if (!_primed && _count >= _target && _count > 0) _primed = true;
            if (_primed)
            {
                written = Align(Math.Min(_count, dst.Length));
                var tail = Math.Min(written, _ring.Length - _start);
                _ring.AsSpan(_start, tail).CopyTo(dst);
                _ring.AsSpan(0, written - tail).CopyTo(dst[tail..]);
                _start = (_start + written) % _ring.Length;
                _count -= written;
                // A short read means the buffer ran dry: count it and prime again before playing
                // more.
                if (written < dst.Length) (_primed, Underruns) = (false, Underruns + 1);
            }
        }
        dst[written..].Clear();            // silence until the buffer has a target again
        // Gain and peak are applied to the copy outside the lock, so the sample loop never holds
        // up Write.
        Peak = ApplyGain(dst[..written], gain);
        HoldPeak(Peak, Clock());
    }

    /// <summary>
    /// Peak over the last two seconds for a level meter; 0 once nothing has been held for
    /// longer than that.
    /// </summary>
    public float HeldPeak => Clock() - _peakSince > 2000 ? 0 : Math.Max(_peakNow, _peakLast);

    private void HoldPeak(float peak, long now)
    {
        // Each second the current window becomes the previous one, so HeldPeak spans one to two
        // seconds.
        if (now - _peakSince >= 1000)
        {
            _peakLast = now - _peakSince < 2000 ? _peakNow : 0;   // a pause older than that has already aged out
            _peakNow = 0;
            _peakSince = now;
        }
        _peakNow = Math.Max(_peakNow, peak);
    }

    /// <summary>Scales 16-bit little-endian samples in place; returns the new peak.</summary>
    internal static float ApplyGain(Span<byte> pcm, double gain)
    {
        var peak = 0;
        for (var i = 0; i + 1 < pcm.Length; i += 2)
        {
            int sample = System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(pcm[i..]);
            if (gain != 1)
            {
                // Rounded, then clamped to 16 bits: 20000 at gain 2 gives 32767 instead of
                // wrapping.
                sample = (int)Math.Clamp(Math.Round(sample * gain), -32768, 32767);
                System.Buffers.Binary.BinaryPrimitives.WriteInt16LittleEndian(pcm[i..], (short)sample);
            }
            peak = Math.Max(peak, Math.Abs(sample));
        }
        return Math.Min(1f, peak / 32768f);
    }
}
