/*
 * Runs a real agent process against a live PulseAudio server to check the control deck over HTTP.
 * Each test loads its own null sink and plays a tone into it through pacat under a unique
 * application name. It then compares the agent's api/controls answers with what pactl reports.
 * Until polls, because the agent sees sound only some time after it starts. Dispose kills every
 * process a test recorded in _started and then unloads the sink's module. The push-to-talk test
 * needs no sound: it drives MicrophoneLeases against an in-memory mute table and a fake clock.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

// Needs a PulseAudio server with pactl and parec (PULSE_SERVER or the default socket), and mpv for
// the radio; .ci/run starts the server. Each test plays a tone into a null output of its own.
// One class at a time: they share the session bus's players and the default output.
[Collection("Players and default output")]
public sealed class ControlDeckTests : IDisposable
{
    // A name of its own per test: the server restores a stream's volume by its application's name.
    private readonly string App = "ZenreNoTone" + Guid.NewGuid().ToString("N")[..6];
    /// <summary>
    /// _sink is a unique sink name; _module holds the module index that Dispose passes to
    /// unload-module.
    /// </summary>
    private readonly string _sink = "zenreno_test_" + Guid.NewGuid().ToString("N")[..8];
    private readonly string _module;
    private readonly List<Process> _started = [];

    public ControlDeckTests()
    {
        // load-module prints the new module's index followed by a newline; Trim leaves the bare
        // number.
        _module = Pactl("load-module", "module-null-sink", "sink_name=" + _sink).Trim();
    }

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. InvalidOperationException from a process that
        // has already exited is swallowed, so Dispose still reaches the module unload.
        foreach (var p in _started) { try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { } p.Dispose(); }
        Pactl("unload-module", _module);
    }

    private static string Pactl(params string[] args)
    {
        // LC_ALL=C keeps pactl's output in English, so strings such as "Server String:", "30%" and
        // "yes" can be matched.
        var psi = new ProcessStartInfo("pactl") { RedirectStandardOutput = true, Environment = { ["LC_ALL"] = "C" } };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    /// A minute of 440 Hz into this test's output, as the application App.
    private void PlayTone()
    {
        // pacat reads raw signed 16-bit little-endian mono at 8000 Hz into this test's sink. The
        // application.name property is what the agent reports as the session's name.
        var psi = new ProcessStartInfo("pacat")
        {
            ArgumentList = { "--raw", "--format=s16le", "--rate=8000", "--channels=1", "--device=" + _sink,
                "--property=application.name=" + App, "--property=application.process.binary=zenrenotone" },
            RedirectStandardInput = true,
        };
        var p = Process.Start(psi)!;
        _started.Add(p);
        // 8000 samples per second × 60 s × 2 bytes gives 960,000 bytes. The sine's amplitude of
        // 12000 out of 32767 is about 0.37 of full scale.
        var samples = new byte[8000 * 60 * 2];
        for (var i = 0; i < 8000 * 60; i++) BitConverter.TryWriteBytes(samples.AsSpan(i * 2), (short)(12000 * Math.Sin(2 * Math.PI * 440 * i / 8000)));
        // The write runs on a pool thread so the test does not block on the pipe. An IOException
        // from a pacat killed in Dispose is ignored, and closing stdin ends the stream once the
        // minute is written.
        _ = Task.Run(() => { try { p.StandardInput.BaseStream.Write(samples); p.StandardInput.Close(); } catch (IOException) { } });
    }

    /// A mono 8 kHz WAV of a tone.
    private static byte[] Wav(int seconds)
    {
        // Amplitude 8000, with a phase step of 0.3 rad per sample, which is about 382 Hz at 8 kHz.
        var samples = new byte[8000 * seconds * 2];
        for (var i = 0; i < samples.Length / 2; i++) BitConverter.TryWriteBytes(samples.AsSpan(i * 2), (short)(8000 * Math.Sin(i * 0.3)));
        // The fmt chunk follows the standard PCM order, with byte rate 16000 = 8000 Hz × 2 bytes.
        // The RIFF size of 36 + data length counts 4 bytes for WAVE, 8 + 16 for the fmt chunk and
        // 8 for the data header.
        byte[] fmt = [1, 0, 1, 0, .. BitConverter.GetBytes(8000), .. BitConverter.GetBytes(16000), 2, 0, 16, 0];
        return [.. "RIFF"u8, .. BitConverter.GetBytes(36 + samples.Length), .. "WAVEfmt "u8,
            .. BitConverter.GetBytes(16), .. fmt, .. "data"u8, .. BitConverter.GetBytes(samples.Length), .. samples];
    }

    /// The agent reaches this test's sound server although its HOME is a temporary folder.
    private static Dictionary<string, string> PulseEnv()
    {
        // A bare socket path (one starting with '/') needs the unix: prefix to be valid as
        // PULSE_SERVER. The cookie is looked up under the test runner's HOME and passed along only
        // if it exists.
        var server = Pactl("info").Split('\n').First(l => l.StartsWith("Server String:"))["Server String:".Length..].Trim();
        var env = new Dictionary<string, string> { ["PULSE_SERVER"] = server.StartsWith('/') ? "unix:" + server : server };
        var cookie = Path.Combine(Environment.GetEnvironmentVariable("HOME") ?? "", ".config", "pulse", "cookie");
        if (File.Exists(cookie)) env["PULSE_COOKIE"] = cookie;
        return env;
    }

    /// <summary>
    /// Builds a one-page config. The caller's widgets and controls are spliced in as raw JSON text,
    /// so they must be valid fragments. The single shortcut, echo, is the one the task test
    /// targets.
    /// </summary>
    private static AgentProcess Agent(string controls, string widgets = "") => new(
        """{"pages":[{"id":"p","enabled":true,"widgets":[""" + widgets
        + """]}],"shortcuts":[{"id":"echo","label":"Echo","cmd":"/bin/echo","args":"deck-task-ok"}],"controls":{""" + controls + "}}",
        env: PulseEnv());

    private static async Task<JsonNode> Command(AgentProcess agent, string kind, string query)
    {
        // Commands are a POST with no body and all parameters in the query; the reply is JSON
        // carrying ok or error.
        var response = await agent.Http.PostAsync($"api/controls/command/{kind}?{query}", null);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
    }

    private static async Task<JsonNode> State(AgentProcess agent, bool levels = false) =>
        JsonNode.Parse(await agent.Http.GetStringAsync("api/controls/state" + (levels ? "?levels=1" : "")))!;

    /// <summary>
    /// Polls up to 50 times, 200 ms apart, and treats null as not yet. Assert.Fail throws, so the
    /// default return is never reached.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T?>> read, string what)
    {
        for (var i = 0; i < 50; i++)
        {
            if (await read() is { } value) return value;
            await Task.Delay(200);
        }
        Assert.Fail(what);
        return default!;
    }

    [Fact]
    public async Task State_lists_the_outputs_and_streams_and_commands_set_their_volume_mute_and_default()
    {
        PlayTone();
        using var agent = Agent("");
        var sinkId = _sink;
        // pacat may not have connected when the agent first answers, so the test waits until the
        // tone is listed among the sessions.
        var audio = await Until(async () => (await State(agent))["audio"] is { } a && a["sessions"]!.AsArray().Any(s => (string?)s!["name"] == App) ? a : null,
            "the tone never showed as a session");
        Assert.True((bool)audio["available"]!);
        Assert.Contains(audio["devices"]!.AsArray(), d => (string?)d!["id"] == sinkId && (string?)d["direction"] == "output");

        // For a device, id carries the volume percent and active carries the mute state; pactl
        // confirms each change on the sink itself.
        Assert.True((bool)(await Command(agent, "device", $"value={sinkId}&id=30"))["ok"]!);
        Assert.Contains("30%", Pactl("get-sink-volume", _sink));
        Assert.True((bool)(await Command(agent, "device", $"value={sinkId}&active=true"))["ok"]!);
        Assert.Contains("yes", Pactl("get-sink-mute", _sink));
        // Streams are addressed as application:<lowercased name>, which is why every test uses an
        // App name of its own.
        Assert.True((bool)(await Command(agent, "session", $"value=application:{App.ToLowerInvariant()}&id=40"))["ok"]!);
        // The tone is mono, so pactl reports a single channel at 40%.
        Assert.Matches(@"Volume: mono: +\d+ / +40%", Pactl("list", "sink-inputs"));
        // The previous default sink is restored in finally, so a failed assertion does not leave
        // later tests on this test's sink.
        var before = Pactl("get-default-sink").Trim();
        try
        {
            Assert.True((bool)(await Command(agent, "default", $"value={sinkId}"))["ok"]!);
            Assert.Equal(_sink, Pactl("get-default-sink").Trim());
        }
        finally { Pactl("set-default-sink", before); }

        // A stream that has ended, and an output that is not there, are refused.
        Assert.Equal("Application audio session ended", (string?)(await Command(agent, "session", "value=999999&id=10"))["error"]);
        // An unknown output gets ok false.
        Assert.False((bool)(await Command(agent, "device", "value=nothing-here&id=10"))["ok"]!);
    }

    [Fact]
    public async Task Levels_carry_the_playing_streams_peak_once_a_meter_widget_asks_for_them()
    {
        PlayTone();
        // Levels need linuxLevels on and a meter widget, here an audio-mixer, on a page.
        using var agent = Agent("\"linuxLevels\":true", """{"id":"mixer","type":"audio-mixer"}""");
        await Until(async () => (await State(agent, levels: true))["audio"]!["sessions"]!.AsArray().Any(s => (string?)s!["name"] == App) ? "" : null,
            "the tone never showed as a session");
        var peak = await Until(async () =>
        {
            var levels = JsonNode.Parse(await agent.Http.GetStringAsync("api/controls/levels"))!;
            var tone = levels["sessions"]!.AsArray().FirstOrDefault(s => (string?)s!["id"] == "application:" + App.ToLowerInvariant());
            // Only a peak above 0.1 counts, so the first near-zero readings taken while the meter
            // starts are skipped.
            return tone is not null && (double)tone["peak"]! > 0.1 ? (double?)(double)tone["peak"]! : null;
        }, "the tone's level never rose");
        // The tone's amplitude is about 0.37 of full scale, so its peak must lie between 0.2 and
        // 0.5.
        Assert.InRange(peak!.Value, 0.2, 0.5);
    }

    [Fact]
    public async Task Listen_streams_the_default_outputs_sound_to_its_widget_and_refuses_others()
    {
        var before = Pactl("get-default-sink").Trim();
        // Listen reads the default output, so this test's sink is made the default for the
        // duration.
        Pactl("set-default-sink", _sink);
        try
        {
            PlayTone();
            using var agent = Agent("\"linuxListening\":true", """{"id":"listen","type":"pc-listen"}""");
            // k is page/widget id. A key naming no pc-listen widget gets 403 even from a device
            // that names itself.
            using var refused = new HttpRequestMessage(HttpMethod.Get, "api/controls/listen?k=p/other");
            refused.Headers.Add("X-ZenreNo-Device", "phone");
            Assert.Equal(HttpStatusCode.Forbidden, (await agent.Http.SendAsync(refused)).StatusCode);

            using var request = new HttpRequestMessage(HttpMethod.Get, "api/controls/listen?k=p/listen");
            request.Headers.Add("X-ZenreNo-Device", "phone");
            // ResponseHeadersRead lets the body be read line by line as NDJSON instead of after
            // the stream ends.
            using var response = await agent.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
            Assert.Equal("application/x-ndjson", response.Content.Headers.ContentType?.MediaType);
            using var reader = new StreamReader(await response.Content.ReadAsStreamAsync());
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            JsonNode? packet;
            // Packets without data are skipped, and the 20 s token bounds the wait. The first
            // audio packet must report 48000 Hz and carry a 7680-byte payload.
            do packet = JsonNode.Parse((await reader.ReadLineAsync(deadline.Token))!);
            while (packet!["data"] is null);
            Assert.Equal(48000, (int)packet["rate"]!);
            Assert.Equal(7680, Convert.FromBase64String((string)packet["data"]!).Length);
        }
        finally { Pactl("set-default-sink", before); }
    }

    // Needs a D-Bus session (DBUS_SESSION_BUS_ADDRESS) with mpv and mpv-mpris, as MediaTests does.
    [Fact]
    public async Task A_media_command_pauses_the_playing_player()
    {
        // mpv with the MPRIS script plays a looping WAV silently (null audio and video outputs),
        // and the agent must list it as a playing player with id current.
        var dir = Directory.CreateTempSubdirectory("zenreno-deck-media-").FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(dir, "tone.wav"), Wav(60));
            _started.Add(Process.Start(new ProcessStartInfo("mpv")
            {
                ArgumentList = { "--no-config", "--script=/usr/lib/mpv-mpris/mpris.so", "--ao=null", "--vo=null", "--loop-file=inf",
                    "--really-quiet", Path.Combine(dir, "tone.wav") },
                RedirectStandardOutput = true, RedirectStandardError = true,
            })!);
            using var agent = Agent("");
            async Task<JsonNode?> Player() => (await State(agent))["media"]!.AsArray().FirstOrDefault(m => (string?)m!["id"] == "current");
            // The test waits for playing, sends playpause, then waits for not playing. A media
            // command for an unknown player id gets ok false.
            await Until(async () => await Player() is { } m && (bool)m["playing"]! ? m : null, "the player never showed as playing");
            Assert.True((bool)(await Command(agent, "media", "value=current&name=playpause"))["ok"]!);
            await Until(async () => await Player() is { } m && !(bool)m["playing"]! ? m : null, "the player never paused");
            Assert.False((bool)(await Command(agent, "media", "value=elsewhere&name=next"))["ok"]!);
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public async Task A_captured_profile_is_saved_and_applied()
    {
        using var agent = Agent("");
        // Capture returns a profile with a generated profile- id, the current default output under
        // output:1, and a level entry for this test's sink. The profile is then saved into
        // controls.profiles and applied by id.
        var response = await agent.Http.PostAsync("api/controls/capture", null);
        var profile = JsonNode.Parse(await response.Content.ReadAsStringAsync())!;
        Assert.StartsWith("profile-", (string?)profile["id"]);
        Assert.Equal(Pactl("get-default-sink").Trim(), (string?)profile["defaults"]!["output:1"]);
        Assert.Contains(profile["levels"]!.AsArray(), l => (string?)l!["id"] == _sink && (string?)l["kind"] == "device");

        (await agent.SaveSettings(s => s["controls"]!["profiles"] = new JsonArray(profile.DeepClone()))).EnsureSuccessStatusCode();
        Assert.True((bool)(await Command(agent, "profile", "value=" + (string?)profile["id"]))["ok"]!);
    }

    [Fact]
    public async Task A_task_runs_its_shortcut_once_and_serves_its_output()
    {
        // t1 targets the echo shortcut from Agent's config. t2 targets no shortcut, so running it
        // is refused and it has no output.
        using var agent = Agent("""
            "actions":[{"id":"t1","kind":"task","label":"Echo","target":"echo"},{"id":"t2","kind":"task","label":"Bad","target":"missing"}]
            """);
        Assert.True((bool)(await Command(agent, "action", "value=t1"))["ok"]!);
        // The output arrives after the command returns, hence the poll. The exact text, a single
        // line, shows the shortcut ran once.
        var output = await Until(async () => await agent.Http.GetStringAsync("api/controls/task-output/t1") is var o && o.Contains("deck-task-ok") ? o : null,
            "the task's output never came");
        Assert.Equal("deck-task-ok\n", output);
        Assert.Equal("Choose an executable shortcut for this task", (string?)(await Command(agent, "action", "value=t2"))["error"]);
        Assert.Equal("No task output", await agent.Http.GetStringAsync("api/controls/task-output/t2"));
    }

    [Fact]
    public async Task A_power_action_needs_a_fresh_token_armed_for_that_same_action()
    {
        using var agent = Agent("\"allowPower\":true");
        const string refused = "Hold the power button to confirm";
        // power-arm hands back a 32-character lease for one action, and power must name that same
        // action with it.
        var token = (string?)(await Command(agent, "power-arm", "value=sleep"))["lease"];
        Assert.Equal(32, token?.Length);
        Assert.Equal(refused, (string?)(await Command(agent, "power", $"value=restart&token={token}"))["error"]);
        // A token is spent by any try, the wrong action's included.
        Assert.Equal(refused, (string?)(await Command(agent, "power", $"value=sleep&token={token}"))["error"]);
        token = (string?)(await Command(agent, "power-arm", "value=sleep"))["lease"];
        // Confirmed: this machine has no power action of its own to run, so it is only unavailable.
        Assert.NotEqual(refused, (string?)(await Command(agent, "power", $"value=sleep&token={token}"))["error"]);
        // A token already used for a confirmed action is refused on its second use.
        Assert.Equal(refused, (string?)(await Command(agent, "power", $"value=sleep&token={token}"))["error"]);
    }

    [Fact]
    public async Task A_radio_plays_its_stream_and_shows_its_logo_fetched_once_or_a_placeholder()
    {
        // A loopback station: a long WAV stream and a PNG logo, counting the logo's fetches.
        var port = AgentProcess.FreePort();
        using var station = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        station.Start();
        var logoFetches = 0;
        byte[] png = [0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10, 7, 7];
        _ = Task.Run(async () =>
        {
            while (station.IsListening)
            {
                HttpListenerContext ctx;
                // GetContextAsync throws once the listener stops, which ends the loop.
                try { ctx = await station.GetContextAsync(); } catch (Exception) { return; }
                _ = Task.Run(async () =>
                {
                    try
                    {
                        if (ctx.Request.Url!.AbsolutePath == "/logo.png")
                        {
                            Interlocked.Increment(ref logoFetches);
                            ctx.Response.ContentType = "image/png";
                            await ctx.Response.OutputStream.WriteAsync(png);
                        }
                        else
                        {
                            ctx.Response.ContentType = "audio/wav";
                            await ctx.Response.OutputStream.WriteAsync(Wav(120));
                        }
                        ctx.Response.Close();
                    }
                    catch (Exception) { }
                });
            }
        });
        // r1 plays into this test's sink with value 50 and has a logo URL. r2 has no logo, so its
        // logo request gets a placeholder.
        using var agent = Agent($$"""
            "allowOnlineRadioLogos":true,"actions":[
             {"id":"r1","kind":"radio","label":"Loop FM","target":"http://127.0.0.1:{{port}}/stream.wav","argument":"http://127.0.0.1:{{port}}/logo.png","device":"{{_sink}}","value":50},
             {"id":"r2","kind":"radio","label":"quiet radio","target":"http://127.0.0.1:{{port}}/other.wav"}]
            """);
        async Task<JsonNode> Radio(string id) => (await State(agent))["actions"]!.AsArray().First(a => (string?)a!["id"] == id)!;

        Assert.Equal("Stopped", (string?)(await Radio("r1"))["state"]);
        Assert.True((bool)(await Command(agent, "action", "value=r1"))["ok"]!);
        Assert.Equal("Playing", (string?)(await Radio("r1"))["state"]);
        // The logo is not inlined in the state: the state carries a 12-character logoKey, and the
        // image is served by radio-logo with the action id as url.
        Assert.Equal(12, ((string?)(await Radio("r1"))["logoKey"])?.Length);
        // The first tab-separated column of pactl list sinks short is the sink's index. A sink
        // input whose Sink: line names that index shows the radio playing into this sink.
        await Until(async () => Pactl("list", "sink-inputs").Contains("Sink: " + Pactl("list", "sinks", "short").Split('\n').First(l => l.Contains(_sink)).Split('\t')[0]) ? "" : null,
            "the radio never played into its output");

        // The logo is requested twice but fetched from the station only once; the second request
        // is served without a new download.
        for (var i = 0; i < 2; i++)
        {
            var logo = await agent.Http.GetAsync("api/controls/radio-logo?url=r1");
            Assert.Equal(png, await logo.Content.ReadAsByteArrayAsync());
            Assert.Equal("image/png", logo.Content.Headers.ContentType?.MediaType);
        }
        Assert.Equal(1, logoFetches);
        var placeholder = await agent.Http.GetAsync("api/controls/radio-logo?url=r2");
        Assert.Equal("image/svg+xml", placeholder.Content.Headers.ContentType?.MediaType);
        // The placeholder is an SVG with the label's first letter in upper case, so "quiet radio"
        // gives Q. It is marked no-store.
        Assert.Contains(">Q</text>", await placeholder.Content.ReadAsStringAsync());
        Assert.True(placeholder.Headers.CacheControl?.NoStore);

        Assert.True((bool)(await Command(agent, "action", "value=r1&name=stop"))["ok"]!);
        Assert.Equal("Stopped", (string?)(await Radio("r1"))["state"]);
        station.Stop();
    }

    [Fact]
    public async Task Spectrum_gives_bars_while_its_widget_is_shown_and_sound_plays_on_the_default_output()
    {
        // The analyser reads PipeWire only; this server is PulseAudio, so a pactl first on PATH
        // names PipeWire and this test's output as the default. Everything else is the real server.
        var bin = Directory.CreateTempSubdirectory("zenreno-pipewire-").FullName;
        try
        {
            // The script sends every command except info straight to /usr/bin/pactl. For info it
            // rewrites the server name to mention PipeWire and the default sink to this test's
            // sink. It needs the execute bit set next.
            var pactl = Path.Combine(bin, "pactl");
            File.WriteAllText(pactl, $"""
                #!/bin/sh
                [ "$1" = info ] || exec /usr/bin/pactl "$@"
                /usr/bin/pactl info | sed -e 's/^Server Name: .*/Server Name: PulseAudio (on PipeWire 1.0.0)/' -e 's/^Default Sink: .*/Default Sink: {_sink}/'

                """);
            File.SetUnixFileMode(pactl, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            var env = PulseEnv();
            // Putting bin first on PATH makes the agent find this pactl before the real one.
            env["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH");
            using var agent = new AgentProcess("""{"pages":[{"id":"p","enabled":true,"widgets":[{"id":"s","type":"spectrum"}]}],"controls":{"linuxLevels":true}}""", env: env);
            PlayTone();
            // Polls until a 200 reply carries a bar above 50, which means the tone is being
            // analysed.
            var bars = await Until(async () => await agent.Http.GetAsync("api/spectrum") is { StatusCode: HttpStatusCode.OK } r
                && JsonNode.Parse(await r.Content.ReadAsStringAsync())!["bars"]!.AsArray().Select(b => (int)b!).ToArray() is { } f && f.Max() > 50 ? f : null,
                "no bars rose while the tone played");
            Assert.Equal(SpectrumAnalyzer.Bands, bars.Length);
            // 440 Hz lands in the lower middle of the row; the top end stays low.
            Assert.Equal(Array.IndexOf(bars, bars.Max()), Array.IndexOf(bars, bars[..30].Max()));
            Assert.True(bars[^1] < bars.Max());

            (await agent.SaveSettings(s => s["pages"]![0]!["widgets"] = new JsonArray())).EnsureSuccessStatusCode();
            Assert.Equal(HttpStatusCode.NoContent, (await agent.Http.GetAsync("api/spectrum")).StatusCode);
        }
        finally { Directory.Delete(bin, true); }
    }

    [Fact]
    public void A_push_to_talk_lease_opens_a_muted_microphone_and_it_goes_back_to_rest()
    {
        // The first delegate reads the mute state and gives null for an unknown device, so
        // Begin("camera") fails. The second delegate sets the mute state, and the third reads the
        // time in ms from the fake clock now.
        var muted = new Dictionary<string, bool> { ["mic"] = true };
        long now = 0;
        var leases = new MicrophoneLeases(id => muted.TryGetValue(id, out var m) ? m : null, (id, m) => { muted[id] = m; return true; }, () => now);
        Assert.Null(leases.Begin("camera"));

        // Two leases on one microphone unmute it, and ending one leaves it open while the other
        // remains.
        var first = leases.Begin("mic")!;
        var second = leases.Begin("mic")!;
        Assert.False(muted["mic"]);
        Assert.True(leases.End(first));
        Assert.False(muted["mic"]);
        // The last lease lapses unrenewed and the microphone is muted again.
        now = MicrophoneLeases.LeaseMs - 1;
        // Renewing at LeaseMs - 1 keeps second alive. Moving the clock more than LeaseMs past that
        // renewal lets Sweep mute the microphone again, and the lapsed lease can no longer be
        // renewed.
        Assert.True(leases.Renew(second));
        now += MicrophoneLeases.LeaseMs + 1;
        leases.Sweep(false);
        Assert.True(muted["mic"]);
        Assert.False(leases.Renew(second));

        // Opened for good while held: ending the lease leaves it open.
        var third = leases.Begin("mic")!;
        leases.Reopened("mic");
        leases.End(third);
        Assert.False(muted["mic"]);
    }
}
