using System.Diagnostics;
using System.Linq;

namespace ZenreNo.Agent;

/// <summary>
/// Live sound levels on Linux, read off the default output's monitor.
///
/// Kept well away from Linux until the Controls screen's setting has been turned on. Opening a
/// monitor of the output adds one more sound stream, and some machines handle that badly, so on a
/// Linux machine nothing is opened until someone has chosen to see the levels.
///
/// Read-only. It reads one monitor and changes nothing.
///
/// The rate is fixed at 48 kHz instead of being taken from the device.
/// </summary>
public sealed class SpectrumAnalyzer : IDisposable
{
    /// <summary>The only widget these levels go into.</summary>
    public const string WidgetType = "spectrum";
    /// <summary>The dot row.</summary>
    public const int Bands = 48;
    /// <summary>Frames analysed per second while the widget is shown.</summary>
    public const int Fps = 30;
    /// <summary>Samples per analysed window. 2048 samples at 48 kHz is a little over 42 ms, enough to
    /// split 48 bands from the bass up to the top of the audible range without smearing.</summary>
    public const int FftSize = 2048;
    /// <summary>How long a frame the client asks for stays wanted. The client asks on every frame
    /// of a live show and so never gets near this. A card left in a view that has dropped it stops
    /// within one window of its last request.</summary>
    private const long KeepMs = 5000;

    /// <summary>The lowest band edge, below which is mostly room rumble rather than music.</summary>
    private const double MinHz = 40;
    /// <summary>The highest band edge. Past 16 kHz the level left there is dither and self noise, and
    /// the dots would dance on nothing.</summary>
    private const double MaxHz = 16_000;
    /// <summary>The dot row's floor and top. Each band's level is placed between the two.</summary>
    private const double FloorDb = -66;
    private const double TopDb = -6;
    /// <summary>The tilt per octave around 1 kHz: higher bands are lifted and lower ones lowered.</summary>
    private const double SlopeDbPerOctave = 3;

    /// <summary>The tick time until which a frame is still wanted. It is written on every request
    /// and read with Interlocked rather than under the lock. Zero means nobody has asked.</summary>
    private long _wantedUntil;

    private readonly ConfigStore _configs;
    private readonly ILogger<SpectrumAnalyzer> _log;
    private readonly Lock _gate = new();
    /// <summary>
    /// Twice FftSize, about 85 ms at 48 kHz, so a whole window is always behind the write position.
    /// </summary>
    private readonly float[] _ring = new float[4096];
    private readonly float[] _last = new float[FftSize];

    // Written by the reader thread and read by the timer, both under a lock on the ring.
    private int _ringPos;
    private volatile int[] _frame;
    private int _ticking;
    private int _tickCount;
    private long _lastAudio;
    private Process _parec;
    private string _sink;
    private Timer _timer;
    private bool _failing;
    private bool _disposed;
    private bool _starting;
    private long _startedAt;
    private long _retryAt;

    private static readonly double[] Window = Hann(FftSize);

    /// <summary>The most a loopback is boosted by to carry the output's volume.</summary>
    internal const double MaxBoostDb = 40;

    /// <summary>
    /// The rate the reader asks parec for.
    /// </summary>
    internal const int LinuxRate = 48_000;

    /// <summary>Runs pactl, and is set by the range tests. The default shells out, which is what
    /// anything using this analyser expects.</summary>
    internal Func<IReadOnlyList<string>, string> Pactl { get; init; }

    /// <summary>Starts the monitor reader. It hangs on a seam like Pactl's because Process.Start
    /// cannot be imitated by the range tests any more than pactl can. Null falls back to the real
    /// parec, so the two seams stay independent of one another.</summary>
    internal Func<IReadOnlyList<string>, Process> StartParec
    {
        get => _startParec;
        // Null falls back to the real parec.
        init => _startParec = value ?? RunParec;
    }
    private Func<IReadOnlyList<string>, Process> _startParec;

    public SpectrumAnalyzer(ConfigStore config, ILogger<SpectrumAnalyzer> log)
    {
        _configs = config;
        _log = log;
        Pactl = RunPactl;
        _startParec = RunParec;
        StartReader = read =>
        {
            // A background thread, so a reader stuck in Read does not keep the process alive.
            new Thread(read) { IsBackground = true, Name = "ZenreNo spectrum" }.Start();
        };
    }

    /// <summary>
    /// A monotonic millisecond count, unaffected by changes to the wall clock.
    /// </summary>
    private static long Now => Environment.TickCount64;

    /// <summary>True while something wanted a recent frame and the monitor reader is running.</summary>
    public bool Active => Now < Interlocked.Read(in _wantedUntil) && Running;

    /// <summary>The newest frame for whoever asked, or null before the first one lands. The widget
    /// already reads null as a flat row, so the caller does nothing more.</summary>
    public int[] Frame() => _frame;

    /// <summary>Whether anything in the player shows the levels, which is the only reason to open
    /// the monitor on a Linux machine that has the toggle on.</summary>
    public bool Shown() => _configs.Get().Widgets(true).Any(
        static w => w.Type == WidgetType);

    /// <summary>Asked by the widget on every frame it wants, which is what keeps this reading.
    /// It starts the reader when none is running. The answer is false when no widget shows the
    /// levels.</summary>
    public bool Want()
    {
        if (!Shown())
        {
            return false;
        }

        // Exchange writes all 64 bits at once, for the lock-free reads elsewhere.
        Interlocked.Exchange(ref _wantedUntil, Now + KeepMs);
        Start();
        return true;
    }

    /// <summary>
    /// Turns a window of mono float samples into the dot row's heights, 0 to 100 each.
    ///
    /// A Hann window first, so the leakage between bins does not smear a single tone across every
    /// dot. Then come bands spaced logarithmically, in the way people hear, rather than evenly. Each
    /// band takes the level of its strongest bin, tilted by a slope per octave around 1 kHz, and
    /// placed between a fixed floor and top. Samples that are not finite count as silence.
    ///
    /// Exposed as internal so the range tests can hand it samples and check the spread the row
    /// relies on.
    /// </summary>
    internal static int[] Analyze(ReadOnlySpan<float> samples, int sampleRate)
    {
        // The FFT below needs exactly FftSize, a power of two.
        if (samples.Length != FftSize)
        {
            throw new ArgumentException($"needs {FftSize} samples", nameof(samples));
        }
        var re = new double[FftSize];
        var im = new double[FftSize];

        for (var i = 0; i < FftSize; i++)
        {
            var s = samples[i];
            // Windowing here also zeroes NaN and infinities before the transform.
            re[i] = float.IsFinite(s) ? s * Window[i] : 0;
        }
        Fft(re, im);

        var hzPerBin     = sampleRate / (double)FftSize;
        // Kept below the sample rate's Nyquist limit as well as below MaxHz.
        var nyquist      = Math.Min(MaxHz, sampleRate / 2d * 0.95);
        var bands        = new int[Bands];

        for (var b = 0; b < Bands; b++)
        {
            // Edges grow by a fixed ratio. At 48 kHz the span is 40 Hz to 16 kHz, a ratio of 400,
            // so each band is about 1.13 times the last: band 0 runs from 40 to about 45 Hz.
            var lo = MinHz * Math.Pow(nyquist / MinHz, b      / (double)Bands);
            var hi = MinHz * Math.Pow(nyquist / MinHz, (b + 1) / (double)Bands);
            // Bin 0 is the DC offset and is never read. At 48 kHz a bin is about 23.4 Hz wide, so
            // the lowest bands all land on bin 1 or 2 and can show the same height.
            var loBin = Math.Max(1, (int)Math.Floor(lo / hzPerBin));
            // Every band reads at least one bin, and never past bin 1023, the last below Nyquist.
            var hiBin = Math.Max(loBin, Math.Min(FftSize / 2 - 1,
                                                 (int)Math.Ceiling(hi / hzPerBin) - 1));
            // Peak rather than mean: a mean over a band that mostly sits between frequencies the
            // window has a notch at reads as that notch, and the dots flicker on the seam.
            var peak = 0.0;
            for (var k = loBin; k <= hiBin; k++)
            {
                peak = Math.Max(peak, Math.Sqrt((re[k] * re[k]) + (im[k] * im[k])));
            }

            // A full-scale sine peaks near FftSize/4 (512) after the Hann window, so peak * 4 /
            // FftSize puts it near 1, or 0 dB. The 1e-9 keeps the log off zero: silence reads
            // about -180 dB and clamps to 0. The tilt gives a band centred at 4 kHz +6 dB and one
            // at 250 Hz -6 dB.
            var db = 20 * Math.Log10(peak * 4 / FftSize + 1e-9)
                   + (SlopeDbPerOctave * Math.Log2(Math.Sqrt(lo * hi) / 1000));
            // Maps FloorDb..TopDb onto 0..100: -66 dB gives 0, -36 dB gives 50, and -6 dB or
            // louder gives 100.
            bands[b] = (int)Math.Round(
                Math.Clamp((db - FloorDb) / (TopDb - FloorDb), 0, 1) * 100);
        }

        return bands;
    }
    private static double[] Hann(int n)
    {
        var w = new double[n];
        for (var i = 0; i < n; i++)
        {
            // The symmetric form, with n - 1, puts zeros at both ends.
            w[i] = 0.5 * (1 - Math.Cos((2 * Math.PI * i) / (n - 1)));
        }

        return w;
    }

    /// <summary>In-place radix-2. Here n is always FftSize.</summary>
    private static void Fft(double[] re, double[] im)
    {
        var n = re.Length;
        // Bit-reversal reordering, which the radix-2 passes below depend on. It holds only when n
        // is a power of two.
        for (int i = 1, j = 0; i < n; i++)
        {
            var bit = n >> 1;
            for (; (j & bit) != 0; j ^= bit, bit >>= 1)
            {
            }

            j ^= bit;
            if (i < j)
            {
                (re[i], re[j]) = (re[j], re[i]);
                (im[i], im[j]) = (im[j], im[i]);
            }
        }

        // Each pass doubles the butterfly span. The twiddle is advanced by complex multiplication
        // rather than a Cos and Sin per step.
        for (var len = 2; len <= n; len <<= 1)
        {
            var ang = -2 * Math.PI / len;
            var wRe = Math.Cos(ang);
            var wIm = Math.Sin(ang);
            for (var i = 0; i < n; i += len)
            {
                var cRe = 1.0;
                var cIm = 0.0;
                for (var j = 0; j < len / 2; j++)
                {
                    var a = i + j;
                    var b = a + (len / 2);
                    var tRe = (re[b] * cRe) - (im[b] * cIm);
                    var tIm = (re[b] * cIm) + (im[b] * cRe);
                    re[b] = re[a] - tRe;
                    im[b] = im[a] - tIm;
                    re[a] += tRe;
                    im[a] += tIm;

                    var nRe = (cRe * wRe) - (cIm * wIm);
                    cIm = (cRe * wIm) + (cIm * wRe);
                    cRe = nRe;
                }
            }
        }
    }

    /// <summary>
    /// Scales a system-level loopback so it carries the output's volume, where the monitor has no
    /// volume of its own. With hardware volume on, the device already sits at the output's level,
    /// so nothing is added on top of it. A negative volume in dB becomes a boost of up to
    /// <see cref="MaxBoostDb"/>.
    /// </summary>
    internal static float LoopbackGain(bool hardwareVolume, float volumeDb)
    {
        if (hardwareVolume || !float.IsFinite(volumeDb))
        {
            return 1f;
        }

        // -20 dB gives a gain of 10, -60 dB is capped at 40 dB for a gain of 100, and any volume
        // at or above 0 dB gives 1.
        return (float)Math.Pow(10, Math.Clamp(-volumeDb, 0, MaxBoostDb) / 20);
    }

    /// <summary>
    /// Averages the channels of little-endian PCM frames into mono floats scaled to -1..1.
    ///
    /// <paramref name="gain"/> scales the signal first. Each channel is taken at gain divided by
    /// the number of channels, up to two, so two channels are averaged. The mono values are written
    /// into the ring from <paramref name="pos"/> on, and the next position is returned.
    /// </summary>
    internal static int Downmix(
        ReadOnlySpan<byte> buf, int channels, int bits, bool isFloat,
        int frameBytes, float gain, float[] ring, int pos)
    {
        // Zero or negative channel counts are read as one channel.
        var per = Math.Max(1, channels);
        var sampleBytes = bits / 8;
        // Two channels are halved into a mean. The divisor never goes above two.
        var mix = gain / Math.Min(per, 2);

        // A trailing partial frame is ignored here. ReadFrames carries it over.
        for (var o = 0; o + frameBytes <= buf.Length; o += frameBytes)
        {
            double sum = 0;
            for (var c = 0; c < per; c++)
            {
                var s = buf[(o + (c * sampleBytes))..];
                sum += isFloat
                    ? BitConverter.ToSingle(s)
                    : bits == 32 ? BitConverter.ToInt32(s) / 2147483648.0
                                 : BitConverter.ToInt16(s) / 32768.0;
            }

            ring[pos] = (float)(sum * mix);
            // Wraps, overwriting the oldest sample.
            pos = (pos + 1) % ring.Length;
        }

        return pos;
    }

    /// <summary>Whether a monitor reader is running, read under the lock.</summary>
    private bool Running
    {
        get
        {
            lock (_gate)
            {
                return _parec != null;
            }
        }
    }

    private static string RunPactl(IReadOnlyList<string> args)
    {
        var pactl = Sh.Which("pactl");
        if (pactl is null)
        {
            return null;
        }

        var psi = new ProcessStartInfo(pactl);
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }
        // Keeps pactl's field labels untranslated, since they are looked up by their English
        // names.
        psi.Environment["LC_ALL"] = "C";

        try
        {
            // Blocks the caller for at most the 2 s timeout. A missing pactl, a nonzero exit or
            // any exception reads as null.
            var result = Task.Run(() => ToolProcess.RunAsync(psi, TimeSpan.FromSeconds(2), CancellationToken.None))
                .GetAwaiter().GetResult();
            return result.ExitCode == 0 ? result.Output : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The default output and its monitor source. Null means the server is not PipeWire, there is no
    /// default output, or no source is its monitor. The card renders that as a flat row.
    /// </summary>
    internal static (string Sink, string Monitor)? DefaultMonitor(
        Func<IReadOnlyList<string>, string> pactl)
    {
        var info = pactl(["info"]);
        // Only PipeWire is read. Anything else, or no default output, means there is no monitor.
        var defaultName = PulseDeckAudio.OnPipeWire(info) ? PulseDeckAudio.Defaults(info).Sink : null;
        if (defaultName is not { Length: > 0 })
        {
            return null;
        }

        var sources = pactl(["list", "sources"]);
        if (sources is null)
        {
            return null;
        }

        foreach (var b in PulseDeckAudio.Parse(sources))
        {
            // Matched on the sink's name, taken from the same pactl info call.
            if (b.Field("Monitor of Sink") != defaultName)
            {
                continue;
            }

            // Through the monitor's own name rather than "<sink>.monitor".
            var name = b.Field("Name");
            if (name is { Length: > 0 })
            {
                return (defaultName, name);
            }
        }

        return null;
    }
    /// <summary>
    /// How parec is launched: the default output's monitor at 48 kHz, as stereo 16-bit little
    /// endian, which is what <see cref="ReadFrames"/> expects. The monitor is named directly rather
    /// than with @DEFAULT_MONITOR@, so a change of the default output has to be noticed and the
    /// reader restarted, rather than the stream silently moving to the new output.
    /// </summary>
    internal static IReadOnlyList<string> ParecArgs(string monitor) =>
    [
        "--raw", "--format=s16le", $"--rate={LinuxRate}", "--channels=2",
        "--latency-msec=20", "--client-name=ZenreNo", "--stream-name=ZenreNo spectrum",
        // The stream stays on this monitor rather than being moved elsewhere when it goes away.
        "--property=node.dont-reconnect=true", "--property=node.dont-fallback=true",
        "--device=" + monitor,
    ];
    /// <summary>How often, in seconds, the running reader checks whether the default output has
    /// changed. A changed default output restarts the reader.</summary>
    internal const int SinkCheckSeconds = 3;

    /// <summary>
    /// Real parec, or null where there is none.
    ///
    /// Also used by the range tests, which launch it against a pactl seam so the reader and the
    /// ring both run and the frame an asker receives is a real one rather than a flat row.
    /// </summary>
    internal static Process StartParecFor(IReadOnlyList<string> args) => RunParec(args);

    /// <summary>Starts parec in a neutral working directory, with its output and stderr
    /// redirected, or returns null where there is no parec.</summary>
    private static Process RunParec(IReadOnlyList<string> args)
    {
        var parec = Sh.Which("parec");
        if (parec is null)
        {
            return null;
        }

        var psi = new ProcessStartInfo(parec)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            WorkingDirectory = AppPaths.NeutralCwd,
        };
        foreach (var arg in args)
        {
            psi.ArgumentList.Add(arg);
        }

        return Process.Start(psi);
    }

    /// <summary>True only on Linux with the levels setting on the Controls screen turned on.</summary>
    private bool LinuxAllowed() => OperatingSystem.IsLinux() && _configs.Get().Controls.LinuxLevels;

    /// <summary>
    /// Never changes the default and restores nothing: it reads one monitor, and when that fails
    /// it logs once and waits before trying again.
    /// </summary>
    private void Start()
    {
        (string Sink, string Monitor)? def = null;
        Exception failure = null;
        lock (_gate)
        {
            // Already running, disposed, mid-probe or still waiting out a failure: nothing to do.
            if (_parec != null || _disposed || _starting || Now < _retryAt)
            {
                return;
            }
            if (!LinuxAllowed())
            {
                _log.LogDebug("spectrum: on Linux it needs Show sound levels on Linux");
                return;
            }

            // Marks a probe in flight, so requests arriving while the lock is released below do
            // not start a second probe.
            _starting = true;
        }

        // The question goes to the daemon outside the lock, which the reader thread and the timer
        // share too.
        try
        {
            def = DefaultMonitor(Pactl);
        }
        catch (Exception ex)
        {
            failure = ex;
        }

        lock (_gate)
        {
            _starting = false;

            try
            {
                if (failure is not null)
                {
                    // Rethrown so a failed probe takes the same log-once-and-wait path as a failed
                    // start.
                    throw failure;
                }

                if (def is null)
                {
                    // Everything here falls back to a flat row rather than an error: a sink with no monitor
                    // or no PipeWire is not a fault the viewer did anything about.
                    if (!_failing)
                    {
                        _log.LogInformation("spectrum: no output to read (it needs PipeWire and a default output with a monitor)");
                    }
                    _failing = true;
                    _retryAt = Now + KeepMs;
                    return;
                }

                // Rechecked because the probe ran without the lock: something that closed, or something
                // else that started, or a second request while the first was being spawned, must not end
                // up holding two reads at once.
                if (_parec != null || _disposed || Now >= Interlocked.Read(in _wantedUntil)
                    || !LinuxAllowed() || !Shown())
                {
                    return;
                }

                var parec = StartParec(ParecArgs(def.Value.Monitor));
                if (parec is null)
                {
                    if (!_failing)
                    {
                        _log.LogWarning("spectrum: parec could not start");
                    }
                    _failing = true;
                    _retryAt = Now + KeepMs;
                    return;
                }
                _parec = parec;
                _sink = def.Value.Sink;
                _startedAt = Now;

                // Stderr is drained so a full pipe cannot stall parec. Its text is not used.
                _ = parec.StandardError.ReadToEndAsync();

                try
                {
                    StartReader(() => Read(parec));
                    // 1000 / Fps is 33 ms in integer division, a little over 30 ticks a second.
                    // The first tick runs at once.
                    _timer = new Timer(_ => Tick(), null, 0, 1000 / Fps);
                }
                catch
                {
                    // Stops the parec that was just stored, then lets the outer catch log it and
                    // set the retry time.
                    StopLocked();
                    throw;
                }
                // _failing keeps a run of failures to one log line. It clears only after a start
                // succeeds.
                _failing = false;

                _log.LogInformation("spectrum: capture started ({Rate} Hz, the default output's monitor)", LinuxRate);
            }
            catch (Exception error)
            {
                if (!_failing)
                {
                    _log.LogWarning("spectrum: cannot capture the output: {Msg}", error.Message);
                }
                _failing = true;
                _retryAt = Now + KeepMs;
            }
        }
    }
    internal Action<ThreadStart> StartReader
    {
        get; init;
    }

    /// <summary>
    /// Reads parec's output until it ends. A reader that ends within two seconds of starting holds
    /// off the next start for <see cref="KeepMs"/>, so a machine where parec cannot run does not
    /// relaunch it on every request.
    /// </summary>
    private void Read(Process parec)
    {
        try
        {
            ReadFrames(parec.StandardOutput.BaseStream);
        }
        catch
        {
            // A broken pipe when the reader is stopped is the expected end of this reader.
        }

        lock (_gate)
        {
            // Only the reader of the current parec stops it. A reader whose parec was already
            // replaced by a restart must not stop the new one.
            if (ReferenceEquals(_parec, parec))
            {
                // A parec that ends within 2000 ms of starting pushes the next start back by
                // KeepMs.
                if (Now - _startedAt < 2000)
                {
                    _retryAt = Now + KeepMs;
                }
                StopLocked();
            }
        }
    }

    // Reads stereo 16-bit frames into the ring. A partial frame at the end of a read is carried
    // over to the next one.
    internal void ReadFrames(Stream stream)
    {
        // 3840 bytes is 960 stereo 16-bit frames, 20 ms at 48 kHz, matching the latency parec is
        // asked for.
        var buf = new byte[3840];
        var filled = 0;
        int read;
        while ((read = stream.Read(buf, filled, buf.Length - filled)) > 0)
        {
            var total = filled + read;
            // Only whole 4-byte frames go to the ring. A read ending at 3842 bytes downmixes 3840
            // and carries 2.
            var valid = total - (total % 4);
            if (valid > 0)
            {
                lock (_ring)
                {
                    _ringPos = Downmix(buf.AsSpan(0, valid), 2, 16, false, 4, 1, _ring, _ringPos);
                }
                Interlocked.Exchange(ref _lastAudio, Now);
            }

            filled = total - valid;
            if (filled > 0)
            {
                // The carried bytes move to the front, so the next read completes the frame.
                buf.AsSpan(valid, filled).CopyTo(buf);
            }
        }
    }

    /// <summary>
    /// The newest <paramref name="count"/> mono samples off the ring, as a copy for the analyser to
    /// read while the reader keeps writing.
    /// </summary>
    internal float[] RingSnapshot(int count)
    {
        int start;
        lock (_ring)
        {
            // count must not exceed the ring's 4096. The start is the newest sample minus count,
            // taken modulo the ring length.
            start = (_ringPos - count + _ring.Length) % _ring.Length;
            return Enumerable.Range(0, count).Select(i => _ring[(start + i) % _ring.Length]).ToArray();
        }
    }

    /// <summary>One timer tick. It stops the reader when nothing wants the levels and restarts it
    /// when the default output has changed. Otherwise it analyses the newest window of the ring.
    /// A tick is skipped while the previous one is still running.</summary>
    private void Tick()
    {
        // Timer callbacks can overlap when a tick blocks, for instance on the pactl call below.
        // The second one returns at once.
        if (Interlocked.Exchange(ref _ticking, 1) == 1)
        {
            return;
        }

        try
        {
            // Whether the widget is still shown is checked once a second, and the default output
            // every SinkCheckSeconds.
            var n = ++_tickCount;
            var secondTick = n % Fps == 0;
            if (Now >= Interlocked.Read(in _wantedUntil) || (secondTick && (!Shown() || !LinuxAllowed())))
            {
                Stop("no visualizer on screen");
                return;
            }

            if (n % (SinkCheckSeconds * Fps) == 0)
            {
                var sink = Pactl(["get-default-sink"])?.Trim();
                if (sink is { Length: > 0 } && sink != _sink)
                {
                    Stop("default output changed");
                    // Stop disposes the timer whose callback this is. Start sets up a new one, and
                    // only if the levels are still wanted.
                    Start();
                    return;
                }
            }

            // After 250 ms with no audio the row drops to zeros rather than repeating the last
            // window. Zeros differ from null, which means no reader.
            if (Now - Interlocked.Read(in _lastAudio) > 250)
            {
                _frame = new int[Bands];
                return;
            }

            // The window is taken under the same lock the reader writes under, which keeps it from
            // being cut across the seam where the ring wraps.
            lock (_ring)
            {
                // The newest FftSize samples. With _ringPos at 100 the window starts at 2148 and
                // wraps past the end.
                var start = (_ringPos - FftSize + _ring.Length) % _ring.Length;
                for (var i = 0; i < FftSize; i++)
                {
                    _last[i] = _ring[(start + i) % _ring.Length];
                }
            }
            // A new array each tick, published through the volatile field, so a caller of Frame
            // never sees a row half written.
            _frame = Analyze(_last, LinuxRate);
        }
        catch (Exception ex)
        {
            _log.LogDebug("spectrum: {Msg}", ex.Message);
        }
        finally
        {
            Interlocked.Exchange(ref _ticking, 0);
        }
    }

    private void Stop(string why = "no visualizer on screen")
    {
        bool was;
        lock (_gate)
        {
            was = _parec is not null;
            StopLocked();
        }

        if (was)
        {
            _log.LogInformation("spectrum: capture stopped ({Why})", why);
        }
    }
    private void StopLocked()
    {
        var parec = _parec;
        _parec = null;
        _timer?.Dispose();
        _timer = null;
        // Null tells callers there is no reader, which the widget shows as a flat row.
        _frame = null;
        if (parec is null)
        {
            return;
        }

        try
        {
            // HasExited and Kill can race with parec ending by itself, so errors from either are
            // swallowed.
            if (!parec.HasExited)
            {
                parec.Kill();
            }
        }
        catch
        {
        }
        parec.Dispose();

        // Killing parec ends the reader's stream, which Read's catch above expects.
    }
    public void Dispose()
    {
        lock (_gate)
        {
            // Set under the lock, so a Start between its probe and its recheck sees it and does
            // not spawn a reader.
            _disposed = true;
        }
        Stop("the agent is stopping");
    }
}
