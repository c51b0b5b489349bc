/*
 * These tests exercise MediaMonitor against a real mpv player exposed over MPRIS,
 * MediaMonitor.Pick and ParsePlayerctl on fixed inputs, AudioControl against a real sound server,
 * and LyricsService against a local lyrics server run from a Python script. StartPlayer builds a
 * tagged one-minute WAV with a cover file beside it and launches mpv on it. Until then polls the
 * monitor until a snapshot meets a condition. Every process a test starts is added to _started,
 * and Dispose kills these processes and deletes the temp directory.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging.Abstractions;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

// Needs a D-Bus session (DBUS_SESSION_BUS_ADDRESS) with mpv, mpv-mpris and playerctl installed, and
// a PulseAudio server (PULSE_SERVER or its default socket); .ci/run starts both.
// One class at a time: they share the session bus's players and the default output.
[Collection("Players and default output")]
public sealed class MediaTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own directory for the song, cover, lyrics data and config.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenreno-media-").FullName;
    private readonly List<Process> _started = [];

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. An InvalidOperationException is swallowed so the
        // remaining processes are still disposed and the directory is still deleted.
        foreach (var p in _started) { try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { } p.Dispose(); }
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Written beside the song as cover.png, and compared byte for byte with what Art() returns.
    /// </summary>
    private static readonly byte[] Cover = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 1, 2, 3];

    // A minute of tone with its title, artist and album in the WAV's INFO list, and a cover beside it.
    private void StartPlayer()
    {
        // A RIFF chunk is the 4-byte id, the body length in the machine's byte order, the body,
        // and a pad byte when the length is odd. For example, Z("Test Album") is 11 bytes, so it
        // gets one pad byte, while Z("Test Song") is 10 bytes and gets none.
        static byte[] Chunk(string id, byte[] body) =>
            [.. System.Text.Encoding.ASCII.GetBytes(id), .. BitConverter.GetBytes(body.Length), .. body, .. body.Length % 2 == 1 ? new byte[1] : []];
        static byte[] Z(string s) => System.Text.Encoding.ASCII.GetBytes(s + "\0");
        const int rate = 8000;
        // 8000 samples/s × 60 s × 2 bytes = 960,000 bytes of 16-bit mono, which is why the test
        // expects a duration of 60,000 ms.
        var samples = new byte[rate * 60 * 2];
        for (var i = 0; i < rate * 60; i++) BitConverter.TryWriteBytes(samples.AsSpan(i * 2), (short)(3000 * Math.Sin(2 * Math.PI * 440 * i / rate)));
        // The WAV format fields in order: PCM, one channel, the sample rate, bytes per second
        // (rate × 2), block align 2 and 16 bits per sample.
        byte[] fmt = [.. BitConverter.GetBytes((short)1), .. BitConverter.GetBytes((short)1), .. BitConverter.GetBytes(rate),
            .. BitConverter.GetBytes(rate * 2), .. BitConverter.GetBytes((short)2), .. BitConverter.GetBytes((short)16)];
        // A LIST chunk whose body starts with "INFO" holds the INAM, IART and IPRD sub-chunks,
        // which carry the title, artist and album the test expects.
        byte[] info = [.. "INFO"u8, .. Chunk("INAM", Z("Test Song")), .. Chunk("IART", Z("Test Artist")), .. Chunk("IPRD", Z("Test Album"))];
        byte[] body = [.. "WAVE"u8, .. Chunk("fmt ", fmt), .. Chunk("LIST", info), .. Chunk("data", samples)];
        // The RIFF size is the length of everything after the size field, which is exactly body.
        File.WriteAllBytes(Path.Combine(_dir, "song.wav"), [.. "RIFF"u8, .. BitConverter.GetBytes(body.Length), .. body]);
        File.WriteAllBytes(Path.Combine(_dir, "cover.png"), Cover);
        var psi = new ProcessStartInfo("mpv")
        {
            ArgumentList = { "--no-config", "--script=/usr/lib/mpv-mpris/mpris.so", "--ao=null", "--vo=null", "--loop-file=inf",
                "--really-quiet", Path.Combine(_dir, "song.wav") },
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        _started.Add(Process.Start(psi)!);
    }

    private static async Task<MediaSnapshot> Until(MediaMonitor media, Func<MediaSnapshot, bool> wanted)
    {
        // Tries 50 times with 200 ms between refreshes, roughly 10 s. Assert.Fail throws, so the
        // return after it only gives the method a value on every path.
        for (var i = 0; i < 50; i++)
        {
            await media.RefreshAsync(CancellationToken.None);
            if (media.Snapshot() is { } s && wanted(s)) return s;
            await Task.Delay(200);
        }
        Assert.Fail($"the player never got there: {media.Snapshot()}");
        return null!;
    }

    [Fact]
    public async Task A_real_player_shows_its_track_and_art_and_obeys_the_transport_commands()
    {
        StartPlayer();
        var media = new MediaMonitor(NullLogger<MediaMonitor>.Instance);
        var s = await Until(media, s => s is { Title: "Test Song", Playing: true });
        Assert.Equal(("Test Artist", "Test Album", 60_000L, true), (s.Artist, s.Album, s.DurMs, s.CanSeek));
        Assert.Equal("image/png", media.Art()?.Mime);
        Assert.Equal(Cover, media.Art()?.Bytes);
        Assert.NotEqual(0, media.Peek()!.ArtId);

        Assert.True(await media.Control("playpause"));
        await Until(media, s => !s.Playing);
        Assert.True(await media.Control("seek", 30_000));
        // After seeking to 30,000 ms the position is only expected within 29–31 s, because
        // playback timing and refresh delay move it.
        Assert.InRange((await Until(media, s => s.PosMs >= 29_000)).PosMs, 29_000, 31_000);
        Assert.True(await media.Control("play"));
        await Until(media, s => s.Playing);
        Assert.True(await media.PauseAsync());
        Assert.False((await Until(media, s => !s.Playing)).Playing);
        // Nothing is playing now, so there is nothing to pause.
        Assert.False(await media.PauseAsync());
        // An unknown command name returns false rather than throwing.
        Assert.False(await media.Control("dance"));
    }

    /// <summary>
    /// Only the id and status vary. The id doubles as the second field, and the rest are fixed
    /// values.
    /// </summary>
    private static MediaMonitor.Session Player(string id, string status) =>
        new(id, id, "t", "a", "", status, 0, 0, false, 1, null);

    [Theory]
    [InlineData("Paused,Playing", null, "p1")]   // a playing player beats a paused one listed first
    [InlineData("Playing,Playing", "p1", "p1")]  // of two playing, the one playing before stays
    [InlineData("Paused,Paused", "p1", "p1")]    // the one that played last stays while paused
    [InlineData("Stopped,Paused", null, "p1")]   // a paused player beats a stopped one
    [InlineData("Stopped,Stopped", null, "p0")]
    [InlineData("", null, null)]
    public void The_current_player_is_the_playing_one_then_the_last_played(string statuses, string? lastPlaying, string? picked)
    {
        // RemoveEmptyEntries makes "" yield no players. Ids follow list position, so
        // "Paused,Playing" gives p0 paused and p1 playing.
        var players = statuses.Split(',', StringSplitOptions.RemoveEmptyEntries).Select((st, i) => Player("p" + i, st)).ToList();
        Assert.Equal(picked, MediaMonitor.Pick(players, lastPlaying)?.Id);
    }

    [Fact]
    public void Playerctl_lines_give_milliseconds_and_a_track_of_unknown_length_is_not_seekable()
    {
        // Fields on each line are separated by the ASCII unit separator, and each line is one
        // session.
        const char u = '\u001f';
        var sessions = MediaMonitor.ParsePlayerctl(
            string.Join(u, "spotify", "spotify", "Playing", "Song", "A, B", "Album", "1500000", "215600000", "https://x/a.jpg") + "\n" +
            string.Join(u, "firefox.instance_1_2", "firefox", "Paused", "Clip", "", "", "0", "", "") + "\n");
        // Positions are given in microseconds and come out in milliseconds: 1500000 becomes 1500
        // and 215600000 becomes 215,600. The second field becomes the app name with a capital
        // first letter.
        Assert.Equal(("Spotify", 1500L, 215_600L, true, "https://x/a.jpg"),
            (sessions[0].App, sessions[0].PosMs, sessions[0].DurMs, sessions[0].CanSeek, sessions[0].Art));
        // An empty duration gives 0 and makes the track not seekable, and an empty art field gives
        // null.
        Assert.Equal(("Firefox", 0L, false, (string?)null), (sessions[1].App, sessions[1].DurMs, sessions[1].CanSeek, sessions[1].Art));
    }

    [Fact]
    public void The_volume_is_set_stepped_and_muted_on_the_real_sound_server()
    {
        var audio = new AudioControl();
        Assert.True(audio.SetVolume(35));
        // Fresh instances read the server state, so the check is not satisfied by a cached value.
        // 35 stepped by 10 is expected to give 45.
        Assert.Equal(35, new AudioControl().Current()?.Volume);
        Assert.True(audio.Step(10));
        Assert.Equal(45, new AudioControl().Current()?.Volume);
        // The starting mute state is not known, so the test records it, then checks that one
        // toggle flips it and a second restores it.
        var muted = new AudioControl().Current()!.Muted;
        Assert.True(audio.ToggleMute());
        Assert.Equal(!muted, new AudioControl().Current()?.Muted);
        Assert.True(audio.ToggleMute());
        Assert.Equal(muted, new AudioControl().Current()?.Muted);
    }

    // LyricsService's host is fixed, so its HTTP seam sends the requests to the stand-in.
    private sealed class ToStandIn(int port) : DelegatingHandler(new SocketsHttpHandler())
    {
        /// <summary>
        /// Every request keeps its path and query but has its scheme, host and port replaced, so
        /// LyricsService talks to the local server on the given port.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            request.RequestUri = new UriBuilder(request.RequestUri!) { Scheme = "http", Host = "127.0.0.1", Port = port }.Uri;
            return base.SendAsync(request, ct);
        }
    }

    [Fact]
    public async Task Lyrics_of_the_playing_track_come_from_the_lyrics_server()
    {
        // The data the Python server answers from. The second entry's album and 200 s duration
        // differ from the track queried below.
        File.WriteAllText(Path.Combine(_dir, "lyrics.json"), """
            [{"trackName": "Test Song", "artistName": "Test Artist", "albumName": "Test Album", "duration": 60,
              "instrumental": false, "plainLyrics": "la la", "syncedLyrics": "[00:01.00] la la"},
             {"trackName": "Other Song (Live)", "artistName": "Someone", "albumName": "", "duration": 200,
              "instrumental": false, "plainLyrics": "live words", "syncedLyrics": null}]
            """);
        var stub = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(AgentProcess.Repo, "stubs", "lyrics", "lrclib.py"), Path.Combine(_dir, "lyrics.json") },
            RedirectStandardOutput = true,
        })!;
        _started.Add(stub);
        // The script prints its listening port as the first line of its output.
        var port = int.Parse(await stub.StandardOutput.ReadLineAsync() ?? "0");
        // Only widget "w" on page "p" has lyrics lookup on, so "p/w" gets lookups and "p/other"
        // gets "off".
        File.WriteAllText(Path.Combine(_dir, "config.json"), """
            {"pages": [{"id": "p", "enabled": true, "widgets": [{"id": "w", "type": "lyrics", "options": {"lookup": true}}]}]}
            """);
        using var lyrics = new LyricsService(new ConfigStore(Path.Combine(_dir, "config.json")),
            NullLogger<LyricsService>.Instance, new ToStandIn(port));

        // The 60,000 ms duration matches the file's 60 s along with title, artist and album, so
        // the direct lookup hits and returns both the synced and plain lyrics.
        var found = await lyrics.ForAsync(new MediaSnapshot("mpv", "Test Song", "Test Artist", "Test Album", true, 0, 60_000, 0, true),
            "phone", "p/w", CancellationToken.None);
        Assert.Equal(("ok", "[00:01.00] la la", "la la"), (found.Status, found.Synced, found.Plain));
        // /api/get misses on the album and duration, so the search finds it.
        var searched = await lyrics.ForAsync(new MediaSnapshot("mpv", "Other Song (Live)", "Someone", "", true, 0, 204_000, 0, true),
            "phone", "p/w", CancellationToken.None);
        Assert.Equal(("ok", "live words"), (searched.Status, searched.Plain));
        // A track absent from the data gives status "not_found".
        var missing = await lyrics.ForAsync(new MediaSnapshot("mpv", "Nobody Sang This", "Nobody", "", true, 0, 0, 0, true),
            "phone", "p/w", CancellationToken.None);
        Assert.Equal("not_found", missing.Status);
        // An unconfigured widget answers "off" even without a snapshot.
        Assert.Equal("off", (await lyrics.ForAsync(null, "phone", "p/other", CancellationToken.None)).Status);
    }
}
