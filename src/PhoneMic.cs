using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace ZenreNo.Agent;

/// <summary>
/// The phone as this computer's microphone: scrcpy's server runs on the phone with audio only,
/// its raw PCM comes back through an adb forward, passes the jitter buffer and is played into
/// the virtual cable's playback end (Windows), whose other end apps record from.
/// </summary>
public sealed class PhoneMic : BackgroundService
{
    readonly ConfigStore _config;
    readonly AdbReverse _adb;
    readonly ILogger<PhoneMic> _log;
    readonly PcmJitterBuffer _buffer = new();
    volatile string _state = "off";
    volatile string? _error;
    volatile string? _device;
    volatile bool _muted;

    public PhoneMic(ConfigStore config, AdbReverse adb, ILogger<PhoneMic> log)
    {
        _config = config;
        _adb = adb;
        _log = log;
        _muted = config.Get().PhoneMic.StartMuted;
        _buffer.Muted = _muted;
    }

    public bool Enabled => _config.Get().PhoneMic.Enabled;

    /// <summary>off, unsupported, waiting (no phone or no adb), starting, live or error.</summary>
    public string State => _state;

    public bool Muted => _muted;

    public void SetMuted(bool muted)
    {
        _muted = muted;
        _buffer.Muted = muted;
    }

    public void Toggle() => SetMuted(!_muted);

    /// <summary>The panel's view: null while the mic is off, so the push stays small.</summary>
    public object? PhoneState() => Enabled
        ? new { state = _state, muted = _muted, level = _buffer.HeldPeak }
        : null;

    public object Snapshot()
    {
        var c = _config.Get().PhoneMic;
        return new
        {
            enabled = c.Enabled,
            state = _state,
            muted = _muted,
            device = _device,
            endpoint = c.Endpoint,
            source = c.Source,
            error = _error,
            level = _buffer.HeldPeak,
            bufferedMs = _buffer.BufferedMs,
            underruns = _buffer.Underruns,
            droppedBytes = _buffer.DroppedBytes,
        };
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // An unsupported phone is not retried until the settings change.
        string? givenUp = null;
        while (!ct.IsCancellationRequested)
        {
            var c = _config.Get().PhoneMic;
            var key = Key(c);
            if (!c.Enabled) { Set("off", null); givenUp = null; }
            else if (!OperatingSystem.IsWindows()) Set("unsupported", "The phone mic needs Windows.");
            else if (givenUp != key)
            {
                try
                {
                    await RunAsync(c, key, ct);
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    return;
                }
                catch (PhoneMicUnsupportedException ex)
                {
                    givenUp = key;
                    Set("unsupported", ex.Message);
                    _log.LogWarning("phone mic: {Problem}", ex.Message);
                }
                catch (Exception ex)
                {
                    if (_error != ex.Message) _log.LogWarning("phone mic: {Problem}", ex.Message);
                    Set("error", ex.Message);
                }
                finally
                {
                    _buffer.Clear();
                    _device = null;
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
        }
    }

    /// <summary>The settings that need a new stream when they change.</summary>
    static string Key(PhoneMicConfig c) => $"{c.Enabled}|{c.Source}|{c.Endpoint}|{c.ServerPath}";

    void Set(string state, string? error)
    {
        _state = state;
        _error = error;
    }

    /// <summary>One stream, from starting the server until it ends, fails or the settings change.</summary>
    async Task RunAsync(PhoneMicConfig c, string key, CancellationToken ct)
    {
        var cfg = _config.Get();
        var adb = AdbReverse.FindAdb(cfg.AdbPath);
        // The configured phone when it is attached, else the first attached one.
        var device = _adb.DeviceList.FirstOrDefault(d => d == cfg.DeviceSerial) ?? _adb.DeviceList.FirstOrDefault();
        if (adb is null || device is null)
        {
            Set("waiting", adb is null ? "ADB is not available" : "no phone is connected through adb");
            return;
        }
        var server = new[] { c.ServerPath, PhoneDeviceSetup.ManagedServerPath(_config) }
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p))
            ?? throw new FileNotFoundException("scrcpy-server is missing: press Set up on the settings page");
        Set("starting", null);
        _device = device;
        await AdbReverse.Adb(adb, ["-s", device, "push", server, ScrcpyAudio.RemotePath], ct);
        var scid = Random.Shared.Next(0, int.MaxValue);
        var port = UsbLink.FreeLoopbackPort();
        var forward = $"tcp:{port}";
        await AdbReverse.Adb(adb, ["-s", device, "forward", forward, "localabstract:" + ScrcpyAudio.SocketName(scid)], ct);
        Process? shell = null;
        IPcmOutput? output = null;
        try
        {
            var psi = new ProcessStartInfo(adb)
            {
                ArgumentList = { "-s", device, "shell", ScrcpyAudio.ServerCommand(scid, c.Source) },
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppPaths.NeutralCwd,
            };
            shell = Process.Start(psi) ?? throw new IOException("adb shell did not start");
            // The server's log is drained so a full pipe never stalls it.
            shell.OutputDataReceived += (_, e) => { if (e.Data is { Length: > 0 } l) _log.LogDebug("scrcpy: {Line}", l); };
            shell.ErrorDataReceived += (_, e) => { if (e.Data is { Length: > 0 } l) _log.LogDebug("scrcpy: {Line}", l); };
            shell.BeginOutputReadLine();
            shell.BeginErrorReadLine();

            using var socket = await ConnectAsync(port, shell, ct);
            var stream = socket.GetStream();
            var meta = new byte[ScrcpyAudio.MetaLength];
            await stream.ReadExactlyAsync(meta, ct);
            var (name, codec) = ScrcpyAudio.ParseMeta(meta);
            if (ScrcpyAudio.CodecProblem(codec) is { } problem)
                throw codec == 0 || codec == ScrcpyAudio.CodecRaw ? new IOException(problem) : new PhoneMicUnsupportedException(problem);
            _buffer.Configure(c.LatencyMs, c.MaxBufferMs, c.Gain);
            _buffer.Muted = _muted;
            output = OpenOutput(c);
            _log.LogInformation("phone mic: {Device} ({Name}) live into {Endpoint}", device, name, output.DeviceName);
            Set("live", null);
            await PumpAsync(stream, output, key, ct);
        }
        finally
        {
            output?.Dispose();
            if (shell is not null)
            {
                try { if (!shell.HasExited) shell.Kill(true); } catch (InvalidOperationException) { }
                shell.Dispose();
            }
            try { await AdbReverse.Adb(adb, ["-s", device, "forward", "--remove", forward], CancellationToken.None, true); }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException) { }
        }
    }

    /// <summary>
    /// The forward accepts at once even while nothing listens on the phone yet; the server's
    /// dummy byte is what shows it is really there.
    /// </summary>
    static async Task<TcpClient> ConnectAsync(int port, Process shell, CancellationToken ct)
    {
        for (var attempt = 0; ; attempt++)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(IPAddress.Loopback, port, ct);
                var one = new byte[1];
                if (await client.GetStream().ReadAsync(one, ct) == 1) return client;
            }
            catch (SocketException) { }
            catch (IOException) { }
            client.Dispose();
            if (shell.HasExited) throw new IOException("the phone's scrcpy server stopped before it answered");
            if (attempt >= 50) throw new TimeoutException("the phone's scrcpy server did not answer");
            await Task.Delay(100, ct);
        }
    }

    async Task PumpAsync(NetworkStream stream, IPcmOutput output, string key, CancellationToken ct)
    {
        var header = new byte[ScrcpyAudio.HeaderLength];
        var packet = new byte[64 * 1024];
        while (true)
        {
            await stream.ReadExactlyAsync(header, ct);
            var h = ScrcpyAudio.ParseHeader(header);
            if (packet.Length < h.Length) packet = new byte[h.Length];
            await stream.ReadExactlyAsync(packet.AsMemory(0, h.Length), ct);
            if (output.Faulted) throw new IOException($"the playback device \"{output.DeviceName}\" stopped");
            var c = _config.Get().PhoneMic;
            if (Key(c) != key) return;
            // Latency and gain follow the settings without a restart.
            _buffer.Configure(c.LatencyMs, c.MaxBufferMs, c.Gain);
            if (!h.Config) _buffer.Write(packet.AsSpan(0, h.Length));
        }
    }

    IPcmOutput OpenOutput(PhoneMicConfig c)
    {
        var endpoint = string.IsNullOrWhiteSpace(c.Endpoint) ? new PhoneMicConfig().Endpoint : c.Endpoint;
        if (OperatingSystem.IsWindows()) return new WasapiPcmOutput(endpoint, c.LatencyMs, _buffer);
        throw new PlatformNotSupportedException("The phone mic needs Windows.");
    }
}
