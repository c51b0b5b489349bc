using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

// Volume + mute of the machine's default output device, on whichever audio service it
// runs (macOS through MacAudioProbe with an osascript fallback; Linux PipeWire/wpctl with
// a PulseAudio/pactl fallback). Readings are cached so frequent polls do not spawn a
// process every time.
public sealed partial class AudioControl
{
    // Cache window for a normal reading.
    private const int MaxAgeMs = 900;
    // Cache window for a reading whose output cannot be controlled (when slow reads are
    // enabled): such a level rarely moves, so it is re-read less often.
    private const int SlowReadMaxAgeMs = 10_000;

    // Failure backoff ceiling: starts at SlowReadMaxAgeMs, doubles per consecutive
    // failed read (20 s, 40 s, ...), capped here.
    private const long FailedReadCapMs = 5 * 60 * 1000;

    // Timeout for a single volume or mute write command.
    private const int SetTimeoutMs = 8_000;

    private readonly Func<int, int?>? _set;          // test seams; null = the real system calls
    private readonly Func<bool>? _toggleMute;

    // Uncontrollable or failing reads re-run at SlowReadMaxAgeMs / the failure backoff
    // instead of MaxAgeMs.
    private readonly bool _slowReadsForUncontrollable;

    // Which output the cache describes; a different output resets the cache.
    private readonly Func<uint?>? _outputId;

    /// <summary>
    /// -1 means no background read is running; otherwise it holds the generation that read started
    /// under.
    /// </summary>
    private long _refreshingGen = -1;

    private uint? _lastOutput;
    private int _failures;

    private readonly Func<AudioSnapshot?> _read;
    private readonly Lock _lock = new();
    private readonly object _controlGate = new();    // serializes OUR mixer writes (not the reads)
    private AudioSnapshot? _cached;
    /// <summary>
    /// Zero means no valid reading window, so the next Snapshot or Current reads again.
    /// </summary>
    private long _at;
    private long _gen; // bumps on every .Remember: an older in-flight read may not overwrite it

    // Reads complete out of order: a slower read that started earlier must not land
    // after a newer one and overwrite it.
    private long _seq;
    /// <summary>
    /// Ticket of the last stored read; only a higher ticket may overwrite it.
    /// </summary>
    private long _written;

    internal AudioControl(
        Func<AudioSnapshot?> read,
        Func<int, int?>? set = null,
        Func<bool>? toggleMute = null,
        bool slowReadsForUncontrollable = false,
        Func<uint?>? outputId = null)
    {
        _read = read;
        _set = set;
        _toggleMute = toggleMute;
        _slowReadsForUncontrollable = slowReadsForUncontrollable;
        _outputId = outputId;
    }

    // The system's own output: on macOS an output that can't be controlled is re-read slowly,
    // and a change of the selected output resets the cache.
    public AudioControl()
        : this(Read, slowReadsForUncontrollable: OperatingSystem.IsMacOS(),
            outputId: OperatingSystem.IsMacOS() ? () => MacAudioProbe.SelectedOutput()?.Id : null)
    {
    }

    // Exponential failure backoff: SlowReadMaxAgeMs doubling per consecutive failure,
    // capped at FailedReadCapMs.
    internal static long FailedReadMaxAgeMs(int failures) =>
        Math.Min((long)SlowReadMaxAgeMs << Math.Clamp(failures - 1, 0, 16), FailedReadCapMs);

    internal bool Refreshing
    {
        get { lock (_lock) return _refreshingGen != -1; }
    }

    // Non-blocking by design: returns the cached reading at once and, once it is stale,
    // starts a background read that refreshes it.
    public AudioSnapshot? Snapshot()
    {
        // The output id is fetched outside the lock, so a slow probe does not block other callers.
        var output = _outputId?.Invoke();
        long gen, ticket = 0;
        AudioSnapshot? s;
        bool refresh = false;
        lock (_lock)
        {
            // Checked on every call, not only when a read happens to run: a device
            // change served from the fresh cache would otherwise go undetected.
            if (output != _lastOutput)
            {
                // A different output resets the window and the failure backoff and bumps
                // the generation, so reads still in flight for the old output are dropped.
                _lastOutput = output;
                _failures = 0;
                _at = 0;
                ++_gen;
            }
            s = _cached;
            gen = _gen;
            // A controllable reading expires after 900 ms and a cached uncontrollable one after 10
            // s. With no reading, the failure backoff applies.
            long maxAge = _slowReadsForUncontrollable && (s is null || !s.CanControl)
                ? (s is not null ? SlowReadMaxAgeMs
                : FailedReadMaxAgeMs(_failures))
                : MaxAgeMs;
            // At most one background read per generation; after a generation bump a new read may
            // start while the old one is still running.
            if ((_at == 0 || Environment.TickCount64 - _at >= maxAge) && _refreshingGen != gen)
            {
                _refreshingGen = gen;
                // Ticket and generation are taken under one lock so Store can order and retire
                // this read.
                ticket = ++_seq;
                refresh = true;
            }
        }

        if (refresh)
        {
            Task.Run(() =>
            {
                // A read that throws stores nothing, so neither _at nor _failures moves and the
                // next poll tries again at once.
                try { Store(ticket, gen, _read()); }
                catch { /* keep the previous snapshot; the next poll retries */ }
                finally
                {
                    // Only this generation's flag is cleared, so a newer generation's running read
                    // stays marked.
                    lock (_lock)
                        if (_refreshingGen == gen) _refreshingGen = -1;
                }
            });
        }
        // Returns the previous reading, null until the first read has landed.
        return s;
    }

    // Fresh read, memoized for the same refresh window.
    public AudioSnapshot? Current()
    {
        // Uses MaxAgeMs regardless of slow-read mode and does not check for an output change.
        lock (_lock)
            if (_at != 0 && Environment.TickCount64 - _at < MaxAgeMs) return _cached;
        var (ticket, gen) = BeginRead();
        var fresh = _read();
        Store(ticket, gen, fresh);
        // The caller gets its own reading even when Store drops it as outdated.
        return fresh;
    }

    // A read's order ticket and the cache generation it started under, taken together so a
    // Remember that lands mid-read retires the whole read.
    private (long Ticket, long Gen) BeginRead()
    {
        lock (_lock) return (++_seq, _gen);
    }

    private void Store(long ticket, long gen, AudioSnapshot? s)
    {
        bool outputChanged;
        lock (_lock)
        {
            // A read from an older generation, or one overtaken by a newer read, loses.
            if (_gen != gen || ticket <= _written) return;
            // A change is signalled only between two real readings; a first reading or a null
            // never signals.
            outputChanged = _cached is not null && s is not null
                && (_cached.Volume != s.Volume || _cached.Muted != s.Muted);
            _written = ticket;
            _cached = s;
            _at = Environment.TickCount64;
            // A null read deepens the failure backoff; a successful one resets it.
            _failures = s is null ? _failures + 1 : 0;
        }
        // Signalled outside the lock.
        if (outputChanged) StateSignal.Poke(); // a level or mute change is signalled right away
    }

    // Sets the default output's volume. Returns whether the write was acknowledged.
    public bool SetVolume(int level)
    {
        // On macOS a write is attempted only when the output is known to be controllable.
        if (OperatingSystem.IsMacOS() && !CanControlNow()) return false;

        // A Step from 98 by +5 writes 100.
        level = Math.Clamp(level, 0, 100);
        // Held across the whole write and cache update, so concurrent writes do not interleave.
        lock (_controlGate)
        {
        int? committed = _set is not null ? _set(level) : SetOnThisSystem(level);
        var before = KnownReading();
        // Under a test seam the set is treated as clearing the mute.
        if (committed is { } volume && MutedAfterSet(_set is not null || ClearsMute(level), before) is {} muted)
        {
            Remember(new AudioSnapshot(volume, muted, true));
        }
        else
        {
            // Failed write or unknown mute state: drop the window so the next read
            // fetches the real level.
            Invalidate();
        }
        return committed is not null;
        }
    }

    // The mute state after a successful set: cleared when the set unmutes, otherwise the
    // previous reading's (null when unknown).
    internal static bool? MutedAfterSet(bool clearsMute, AudioSnapshot? before) =>
        clearsMute ? false : before?.Muted;

    // A set clears the mute on macOS, and on PipeWire for any audible level.
    private static bool ClearsMute(int level) =>
        OperatingSystem.IsMacOS() || (Sh.Which("wpctl") is not null && level > 0);

    // null = the audio service did not accept the write; otherwise the level written.
    private static int? SetOnThisSystem(int level)
    {
        if (OperatingSystem.IsMacOS())
        {
            // The native path's own returned level is passed on, not necessarily `level`.
            var native = MacAudioProbe.SetVolume(level);
            if (native is not null) return native;
            // The native path refused: fall back to osascript.
            return Sh.RunWithTimeout(SetTimeoutMs, "osascript", "-e",
                $"set volume output volume {level} without output muted") is not null ? level : null;
        }
        // On PipeWire an audible level also unmutes the sink; level 0 leaves the mute as is.
        var ok = Sh.Which("wpctl") is not null
            ? Sh.RunWithTimeout(SetTimeoutMs, "wpctl", "set-volume", "@DEFAULT_AUDIO_SINK@",
                (level / 100.0).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)) is not null
                && (level == 0 || Sh.RunWithTimeout(SetTimeoutMs, "wpctl",
                    "set-mute", "@DEFAULT_AUDIO_SINK@", "0") is not null)
            : Sh.RunWithTimeout(SetTimeoutMs, "pactl",
                "set-sink-volume", "@DEFAULT_SINK@", $"{level}%") is not null;
        return ok ? level : null;
    }

    // True when the cached reading says controllable; otherwise a fresh read decides.
    private bool CanControlNow()
    {
        AudioSnapshot? known;
        lock (_lock) known = _cached;
        // A cached uncontrollable or missing reading triggers a blocking read.
        return known is { CanControl: true } || Current() is { CanControl: true };
    }

    // The cached reading without forcing a read; null when there is none.
    internal AudioSnapshot? KnownReading()
    {
        lock (_lock) return _at != 0 ? _cached : null;
    }

    // Adopt a freshly written reading directly and open its refresh window. The generation
    // bump retires any read still in flight, so it cannot overwrite this reading.
    private void Remember(AudioSnapshot s)
    {
        lock (_lock) { _cached = s; _at = Environment.TickCount64; _gen++; }
    }

    // Nudges the level by a signed amount (positive = up). False on failure or when the
    // current level is unknown.
    public bool Step(int delta)
    {
        // Out-of-range sums are clamped by SetVolume.
        return Current() is { } s && SetVolume(s.Volume + delta);
    }

    // Toggles the output's mute. On macOS a not controllable (or unreadable) output
    // refuses without writing.
    public bool ToggleMute()
    {
        if (OperatingSystem.IsMacOS() && Current() is not { CanControl: true }) return false;
        lock (_controlGate)
        {
            var before = KnownReading();
            // The seam replaces the system toggle when it is set.
            var toggled = _toggleMute?.Invoke() ?? ToggleOnThisSystem();
            lock (_lock)
            {
                // The cached reading is flipped only while it is still the one taken before
                // the toggle; otherwise it is dropped and the next read fetches the real state.
                if (toggled && before is not null && _at != 0 && ReferenceEquals(_cached, before))
                    Remember(before with { Muted = !before.Muted });
                else
                    Invalidate();
            }
            return toggled;
        }
    }

    // Drops the read window; the generation bump retires reads still in flight.
    private void Invalidate()
    {
        lock (_lock) { _at = 0; _gen++; }
    }

    // Flips the mute of the default output with the platform's own tools.
    private static bool ToggleOnThisSystem()
    {
        if (!OperatingSystem.IsMacOS())
            return (Sh.Which("wpctl") is not null
                    ? Sh.Run("wpctl", "set-mute", "@DEFAULT_AUDIO_SINK@", "toggle")
                    : Sh.Run("pactl", "set-sink-mute", "@DEFAULT_SINK@", "toggle")) is not null;
        return MacAudioProbe.ToggleMute() ||
            Sh.RunWithTimeout(SetTimeoutMs, "osascript",
                "-e", "set volume output muted (not (output muted of (get volume settings)))") is not null;
    }

    // Reads the default output's volume and mute on this system; null when nothing answers.
    private static AudioSnapshot? Read()
    {
        if (OperatingSystem.IsMacOS())
        {
            var selected = MacAudioProbe.SelectedOutput();
            // The native reading is used only when volume and mute are both known and the device
            // is controllable.
            if (selected is { } output && output.Volume is { } current && output.Muted is { } isMuted
                && MacAudioProbe.CanControl(output.Id))
                return new AudioSnapshot(current, isMuted, true);

            // Expected output is "volume,muted", for example "50,false".
            var reply = Sh.Run("osascript", "-e",
                """
                set v to get volume settings
                return ((output volume of v) as string) & "," & ((output muted of v) as string)
                """)?.Trim();
            var parts = reply?.Split(',');
            if (parts is { Length: 2 } && int.TryParse(parts[0], out var volume)
                && bool.TryParse(parts[1], out var replyMuted))
                return new AudioSnapshot(volume, replyMuted,
                    selected is { } hardware && MacAudioProbe.CanControl(hardware.Id));

            // Last resort: the selected device's own level, or the display's volume, reported
            // as not controllable.
            if (selected is not { } blind) return null;
            // A missing mute flag is reported as not muted.
            var level = blind.Volume ?? MacAudioProbe.DisplayVolume(blind.Id, blind.Name);
            return level is { } deviceVolume
                ? new AudioSnapshot(deviceVolume, blind.Muted.GetValueOrDefault(), false)
                : null;
        }

        // PipeWire's native report (not PulseAudio emulation): "Volume: 0.50", plus "[MUTED]"
        // when the mute flag is set.
        if (Sh.Which("wpctl") is not null)
        {
            // For "Volume: 0.37 [MUTED]" this yields 37 and muted.
            var wp = WpctlRe().Match(Sh.Run("wpctl", "get-volume", "@DEFAULT_AUDIO_SINK@") ?? "");
            if (wp.Success)
                return new AudioSnapshot((int)Math.Round(double.Parse(wp.Groups[1].Value,
                    System.Globalization.CultureInfo.InvariantCulture) * 100), wp.Groups[2].Success, true);
        }

        // The first "N%" in the output is the level taken.
        var m = PercentRe().Match(Sh.Run("pactl", "get-sink-volume", "@DEFAULT_SINK@") ?? "");
        if (!m.Success) return null;
        // Any "yes" in the mute output counts as muted; no output counts as unmuted.
        var muted = (Sh.Run("pactl", "get-sink-mute", "@DEFAULT_SINK@") ?? "").Contains("yes");
        return new AudioSnapshot(int.Parse(m.Groups[1].Value), muted, true);
    }

    // "Volume: 0.50" (+ optional " [MUTED]" from `wpctl get-volume`)
    [GeneratedRegex(@"Volume:\s*([\d.]+)(\s*\[MUTED\])?")] private static partial Regex WpctlRe();
    [GeneratedRegex(@"(\d+)%")] private static partial Regex PercentRe();
}
