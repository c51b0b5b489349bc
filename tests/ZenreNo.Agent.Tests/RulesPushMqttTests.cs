/*
 * Runs the agent's HTTP API end to end against a real mosquitto broker on a loopback port and
 * checks shortcuts, the push store, the event stream, rules, MQTT, the bridge routes and the tray.
 * MosquittoBroker starts and stops the broker. RulesAgent starts that broker and one agent whose
 * config points at it, and xUnit shares the pair across every test in RulesPushMqttTests. Tests
 * reach the agent through its HttpClient and watch side effects: files that touch creates in the
 * fixture folder, push keys read back over HTTP, and frames read from api/stream. Keys and files
 * outlive a test, so each test uses its own names.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace ZenreNo.Agent.Tests;

/// <summary>Debian's mosquitto on a free loopback port, with one user (zr / secret) in a password file
/// and anonymous clients refused.</summary>
public sealed class MosquittoBroker : IDisposable
{
    /// <summary>
    /// Broker process, started by the constructor and killed in Dispose.
    /// </summary>
    readonly Process _process;
    /// <summary>
    /// Holds the password and config files, and is removed with the broker.
    /// </summary>
    public string Dir { get; } = Directory.CreateTempSubdirectory("zenreno-mqtt-").FullName;
    /// <summary>
    /// Chosen before the config is written, because the listener line and every client call use it.
    /// </summary>
    public int Port { get; } = AgentProcess.FreePort();

    public MosquittoBroker()
    {
        var passwd = Path.Combine(Dir, "passwd");
        // The -c flag creates the password file and -b takes the password from the command line,
        // so the file holds only zr.
        Run("mosquitto_passwd", "-c", "-b", passwd, "zr", "secret");
        var conf = Path.Combine(Dir, "mosquitto.conf");
        // Binds the listener to loopback only, turns off anonymous logins so only zr with the
        // right password connects, and turns off persistence so nothing is saved to disk.
        File.WriteAllText(conf, $"listener {Port} 127.0.0.1\nallow_anonymous false\npassword_file {passwd}\npersistence false\n");
        // Run as root, mosquitto would drop to its own user, which cannot read the temp folder.
        if (Environment.UserName == "root") File.AppendAllText(conf, "user root\n");
        _process = Process.Start(new ProcessStartInfo("mosquitto", ["-c", conf])
            { RedirectStandardError = true, RedirectStandardOutput = true, UseShellExecute = false })!;
        // Allows up to 10 s for the broker to start accepting connections.
        var until = DateTime.UtcNow.AddSeconds(10);
        while (true)
        {
            // A successful connect means the broker is listening. The exception filter only
            // retries while the deadline is ahead and the broker is still running; otherwise the
            // SocketException leaves the constructor, so the fixture fails instead of hanging.
            try { using var c = new TcpClient("127.0.0.1", Port); break; }
            catch (SocketException) when (DateTime.UtcNow < until && !_process.HasExited) { Thread.Sleep(100); }
        }
    }

    /// <summary>Runs a mosquitto client tool against this broker as zr; its output.</summary>
    public string Client(string tool, params string[] args) =>
        Run(tool, ["-h", "127.0.0.1", "-p", Port.ToString(), "-u", "zr", "-P", "secret", .. args]);

    /// <summary>
    /// Used both for mosquitto_passwd before the broker exists and for the client tools through
    /// Client.
    /// </summary>
    static string Run(string tool, params string[] args)
    {
        using var p = Process.Start(new ProcessStartInfo(tool, args) { RedirectStandardOutput = true, UseShellExecute = false })!;
        // Reads all output before waiting, so a child that fills the pipe is not left blocked
        // while this side waits for it to exit.
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return output;
    }

    public void Dispose()
    {
        // Kill can throw InvalidOperationException on a process that has already gone; that is
        // ignored so the process is still disposed and the folder still removed.
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
        // An IOException while deleting leaves the temp folder behind rather than failing
        // teardown.
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>One agent with shortcuts, a rule, an MQTT widget and the broker above.</summary>
public sealed class RulesAgent : IDisposable
{
    /// <summary>
    /// Property initializers run before the constructor body, so the broker is already listening
    /// and its port is known when the agent config below is built.
    /// </summary>
    public MosquittoBroker Broker { get; } = new();
    public AgentProcess Agent { get; }
    /// <summary>
    /// The shortcuts' touch commands write here, and tests check for the files they create.
    /// </summary>
    public string Files { get; } = Directory.CreateTempSubdirectory("zenreno-rules-").FullName;

    public RulesAgent()
    {
        // JSON-encodes a full path in this folder, so quotes and backslashes in the path cannot
        // break the config text.
        string F(string name) => JsonSerializer.Serialize(Path.Combine(Files, name));
        // Widget m on page p lists action lamp, which api/mqtt/action checks against its widget
        // parameter. The level shortcut runs touch with the value as its argument inside Files, so
        // value 5 creates Files/5. Its range is written reversed with a zero step. Rule door
        // copies the detail of push key door into key alarm. Topic zr/temp feeds push key temp,
        // and action lamp publishes a retained ON to zr/lamp.
        Agent = new AgentProcess($$$"""
            {"pages":[{"id":"p","widgets":[{"id":"m","type":"mqtt","options":{"control":true,"actions":"lamp"}}]}],
             "shortcuts":[
               {"id":"make","label":"Make","cmd":"touch","args":{{{F("made")}}}},
               {"id":"one","label":"One","cmd":"touch","args":{{{F("one")}}}},
               {"id":"two","label":"Two","cmd":"touch","args":{{{F("two")}}}},
               {"id":"cyc","label":"Cycle","cmd":"builtin:cycle","cycle":["one","two"]},
               {"id":"mute","label":"Mute","cmd":"builtin:mute"},
               {"id":"level","label":"Level","cmd":"touch","args":"{value}","cwd":{{{JsonSerializer.Serialize(Files)}}},
                "value":{"min":10,"max":0,"step":0}}],
             "rules":[{"id":"door","name":"Door","when":"push","match":"door","then":"push","key":"alarm","pushValue":"{detail}"}],
             "mqtt":{"enabled":true,"host":"127.0.0.1","port":{{{Broker.Port}}},"username":"zr","password":"secret",
               "subscriptions":[{"topic":"zr/temp","key":"temp"}],
               "actions":[{"id":"lamp","name":"Lamp","topic":"zr/lamp","payload":"ON","retain":true}]}}
            """);
    }

    public void Dispose()
    {
        // The agent stops before the broker, and the folder goes last once nothing writes to it.
        Agent.Dispose();
        Broker.Dispose();
        try { Directory.Delete(Files, true); } catch (IOException) { }
    }
}

// One class at a time: they share the session bus's players and the default output.
/// <summary>Shortcuts, the push store and its events, rules, MQTT, the phone bridge routes and the tray.</summary>
[Collection("Players and default output")]
public sealed class RulesPushMqttTests(RulesAgent fixture) : IClassFixture<RulesAgent>
{
    /// <summary>
    /// Relative paths such as api/run/make resolve against this client's base address.
    /// </summary>
    HttpClient Http => fixture.Agent.Http;

    static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    /// <summary>
    /// Checks the condition before each 200 ms pause and returns false only once the deadline has
    /// passed. The condition always runs at least once, and it runs again after the last pause.
    /// </summary>
    static bool WaitFor(Func<bool> condition, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(200); }
        return true;
    }

    /// <summary>
    /// GetStringAsync throws on a non-success status, so this is only used where the key or route
    /// must exist; StatusOf is used to test for 404.
    /// </summary>
    JsonElement Get(string path) => JsonDocument.Parse(Http.GetStringAsync(path).Result).RootElement;

    /// <summary>
    /// Blocks on the request and returns only the status code, without throwing on 404 or 400.
    /// </summary>
    HttpStatusCode StatusOf(string path) => Http.GetAsync(path).Result.StatusCode;

    /// <summary>Opens /api/stream, runs the requests, and gives back the kinds of the events that arrived.</summary>
    List<string> EventsDuring(Action requests, int count)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, "api/stream");
        // ResponseHeadersRead returns as soon as the headers arrive, so the never-ending event
        // stream can be read line by line.
        using var res = Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).Result;
        using var reader = new StreamReader(res.Content.ReadAsStream());
        // The first frame says the stream is running, so nothing sent after it is missed.
        while (reader.ReadLine() is { } line && !line.StartsWith("data:")) { }
        // The requests run synchronously, so their events queue on the stream before any of them
        // is read.
        requests();
        var kinds = new List<string>();
        var name = "";
        // One read stays pending across loop turns, so a wait that times out never starts a second
        // read on the same reader.
        var read = reader.ReadLineAsync();
        var until = DateTime.UtcNow.AddSeconds(15);
        // Stops after count events, at the 15 s deadline, or at the end of the stream. With count
        // 0 nothing is read, and the list comes back empty right after the requests.
        while (kinds.Count < count && read.Wait(until - DateTime.UtcNow) && read.Result is { } line)
        {
            // Keeps the name of the latest "event:" line, so only data lines under an event named
            // "event" are counted; other frames are skipped.
            if (line.StartsWith("event: ")) name = line[7..];
            else if (name == "event" && line.StartsWith("data: "))
            {
                var ev = JsonDocument.Parse(line[6..]).RootElement;
                // Each entry is the kind, followed by a space and the raw data JSON when data is
                // present and not null, as in notify {"text":"hello"}; a bare refresh has no data.
                kinds.Add(ev.GetProperty("kind").GetString()
                    + (ev.TryGetProperty("data", out var data) && data.ValueKind != JsonValueKind.Null ? " " + data.GetRawText() : ""));
            }
            read = reader.ReadLineAsync();
        }
        return kinds;
    }

    [Fact]
    public void Run_starts_a_command_and_a_cycle_steps_through_its_shortcuts()
    {
        Assert.Equal(HttpStatusCode.OK, Http.PostAsync("api/run/make", null).Result.StatusCode);
        Assert.True(WaitFor(() => File.Exists(Path.Combine(fixture.Files, "made"))));
        // The first run of cyc starts shortcut one and the second starts two, so both files exist
        // only if the cycle moved on.
        Assert.Equal(HttpStatusCode.OK, Http.PostAsync("api/run/cyc", null).Result.StatusCode);
        Assert.Equal(HttpStatusCode.OK, Http.PostAsync("api/run/cyc", null).Result.StatusCode);
        Assert.True(WaitFor(() => File.Exists(Path.Combine(fixture.Files, "one")) && File.Exists(Path.Combine(fixture.Files, "two"))));
        // An unknown shortcut fails with the generic answer; the details stay in the agent's log.
        var missing = Http.PostAsync("api/run/nothing", null).Result;
        // The answer is 500 rather than 404, and the asserted body text points to the agent log.
        Assert.Equal(HttpStatusCode.InternalServerError, missing.StatusCode);
        Assert.Contains("agent log", missing.Content.ReadAsStringAsync().Result);
    }

    [Fact]
    public void Run_checks_a_value_against_the_shortcuts_range_with_its_bounds_in_order_and_a_step_of_one()
    {
        // The bounds 10 and 0 are taken as the range 0 to 10 with a step of one. So 5 passes and
        // touch creates Files/5, 5.5 is off the step, and 11 is above the top.
        Assert.Equal(HttpStatusCode.OK, Http.PostAsync("api/run/level?value=5", null).Result.StatusCode);
        Assert.True(WaitFor(() => File.Exists(Path.Combine(fixture.Files, "5"))));
        Assert.Equal(HttpStatusCode.BadRequest, Http.PostAsync("api/run/level?value=5.5", null).Result.StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest, Http.PostAsync("api/run/level?value=11", null).Result.StatusCode);
    }

    [Fact]
    public void Run_mute_toggles_the_default_output()
    {
        // Asks pactl for the default sink's mute state as trimmed text, so a change is seen as any
        // difference in that text.
        static string Muted() => Process.Start(new ProcessStartInfo("pactl", ["get-sink-mute", "@DEFAULT_SINK@"])
            { RedirectStandardOutput = true })!.StandardOutput.ReadToEnd().Trim();
        var before = Muted();
        // Toggles twice, so the test ends with the sink as it found it. Other classes in the same
        // collection use that output.
        Assert.Equal(HttpStatusCode.OK, Http.PostAsync("api/run/mute", null).Result.StatusCode);
        Assert.True(WaitFor(() => Muted() != before));
        Assert.Equal(HttpStatusCode.OK, Http.PostAsync("api/run/mute", null).Result.StatusCode);
        Assert.True(WaitFor(() => Muted() == before));
    }

    [Theory]
    [InlineData("{\"cmd\":\"touch\",\"args\":\"FILE\"}", HttpStatusCode.OK)]
    [InlineData("{\"cmd\":\" \"}", HttpStatusCode.BadRequest)]
    [InlineData("{\"cmd\":\"builtin:macro\",\"steps\":[\"frobnicate: x\"]}", HttpStatusCode.BadRequest)]
    public void Shortcut_test_runs_the_posted_shortcut_or_says_why_not(string body, HttpStatusCode expected)
    {
        // The expected status goes into the file name, so each case of the theory checks a file of
        // its own.
        var file = Path.Combine(fixture.Files, "tested-" + expected);
        // The BadRequest cases are a blank command and a macro step with an unknown verb.
        var res = Http.PostAsync("api/shortcuts/test", Json(body.Replace("FILE", file))).Result;
        Assert.Equal(expected, res.StatusCode);
        if (expected == HttpStatusCode.OK) Assert.True(WaitFor(() => File.Exists(file)));
    }

    [Fact]
    public void Push_keys_are_set_read_listed_and_removed_and_a_ttl_expires()
    {
        // A number sent as value comes back under data.value when read.
        Assert.Equal(HttpStatusCode.OK, Http.PutAsync("api/push/plain", Json("{\"value\":21.5}")).Result.StatusCode);
        Assert.Equal(21.5, Get("api/push/plain").GetProperty("data").GetProperty("value").GetDouble());
        Assert.True(Get("api/push").GetProperty("items").TryGetProperty("plain", out _));
        Assert.Equal(HttpStatusCode.OK, Http.DeleteAsync("api/push/plain").Result.StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, StatusOf("api/push/plain"));
        // A second delete of the same key gets 404, so deleting is not silent on a missing key.
        Assert.Equal(HttpStatusCode.NotFound, Http.DeleteAsync("api/push/plain").Result.StatusCode);

        // POST also sets a key, here with a plain JSON string and a one-second ttl.
        Assert.Equal(HttpStatusCode.OK, Http.PostAsync("api/push/brief?ttl=1", Json("\"soon gone\"")).Result.StatusCode);
        // A key with a ttl reports a nonzero expiresAt, and the key answers 404 within 5 s.
        Assert.True(Get("api/push/brief").GetProperty("expiresAt").GetInt64() > 0);
        Assert.True(WaitFor(() => StatusOf("api/push/brief") == HttpStatusCode.NotFound, 5));
        // The encoded space makes the key "bad key", which is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, Http.PutAsync("api/push/bad%20key", Json("1")).Result.StatusCode);
    }

    [Fact]
    public void Push_notify_goto_and_refresh_are_seen_on_the_stream()
    {
        var kinds = EventsDuring(() =>
        {
            Http.PutAsync("api/push/seen", Json("1")).Wait();
            Http.PostAsync("api/notify", Json("\"hello\"")).Wait();
            Http.PostAsync("api/goto/music?screen=45", null).Wait();
            Http.PostAsync("api/goto/next", null).Wait();
            Http.PostAsync("api/goto/prev", null).Wait();
            Http.PostAsync("api/refresh", null).Wait();
        }, 6);
        // The six events arrive in the order the requests were sent.
        Assert.Equal(6, kinds.Count);
        Assert.StartsWith("push ", kinds[0]);
        Assert.Equal("notify {\"text\":\"hello\"}", kinds[1]);
        // The request asks for screen=45, but the event carries page music with a countdown of 30.
        Assert.Equal("goto {\"page\":\"music\",\"countdown\":30}", kinds[2]);
        Assert.Equal(["goto {\"step\":\"next\"}", "goto {\"step\":\"prev\"}", "refresh"], kinds[3..]);
        // Notify without text is refused, even with a level.
        Assert.Equal(HttpStatusCode.BadRequest, Http.PostAsync("api/notify", Json("{\"level\":\"warn\"}")).Result.StatusCode);
    }

    [Fact]
    public void A_rule_holds_while_its_condition_does_and_a_pause_releases_it()
    {
        Http.PutAsync("api/push/door", Json("\"open\"")).Wait();
        // The rule sets its key from the condition's detail, and lists itself among the active rules.
        Assert.True(WaitFor(() => StatusOf("api/push/alarm") == HttpStatusCode.OK));
        Assert.Equal("open", Get("api/push/alarm").GetProperty("data").GetString());
        Assert.Contains("door", Get("api/state").GetProperty("rules").EnumerateArray().Select(r => r.GetString()));

        // While paused, the rule lets go of its held key, and rulesPaused reports the pause end in
        // Unix milliseconds.
        Assert.Equal(HttpStatusCode.OK, Http.PostAsync("api/rules/pause?minutes=5", null).Result.StatusCode);
        Assert.True(WaitFor(() => StatusOf("api/push/alarm") == HttpStatusCode.NotFound, 5));
        Assert.True(Get("api/state").GetProperty("rulesPaused").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Zero minutes ends the pause, and the still-true condition sets alarm again.
        Http.PostAsync("api/rules/pause?minutes=0", null).Wait();
        Assert.True(WaitFor(() => StatusOf("api/push/alarm") == HttpStatusCode.OK, 5));

        // Once the condition has stopped for the release time, the held key is taken back.
        Http.DeleteAsync("api/push/door").Wait();
        // The 10 s wait leaves room for the release time between the condition stopping and the
        // key going.
        Assert.True(WaitFor(() => StatusOf("api/push/alarm") == HttpStatusCode.NotFound, 10));
        Assert.DoesNotContain("door", Get("api/state").GetProperty("rules").EnumerateArray().Select(r => r.GetString()));
    }

    [Theory]
    [InlineData("{\"then\":\"notify\",\"name\":\"Build\",\"text\":\"Build: {detail}\",\"level\":\"warn\"}", HttpStatusCode.OK)]
    [InlineData("{\"then\":\"night\"}", HttpStatusCode.BadRequest)]
    [InlineData("{\"then\":\"explode\"}", HttpStatusCode.BadRequest)]
    public void Rule_test_fires_the_action_at_once(string rule, HttpStatusCode expected)
    {
        // Starts at 0 so the assertion fails if the lambda never ran; EventsDuring calls it before
        // it returns.
        HttpStatusCode status = 0;
        var kinds = EventsDuring(() => status = Http.PostAsync("api/rules/test", Json(rule)).Result.StatusCode,
            expected == HttpStatusCode.OK ? 1 : 0);
        Assert.Equal(expected, status);
        if (expected == HttpStatusCode.OK)
            Assert.Equal("notify {\"title\":\"Build\",\"text\":\"Build: test\",\"level\":\"warn\",\"wake\":true}", Assert.Single(kinds));
    }

    [Fact]
    public void Mqtt_connects_feeds_the_push_store_and_publishes_an_allowed_action()
    {
        // The agent connects in the background after start, so this waits up to 15 s for the
        // connected state.
        Assert.True(WaitFor(() => Get("api/mqtt/status").GetProperty("state").GetString() == "connected"));
        // A message on the subscribed topic zr/temp lands in push key temp.
        fixture.Broker.Client("mosquitto_pub", "-t", "zr/temp", "-m", "19.5");
        Assert.True(WaitFor(() => StatusOf("api/push/temp") == HttpStatusCode.OK, 5));
        Assert.True(Get("api/mqtt/status").TryGetProperty("lastMessageAt", out var at) && at.GetInt64() > 0);

        Assert.Equal(HttpStatusCode.OK, Http.PostAsync("api/mqtt/action/lamp?widget=p/m", null).Result.StatusCode);
        // -C 1 exits after one message and -W 5 gives up after 5 s. The subscriber connects after
        // the publish, so it only sees ON because the action is retained.
        Assert.Equal("ON", fixture.Broker.Client("mosquitto_sub", "-t", "zr/lamp", "-C", "1", "-W", "5").Trim());
        // A widget that does not list the action may not send it.
        Assert.Equal(HttpStatusCode.Forbidden, Http.PostAsync("api/mqtt/action/lamp?widget=p/other", null).Result.StatusCode);
    }

    [Theory]
    [InlineData("secret", "true", null)]
    [InlineData("wrong", "false", "auth")]
    public void Mqtt_test_tells_a_good_password_from_a_wrong_one(string password, string ok, string? kind)
    {
        // The password goes into the JSON without escaping, which only works for these plain test
        // values.
        var body = $"{{\"host\":\"127.0.0.1\",\"port\":{fixture.Broker.Port},\"username\":\"zr\",\"password\":\"{password}\"}}";
        var result = JsonDocument.Parse(Http.PostAsync("api/mqtt/test", Json(body)).Result.Content.ReadAsStringAsync().Result).RootElement;
        // Compares the raw JSON token, so ok must be a boolean, not the string "true".
        Assert.Equal(ok, result.GetProperty("ok").GetRawText());
        // A successful test has no errorKind at all, which maps to the null case; the wrong
        // password gives "auth".
        Assert.Equal(kind, result.TryGetProperty("errorKind", out var k) ? k.GetString() : null);
    }

    [Theory]
    [InlineData("POST", "api/bridge/notification/test", HttpStatusCode.NotImplemented)]
    [InlineData("GET", "api/bridge/stream", HttpStatusCode.Forbidden)]
    [InlineData("POST", "api/bridge/clipboard", HttpStatusCode.Forbidden)]
    [InlineData("POST", "api/bridge/notification", HttpStatusCode.Forbidden)]
    public void The_bridge_routes_answer_on_linux_without_a_bridge(string method, string path, HttpStatusCode expected)
    {
        // Only POSTs carry a body; the GET to the stream has none.
        using var req = new HttpRequestMessage(new HttpMethod(method), path) { Content = method == "POST" ? Json("{\"text\":\"x\"}") : null };
        Assert.Equal(expected, Http.SendAsync(req).Result.StatusCode);
    }

    [Fact]
    public void The_tray_logs_the_settings_page_and_a_taken_port_is_told_through_notify_send()
    {
        // Read from the agent's log, which is expected to show the settings address and no tray
        // icon on this system.
        Assert.Contains($"settings: http://127.0.0.1:{fixture.Agent.Port}", fixture.Agent.Log);
        Assert.Contains("no tray icon on this system", fixture.Agent.Log);

        // Port 0 lets the system pick a free port; the listener keeps it taken while a second
        // agent tries to start there.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var home = Directory.CreateTempSubdirectory("zenreno-port-").FullName;
        var notified = Path.Combine(home, "notified.txt");
        var log = new StringBuilder();
        try
        {
            // Putting the stub folder first on PATH makes the agent run the stub notify-send,
            // which writes its arguments to the NOTIFY_SEND_LOG file.
            using var p = AgentProcess.Start(home, ["--config", Path.Combine(home, "config.json"), "--port", port.ToString()],
                new Dictionary<string, string>
                {
                    ["PATH"] = Path.Combine(AgentProcess.Repo, "stubs", "notify-send") + ":" + Environment.GetEnvironmentVariable("PATH"),
                    ["NOTIFY_SEND_LOG"] = notified,
                }, log);
            Assert.True(p.WaitForExit(60_000), "the agent did not give up on the taken port");
            // The parameterless WaitForExit also waits for redirected output to finish when it is
            // read through events, so the log is complete before it is checked.
            p.WaitForExit();
            Assert.Contains($"ZenreNo can't start: port {port} is used by", log.ToString());
            // The stub's first line is expected to be the title, and the message names the taken
            // port.
            Assert.Equal("ZenreNo", File.ReadLines(notified).First());
            Assert.Contains($"port {port} is used by", File.ReadAllText(notified));
        }
        finally
        {
            listener.Stop();
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void The_macOS_notifier_is_built_from_the_embedded_source_and_the_icons_png()
    {
        var inputs = MacAppNotifier.EmbeddedInputs();
        Assert.NotNull(inputs);
        // Only the first four bytes of the embedded icon are compared with the PNG signature.
        Assert.Equal([0x89, (byte)'P', (byte)'N', (byte)'G'], inputs.Value.Icon[..4]);
    }
}
