/*
 * Tests the agent's Spotify, Plex, OBS and radio-directory controls end to end. Spotify and the
 * radio directory are reached through an HttpMessageHandler given to HttpClient, because their
 * hosts are fixed in the code. Plex and OBS talk to python3 stub servers on loopback, started by
 * Stub, which reads their ports from the first line each stub prints. Each test writes a one-page
 * config into its own temp folder through Page and Config, builds the control on that ConfigStore,
 * drives it, and then checks either the handler's recorded state or the control's snapshots.
 * Dispose kills every stub and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

/// <summary>
/// xUnit makes a new instance for each test, so every test gets its own folder and stub list, and
/// Dispose runs after each one.
/// </summary>
public class SpotifyPlexObsRadioTests : IDisposable
{
    /// <summary>
    /// Holds config.json and library.json for this test and is deleted with all its contents in
    /// Dispose.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenreno-spor-").FullName;
    /// <summary>
    /// Every stub process started by Stub is kept here, so Dispose can end them even when a test
    /// fails partway.
    /// </summary>
    private readonly List<Process> _stubs = new();

    public void Dispose()
    {
        // Kill(true) ends the whole process tree. The InvalidOperationException from a stub that
        // has already exited is swallowed, and the process is disposed either way.
        foreach (var p in _stubs) { try { p.Kill(true); } catch (InvalidOperationException) { } p.Dispose(); }
        Directory.Delete(_dir, true);
    }

    /// <summary>
    /// Writes the JSON to the one config.json in the test folder and opens a ConfigStore on it, so
    /// a second call in the same test overwrites the first file.
    /// </summary>
    private ConfigStore Config(JsonObject config)
    {
        var path = Path.Combine(_dir, "config.json");
        File.WriteAllText(path, config.ToJsonString());
        return new ConfigStore(path);
    }

    /// <summary>
    /// Builds a config with one enabled page "p" whose widgets get the ids w0, w1 and so on in
    /// argument order. For example, Page(("obs", o)) gives one widget {id:"w0", type:"obs",
    /// options:o}, and Page() gives an empty widgets array.
    /// </summary>
    private static JsonObject Page(params (string Type, JsonObject? Options)[] widgets) => new()
    {
        ["pages"] = new JsonArray(new JsonObject
        {
            ["id"] = "p", ["enabled"] = true,
            ["widgets"] = new JsonArray([.. widgets.Select((w, i) => (JsonNode?)new JsonObject { ["id"] = "w" + i, ["type"] = w.Type, ["options"] = w.Options })]),
        }),
    };

    /// <summary>Starts a stand-in from stubs/ and gives the ports it printed.</summary>
    private int[] Stub(string script, params string[] args)
    {
        // The script path is resolved under the repository's stubs folder. Only standard output is
        // redirected, because the port line is read from it.
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, ArgumentList = { Path.Combine(AgentProcess.Repo, "stubs", script) } };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        _stubs.Add(p);
        // Blocks until the stub prints its first line. If the stream ends before that, the script
        // has exited, and that is reported as a failure to start.
        var line = p.StandardOutput.ReadLine() ?? throw new InvalidOperationException(script + " did not start");
        // The first word is skipped and every later word is parsed as a port. For example, "X
        // 40123 40124" gives [40123, 40124], and any word that is not a number throws
        // FormatException.
        return [.. line.Split(' ').Skip(1).Select(int.Parse)];
    }

    // ---- Spotify, through its HTTP seam (its hosts are fixed in the code) ----

    /// <summary>Spotify's accounts and Web API hosts, keeping one account's player.</summary>
    private sealed class FakeSpotify : HttpMessageHandler
    {
        /// <summary>
        /// This is the only refresh token the token endpoint accepts. A test changes it so that the
        /// control's next refresh is refused.
        /// </summary>
        public string Refresh = "r1";
        /// <summary>
        /// The current access token. Each successful token request replaces it, and an API call
        /// carrying any other bearer gets 401. Tests overwrite it to make the control's cached
        /// token stop working.
        /// </summary>
        public string Access = "";
        public bool Playing;
        /// <summary>
        /// Index into Tracks of the current track. Play with uris, next and previous move it.
        /// </summary>
        public int At;
        public string[] Tracks = ["spotify:track:a", "spotify:track:b", "spotify:track:c"];
        /// <summary>
        /// The context_uri of the last play body, or null when that body had none.
        /// </summary>
        public string? Context;
        /// <summary>
        /// Each authorized API call is recorded as "METHOD path body", trimmed so that a call
        /// without a body reads like "PUT /v1/me/player/pause".
        /// </summary>
        public List<string> Calls = new();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            // The body is read before any routing, because the token request carries its form in
            // it and the play request carries its JSON in it.
            var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
            if (request.RequestUri.Host == "accounts.spotify.com" && path == "/api/token")
            {
                // Decodes the form body into a dictionary, unescaping each value.
                var form = body.Split('&').Select(p => p.Split('=')).ToDictionary(p => p[0], p => Uri.UnescapeDataString(p[1]));
                // An authorization_code grant succeeds only with code "good" and a code_verifier
                // present. Every other grant is judged only by its refresh_token matching Refresh.
                var good = form["grant_type"] == "authorization_code" ? form["code"] == "good" && form.ContainsKey("code_verifier")
                    : form["refresh_token"] == Refresh;
                // A refusal comes back as 400 with invalid_grant, the answer the tests expect the
                // control to treat as a refusal rather than an error.
                if (!good) return new(HttpStatusCode.BadRequest) { Content = new StringContent("{\"error\":\"invalid_grant\"}") };
                // Every grant issues a new random token, so a refresh makes every earlier access
                // token fail with 401.
                Access = "a" + Guid.NewGuid().ToString("N");
                // The refresh token is handed back unchanged, so it stays valid across refreshes
                // until a test changes Refresh.
                return Json(new JsonObject { ["access_token"] = Access, ["expires_in"] = 3600, ["refresh_token"] = Refresh });
            }
            // The token check runs before the call is recorded, so rejected calls never appear in
            // Calls.
            if (request.Headers.Authorization?.Parameter != Access) return new(HttpStatusCode.Unauthorized);
            Calls.Add($"{request.Method} {path} {body}".Trim());
            JsonObject Track(int i) => new() { ["uri"] = Tracks[i], ["name"] = "Song " + i, ["artists"] = new JsonArray(new JsonObject { ["name"] = "Band" }) };
            switch (request.Method.Method, path)
            {
                case ("GET", "/v1/me/player"): return Json(new JsonObject { ["is_playing"] = Playing, ["item"] = Track(At) });
                case ("GET", "/v1/me/player/queue"):
                    // The queue is every track after At. With At = 0 and three tracks, Range(1, 2)
                    // gives b and c. With At on the last track, the count is 0 and the queue is
                    // empty.
                    return Json(new JsonObject { ["currently_playing"] = Track(At), ["queue"] = new JsonArray([.. Enumerable.Range(At + 1, Tracks.Length - At - 1).Select(i => (JsonNode)Track(i))]) });
                case ("PUT", "/v1/me/player/play"):
                    Playing = true;
                    // An empty body only resumes. A body with uris jumps to the first listed URI,
                    // and context_uri is recorded as given.
                    if (body.Length > 0 && JsonNode.Parse(body) is JsonObject o)
                    {
                        if (o["uris"] is JsonArray uris) At = Array.IndexOf(Tracks, (string)uris[0]!);
                        Context = (string?)o["context_uri"];
                    }
                    return new(HttpStatusCode.NoContent);
                case ("PUT", "/v1/me/player/pause"): Playing = false; return new(HttpStatusCode.NoContent);
                // Next and previous are clamped, so At stays between 0 and Tracks.Length - 1.
                case ("POST", "/v1/me/player/next"): At = Math.Min(At + 1, Tracks.Length - 1); return new(HttpStatusCode.NoContent);
                case ("POST", "/v1/me/player/previous"): At = Math.Max(At - 1, 0); return new(HttpStatusCode.NoContent);
            }
            // Any other method and path combination gets 404.
            return new(HttpStatusCode.NotFound);
        }

        private static HttpResponseMessage Json(JsonObject o) => new(HttpStatusCode.OK) { Content = new StringContent(o.ToJsonString(), Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// A null token models an account that was never connected. The "mix" action points at a
    /// playlist web link that carries a query string, and the playlist test expects it sent as a
    /// spotify:playlist: URI.
    /// </summary>
    private (SpotifyControl Spotify, FakeSpotify Fake, ConfigStore Config) Spotify(string? token = "r1")
    {
        var config = Page();
        config["controls"] = new JsonObject
        {
            ["spotifyClientId"] = "client", ["spotifyToken"] = token,
            ["actions"] = new JsonArray(new JsonObject { ["id"] = "mix", ["kind"] = "playlist", ["target"] = "https://open.spotify.com/playlist/37i9dQZF1DXcBWIGoYBM5M?si=x" }),
        };
        var store = Config(config);
        var fake = new FakeSpotify();
        // FakeSpotify is the client's only transport, so requests to both the accounts host and
        // the API host land in it.
        return (new SpotifyControl(store, new HttpClient(fake), "http://127.0.0.1:8765/api/controls/spotify/callback"), fake, store);
    }

    [Fact]
    public async Task Spotify_connect_keeps_the_token_and_a_wrong_or_used_state_is_refused()
    {
        var (spotify, _, store) = Spotify(token: null);
        // Begin returns the authorize URL. Its state parameter is the value the later Complete
        // call must present.
        var url = new Uri(spotify.Begin());
        var state = System.Web.HttpUtility.ParseQueryString(url.Query)["state"]!;
        Assert.Equal("accounts.spotify.com", url.Host);
        Assert.True(spotify.HasPendingState(state));
        Assert.False(spotify.HasPendingState("forged"));
        // A state that was never issued is refused, whatever the code.
        Assert.False(await spotify.Complete("forged", "good", default));
        Assert.True(await spotify.Complete(state, "good", default));
        Assert.Equal("r1", store.Get().Controls.SpotifyToken);
        // A successful Complete consumes its state, so the same state is neither pending nor
        // accepted a second time.
        Assert.False(spotify.HasPendingState(state));
        Assert.False(await spotify.Complete(state, "good", default));
        // A code Spotify refuses is a refusal, not a failure.
        var again = System.Web.HttpUtility.ParseQueryString(new Uri(spotify.Begin()).Query)["state"]!;
        // The state is valid but the code is not. The token endpoint's 400 makes Complete return
        // false instead of throwing.
        Assert.False(await spotify.Complete(again, "bad", default));
    }

    [Fact]
    public void Spotify_connect_without_a_client_id_is_refused()
    {
        var store = Config(Page());
        // Page() writes no controls, so there is no spotifyClientId, and Begin throws.
        Assert.Throws<InvalidOperationException>(() => new SpotifyControl(store, new HttpClient(new FakeSpotify()), "http://127.0.0.1/cb").Begin());
    }

    [Fact]
    public async Task Spotify_state_shows_the_track_and_the_queue()
    {
        var (spotify, fake, _) = Spotify();
        fake.Playing = true;
        // At is 0, so the snapshot's current track is a and its queue is b then c, taken from
        // /v1/me/player and /v1/me/player/queue.
        var snap = await spotify.Snapshot(default);
        Assert.True((bool)snap["connected"]!);
        Assert.True((bool)snap["playing"]!);
        Assert.Equal("spotify:track:a", (string)snap["current"]!["id"]!);
        Assert.Equal(["spotify:track:b", "spotify:track:c"], snap["queue"]!.AsArray().Select(t => (string)t!["id"]!));
    }

    [Theory]
    [InlineData("play", "PUT /v1/me/player/play")]
    [InlineData("pause", "PUT /v1/me/player/pause")]
    [InlineData("next", "POST /v1/me/player/next")]
    [InlineData("previous", "POST /v1/me/player/previous")]
    public async Task Spotify_actions_reach_the_player(string action, string call)
    {
        var (spotify, fake, _) = Spotify();
        // Plain transport commands take no argument. The last recorded call shows which endpoint
        // and method were used.
        Assert.True((await spotify.Act(action, null, default)).Ok);
        Assert.Equal(call, fake.Calls.Last());
    }

    [Fact]
    public async Task Spotify_play_queued_takes_only_a_listed_track_and_playlist_takes_the_configured_one()
    {
        var (spotify, fake, _) = Spotify();
        // zzz is not in the queue the handler reports, so it is refused. c is in the queue, and
        // playing it sends its URI, which moves At to 2.
        Assert.False((await spotify.Act("play-queued", "spotify:track:zzz", default)).Ok);
        Assert.True((await spotify.Act("play-queued", "spotify:track:c", default)).Ok);
        Assert.Equal(2, fake.At);
        // The id "mix" resolves to the configured link, sent as context_uri with the query
        // dropped. An id with no configured action fails.
        Assert.True((await spotify.Act("playlist", "mix", default)).Ok);
        Assert.Equal("spotify:playlist:37i9dQZF1DXcBWIGoYBM5M", fake.Context);
        Assert.False((await spotify.Act("playlist", "other", default)).Ok);
    }

    [Fact]
    public async Task Spotify_renews_an_expired_access_token_and_a_withdrawn_sign_in_asks_to_connect()
    {
        var (spotify, fake, _) = Spotify();
        Assert.True((await spotify.Act("play", null, default)).Ok);
        // The control's cached token now gets 401. Pause still succeeding shows the control
        // refreshed with r1 and retried.
        fake.Access = "expired-on-spotify";
        Assert.True((await spotify.Act("pause", null, default)).Ok);
        fake.Access = "expired-again";
        // The refresh itself is now refused. The result asks for a new connection instead of
        // reporting an HTTP failure.
        fake.Refresh = "withdrawn";
        var r = await spotify.Act("next", null, default);
        Assert.Equal((false, "Connect Spotify in desktop settings"), (r.Ok, r.Error));
    }

    [Fact]
    public async Task Spotify_disconnect_forgets_the_token()
    {
        var (spotify, _, store) = Spotify();
        Assert.True((bool)(await spotify.Snapshot(default))["connected"]!);
        // Disconnect clears the token in the stored config, and a later Snapshot reports not
        // connected.
        await spotify.Disconnect(default);
        Assert.Null(store.Get().Controls.SpotifyToken);
        var snap = await spotify.Snapshot(default);
        Assert.False((bool)snap["connected"]!);
    }

    // ---- Plex, against the stand-in server and player on loopback ----

    private PlexControl Plex(string token = "tok")
    {
        // The Plex stub serves this library: one playlist with id 10 holding three tracks, and it
        // accepts only the token "tok".
        var data = Path.Combine(_dir, "library.json");
        File.WriteAllText(data, """
            {"machineIdentifier": "m1", "token": "tok", "playlists": [
              {"id": "10", "title": "Road", "tracks": [{"id": "101", "title": "One", "artist": "A"}, {"id": "102", "title": "Two", "artist": "B"}, {"id": "103", "title": "Three", "artist": "C"}]}]}
            """);
        // The Plex stub prints two ports, the server's first and the player's second.
        var ports = Stub("plex/plex_stub.py", "--data", data);
        var config = Page(("plex-queue", null), ("plex-playlists", null));
        config["controls"] = new JsonObject
        {
            ["plexUrl"] = $"http://127.0.0.1:{ports[0]}", ["plexToken"] = token, ["plexPlayerUrl"] = $"http://127.0.0.1:{ports[1]}",
            ["actions"] = new JsonArray(new JsonObject { ["id"] = "road", ["kind"] = "plex-playlist", ["target"] = "10" }),
        };
        // The client is built on the control's own NewPlexHandler, so the tests go through the
        // same handler the control uses. stall is set to five seconds.
        return new PlexControl(Config(config), new HttpClient(PlexControl.NewPlexHandler()), stall: TimeSpan.FromSeconds(5));
    }

    [Fact]
    public async Task Plex_check_playlists_playlist_state_and_play_queued()
    {
        using var plex = Plex();
        // Before anything is played, Check reports the server reachable and nothing playing.
        var check = await plex.Check(default);
        Assert.True((bool)check["connected"]!);
        Assert.False((bool)check["playing"]!);
        var lists = (await plex.Playlists(default)).AsArray();
        Assert.Equal("Road", (string)lists.Single()!["name"]!);

        // Playing the action starts playlist 10 from its first track, so current is One and the
        // queue holds Two and Three.
        Assert.True((await plex.Act("playlist", "road", default)).Ok);
        var snap = await plex.Snapshot(default);
        Assert.True((bool)snap["playing"]!);
        Assert.Equal("One", (string)snap["current"]!["name"]!);
        var queued = snap["queue"]!.AsArray();
        Assert.Equal(["Two", "Three"], queued.Select(t => (string)t!["name"]!));

        // play-queued takes a queue entry's id exactly as the snapshot gave it. Picking the second
        // entry jumps to Three, and an id that is not queued fails.
        Assert.True((await plex.Act("play-queued", (string)queued[1]!["id"]!, default)).Ok);
        Assert.Equal("Three", (string)(await plex.Snapshot(default))["current"]!["name"]!);
        Assert.False((await plex.Act("play-queued", "999999", default)).Ok);
    }

    [Fact]
    public async Task Plex_with_a_wrong_token_says_so()
    {
        using var plex = Plex(token: "wrong");
        var lists = await plex.Playlists(default);
        // A refused token comes back as an error field in the playlists answer, not as an
        // exception.
        Assert.Equal("Check the Plex token in desktop settings", (string)lists["error"]!);
        Assert.False((await plex.Act("playlist", "road", default)).Ok);
    }

    // ---- OBS, against the stand-in WebSocket server on loopback ----

    private async Task<ObsMonitor> Obs(bool control = true)
    {
        // Port 0 lets the stub choose its port, which it prints. The stub expects password pw and
        // offers the three scenes in this order.
        var port = Stub("obs/obs_stub.py", "--port", "0", "--password", "pw", "--scenes", "Desk,Game,Brb")[0];
        // The obs widget's control option decides whether commands are allowed at all.
        var config = Page(("obs", new JsonObject { ["control"] = control }));
        config["obs"] = new JsonObject { ["enabled"] = true, ["url"] = $"ws://127.0.0.1:{port}", ["password"] = "pw" };
        var obs = new ObsMonitor(Config(config), NullLogger<ObsMonitor>.Instance);
        // StartAsync connects in the background, so the loop polls up to 100 times, 100 ms apart
        // (about ten seconds). If the connection never comes up, the assertion shows the monitor's
        // error.
        await obs.StartAsync(default);
        for (var i = 0; i < 100 && !obs.Snapshot().Connected; i++) await Task.Delay(100);
        Assert.True(obs.Snapshot().Connected, obs.Snapshot().Error);
        return obs;
    }

    [Fact]
    public async Task Obs_state_scene_switch_recording_and_virtual_camera()
    {
        using var obs = await Obs();
        Assert.Equal(["Desk", "Game", "Brb"], obs.Snapshot().Scenes);
        Assert.Equal("Desk", obs.Snapshot().Scene);
        Assert.False(obs.Live);

        Assert.True((await obs.DeckAct("scene", null, 2, null, default)).Ok);
        // ActAsync returns null on success and a message on failure, for example for a scene name
        // OBS does not have.
        Assert.Null(await obs.ActAsync("scene", "Game"));
        Assert.Equal("Game", obs.Snapshot().Scene);
        Assert.Equal("That scene is not in OBS", await obs.ActAsync("scene", "Nope"));

        Assert.Null(await obs.ActAsync("record", ""));
        Assert.True(obs.Snapshot().Recording);
        // A running recording makes Live true.
        Assert.True(obs.Live);

        Assert.True((await obs.DeckAct("virtual-cam", "", null, true, default)).Ok);
        Assert.True((bool)(await obs.DeckSnapshot(default))["virtualCam"]!);
        // StopVirtualCamAsync tells a camera it stopped apart from one that was already off, so
        // calling it twice gives Stopped and then AlreadyOff.
        Assert.Equal(VirtualCameraStop.Stopped, await obs.StopVirtualCamAsync(default));
        Assert.Equal(VirtualCameraStop.AlreadyOff, await obs.StopVirtualCamAsync(default));
        // The monitor is stopped before using disposes it.
        await obs.StopAsync(default);
    }

    [Fact]
    public async Task Obs_commands_need_a_widget_with_control()
    {
        using var obs = await Obs(control: false);
        // With control off in the widget, both the deck call and the direct call are refused, and
        // the recording never starts.
        Assert.False((await obs.DeckAct("record", "", null, null, default)).Ok);
        Assert.NotNull(await obs.ActAsync("record", ""));
        Assert.False(obs.Snapshot().Recording);
        await obs.StopAsync(default);
    }

    [Fact]
    public async Task Obs_settings_test_with_a_good_and_a_wrong_password()
    {
        var port = Stub("obs/obs_stub.py", "--port", "0", "--password", "pw")[0];
        // TestAsync opens its own connection from a URL and password, separate from any running
        // monitor. It tells a wrong password apart from a missing one.
        Assert.StartsWith("Connected to OBS", await ObsMonitor.TestAsync($"ws://127.0.0.1:{port}", "pw"));
        Assert.Equal("OBS refused the password", await ObsMonitor.TestAsync($"ws://127.0.0.1:{port}", "nope"));
        Assert.Equal("OBS asks for a password", await ObsMonitor.TestAsync($"ws://127.0.0.1:{port}", ""));
    }

    // ---- The radio directory, through its HTTP seam (its hosts are fixed in the code) ----

    private sealed class FakeDirectory(Func<HttpRequestMessage, string?> answer) : HttpMessageHandler
    {
        /// <summary>
        /// Each request is recorded as host plus path and query, in order, so a test can see which
        /// mirror was asked and with which query.
        /// </summary>
        public List<string> Asked = new();
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Asked.Add(request.RequestUri!.Host + request.RequestUri.PathAndQuery);
            var body = answer(request);
            // A null answer becomes 503, which is how a failing mirror is modelled.
            return Task.FromResult(body is null ? new HttpResponseMessage(HttpStatusCode.ServiceUnavailable)
                : new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// Two station ids. Only Uuid1 gets a record from the check endpoint.
    /// </summary>
    private const string Uuid1 = "96062a7b-0601-11e8-ae97-52543be04c81", Uuid2 = "9608b51c-0601-11e8-ae97-52543be04c81";

    [Fact]
    public async Task Radio_countries_stations_and_check_with_a_failing_mirror()
    {
        // The countries list includes an entry with no code and one with no stations. The test
        // expects only AT and DE back, in code order.
        var fake = new FakeDirectory(r => r.RequestUri!.AbsolutePath switch
        {
            "/json/countries" => """[{"name":"Germany","iso_3166_1":"DE","stationcount":9},{"name":"Austria","iso_3166_1":"AT","stationcount":3},{"name":"Nowhere","iso_3166_1":"","stationcount":1},{"name":"Empty","iso_3166_1":"EE","stationcount":0}]""",
            "/json/stations/search" => $$"""[{"stationuuid":"{{Uuid1}}","name":"One FM","url_resolved":"https://one.example/stream","codec":"MP3","bitrate":128},{"stationuuid":"{{Uuid2}}","name":"Bad","url_resolved":"javascript:alert(1)","url":"file:///etc/passwd"}]""",
            // The first mirror fails the check; the next one is asked with the same form.
            "/json/stations/byuuid" when r.RequestUri.Host.StartsWith("de1") => null,
            "/json/stations/byuuid" => r.Content!.ReadAsStringAsync().Result.Contains(Uuid1)
                ? $$"""[{"stationuuid":"{{Uuid1}}","url_resolved":"https://one.example/new","lastcheckok":1}]""" : "[]",
            _ => null,
        });
        // Http is static, so this client serves every later call to RadioBrowserDirectory until
        // another test replaces it.
        RadioBrowserDirectory.Http = new HttpClient(fake);

        var countries = await RadioBrowserDirectory.GetCountriesAsync(default);
        Assert.Equal(["AT", "DE"], countries.Select(c => (string)c["code"]!));

        // The country is given in lowercase with a limit of 500. The request carries
        // countrycode=DE and limit=100. Of the two stations, only the one with an https stream URL
        // is returned.
        var stations = await RadioBrowserDirectory.GetStationsByCountryAsync("de", 500, default);
        Assert.Equal("https://one.example/stream", (string)stations.Single()["url"]!);
        Assert.Contains("countrycode=DE", fake.Asked.Last());
        Assert.Contains("limit=100", fake.Asked.Last());

        // A directory station that checks OK gets its new URL. A directory station the check does
        // not return is judged false and keeps its URL. An id that is not a directory uuid is left
        // unjudged as null.
        var checks = await RadioBrowserDirectory.CheckStreamsAsync(
            [new() { Id = Uuid1, Url = "http://old" }, new() { Id = Uuid2, Url = "http://gone" }, new() { Id = "mine", Url = "http://own" }], default);
        Assert.Equal(new RadioCheckResult(Uuid1, true, "https://one.example/new"), checks[0]);
        Assert.Equal(new RadioCheckResult(Uuid2, false, "http://gone"), checks[1]);
        Assert.Equal(new RadioCheckResult("mine", null, "http://own"), checks[2]);
    }

    [Fact]
    public async Task Radio_directory_down_tries_each_mirror_then_is_unavailable()
    {
        // Every mirror answers 503.
        var fake = new FakeDirectory(_ => null);
        RadioBrowserDirectory.Http = new HttpClient(fake);
        await Assert.ThrowsAsync<RadioDirectoryUnavailableException>(() => RadioBrowserDirectory.GetCountriesAsync(default));
        // Exactly three distinct hosts were tried before the directory gave up.
        Assert.Equal(3, fake.Asked.Select(a => a.Split('/')[0]).Distinct().Count());
        // A check the directory cannot answer leaves the stations unjudged.
        var checks = await RadioBrowserDirectory.CheckStreamsAsync([new() { Id = Uuid1, Url = "http://x" }], default);
        Assert.Null(checks.Single().Ok);
    }
}
