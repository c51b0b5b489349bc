/*
 * Drives the agent's own HTTP routes through one running process, shared by every test in the
 * class. The process starts with a config holding one page with a note widget, one phone and one
 * shortcut. Because the process is shared, settings and notes saved by one test remain for the
 * others. So each test that writes first reads the current X-Config-Version and sends it back.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenreNo.Agent.Tests;

/// <summary>The start's own routes, each group through the running agent.</summary>
public sealed class RoutesTests : IClassFixture<RoutesTests.Agent>
{
    /// <summary>
    /// The fixture xUnit creates once for the class. Its AgentProcess runs for all the tests and is
    /// disposed after them.
    /// </summary>
    public sealed class Agent() : IDisposable
    {
        /// <summary>
        /// The shortcut id contains a dot and its command is "touch". The icon test depends on that
        /// id, and the note test depends on the "desk" page and its "memo" widget.
        /// </summary>
        public AgentProcess Process { get; } = new("""
            { "pages": [ { "id": "desk", "title": "Desk", "widgets": [ { "id": "memo", "type": "note", "options": { "text": "old" } } ] } ],
              "phones": [ { "id": "phone-1", "name": "Pixel" } ],
              "shortcuts": [ { "id": "desk.lamp", "label": "Lamp", "cmd": "touch" } ] }
            """);
        public void Dispose() => Process.Dispose();
    }

    private readonly AgentProcess _agent;
    private HttpClient Http => _agent.Http;

    public RoutesTests(Agent agent) => _agent = agent.Process;

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task Settings_save_against_their_version_and_refuse_a_stale_one_or_a_taken_port()
    {
        var get = await Http.GetAsync("api/settings");
        // Every write made with this version must match the agent's current config. Single() fails
        // if the header is missing or appears more than once.
        var version = get.Headers.GetValues("X-Config-Version").Single();
        var settings = JsonNode.Parse(await get.Content.ReadAsStringAsync())!.AsObject();
        settings["stocks"] = new JsonArray("AAPL");

        settings["lan"]!["enabled"] = true;
        // Setting the Wi-Fi port to the port the agent already serves on gives 400, even with a
        // valid version.
        settings["lan"]!["port"] = _agent.Port;
        var taken = new HttpRequestMessage(HttpMethod.Put, "api/settings") { Content = Json(settings.ToJsonString()) };
        taken.Headers.Add("X-Config-Version", version);
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.SendAsync(taken)).StatusCode);

        settings["lan"]!["enabled"] = false;
        var stale = new HttpRequestMessage(HttpMethod.Put, "api/settings") { Content = Json(settings.ToJsonString()) };
        // The test counts on "1" not being the current version. A mismatched version is answered
        // with 409 Conflict.
        stale.Headers.Add("X-Config-Version", "1");
        Assert.Equal(HttpStatusCode.Conflict, (await Http.SendAsync(stale)).StatusCode);

        // The same body, with Wi-Fi off again and the current version, is accepted. The version
        // returned by the save must equal the header on the next GET.
        var good = new HttpRequestMessage(HttpMethod.Put, "api/settings") { Content = Json(settings.ToJsonString()) };
        good.Headers.Add("X-Config-Version", version);
        var saved = await Http.SendAsync(good);
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        var again = await Http.GetAsync("api/settings");
        Assert.Equal((await saved.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("version").GetString(),
            again.Headers.GetValues("X-Config-Version").Single());
        Assert.Contains("AAPL", await again.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Saved_settings_are_normalised_and_a_stack_keeps_its_known_children()
    {
        // Each change tests one normalisation rule: the transport is lower-cased, subscriptions
        // with a blank topic or a repeated key are dropped, scales and gaps are clamped, and
        // unknown widget types are removed.
        var saved = await _agent.SaveSettings(s =>
        {
            s["mqtt"] = JsonNode.Parse("""
                {"transport":"WebSocket","subscriptions":[{"topic":"home/t","key":"temp"},{"topic":" ","key":"blank"},{"topic":"home/u","key":"temp"}]}
                """);
            s["display"]!["appearance"] = JsonNode.Parse("""{"fontScale":400}""");
            s["pages"]!.AsArray().Add(JsonNode.Parse("""
                {"id":"look","title":"Look","appearance":{"gap":40},"widgets":[{"id":"st","type":"stack",
                 "appearance":{"fontScale":400,"gap":10},"options":{"widgets":[{"id":"b","type":"brightness"},{"id":"n","type":"no-such-widget"}]}}]}
                """));
        });
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);

        var settings = JsonNode.Parse(await Http.GetStringAsync("api/settings"))!;
        Assert.Equal("websocket", (string?)settings["mqtt"]!["transport"]);
        // Of three subscriptions, only the first survives. The second has a blank topic, and the
        // third repeats the key "temp".
        Assert.Equal("home/t", (string?)Assert.Single(settings["mqtt"]!["subscriptions"]!.AsArray())!["topic"]);
        // A fontScale of 400 is stored as 200, and a page gap of 40 as 24.
        Assert.Equal(200, (int)settings["display"]!["appearance"]!["fontScale"]!);
        var page = settings["pages"]!.AsArray().Single(p => (string?)p!["id"] == "look")!;
        Assert.Equal(24, (int)page["appearance"]!["gap"]!);
        var widget = page["widgets"]![0]!["appearance"]!;
        // Inside the stack the scale is clamped to 200 and the gap of 10 is removed entirely, so
        // it reads back as null.
        Assert.Equal((200, null), ((int)widget["fontScale"]!, widget["gap"]));

        // The stack's children are checked through /api/config. There only "brightness" remains,
        // because "no-such-widget" is not a known type.
        var config = JsonNode.Parse(await Http.GetStringAsync("api/config"))!["config"]!["pages"]!.AsArray().Single(p => (string?)p!["id"] == "look")!;
        Assert.Equal(["brightness"], config["widgets"]![0]!["options"]!["widgets"]!.AsArray().Select(c => (string?)c!["type"]));
    }

    [Fact]
    public async Task The_gate_refuses_a_foreign_page_and_another_host_name()
    {
        var foreign = new HttpRequestMessage(HttpMethod.Get, "api/settings");
        foreign.Headers.Add("Origin", "http://example.org");
        // Each request breaks one rule of the gate: an origin of another site, a Sec-Fetch-Site of
        // cross-site, or a Host other than the one the agent serves. Each gets 403.
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(foreign)).StatusCode);

        var crossSite = new HttpRequestMessage(HttpMethod.Post, "api/refresh");
        crossSite.Headers.Add("Sec-Fetch-Site", "cross-site");
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(crossSite)).StatusCode);

        var otherHost = new HttpRequestMessage(HttpMethod.Get, "api/settings");
        otherHost.Headers.Host = "zenreno.example";
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.SendAsync(otherHost)).StatusCode);
    }

    [Fact]
    public async Task The_phone_gets_its_config_phones_info_latency_and_catalog()
    {
        var config = await Http.GetFromJsonAsync<JsonElement>("api/config");
        Assert.Equal("desk", config.GetProperty("config").GetProperty("pages")[0].GetProperty("id").GetString());
        var phones = await Http.GetFromJsonAsync<JsonElement>("api/phones");
        Assert.Equal("Pixel", phones.GetProperty("phones")[0].GetProperty("name").GetString());
        var info = await Http.GetFromJsonAsync<JsonElement>("api/info");
        // The path in /api/info must equal the config file the fixture started the agent with.
        Assert.Equal(_agent.ConfigPath, info.GetProperty("configPath").GetString());
        var catalog = await Http.GetFromJsonAsync<JsonElement>("api/catalog");
        Assert.Contains(catalog.GetProperty("widgets").EnumerateArray(), w => w.GetProperty("type").GetString() == "note");
        // The latency report is fetched after the other routes, so it must already list
        // /api/catalog.
        var latency = await Http.GetStringAsync("api/latency");
        Assert.Contains("/api/catalog", latency);
    }

    [Fact]
    public async Task A_note_is_edited_against_the_config_version()
    {
        var version = (await Http.GetAsync("api/settings")).Headers.GetValues("X-Config-Version").Single();
        // The version is a query parameter here. The call with version=1 is refused with 409, and
        // the test counts on 1 not being current.
        Assert.Equal(HttpStatusCode.Conflict,
            (await Http.PostAsync($"api/widget/desk/memo/note?text=x&version=1", null)).StatusCode);
        var saved = await Http.PostAsync($"api/widget/desk/memo/note?text=new%20text&version={version}", null);
        Assert.Equal(HttpStatusCode.OK, saved.StatusCode);
        Assert.Contains("new text", await Http.GetStringAsync("api/settings"));
        // A widget id absent from the page gives 404, even though no version is sent.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.PostAsync("api/widget/desk/nothing/note?text=x", null)).StatusCode);
    }

    [Fact]
    public async Task An_uploaded_shortcut_icon_is_served_and_kept_by_a_settings_save()
    {
        var svg = "<svg xmlns=\"http://www.w3.org/2000/svg\"/>";
        var version = (await Http.GetAsync("api/settings")).Headers.GetValues("X-Config-Version").Single();
        // The upload is tied to a shortcut id and guarded by the config version, like other
        // settings writes.
        var upload = new HttpRequestMessage(HttpMethod.Post, "api/settings/shortcut-icon?id=desk.lamp")
            { Content = new StringContent(svg, Encoding.UTF8, "image/svg+xml") };
        upload.Headers.Add("X-Config-Version", version);
        Assert.Equal(HttpStatusCode.OK, (await Http.SendAsync(upload)).StatusCode);
        // The id's dot is stored as '_', and the save's cleanup still finds the live shortcut.
        Assert.Equal(HttpStatusCode.OK, (await _agent.SaveSettings(_ => { })).StatusCode);
        // upload=true asks for the uploaded icon, and the reply must be the same SVG text.
        Assert.Equal(svg, await Http.GetStringAsync("api/shortcuts/icon?id=desk.lamp&upload=true"));
    }

    [Fact]
    public async Task The_state_and_the_stream_carry_the_computer_and_pushed_events()
    {
        var state = await Http.GetFromJsonAsync<JsonElement>("api/state");
        Assert.Equal(Environment.MachineName, state.GetProperty("host").GetString());

        // The stream is read line by line as server-sent events. Its first event is the current
        // state, with a JSON data line.
        using var stream = new StreamReader(await Http.GetStreamAsync("api/stream"));
        Assert.Equal("event: state", await stream.ReadLineAsync());
        Assert.StartsWith("data: {", await stream.ReadLineAsync());
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync("api/goto/desk", null)).StatusCode);
        string? line;
        // Lines are skipped until the next "event: event" header. The stop on null keeps the loop
        // from spinning if the stream ends, and the data line after the header must mention goto.
        do line = await stream.ReadLineAsync(); while (line != null && !line.StartsWith("event: event"));
        Assert.Contains("\"goto\"", await stream.ReadLineAsync());
    }

    [Fact]
    public async Task The_proxy_fetches_a_feed_and_refuses_other_schemes()
    {
        // The proxy is pointed at the agent's own favicon over plain HTTP, and must pass the icon
        // content type through.
        var icon = await Http.GetAsync($"api/proxy?url={Uri.EscapeDataString($"http://127.0.0.1:{_agent.Port}/favicon.ico")}");
        Assert.Equal(HttpStatusCode.OK, icon.StatusCode);
        Assert.Equal("image/x-icon", icon.Content.Headers.ContentType?.MediaType);
        // A file: URL is refused with 400 before anything is fetched.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.GetAsync("api/proxy?url=file:///etc/passwd")).StatusCode);
    }

    [Fact]
    public async Task The_settings_page_and_the_panel_are_served_and_an_unknown_file_is_not()
    {
        Assert.Contains("/api/settings", await Http.GetStringAsync(""));
        // Automatic redirects are off, so the test can see that the agent redirects "panel" to
        // "/panel/" instead of serving it.
        var bare = await new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = Http.BaseAddress }.GetAsync("panel");
        Assert.Equal("/panel/", bare.Headers.Location?.OriginalString);
        Assert.Contains("/api/stream", await Http.GetStringAsync("panel/"));
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("panel/missing.js")).StatusCode);
        // An encoded ".." in the path does not reach settings.html through the panel folder. It
        // gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("panel/..%2Fsettings.html")).StatusCode);
    }
}
