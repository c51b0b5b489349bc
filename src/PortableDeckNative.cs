namespace ZenreNo.Agent;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading.Channels;

/// <summary>The helm's native hands on Linux and macOS. Windows has its own - this is the rest of the platform matrix.</summary>
internal sealed class PortableDeckNative : IDeckNative, IDisposable
{
    private AudioControl _audio;
    private MediaMonitor _media;
    private Func<bool, (string Kind, string Executable)?>? _findPlayer;
    private PulseDeckAudio? _pulse;
    private KdeBrightness? _brightness;

    // Probing for the players launches a process per candidate, on every action-state request. A player install does not
    // appear or vanish mid-session, so an answer, including a miss, is good for 15s.
    private const long PlayerCacheTtlMs = 15_000;

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Process> _sounds = [];
    private (long At, (string Kind, string Executable)? Player)? _filePlayerCache, _streamPlayerCache;

    public PortableDeckNative(
        AudioControl audio,
        MediaMonitor media,
        Func<bool, (string Kind, string Executable)?>? findPlayer = null,
        PulseDeckAudio? pulse = null,
        KdeBrightness? brightness = null,
        Func<IReadOnlyList<string>, Capture?>? captureStarter = null)
    {
        _audio = audio;
        _media = media;
        _findPlayer = findPlayer;
        _pulse = pulse;
        _brightness = brightness;
        startCapture = captureStarter ?? StartParec;
    }

    /// <summary>
    /// A pulse backend that answered before but reads nothing now is reported as failing, rather
    /// than being hidden behind the coarser system snapshot.
    /// </summary>
    public DeckAudio Audio() =>
        _pulse?.Read()
        ?? (_pulse?.HasAnswered == true
            ? new DeckAudio(false, "The sound server did not answer (pactl)", [], [])
            : _audio.Snapshot() is not { } snapshot
                ? new DeckAudio(false, "Audio backend is unavailable", [], [])
                : new DeckAudio(true, null,
                    new[] { new DeckDevice("default", "System output", "output", true, snapshot.Volume, snapshot.Muted, 0, 1, snapshot.CanControl) },
                    Array.Empty<DeckSession>()));

    public bool? MicrophoneMuted(string id) =>
        (_pulse?.Read(true) ?? Audio()).Devices
        .FirstOrDefault(d => d.Id == id && d.Direction == "input")?.Muted;

    public bool Device(string id, int? volume, bool? muted, int? channel = null)
    {
        // Only a "default" id while pulse has never answered and reads nothing falls through to
        // the system-wide control; any other id goes to pulse.
        if (_pulse is not null && (id != "default" || _pulse.Read() is not null || _pulse.HasAnswered)) return _pulse.Device(id, volume, muted, channel);
        AudioSnapshot? before;
        // The fallback knows only the single "default" output, with no per-channel control.
        if (id != "default" || channel is not null || (before = _audio.Current()) is not { CanControl: true }) return false;
        if (volume is { } value && !_audio.SetVolume(value)) return false;
        // `before.Muted` was read before the volume change, and the mute is toggled only when it
        // differs from the wanted state. For example, wanted true and before false toggles, while
        // wanted true and before true leaves it as is.
        return muted is not { } wanted || wanted == before.Muted || _audio.ToggleMute();
    }

    public bool Session(string id, int? volume, bool? muted) => _pulse?.Session(id, volume, muted) == true;
    public bool DefaultDevice(string id, int? role = null) => _pulse?.DefaultDevice(id, role) == true;

    public bool CanRouteApplications => _pulse is not null && (_pulse.HasAnswered || _pulse.Read() is not null);

    public int? RouteApplication(string application, string deviceId, CancellationToken ct = default) =>
        _pulse?.Route(application, deviceId, ct);

    public IReadOnlyList<DeckMonitor> Monitors() => _brightness?.List() ?? [];
    public bool Brightness(string id, int value) => _brightness?.Set(id, value) == true;

    public IReadOnlyList<DeckItem> PowerPlans() => [];

    public Task<bool> PlatformAction(string kind, string target, string argument, int value, CancellationToken ct) =>
        Task.FromResult(false);

    public Task<IReadOnlyList<DeckMedia>> Media(CancellationToken ct) =>
        Task.FromResult(_media.Snapshot() is not { } s
            ? (IReadOnlyList<DeckMedia>)Array.Empty<DeckMedia>()
            : new[] { new DeckMedia("current", s.App, s.Title, s.Playing, s.PosMs, s.DurMs, s.CanSeek, false, false, false, "None") });

    public Task<bool> MediaAction(string id, string action, long value, CancellationToken ct) =>
        id != "current"
            ? Task.FromResult(false)
            : action switch
            {
                "pause" => _media.PauseAsync(),
                _ => _media.Control(action, value),
            };

    // Not "start": browsers announce a dormant media session on load, which would start audio nobody played.
    public Task<bool> PauseCurrentMedia(CancellationToken ct) => _media.PauseAsync();

    public event Action<string>? SoundStopped;

    public string? ActionState(DeckAction action)
    {
        // A null state means the action is not a sound or radio, or no player is installed for it.
        if (action.Kind is not ("sound" or "radio") || ResolvePlayer(action.Kind == "radio") is null) return null;
        // The lock covers `_sounds`, which a player can fall out of at any moment.
        lock (_gate) return _sounds.ContainsKey(action.Id) ? "Playing" : "Stopped";
    }

    public void Play(string id, string file, string device, int volume)
    {
        if (string.IsNullOrWhiteSpace(file)) throw new ArgumentException("Playback target is empty", nameof(file));
        // Only http and https count as streams; any other URI goes through the file check below.
        var isUrl = Uri.TryCreate(file, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https";
        if (!isUrl)
        {
            if (!File.Exists(file)) throw new FileNotFoundException("Sound file not found", file);
            // The player runs with `AppPaths.NeutralCwd` as its working directory, so a relative
            // path would resolve against that directory rather than ours.
            file = Path.GetFullPath(file);
        }
        var player = ResolvePlayer(isUrl) ?? throw new NotSupportedException("Install ffplay, mpv, or vlc for audio playback");
        var clamped = Math.Clamp(volume, 0, 100);
        // Starting a sound first reaps any previous instance of that id. A player's exit arrives on a thread-pool thread,
        // and the guard there is `_sounds[id] == process` - so a reaped player finds a different process and leaves it be.
        var info = BuildStartInfo(player.Kind, player.Executable, file, clamped, OutputSink(device));
        lock (_gate)
        {
            StopSoundLocked(id);
            var process = new Process { StartInfo = info, EnableRaisingEvents = true };
            // A player that runs out on its own is dropped from the table, so the surface can show it stopped
            process.Exited += (_, _) => Task.Run(() =>
            {
                var stopped = false;
                lock (_gate)
                {
                    // Reference equality: a replacement started under the same id must not be
                    // stopped by the old player's exit.
                    if (_sounds.TryGetValue(id, out var held) && held == process) { StopSoundLocked(id); stopped = true; }
                }
                // Outside the lock, or a host reaction could call back in while we hold it.
                if (stopped) SoundStopped?.Invoke(id);
            });
            try
            {
                if (!process.Start()) { process.Dispose(); throw new IOException("Could not start audio player"); }
            }
            catch
            {
                // Rethrown, but the Process still holds its stream pipes and an exit registration - nothing else would ever
                // release them.
                process.Dispose();
                throw;
            }
            // Nobody reads the players' output, and left undrained it blocks a player on a write once the pipe buffer fills.
            _ = DrainPipeAsync(process.StandardOutput.BaseStream);
            _ = DrainPipeAsync(process.StandardError.BaseStream);
            // The exit handler takes `_gate` before looking the id up, and this lock is held until
            // here, so even a player that exits at once is already in the table when the handler
            // checks it.
            _sounds[id] = process;
        }
    }

    public void StopSound(string? id)
    {
        lock (_gate) StopSoundLocked(id);
    }

    private void StopSoundLocked(string? id)
    {
        // The keys are copied first because the loop removes from the dictionary. A null id stops
        // every sound.
        foreach (var key in _sounds.Keys.Where(k => id is null || k == id).ToArray())
        {
            var process = _sounds[key];
            _sounds.Remove(key);
            // The player can exit between the check and the kill, so a failure here is ignored.
            // `true` kills the whole process tree.
            try { if (!process.HasExited) process.Kill(true); } catch { }
            process.Dispose();
        }
    }

    // A player's presence does not change mid-session, so the answer stands on a TTL.
    private (string Kind, string Executable)? ResolvePlayer(bool isStream)
    {
        // An injected finder bypasses the cache entirely.
        if (_findPlayer is not null) return _findPlayer(isStream);
        // The probe runs inside the lock, so concurrent callers wait for one probe instead of each
        // launching processes. A miss is cached like a hit.
        var now = Environment.TickCount64;
        lock (_gate)
        {
            var cached = isStream ? _streamPlayerCache : _filePlayerCache;
            // With the 15s TTL, an entry stamped at 1000 serves until 15999, and a call at 16000
            // probes again.
            if (cached is { } c && now - c.At < PlayerCacheTtlMs) return c.Player;
            var fresh = FindInstalledPlayer(isStream);
            if (isStream) _streamPlayerCache = (now, fresh); else _filePlayerCache = (now, fresh);
            return fresh;
        }
    }

    // A URL needs a player with a stream stack; afplay only understands local files.
    private static (string Kind, string Executable)? FindInstalledPlayer(bool isStream)
    {
        foreach (var kind in new[] { "ffplay", "mpv", "cvlc", "vlc" })
            if (ToolProcess.Find(kind) is { } exe) return (kind, exe);
        // afplay is a last resort for local files, and only on macOS.
        return !isStream && OperatingSystem.IsMacOS() && ToolProcess.Find("afplay") is { } afplay ? ("afplay", afplay) : null;
    }

    /// <summary>The sink a sound should be pinned to, or null for the system default.</summary>
    internal string? OutputSink(string? device) =>
        string.IsNullOrWhiteSpace(device) || _pulse?.Read() is not { } d || !d.Devices.Any(x => x.Id == device && x.Direction == "output")
            ? null
            : device;

    // Every player but afplay is pinned to the sink through PULSE_SINK; mpv and vlc also name it in their arguments.
    internal static ProcessStartInfo BuildStartInfo(string kind, string executable, string target, int volume, string? sink = null)
    {
        // Clamped again because this method is also callable without going through `Play`.
        var v = Math.Clamp(volume, 0, 100);
        var info = new ProcessStartInfo(executable) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppPaths.NeutralCwd };
        // The default arm covers both cvlc and vlc. afplay and vlc take a 0 to 1 scale, so 55
        // becomes "0.55" and 100 becomes "1".
        var args = kind switch
        {
            "ffplay" => new[] { "-nodisp", "-autoexit", "-vn", "-sn", "-loglevel", "error", "-volume", v.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", target },
            "mpv" => (IReadOnlyList<string>)[.. new[] { "--no-config", "--no-terminal", "--no-video", "--really-quiet", "--volume=" + v.ToString(System.Globalization.CultureInfo.InvariantCulture) },
                .. sink is null ? (IReadOnlyList<string>)[] : ["--audio-device=pulse/" + sink],
                "--", target],
            "afplay" => new[] { "-v", (v / 100.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture), target },
            _ => (IReadOnlyList<string>)[.. new[] { "--intf", "dummy", "--no-one-instance", "--play-and-exit",
                    "--no-video", "--quiet", "--gain=" + (v / 100.0).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture) },
                .. sink is null ? (IReadOnlyList<string>)[] : ["--aout=pulse"], "--", target],
        };
        if (sink is not null && kind != "afplay") info.Environment["PULSE_SINK"] = sink;
        // Otherwise SDL may pick another audio driver, and PULSE_SINK would not apply.
        if (sink is not null && kind == "ffplay") info.Environment["SDL_AUDIODRIVER"] = "pulseaudio";
        foreach (var arg in args) info.ArgumentList.Add(arg);
        return info;
    }

    // The pipes just need emptying; the data itself is noise
    private static async Task DrainPipeAsync(Stream stream)
    {
        var buffer = new byte[2048];
        try { while (await stream.ReadAsync(buffer) > 0) { } }
        catch { /* the process has gone - nothing left to drain */ }
    }

    // No MIDI backend is built off Windows.
    public IReadOnlyList<DeckItem> MidiPorts() => [];
    public void Midi(int port, string message, int value) => throw new NotSupportedException("Native MIDI requires Windows");

    #region Listening

    internal sealed record Capture(Stream Output, Action Stop);

    /// <summary>A quantum is 7680 bytes, 40ms of audio; a silence marker goes out once at least 500ms passed without sound.</summary>
    internal const int ListenQueue = 12, ListenMaxAgeMs = 500, ListenRate = 48_000;

    /// <summary>
    /// Stamps and the staleness check both use this clock. The silence timer in the pump reads
    /// `Environment.TickCount64` directly.
    /// </summary>
    internal Func<long> ListenClock { get; init; } = () => Environment.TickCount64;

    // Process spawning sits behind this delegate so the bounded queue can be tested without parec on the machine.
    private readonly Func<IReadOnlyList<string>, Capture?> startCapture;

    // `node.dont-reconnect` matters: a recreated monitor is a different node under the same device name, and following
    // it would leave the capture sitting on a sink that no longer exists.
    internal static IReadOnlyList<string> ListenArgs(string monitor) =>
    [
        "--raw", "--format=s16le", $"--rate={ListenRate}", "--channels=2", "--latency-msec=40",
        "--client-name=ZenreNo", "--stream-name=ZenreNo listening",
        "--property=node.dont-reconnect=true", "--property=node.dont-fallback=true", "--device=" + monitor,
    ];

    /// <summary>
    /// Returns null when parec is missing or fails to start, and `Listen` then yields nothing.
    /// </summary>
    private static Capture? StartParec(IReadOnlyList<string> args)
    {
        if (Sh.Which("parec") is not { } exe) return null;
        var info = new ProcessStartInfo(exe) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = AppPaths.NeutralCwd };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        Process process;
        try { process = Process.Start(info)!; }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { return null; }
        if (process is null) return null;
        var output = process.StandardOutput.BaseStream;
        var errors = process.StandardError.BaseStream;
        // The continuation observes any fault so it is not left as an unobserved task exception.
        _ = errors.CopyToAsync(Stream.Null).ContinueWith(t => t.Exception, TaskScheduler.Default);
        return new Capture(output, () =>
        {
            try { if (!process.HasExited) process.Kill(); } catch { }
            try { output.Dispose(); } catch { }
            try { errors.Dispose(); } catch { }
            process.Dispose();
        });
    }

    public void WantLevels() => _pulse?.WantLevels();

    /// <summary>
    /// Without pulse, the levels are just the plain audio snapshot.
    /// </summary>
    public DeckAudio Levels() => _pulse is null ? Audio() : _pulse.LevelsNow();
    public void DropLevels() => _pulse?.DropLevels();

    // The system-audio tap. A background task pumps `parec` into a bounded queue and the iterator only pops. A slow
    // client fills the queue and the writer drops the oldest packet; the reader skips packets with sound that have gone stale.
    public async IAsyncEnumerable<DeckAudioPacket> Listen([EnumeratorCancellation] CancellationToken ct)
    {
        // With no default monitor, or no capture, the stream ends empty.
        if (_pulse?.DefaultMonitor() is not { } monitor || startCapture(ListenArgs(monitor.Item2)) is not { } capture) yield break;
        var stopped = 0;
        var stop = new Action(() =>
        {
            // Both the cancellation registration and the iterator's `finally` call this, and the
            // exchange makes `capture.Stop` run at most once.
            if (Interlocked.Exchange(ref stopped, 1) == 0) capture.Stop();
        });
        using var registration = ct.Register(stop);
        // 12 quanta hold about 480ms of audio. With DropOldest, `TryWrite` succeeds until the
        // writer completes, so the pump never waits on the reader.
        var queue = Channel.CreateBounded<(DeckAudioPacket Packet, long Stamp)>(new BoundedChannelOptions(ListenQueue)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true,
            SingleWriter = true,
        });
        // Started with `CancellationToken.None` so the pump always runs and its `finally` always
        // completes the writer, even when `ct` is already cancelled.
        var pump = Task.Run(PumpAsync, CancellationToken.None);

        async Task PumpAsync()
        {
            try
            {
                var sent = Environment.TickCount64;
                while (!ct.IsCancellationRequested)
                {
                    // Exactly one quantum: a pipe holds only what has been written, so filling the buffer waits for it.
                    var chunk = new byte[1920 * 4];
                    var length = 0;
                    while (length < chunk.Length)
                    {
                        var received = await capture.Output.ReadAsync(chunk.AsMemory(length), ct);
                        // End of stream ends the pump, and a partly filled quantum is discarded.
                        if (received <= 0) return;
                        length += received;
                    }
                    // An all-zero buffer is digital silence. `sent` records the last packet of
                    // either kind, so markers repeat only after a further 500ms without sound.
                    if (chunk.AsSpan().ContainsAnyExcept((byte)0))
                    {
                        sent = Environment.TickCount64;
                        queue.Writer.TryWrite((new DeckAudioPacket(ListenRate, 2, 16, "Pcm", Convert.ToBase64String(chunk)), ListenClock()));
                    }
                    else if (Environment.TickCount64 - sent > ListenMaxAgeMs)
                    {
                        // Silence is not sent quantum by quantum, but an empty packet still goes out now and then.
                        sent = Environment.TickCount64;
                        queue.Writer.TryWrite((new DeckAudioPacket(ListenRate, 2, 16, "Pcm", null), ListenClock()));
                    }
                }
            }
            catch (Exception ex) when (ex is OperationCanceledException or IOException or ObjectDisposedException) { /* capture ended, or the reader walked away */ }
            finally { queue.Writer.TryComplete(); }
        }

        try
        {
            await foreach (var (packet, stamp) in queue.Reader.ReadAllAsync(ct))
            {
                // Only packets carrying sound are dropped for age; a silence marker is delivered
                // however late it is. With a 500ms limit, a packet stamped at 1000 is skipped when
                // read at 1501.
                if (packet.Data is not null && ListenClock() - stamp > ListenMaxAgeMs) continue;
                yield return packet;
            }
        }
        finally
        {
            // Stopping the capture closes its stream, which ends a pump blocked in `ReadAsync`, so
            // awaiting the pump afterwards cannot hang on the pipe.
            stop();
            try { await pump; } catch { /* the capture is over either way */ }
        }
    }

    #endregion

    public void Dispose()
    {
        StopSound(null);
        _pulse?.Dispose();
    }
}
