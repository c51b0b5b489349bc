/*
 * Starts the agent as its own process beside local servers run by Python scripts under stubs/,
 * each fed a JSON file written here, then drives the agent's HTTP API against them. xUnit builds
 * WatchedServicesWorld once for the test class, so every test in WatchedServicesTests shares one
 * agent and sees state left by earlier tests, such as toggled entities. State the agent gathers in
 * the background is read through Until, which retries a probe. WatchedServicesSeamTests instead
 * constructs monitor classes directly and routes their HTTP through an in-process Handler that
 * answers from a function.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

/// <summary>The agent with the services it watches beside it: the Home Assistant, llama-swap and
/// Discord stand-ins from stubs/, the gh stand-in and Steam's URL opener first on its PATH, a
/// codexbar that prints a usage report, and the Steam folder from stubs/steam in its home.</summary>
public sealed class WatchedServicesWorld : IDisposable
{
    /// <summary>
    /// Root of every file written for this run. Dispose deletes it recursively, so the JSON files,
    /// bin and run folders all go together.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("zenreno-watched-").FullName;
    public readonly string Repo;
    /// <summary>
    /// Built from the port each Python script prints once it listens, so no port is fixed here.
    /// </summary>
    public readonly string HaUrl, LlamaUrl;
    /// <summary>
    /// Passed to the agent as STEAM_STUB_LOG. The launch test reads it to see which URL was opened.
    /// </summary>
    public readonly string SteamLog;
    /// <summary>
    /// Every started Python process, kept so Dispose can kill each one with its child tree.
    /// </summary>
    private readonly List<Process> _stubs = [];
    public readonly AgentProcess Agent;

    /// <summary>
    /// Order matters. Each server must run and its URL be known before Config interpolates HaUrl
    /// and LlamaUrl. The agent starts with Discord off, so the token file can be placed in its home
    /// before the settings PUT turns Discord on.
    /// </summary>
    public WatchedServicesWorld()
    {
        Repo = AgentProcess.Repo;

        // Three entities and two dashboards. The second view of home has no path, and the empty
        // dashboard has a null config; the dashboards test expects these as home/1 and a bare
        // empty.
        File.WriteAllText(Path.Combine(Dir, "ha.json"), """
            { "token": "good",
              "states": [
                { "entity_id": "light.desk", "state": "off", "attributes": { "friendly_name": "Desk lamp" }, "last_changed": "2024-01-01T00:00:00+00:00" },
                { "entity_id": "lock.door", "state": "locked", "attributes": { "friendly_name": "Front door" }, "last_changed": "2024-01-01T00:00:00+00:00" },
                { "entity_id": "sensor.temp", "state": "21.5", "attributes": { "unit_of_measurement": "°C", "device_class": "temperature" }, "last_changed": "2024-01-01T00:00:00+00:00" } ],
              "dashboards": [
                { "url_path": "home", "title": "Home", "config": { "views": [ { "title": "Main", "path": "main" }, { "title": "Two" } ] } },
                { "url_path": "empty", "title": "Empty", "config": null } ],
              "default_config": { "views": [ { "title": "Start" } ] } }
            """);
        HaUrl = "http://127.0.0.1:" + Stub("homeassistant/ha.py", Path.Combine(Dir, "ha.json"));

        // One activity entry is stamped now and one three days back. The llama-swap test's today
        // totals therefore count only the first: 1 request, 10 input and 20 output tokens.
        var now = DateTimeOffset.UtcNow;
        File.WriteAllText(Path.Combine(Dir, "llama.json"), new JsonObject
        {
            ["version"] = "v150",
            ["models"] = new JsonArray(new JsonObject { ["id"] = "qwen", ["loaded"] = true }, new JsonObject { ["id"] = "llama", ["loaded"] = false }),
            ["activity"] = new JsonArray(
                new JsonObject { ["id"] = 2, ["timestamp"] = now.ToString("o"), ["model"] = "qwen",
                    ["tokens"] = new JsonObject { ["input_tokens"] = 10, ["output_tokens"] = 20, ["tokens_per_second"] = 33.5 } },
                new JsonObject { ["id"] = 1, ["timestamp"] = now.AddDays(-3).ToString("o"), ["model"] = "qwen",
                    ["tokens"] = new JsonObject { ["input_tokens"] = 5, ["output_tokens"] = 5, ["tokens_per_second"] = 9.0 } }),
            ["inflight"] = new JsonArray(new JsonObject { ["id"] = 7, ["model"] = "qwen", ["req_path"] = "/v1/chat/completions", ["elapsed_ms"] = 1500, ["resp_bytes"] = 10 }),
        }.ToJsonString());
        LlamaUrl = "http://127.0.0.1:" + Stub("llamaswap/llamaswap.py", Path.Combine(Dir, "llama.json"));

        // Holds the socket path handed to the Discord script. The same directory is given to the
        // agent as XDG_RUNTIME_DIR.
        var run = Directory.CreateDirectory(Path.Combine(Dir, "run")).FullName;
        // Selected channel 20 is a voice channel (type 2) with Ann self-muted. Channel 21 (type 0)
        // is the only text channel; the Discord test expects both of these facts in its members
        // and chat picker.
        File.WriteAllText(Path.Combine(Dir, "discord.json"), """
            { "client_id": "123", "access_token": "acc", "code": "c1",
              "scopes": ["rpc", "rpc.voice.read", "rpc.voice.write", "rpc.notifications.read", "messages.read", "rpc.screenshare.read", "rpc.screenshare.write"],
              "user": { "id": "1", "username": "me", "global_name": "Me" },
              "voice": { "mute": false, "deaf": false, "mode": { "type": "VOICE_ACTIVITY" } },
              "selected": "20",
              "guilds": [ { "id": "10", "name": "Club", "channels": [
                { "id": "20", "name": "Lounge", "type": 2, "voice_states": [ { "nick": "Ann", "user": { "id": "2", "username": "ann" }, "voice_state": { "self_mute": true } } ] },
                { "id": "21", "name": "general", "type": 0 } ] } ] }
            """);
        // The third argument is a socket path, not a port, so the value Stub returns is not kept.
        Stub("discord/discord_ipc.py", Path.Combine(Dir, "discord.json"), Path.Combine(run, "discord-ipc-0"));

        // Read by the gh script through GH_STUB_DATA. PR 5 is the user's own, PR 9 is a draft
        // asking the user for review, and PR 8 also asks but is merged, so the work feed is
        // expected to drop it.
        File.WriteAllText(Path.Combine(Dir, "gh.json"), """
            { "login": "me", "token": "gho_abc", "pullRequests": [
              { "repo": "o/app", "number": 5, "title": "Fix", "author": "me", "updatedAt": "2026-01-01T10:00:00Z", "ci": "FAILURE" },
              { "repo": "o/lib", "number": 9, "title": "Add", "author": "ann", "isDraft": true, "updatedAt": "2026-01-02T10:00:00Z", "reviewRequests": ["me"], "ci": "SUCCESS" },
              { "repo": "o/lib", "number": 8, "title": "Old", "author": "ann", "state": "MERGED", "updatedAt": "2026-01-02T10:00:00Z", "reviewRequests": ["me"] } ] }
            """);

        // CodexBar's CLI: the usage report it would print for two providers.
        var bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
        File.WriteAllText(Path.Combine(bin, "usage.json"), """
            [ { "provider": "claude", "usage": { "primary": { "usedPercent": 85, "windowMinutes": 300 }, "secondary": { "usedPercent": 12, "windowMinutes": 10080 }, "loginMethod": "Max" } },
              { "provider": "codex", "usage": { "primary": { "usedPercent": 40, "windowMinutes": 300 } } } ]
            """);
        // The script prints usage.json only when its first argument is usage and exits 1
        // otherwise. It resolves the script's folder from $0, so the JSON must sit beside it.
        File.WriteAllText(Path.Combine(bin, "codexbar"), "#!/bin/sh\n[ \"$1\" = usage ] && exec cat \"$(dirname \"$0\")/usage.json\"\nexit 1\n");
        // Mode 755, so the script can be executed.
        File.SetUnixFileMode(Path.Combine(bin, "codexbar"), (UnixFileMode)0b111_101_101);

        SteamLog = Path.Combine(Dir, "steam.log");
        // bin comes first on PATH, so its codexbar is found before any other. The inherited PATH
        // at the end keeps sh and python3 reachable.
        Agent = new AgentProcess(Config(discord: false), env: new Dictionary<string, string>
        {
            ["PATH"] = string.Join(':', bin, Path.Combine(Repo, "stubs", "gh"), Path.Combine(Repo, "stubs", "steam", "opener"),
                Environment.GetEnvironmentVariable("PATH")),
            ["GH_STUB_DATA"] = Path.Combine(Dir, "gh.json"),
            ["STEAM_STUB_LOG"] = SteamLog,
            ["XDG_RUNTIME_DIR"] = run,
        });
        // Steam's folder in the agent's home, as the Steam client leaves it.
        Copy(Path.Combine(Repo, "stubs", "steam", "Steam"), Path.Combine(Agent.Home, ".steam", "steam"));
        // A Discord login from an earlier run, then Discord turned on.
        File.WriteAllText(Path.Combine(Agent.Home, "discord-token.json"), new JsonObject
        {
            ["ClientId"] = "123", ["Access"] = "acc", ["Refresh"] = "r", ["Expires"] = DateTimeOffset.UtcNow.AddDays(30).ToUnixTimeSeconds(),
            ["Scope"] = "rpc rpc.voice.read rpc.voice.write rpc.notifications.read messages.read rpc.screenshare.read rpc.screenshare.write",
        }.ToJsonString());
        // Blocks on Result because a constructor cannot await. A failed PUT throws with the
        // server's reply, so the fixture fails with that message.
        var saved = Agent.Http.PutAsync("api/settings", new StringContent(Config(discord: true), Encoding.UTF8, "application/json")).Result;
        if (!saved.IsSuccessStatusCode) throw new InvalidOperationException("settings not saved: " + saved.Content.ReadAsStringAsync().Result);
    }

    /// <summary>
    /// The $$ prefix keeps single braces as literal JSON, with {{...}} marking the holes. Only
    /// light.desk and lock.door carry control, which is why the HA test expects sensor.temp to be
    /// refused and listed as not switchable. allowLaunch and control enable the Steam launch and
    /// Discord actions the tests use.
    /// </summary>
    private string Config(bool discord) => $$"""
        {
          "ping": { "host": "127.0.0.1" },
          "homeAssistant": { "url": "{{HaUrl}}", "token": "good" },
          "llamaSwap": { "url": "{{LlamaUrl}}" },
          "discord": { "enabled": {{(discord ? "true" : "false")}}, "clientId": "123", "clientSecret": "s", "chat": true, "screenShare": true },
          "pages": [{ "id": "p", "enabled": true, "widgets": [
            { "id": "ha", "type": "ha", "options": { "items": [ { "id": "light.desk", "control": true }, { "id": "lock.door", "control": true }, { "id": "sensor.temp" } ] } },
            { "id": "ls", "type": "llamaswap" },
            { "id": "sl", "type": "steam-library", "options": { "allowLaunch": true } },
            { "id": "dc", "type": "discord", "options": { "control": true } },
            { "id": "q", "type": "quotas" }
          ] }]
        }
        """;

    /// <summary>
    /// Copies files first, then recurses into each subfolder. File.Copy throws if a target file
    /// already exists, so the target tree must not hold those files yet.
    /// </summary>
    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var f in Directory.EnumerateFiles(from)) File.Copy(f, Path.Combine(to, Path.GetFileName(f)));
        foreach (var d in Directory.EnumerateDirectories(from)) Copy(d, Path.Combine(to, Path.GetFileName(d)));
    }

    /// <summary>Starts a stand-in from stubs/; it prints "listening PORT-OR-PATH" once ready.</summary>
    private string Stub(string script, params string[] args)
    {
        // Only stdout is redirected, so its first line can be read; stdin and stderr stay
        // inherited.
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(Repo, "stubs", script));
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        // Recorded before the first read, so the process is in the kill list however that read
        // ends.
        _stubs.Add(p);
        // Blocks until the script's first line. For "listening 8123" this returns "8123". A script
        // that exits first yields null, and the fixture throws.
        return (p.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start")).Split(' ')[1];
    }

    /// <summary>
    /// Stops the agent first, then each script with its process tree. InvalidOperationException
    /// means that process had already exited. The temp directory is deleted last.
    /// </summary>
    public void Dispose()
    {
        Agent.Dispose();
        foreach (var p in _stubs) { try { p.Kill(true); p.WaitForExit(5000); } catch (InvalidOperationException) { } p.Dispose(); }
        Directory.Delete(Dir, true);
    }
}

/// <summary>
/// One WatchedServicesWorld serves every test here, so changes made by one test, such as the HA
/// toggles or the Discord mute, remain for the others.
/// </summary>
public class WatchedServicesTests(WatchedServicesWorld world) : IClassFixture<WatchedServicesWorld>
{
    private HttpClient Http => world.Agent.Http;

    /// <summary>
    /// GetStringAsync throws on a non-success status, and the body must parse as JSON, or the
    /// null-forgiving result is not valid.
    /// </summary>
    private async Task<JsonNode> Get(string path) => JsonNode.Parse(await Http.GetStringAsync(path))!;

    /// <summary>
    /// Polls probe every 300 ms until done accepts its result. After 40 s it throws with the last
    /// body, so a failure shows what the agent last reported.
    /// </summary>
    private static async Task<JsonNode> Until(Func<Task<JsonNode>> probe, Func<JsonNode, bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(40);
        while (true)
        {
            var got = await probe();
            if (done(got)) return got;
            if (DateTime.UtcNow > until) throw new TimeoutException("never got there: " + got.ToJsonString());
            await Task.Delay(300);
        }
    }

    [Fact]
    public async Task Home_assistant_states_switches_lists_and_dashboards()
    {
        // light.gone is unknown and is simply absent from the result. sensor.temp has no
        // friendly_name, so its name falls back to the entity id.
        var states = await Get("api/ha/states?prefix=light.desk,sensor.temp,light.gone");
        Assert.Equal([("light.desk", "off", "Desk lamp"), ("sensor.temp", "21.5", "sensor.temp")],
            states["entities"]!.AsArray().Select(e => ((string)e!["id"]!, (string)e["state"]!, (string)e["name"]!)));
        Assert.Equal("°C", (string?)states["entities"]![1]!["unit"]);

        // Toggling flips the light from off to on and the lock from locked to unlocked, as the
        // next read checks. They stay that way for the rest of the fixture.
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync("api/ha/toggle/light.desk", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync("api/ha/toggle/lock.door", null)).StatusCode);
        states = await Get("api/ha/states?prefix=light.desk,lock.door");
        Assert.Equal(["on", "unlocked"], states["entities"]!.AsArray().Select(e => (string)e!["state"]!));
        // Shown but not switchable from the widget.
        var refused = await Http.PostAsync("api/ha/toggle/sensor.temp", null);
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);

        var listing = (await Get("api/ha/entities"))["entities"]!.AsArray();
        Assert.Equal([("light.desk", true), ("lock.door", true), ("sensor.temp", false)],
            listing.Select(e => ((string)e!["id"]!, (bool)e["switchable"]!)));

        var views = (await Get("api/ha/dashboards"))["views"]!.AsArray();
        // The default config comes first as lovelace/0. Each view is then addressed by its path
        // or, lacking one, by its index, as in home/1. A dashboard with a null config appears once
        // under its url_path, and a view's name joins dashboard and view titles with ›.
        Assert.Equal(["lovelace/0", "home/main", "home/1", "empty"], views.Select(v => (string)v!["path"]!));
        Assert.Equal("Home › Two", (string?)views[2]!["name"]);
    }

    [Theory]
    [InlineData("good", "Connected")]
    [InlineData("wrong", "The token was rejected")]
    public async Task Home_assistant_test_tells_a_good_token_from_a_wrong_one(string token, string result)
    {
        // URL and token travel in the body rather than coming from saved settings, so a wrong
        // token is checked against the same server without changing the config.
        var res = await Http.PostAsync("api/ha/test", new StringContent(
            new JsonObject { ["url"] = world.HaUrl, ["token"] = token }.ToJsonString(), Encoding.UTF8, "application/json"));
        Assert.Equal(result, (string?)JsonNode.Parse(await res.Content.ReadAsStringAsync())!["result"]);
    }

    [Fact]
    public async Task Llama_swap_shows_the_loaded_models_todays_requests_and_what_is_in_flight()
    {
        // Waits for both connection and the one in-flight request, because this view is filled by
        // polling.
        var s = await Until(() => Get("api/llamaswap"), s => s["connected"]?.GetValue<bool>() == true && s["inflight"]?.GetValue<int>() == 1);
        Assert.Equal("v150", (string?)s["version"]);
        // Only qwen has loaded set to true, so llama is left out.
        Assert.Equal(["qwen"], s["loadedModels"]!.AsArray().Select(m => (string)m!));
        Assert.Equal((1, 10L, 20L), ((int)s["todayRequests"]!, (long)s["todayInputTokens"]!, (long)s["todayOutputTokens"]!));
    }

    [Fact]
    public async Task The_steam_library_lists_covers_and_launches_installed_games()
    {
        var view = await Get("api/steam/library");
        // Most recently played first (620's time comes from the user's localconfig); Steam's own runtime is left out.
        Assert.Equal([("620", "updating"), ("440", "ready")], view["games"]!.AsArray().Select(g => ((string)g!["id"]!, (string)g["state"]!)));
        // Takes the first two entries and sorts them by name, so only membership is checked, not
        // order.
        Assert.Equal(["Portal 2", "Team Fortress 2"], (await Get("api/steam/games")).AsArray().Select(g => (string)g!["name"]!).Take(2).Order());
        Assert.Equal(File.ReadAllBytes(Path.Combine(world.Repo, "stubs/steam/Steam/appcache/librarycache/440/library_600x900.jpg")),
            await Http.GetByteArrayAsync("api/steam/cover?id=440"));
        // The test expects 404 for a game with no cached cover.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/steam/cover?id=620")).StatusCode);

        // widget=p/sl names page p and widget sl, whose allowLaunch option is set in Config.
        using var launch = new HttpRequestMessage(HttpMethod.Post, "api/steam/launch?id=440&widget=p/sl");
        Assert.Equal(HttpStatusCode.OK, (await Http.SendAsync(launch)).StatusCode);
        // The opener runs on its own; its note lands shortly after the answer.
        for (var i = 0; i < 100 && !(File.Exists(world.SteamLog) && File.ReadAllText(world.SteamLog).EndsWith('\n')); i++) await Task.Delay(100);
        Assert.Equal(["steam://rungameid/440"], File.ReadAllLines(world.SteamLog));
        // An id that is not installed answers with a JSON body whose code is notinstalled. The
        // status code is not checked here.
        using var missing = new HttpRequestMessage(HttpMethod.Post, "api/steam/launch?id=999&widget=p/sl");
        var refused = JsonNode.Parse(await (await Http.SendAsync(missing)).Content.ReadAsStringAsync())!;
        Assert.Equal("notinstalled", (string?)refused["code"]);
    }

    [Fact]
    public async Task The_work_feed_carries_the_users_pull_requests_and_review_requests()
    {
        // The github section appears only after the agent's background fetch, so this polls until
        // it is an object.
        var work = await Until(() => Get("api/work"), w => w["github"] is JsonObject);
        var gh = work["github"]!;
        Assert.Equal("me", (string?)gh["user"]);
        Assert.Equal([("o/app", 5, "FAILURE")], gh["myPrs"]!.AsArray().Select(p => ((string)p!["repo"]!, (int)p["number"]!, (string?)p["ci"])));
        // The merged one no longer asks for a review.
        Assert.Equal([("o/lib", 9, true)], gh["reviewRequests"]!.AsArray().Select(p => ((string)p!["repo"]!, (int)p["number"]!, (bool)p["draft"]!)));
    }

    [Fact]
    public async Task Quotas_come_from_codexbars_usage_report()
    {
        // Polls until both providers appear. The report lists claude first, yet the view puts
        // codex first.
        var q = await Until(() => Get("api/quotas"), q => q["quotas"]?["providers"]?.AsArray().Count == 2);
        var providers = q["quotas"]!["providers"]!.AsArray();
        Assert.Equal(["codex", "claude"], providers.Select(p => (string)p!["id"]!));
        var claude = providers[1]!;
        // A 300-minute window is labelled 5-hour session, and 85 percent used maps to warning
        // severity.
        Assert.Equal(("Max", "5-hour session", 85.0, "warning"), ((string)claude["plan"]!, (string)claude["limits"]![0]!["label"]!,
            (double)claude["limits"]![0]!["percent"]!, (string)claude["limits"]![0]!["severity"]!));
    }

    [Fact]
    public async Task Discord_shows_the_call_and_obeys_the_widget()
    {
        // Waits for the channel name as well as connection, since the test reads both.
        var d = await Until(() => Get("api/discord"), d => d["snapshot"]?["connected"]?.GetValue<bool>() == true && d["snapshot"]?["channelName"] is not null);
        var snap = d["snapshot"]!;
        Assert.Equal(("Me", "Lounge", false), ((string)snap["user"]!, (string)snap["channelName"]!, (bool)snap["muted"]!));
        Assert.Equal([("Ann", true)], snap["members"]!.AsArray().Select(m => ((string)m!["name"]!, (bool)m["muted"]!)));

        // The next read may not show the mute yet, so the following line polls until it does.
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync("api/discord/mute", null)).StatusCode);
        await Until(() => Get("api/discord"), d => d["snapshot"]?["muted"]?.GetValue<bool>() == true);
        // The chat's picker: the servers with text channels, and the chosen server's channels.
        var chat = await Until(() => Get("api/discord/chat?guild=10&picker=true"), c => c["servers"] is JsonArray { Count: > 0 });
        Assert.Equal([("10", "Club", false)], chat["servers"]!.AsArray().Select(g => ((string)g!["id"]!, (string)g["name"]!, (bool)g["unread"]!)));
        Assert.Equal(["general"], chat["channels"]!.AsArray().Select(c => (string)c!["name"]!));
        // Screen share: Discord tells whether you share, then a pick starts one, a second is
        // refused with its code, and stop ends it.
        await Until(() => Get("api/discord/share"), s => s["active"]?.GetValue<bool>() == false);
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync("api/discord/share/pick", null)).StatusCode);
        await Until(() => Get("api/discord/share"), s => s["active"]?.GetValue<bool>() == true);
        // A second pick while sharing answers with code sharing. Its status code is not asserted.
        var again = await Http.PostAsync("api/discord/share/pick", null);
        Assert.Equal("sharing", (string?)JsonNode.Parse(await again.Content.ReadAsStringAsync())!["code"]);
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync("api/discord/share/stop", null)).StatusCode);
        await Until(() => Get("api/discord/share"), s => s["active"]?.GetValue<bool>() == false);
    }

    [Fact]
    public async Task Slack_turned_off_reports_no_connection()
    {
        // Config has no slack section, so Slack reports both disabled and disconnected, and no
        // extra scopes.
        var s = await Get("api/slack");
        Assert.Equal((false, false), ((bool)s["enabled"]!, (bool)s["snapshot"]!["connected"]!));
        Assert.Empty((await Get("api/slack/scopes"))["extraScopes"]!.AsArray());
    }
}

/// <summary>The services on hosts fixed in the code, through each class's HTTP seam.</summary>
public class WatchedServicesSeamTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("zenreno-seams-").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Always writes the same file name, but xUnit makes a new instance per test, so each test gets
    /// its own temp directory.
    /// </summary>
    private ConfigStore Config(string json)
    {
        var path = Path.Combine(_dir, "config.json");
        File.WriteAllText(path, json);
        return new ConfigStore(path);
    }

    /// <summary>Answers each request with what the function gives for it.</summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
    {
        public readonly List<string> Seen = [];
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            lock (Seen) Seen.Add(request.RequestUri!.PathAndQuery);
            return Task.FromResult(answer(request));
        }
    }

    /// <summary>
    /// Headers are added without validation, so the X-OAuth-Scopes pair goes in exactly as given.
    /// </summary>
    private static HttpResponseMessage Json(string body, params (string, string)[] headers)
    {
        var r = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        foreach (var (k, v) in headers) r.Headers.TryAddWithoutValidation(k, v);
        return r;
    }

    /// <summary>Slack's Web API for one workspace: a DM from Bob, the user's own reply, and a mention in #dev.</summary>
    private static HttpResponseMessage Slack(HttpRequestMessage req, string token)
    {
        // A wrong bearer token still gets HTTP 200, with ok false and invalid_auth in the body.
        if (req.Headers.Authorization?.Parameter != token) return Json("""{"ok":false,"error":"invalid_auth"}""");
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // Every successful reply carries these scopes. The next test expects chat:write to be the
        // only one reported as extra.
        var scopes = ("X-OAuth-Scopes", "im:history,im:read,users:read,search:read,chat:write");
        return req.RequestUri!.AbsolutePath switch
        {
            "/api/auth.test" => Json("""{"ok":true,"user_id":"U1"}""", scopes),
            "/api/conversations.list" => Json("""{"ok":true,"channels":[{"id":"D1","is_im":true,"user":"U2"}]}""", scopes),
            "/api/conversations.history" => Json($$"""{"ok":true,"messages":[{"user":"U2","text":"lunch?","ts":"{{now - 60}}.000100"},{"user":"U1","text":"sure","ts":"{{now - 30}}.000100"}]}""", scopes),
            "/api/users.info" => Json("""{"ok":true,"user":{"name":"bob","profile":{"display_name":"Bob"}}}""", scopes),
            "/api/search.messages" => Json($$$"""{"ok":true,"messages":{"matches":[{"user":"U3","username":"carol","text":"<@U1> look","ts":"{{{now - 10}}}.000200","channel":{"id":"C1","name":"dev"}}]}}""", scopes),
            _ => Json("""{"ok":false,"error":"unknown_method"}"""),
        };
    }

    [Fact]
    public async Task Slack_reads_direct_messages_and_mentions_and_hides_text_unless_wanted()
    {
        var cfg = Config("""{ "slack": { "enabled": true, "token": "xoxp-1" } }""");
        var slack = new SlackMonitor(cfg, NullLogger<SlackMonitor>.Instance) { HttpHandler = new Handler(r => Slack(r, "xoxp-1")) };
        await slack.RefreshAsync(CancellationToken.None);
        var s = slack.Snapshot(true);
        Assert.True(s.Connected);
        // The mention comes first: it is 10 s old against the DM's 60 s. The DM's sender and
        // conversation both come from Bob's display_name via users.info.
        Assert.Equal([("mention", "carol", "dev", "<@U1> look"), ("dm", "Bob", "Bob", "lunch?")],
            s.Items.Select(m => (m.Kind, m.Sender, m.Conversation, m.Text)));
        // Snapshot(false) keeps the items but blanks their text.
        Assert.All(slack.Snapshot(false).Items, m => Assert.Equal("", m.Text));
        Assert.Equal(["chat:write"], slack.ExtraScopes());
    }

    [Fact]
    public async Task Slack_with_a_rejected_token_clears_what_it_had()
    {
        var cfg = Config("""{ "slack": { "enabled": true, "token": "xoxp-old" } }""");
        // The server accepts only xoxp-new, so every call with xoxp-old gets invalid_auth. The
        // snapshot must then show the rejection message and no items.
        var slack = new SlackMonitor(cfg, NullLogger<SlackMonitor>.Instance) { HttpHandler = new Handler(r => Slack(r, "xoxp-new")) };
        await slack.RefreshAsync(CancellationToken.None);
        var s = slack.Snapshot(true);
        Assert.Equal((false, "Slack rejected the token", 0), (s.Connected, s.Error, s.Items.Count));
    }

    [Fact]
    public async Task Steam_friends_come_from_the_web_api_with_the_key_in_a_header()
    {
        var cfg = Config("""
            { "steam": { "enabled": true, "steamId": "76561198000000001", "apiKey": "K1" },
              "pages": [{ "id": "p", "enabled": true, "widgets": [{ "id": "s", "type": "steam" }] }] }
            """);
        var keys = new List<string?>();
        var handler = new Handler(r =>
        {
            // Records the key header of each request, with null meaning it was sent without one.
            lock (keys) keys.Add(r.Headers.TryGetValues("x-webapi-key", out var k) ? k.Single() : null);
            return r.RequestUri!.AbsolutePath switch
            {
                "/ISteamUser/GetFriendList/v1/" => Json("""{"friendslist":{"friends":[{"steamid":"76561198000000002"},{"steamid":"76561198000000003"},{"steamid":"bad"}]}}"""),
                _ => Json("""{"response":{"players":[{"steamid":"76561198000000002","personaname":"zed","personastate":0},{"steamid":"76561198000000003","personaname":"Amy","personastate":1,"gameextrainfo":"Portal 2","gameid":"620"}]}}"""),
            };
        });
        // SteamMonitor.Http is static, so this client serves every SteamMonitor in the process.
        SteamMonitor.Http = new HttpClient(handler);
        using var steam = new SteamMonitor(cfg, NullLogger<SteamMonitor>.Instance);
        await steam.StartAsync(CancellationToken.None);
        try
        {
            SteamSnapshot s;
            // Polls up to 100 times at 100 ms for the background loop to connect. s keeps the last
            // snapshot.
            for (var i = 0; !(s = steam.Snapshot(true, true, false)).Connected && i < 100; i++) await Task.Delay(100);
            Assert.Equal((2, 1), (s.TotalFriends, s.OnlineCount));
            // Amy, online and in a game, is listed before zed, whose personastate is 0.
            Assert.Equal([("Amy", "Portal 2"), ("zed", null)], s.Friends.Select(f => (f.Name, f.Game)));
            Assert.All(keys, k => Assert.Equal("K1", k));
            // The key may travel only as a header, never in the path or query.
            Assert.DoesNotContain(handler.Seen, u => u.Contains("K1"));
        }
        finally { await steam.StopAsync(CancellationToken.None); }
    }

    /// <summary>Codex's bars: CodexBar's reading while fresh, else a healthy local CLI reading,
    /// else CodexBar's last good one held for a while, else CodexBar's entry marked failed.</summary>
    [Theory]
    [InlineData(5, null, "ok", "codexbar", null)]
    [InlineData(30, null, "ok", "local", null)]
    [InlineData(30, null, "failed", "codexbar", null)]
    [InlineData(60 * 7, null, "none", "codexbar", "CodexBar data is stale")]
    [InlineData(5, "CodexBar failed", "failed", "codexbar", "CodexBar failed")]
    public void Codex_quota_prefers_fresh_codexbar_then_the_local_cli(int externalAgeMin, string? externalError, string local,
        string source, string? error)
    {
        // Reading the rows: at 5 minutes old CodexBar wins. At 30 minutes a healthy local reading
        // wins, but a failed one leaves CodexBar shown without error. At 7 hours with no local
        // reading, CodexBar stays with a stale error. CodexBar's own error shows even when it is
        // fresh and the local reading failed.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        QuotaLimit[] bars = [new("5-hour", 40, null, 18000, "normal")];
        // Stamped externalAgeMin minutes before now, which is the age the cases vary.
        var external = new QuotaProvider("codex", "Codex", "Pro", bars, null, now - externalAgeMin * 60_000L, externalError, Source: "codexbar");
        var cli = local switch
        {
            "ok" => new QuotaProvider("codex", "Codex", "Pro", bars, null, now, null, Source: "local"),
            "failed" => new QuotaProvider("codex", "Codex", "Pro", [], null, null, "codex failed", Source: "local"),
            _ => null,
        };
        var claude = new QuotaProvider("claude", "Claude", "Max", bars, null, now, null, Source: "codexbar");
        // Combine puts codex first even though it is passed second.
        var shown = QuotaMonitor.Combine([claude, external], cli, now);
        Assert.Equal(["codex", "claude"], shown.Select(p => p.Id));
        Assert.Equal((source, error), (shown[0].Source, shown[0].Error));
    }

    [Fact]
    public void Stock_quotes_are_read_from_tencents_line_protocol()
    {
        var cfg = Config("""{ "stocks": ["sh600000", "usaapl"] }""");
        // Tilde-separated fields with the name second and the price fourth; the remaining fields
        // are padding.
        string Line(string code, string name, string price) =>
            $"v_{code}=\"1~{name}~x~{price}~10.00~" + string.Join('~', Enumerable.Range(5, 25).Select(_ => "0")) + "~20260101150000~0.50~5.00~" + string.Join('~', Enumerable.Repeat("0", 14)) + "\";\n";
        var handler = new Handler(r => new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new ByteArrayContent(Encoding.ASCII.GetBytes(Line("sh600000", "PFB", "10.50") + Line("usAAPL", "Apple", "200.00"))),
        });
        var stocks = new StockService(cfg, NullLogger<StockService>.Instance, new HttpClient(handler));
        var (quotes, updated, error) = stocks.Snapshot();
        Assert.Null(error);
        Assert.NotEqual(0, updated);
        // sh codes map to market A and us codes to US.
        Assert.Equal([("sh600000", 10.5, "A"), ("usaapl", 200.0, "US")], quotes.Select(q => (q.Code, q.Price, q.Market)));
        Assert.Equal("/q=sh600000,usAAPL", handler.Seen.Single());
    }

    [Fact]
    public async Task Guba_posts_come_from_the_forum_pages_article_list()
    {
        // GubaFeed.Http is static, so this handler serves every later call. Setting fail turns its
        // replies into 502.
        var fail = false;
        GubaFeed.Http = new HttpClient(new Handler(r => fail ? new HttpResponseMessage(HttpStatusCode.BadGateway) : new HttpResponseMessage(HttpStatusCode.OK)
        {
            Content = new StringContent("""
                <html><script>var article_list={"re":[{"post_id":11,"post_title":"First","user_nickname":"a","post_publish_time":"2026-01-01 09:30:00","post_click_count":5,"post_comment_count":1},
                {"post_id":12,"post_title":" ","user_nickname":"b"},{"post_id":13,"post_title":"Third","user_nickname":"c"}],"count":3};var other=1;</script></html>
                """),
        }));
        var (posts, at, error) = await GubaFeed.LatestAsync("900001", 10);
        Assert.Null(error);
        // Post 12's blank title is expected to be dropped, and post 13 has no click count, so it
        // reads as 0.
        Assert.Equal([("11", "First", 5, "https://guba.eastmoney.com/news,900001,11.html"), ("13", "Third", 0, "https://guba.eastmoney.com/news,900001,13.html")],
            posts!.Select(p => (p.Id, p.Title, p.Reads, p.Url)));
        // Within the minute the same code is answered from the cache; another code fails.
        fail = true;
        // An unchanged Updated shows that the first result is served again, despite the new count
        // and the failing server.
        Assert.Equal(at, (await GubaFeed.LatestAsync("900001", 1)).Updated);
        var failed = await GubaFeed.LatestAsync("900002", 10);
        Assert.Equal(((List<GubaPost>?)null, "fetch failed"), (failed.Posts, failed.Error));
        // A code containing ../ is refused as bad code.
        Assert.Equal("bad code", (await GubaFeed.LatestAsync("../x", 10)).Error);
    }
}
