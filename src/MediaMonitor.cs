using System.Diagnostics;
using System.Globalization;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>
/// The computer's now-playing source: what the desktop's media players play, read once a second,
/// and the transport commands sent to them. Linux reads and drives the players on the session
/// bus (MPRIS) through playerctl, Windows the system media sessions (GSMTC) through PowerShell,
/// macOS Spotify and Music through AppleScript.
/// </summary>
public sealed class MediaMonitor(ILogger<MediaMonitor> log) : BackgroundService
{
    private const int PollMs = 1000;
    private const int ToolTimeoutMs = 5000;
    private const int MaxArtBytes = 8 * 1024 * 1024;
    // Between the fields of one player's line in playerctl's output.
    private const char Sep = '\u001f';

    /// <summary>One player as the platform reported it. Art is the cover's URL where the player
    /// names one (MPRIS, Spotify on macOS), else null.</summary>
    internal sealed record Session(string Id, string App, string Title, string Artist, string Album,
        string Status, long PosMs, long DurMs, bool CanSeek, double Rate, string? Art);

    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = true })
    { Timeout = TimeSpan.FromSeconds(10), MaxResponseContentBufferSize = MaxArtBytes };

    private readonly MediaArtworkCache _art = new();
    private readonly Lock _gate = new();
    private readonly SemaphoreSlim _refreshing = new(1, 1);
    private MediaSnapshot? _current;
    private Session? _session;
    private IReadOnlyList<Session> _sessions = [];
    // The player last seen playing stays the current one while it is paused.
    private string? _lastPlaying;

    /// <summary>The platform's name for its media sessions, as handed to State's isTuned.</summary>
    internal static string Platform =>
        OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsMacOS() ? "macos" : "mpris";

    /// <summary>The last sample as read, with its SampledAt; null when nothing plays.</summary>
    public MediaSnapshot? Peek()
    {
        lock (_gate) return _current;
    }

    /// <summary>The last sample with its position carried forward to now.</summary>
    public MediaSnapshot? Snapshot()
    {
        var s = Peek();
        if (s is null || s.SampledAt == 0) return s;
        var pos = MediaTimeline.AdvancePositionMs(s.PosMs, Stopwatch.GetElapsedTime(s.SampledAt).TotalMilliseconds,
            s.Playing, s.PlaybackRate, s.DurMs);
        return s with { PosMs = pos, SampledAt = Stopwatch.GetTimestamp() };
    }

    /// <summary>The current track's album art, null when there is none.</summary>
    public AlbumArt? Art() => Peek() is null ? null : _art.Current;

    /// <summary>The current media and every session the platform has, each marked with whether
    /// the deck is tuned to it.</summary>
    public object State(Func<string, string, bool>? isTuned = null)
    {
        IReadOnlyList<Session> sessions;
        string? current;
        lock (_gate) (sessions, current) = (_sessions, _session?.Id);
        return new
        {
            media = Snapshot(),
            sessions = sessions.Select(s => new
            {
                id = s.Id, app = s.App, title = s.Title, artist = s.Artist,
                playing = s.Status == "Playing", current = s.Id == current,
                tuned = isTuned?.Invoke(Platform, s.Id) == true,
            }),
        };
    }

    /// <summary>Sends play, pause, playpause, next, prev or seek (to ms) to the current player, and
    /// reads the players again so Snapshot shows where it moved to.</summary>
    public async Task<bool> Control(string action, long? ms = null)
    {
        Session? s;
        lock (_gate) s = _session;
        // With no current session only starting playback can find a player.
        if (s is null) await RefreshAsync(CancellationToken.None);
        lock (_gate) s = _session;
        if (s is null) return false;
        bool ok;
        try { ok = await SendAsync(s, action, ms); }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            log.LogDebug("media {Action}: {Msg}", action, e.Message);
            ok = false;
        }
        if (!ok) return false;
        // Players publish the new state a moment after the command.
        await Task.Delay(150);
        await RefreshAsync(CancellationToken.None);
        return true;
    }

    /// <summary>Pauses what plays; false when nothing was playing or the player refused.</summary>
    public async Task<bool> PauseAsync()
    {
        await RefreshAsync(CancellationToken.None);
        Session? s;
        lock (_gate) s = _session;
        if (s is not { Status: "Playing" }) return false;
        return await Control("pause");
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        while (!stoppingToken.IsCancellationRequested)
        {
            try { await RefreshAsync(stoppingToken); }
            catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { break; }
            catch (Exception e) { log.LogDebug("media poll: {Msg}", e.Message); }
            try { await Task.Delay(PollMs, stoppingToken); }
            catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>Reads the players once: the current session, its art and the snapshot.</summary>
    internal async Task RefreshAsync(CancellationToken ct)
    {
        await _refreshing.WaitAsync(ct);
        try
        {
            var sessions = await ReadSessionsAsync(ct);
            var s = Pick(sessions, _lastPlaying);
            if (s?.Status == "Playing") _lastPlaying = s.Id;
            if (s is null) _art.Clear();
            else
            {
                // A player that names no cover has none; Windows and Music hand the art over
                // without a URL, so they read it whenever the cache lets them.
                var named = s.Art is { Length: > 0 };
                if (!named && OperatingSystem.IsLinux()) _art.Clear();
                else
                {
                    try
                    {
                        await _art.UpdateAsync($"{s.Id}\n{s.Title}\n{s.Artist}\n{s.Album}", s.Art?.GetHashCode() ?? 0,
                            token => ReadArtAsync(s, token), ct);
                    }
                    catch (Exception e) when (e is not OperationCanceledException)
                    {
                        log.LogDebug("album art: {Msg}", e.Message);
                    }
                }
            }
            var snapshot = s is null ? null
                : new MediaSnapshot(s.App, s.Title, s.Artist, s.Album, s.Status == "Playing", s.PosMs, s.DurMs,
                    _art.Current is null ? 0 : _art.Id, s.CanSeek, MediaTimeline.NormalizePlaybackRate(s.Rate))
                { SampledAt = Stopwatch.GetTimestamp() };
            var before = Snapshot();
            lock (_gate) (_current, _session, _sessions) = (snapshot, s, sessions);
            if (StateSignal.MediaChanged(before, snapshot)) StateSignal.Poke();
        }
        finally { _refreshing.Release(); }
    }

    /// <summary>The session to show: a playing one, preferring the one playing before; else the
    /// one that last played; else the first that is paused; else the first.</summary>
    internal static Session? Pick(IReadOnlyList<Session> sessions, string? lastPlaying) =>
        sessions.FirstOrDefault(s => s.Status == "Playing" && s.Id == lastPlaying)
        ?? sessions.FirstOrDefault(s => s.Status == "Playing")
        ?? sessions.FirstOrDefault(s => s.Id == lastPlaying)
        ?? sessions.FirstOrDefault(s => s.Status == "Paused")
        ?? sessions.FirstOrDefault();

    private static Task<IReadOnlyList<Session>> ReadSessionsAsync(CancellationToken ct) =>
        OperatingSystem.IsWindows() ? WindowsSessionsAsync(ct)
        : OperatingSystem.IsMacOS() ? MacSessionsAsync(ct)
        : MprisSessionsAsync(ct);

    private static Task<bool> SendAsync(Session s, string action, long? ms) =>
        OperatingSystem.IsWindows() ? WindowsSendAsync(s, action, ms)
        : OperatingSystem.IsMacOS() ? MacSendAsync(s, action, ms)
        : MprisSendAsync(s, action, ms);

    private static async Task<AlbumArt?> ReadArtAsync(Session s, CancellationToken ct)
    {
        if (s.Art is { Length: > 0 } url) return await ArtFromUrlAsync(url, ct);
        return OperatingSystem.IsWindows() ? await WindowsArtAsync(s, ct)
            : OperatingSystem.IsMacOS() ? await MacArtAsync(s, ct)
            : null;
    }

    // ── Linux: MPRIS through playerctl ──

    private static readonly string Format = string.Join(Sep, "{{playerInstance}}", "{{playerName}}", "{{status}}",
        "{{xesam:title}}", "{{xesam:artist}}", "{{xesam:album}}", "{{position}}", "{{mpris:length}}", "{{mpris:artUrl}}");

    private static async Task<IReadOnlyList<Session>> MprisSessionsAsync(CancellationToken ct)
    {
        // Every player on the bus, one line each; a player with nothing loaded prints nothing.
        var output = await RunAsync("playerctl", null, ct, "--all-players", "metadata", "--format", Format);
        return output is null ? [] : ParsePlayerctl(output);
    }

    /// <summary>playerctl's lines in Format; times come in microseconds.</summary>
    internal static IReadOnlyList<Session> ParsePlayerctl(string output)
    {
        var sessions = new List<Session>();
        foreach (var line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = line.TrimEnd('\r').Split(Sep);
            if (f.Length < 9 || f[0].Length == 0) continue;
            var pos = long.TryParse(f[6], CultureInfo.InvariantCulture, out var p) ? p / 1000 : 0;
            var dur = long.TryParse(f[7], CultureInfo.InvariantCulture, out var d) ? d / 1000 : 0;
            // playerctl names no CanSeek; a track of known length is taken as seekable, and a
            // player that refuses the seek fails the command.
            sessions.Add(new Session(f[0], MediaAppName.Friendly(f[1]), f[3], f[4], f[5], f[2], pos, dur,
                dur > 0, 1.0, f[8].Length > 0 ? f[8] : null));
        }
        return sessions;
    }

    private static async Task<bool> MprisSendAsync(Session s, string action, long? ms)
    {
        string[]? command = action switch
        {
            "play" => ["play"],
            "pause" => ["pause"],
            "playpause" or "toggle" => ["play-pause"],
            "next" => ["next"],
            "prev" or "previous" => ["previous"],
            "stop" => ["stop"],
            "seek" when ms is { } to && s.CanSeek =>
                ["position", (Math.Max(0, to) / 1000.0).ToString("0.###", CultureInfo.InvariantCulture)],
            _ => null,
        };
        if (command is null) return false;
        return await RunAsync("playerctl", null, CancellationToken.None, ["--player", s.Id, .. command]) is not null;
    }

    // ── Windows: the system media sessions (GSMTC) through Windows PowerShell ──

    private const string WinPrelude = """
        $ErrorActionPreference = 'Stop'
        Add-Type -AssemblyName System.Runtime.WindowsRuntime
        $asTask = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 -and $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
        function Await($op, [Type]$type) { $t = $asTask.MakeGenericMethod($type).Invoke($null, @($op)); $t.Wait(-1) | Out-Null; $t.Result }
        $null = [Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager, Windows.Media.Control, ContentType = WindowsRuntime]
        $manager = Await ([Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager]::RequestAsync()) ([Windows.Media.Control.GlobalSystemMediaTransportControlsSessionManager])

        """;

    private const string WinList = WinPrelude + """
        $list = foreach ($s in $manager.GetSessions()) {
          $p = Await ($s.TryGetMediaPropertiesAsync()) ([Windows.Media.Control.GlobalSystemMediaTransportControlsSessionMediaProperties])
          $i = $s.GetPlaybackInfo(); $t = $s.GetTimelineProperties()
          [pscustomobject]@{ id = $s.SourceAppUserModelId; status = "$($i.PlaybackStatus)"; title = "$($p.Title)"; artist = "$($p.Artist)"; album = "$($p.AlbumTitle)"; pos = [long]$t.Position.TotalMilliseconds; dur = [long]($t.EndTime - $t.StartTime).TotalMilliseconds; updated = $t.LastUpdatedTime.ToUnixTimeMilliseconds(); seek = [bool]$i.Controls.IsPlaybackPositionEnabled; rate = $i.PlaybackRate }
        }
        ConvertTo-Json -Compress -InputObject @($list)
        """;

    private static string WinSession(string id) => WinPrelude + $$"""
        $s = $manager.GetSessions() | Where-Object { $_.SourceAppUserModelId -eq {{PsQuote(id)}} } | Select-Object -First 1
        if ($null -eq $s) { exit 1 }

        """;

    private static async Task<IReadOnlyList<Session>> WindowsSessionsAsync(CancellationToken ct)
    {
        var json = await RunAsync("powershell", WinList, ct, "-NoProfile", "-NonInteractive", "-Command", "-");
        if (string.IsNullOrWhiteSpace(json)) return [];
        var sessions = new List<Session>();
        using var doc = JsonDocument.Parse(json);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            string Str(string name) => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";
            long Num(string name) => e.TryGetProperty(name, out var v) && v.TryGetInt64(out var n) ? n : 0;
            var status = Str("status");
            double? rate = e.TryGetProperty("rate", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetDouble() : null;
            // Windows reports the position as of its last update; it is carried forward to now.
            var pos = MediaTimeline.AdvancePositionMs(Num("pos"), now - Num("updated"), status == "Playing", rate, Num("dur"));
            var id = Str("id");
            sessions.Add(new Session(id, MediaAppName.Friendly(id), Str("title"), Str("artist"), Str("album"), status,
                pos, Num("dur"), e.TryGetProperty("seek", out var k) && k.ValueKind == JsonValueKind.True,
                MediaTimeline.NormalizePlaybackRate(rate), null));
        }
        return sessions;
    }

    private static async Task<bool> WindowsSendAsync(Session s, string action, long? ms)
    {
        var call = action switch
        {
            "play" => "TryPlayAsync()",
            "pause" => "TryPauseAsync()",
            "playpause" or "toggle" => "TryTogglePlayPauseAsync()",
            "next" => "TrySkipNextAsync()",
            "prev" or "previous" => "TrySkipPreviousAsync()",
            "stop" => "TryStopAsync()",
            // The position goes in 100 ns ticks.
            "seek" when ms is { } to && s.CanSeek => $"TryChangePlaybackPositionAsync({Math.Max(0, to) * 10_000})",
            _ => null,
        };
        if (call is null) return false;
        var script = WinSession(s.Id) + $"if (Await ($s.{call}) ([bool])) {{ 'ok' }} else {{ exit 1 }}";
        return (await RunAsync("powershell", script, CancellationToken.None, "-NoProfile", "-NonInteractive", "-Command", "-"))
            ?.Trim() == "ok";
    }

    private static async Task<AlbumArt?> WindowsArtAsync(Session s, CancellationToken ct)
    {
        // The thumbnail comes back as its content type on one line and base64 on the next.
        var script = WinSession(s.Id) + """
            $p = Await ($s.TryGetMediaPropertiesAsync()) ([Windows.Media.Control.GlobalSystemMediaTransportControlsSessionMediaProperties])
            if ($null -eq $p.Thumbnail) { exit 1 }
            $r = Await ($p.Thumbnail.OpenReadAsync()) ([Windows.Storage.Streams.IRandomAccessStreamWithContentType])
            $m = New-Object System.IO.MemoryStream
            [System.IO.WindowsRuntimeStreamExtensions]::AsStreamForRead($r).CopyTo($m)
            $r.ContentType
            [Convert]::ToBase64String($m.ToArray())
            """;
        var output = await RunAsync("powershell", script, ct, "-NoProfile", "-NonInteractive", "-Command", "-");
        var lines = output?.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines is not { Length: >= 2 }) return null;
        var bytes = Convert.FromBase64String(lines[^1]);
        return new AlbumArt(bytes, lines[0].StartsWith("image/", StringComparison.Ordinal) ? lines[0] : Sniff(bytes));
    }

    private static string PsQuote(string s) => "'" + s.Replace("'", "''") + "'";

    // ── macOS: Spotify and Music through AppleScript ──

    private static readonly string[] MacApps = ["Spotify", "Music"];

    private static async Task<IReadOnlyList<Session>> MacSessionsAsync(CancellationToken ct)
    {
        var sessions = new List<Session>();
        foreach (var app in MacApps)
        {
            // Asking an app that is not running would launch it.
            if (await RunAsync("pgrep", null, ct, "-x", app) is null) continue;
            // Spotify gives the duration in ms and the art as a URL, Music the duration in seconds.
            var duration = app == "Spotify" ? "duration of current track" : "(duration of current track) * 1000";
            var art = app == "Spotify" ? "artwork url of current track" : "\"\"";
            var script = $"""
                tell application "{app}"
                  if player state is stopped then return ""
                  set s to player state as string
                  set d to ASCII character 31
                  return s & d & (name of current track) & d & (artist of current track) & d & (album of current track) & d & ((player position * 1000) as integer) & d & (({duration}) as integer) & d & ({art})
                end tell
                """;
            var output = (await RunAsync("osascript", null, ct, "-e", script))?.TrimEnd('\n', '\r');
            var f = output?.Split(Sep);
            if (f is not { Length: >= 7 }) continue;
            var status = f[0] switch { "playing" => "Playing", "paused" => "Paused", _ => "Stopped" };
            var dur = long.TryParse(f[5], CultureInfo.InvariantCulture, out var d) ? d : 0;
            sessions.Add(new Session(app, app == "Music" ? "Apple Music" : app, f[1], f[2], f[3], status,
                long.TryParse(f[4], CultureInfo.InvariantCulture, out var p) ? p : 0, dur, dur > 0, 1.0,
                f[6].Length > 0 ? f[6] : null));
        }
        return sessions;
    }

    private static async Task<bool> MacSendAsync(Session s, string action, long? ms)
    {
        var command = action switch
        {
            "play" => "play",
            "pause" => "pause",
            "playpause" or "toggle" => "playpause",
            "next" => "next track",
            "prev" or "previous" => "previous track",
            "stop" => s.Id == "Music" ? "stop" : "pause",
            "seek" when ms is { } to && s.CanSeek =>
                "set player position to " + (Math.Max(0, to) / 1000.0).ToString("0.###", CultureInfo.InvariantCulture),
            _ => null,
        };
        if (command is null) return false;
        return await RunAsync("osascript", null, CancellationToken.None, "-e",
            $"tell application \"{s.Id}\" to {command}") is not null;
    }

    private static async Task<AlbumArt?> MacArtAsync(Session s, CancellationToken ct)
    {
        // Music hands out the artwork's bytes only to a file it writes.
        if (s.Id != "Music") return null;
        var file = Path.Combine(Path.GetTempPath(), $"zenreno-art-{Environment.ProcessId}");
        try
        {
            var script = $"""
                tell application "Music" to set a to raw data of artwork 1 of current track
                set f to open for access (POSIX file "{file}") with write permission
                set eof f to 0
                write a to f
                close access f
                """;
            if (await RunAsync("osascript", null, ct, "-e", script) is null || !File.Exists(file)) return null;
            var bytes = await File.ReadAllBytesAsync(file, ct);
            return new AlbumArt(bytes, Sniff(bytes));
        }
        finally { try { File.Delete(file); } catch { /* the next read overwrites it */ } }
    }

    // ── shared ──

    /// <summary>A cover named by URL: a file, a data: URL or a web address.</summary>
    internal static async Task<AlbumArt?> ArtFromUrlAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return null;
        if (uri.IsFile)
        {
            var info = new FileInfo(uri.LocalPath);
            if (!info.Exists || info.Length > MaxArtBytes) return null;
            var bytes = await File.ReadAllBytesAsync(info.FullName, ct);
            return new AlbumArt(bytes, Sniff(bytes));
        }
        if (uri.Scheme == "data")
        {
            // data:image/png;base64,....
            var comma = url.IndexOf(',');
            if (comma < 0 || !url[..comma].EndsWith(";base64", StringComparison.OrdinalIgnoreCase)) return null;
            var bytes = Convert.FromBase64String(url[(comma + 1)..]);
            return new AlbumArt(bytes, Sniff(bytes));
        }
        if (uri.Scheme is not ("http" or "https")) return null;
        using var res = await Http.GetAsync(uri, ct);
        if (!res.IsSuccessStatusCode) return null;
        var body = await res.Content.ReadAsByteArrayAsync(ct);
        var mime = res.Content.Headers.ContentType?.MediaType;
        return new AlbumArt(body, mime is not null && mime.StartsWith("image/", StringComparison.Ordinal) ? mime : Sniff(body));
    }

    /// <summary>The image type from the first bytes; JPEG when they tell nothing.</summary>
    internal static string Sniff(byte[] b) =>
        b is [0x89, (byte)'P', (byte)'N', (byte)'G', ..] ? "image/png"
        : b is [(byte)'G', (byte)'I', (byte)'F', ..] ? "image/gif"
        : b is [(byte)'R', (byte)'I', (byte)'F', (byte)'F', _, _, _, _, (byte)'W', (byte)'E', (byte)'B', (byte)'P', ..] ? "image/webp"
        : "image/jpeg";

    /// <summary>Runs a tool and gives its output, or null when it is missing, fails or times out.</summary>
    private static async Task<string?> RunAsync(string tool, string? stdin, CancellationToken ct, params string[] args)
    {
        var path = ToolProcess.Find(tool);
        if (path is null) return null;
        var psi = new ProcessStartInfo(path) { StandardOutputEncoding = Encoding.UTF8 };
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            var result = await ToolProcess.RunAsync(psi, TimeSpan.FromMilliseconds(ToolTimeoutMs), ct, stdin);
            return result.ExitCode == 0 ? result.Output : null;
        }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }
}
