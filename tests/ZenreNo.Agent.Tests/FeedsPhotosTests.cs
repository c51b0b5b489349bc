/*
 * FeedsPhotosWorld is an xUnit class fixture shared by every FeedsPhotosTests test. It serves feed
 * and calendar text from the Files dictionary over an HttpListener, fills a photo folder, starts
 * the Python Immich and camera stubs, and fakes xdg-open. It then launches one agent whose config
 * points at all of these. Tests either poll that agent's HTTP API until its background fetches
 * land, or build FeedMonitor, CalendarMonitor or CameraFeeds directly on a throwaway config file.
 * The agent and files are shared, so changes one test makes, such as switching photos to Immich or
 * setting the wallpaper, stay for the rest.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

/// <summary>What the agent reads for the feeds, calendar, photos and camera widgets, all on loopback:
/// feed and calendar files, the Immich and camera stand-ins from stubs/, a photo folder, and the
/// agent itself started on a config pointing at them.</summary>
public sealed class FeedsPhotosWorld : IDisposable
{
    /// <summary>
    /// Dir holds every file of the fixture. DeadPort is a free port on which nothing is ever
    /// started, so a camera there cannot be reached.
    /// </summary>
    public readonly string Dir = Directory.CreateTempSubdirectory("zenreno-feeds-").FullName;
    public readonly string FilesUrl;
    public readonly string ImmichUrl;
    public readonly string CameraUrl;
    public readonly int DeadPort = AgentProcess.FreePort();
    /// <summary>
    /// Two JPEGs told apart by their tag byte. They serve both as photos and as camera frames, so a
    /// test can tell exactly which one came back.
    /// </summary>
    public readonly byte[] Frame1 = FeedsPhotosTests.Jpeg(1), Frame2 = FeedsPhotosTests.Jpeg(2);
    public readonly AgentProcess Agent;
    /// <summary>The files served at FilesUrl, by path.</summary>
    public readonly System.Collections.Concurrent.ConcurrentDictionary<string, string> Files = new();
    private readonly HttpListener _files = new();
    private readonly Process _immich, _camera;

    public FeedsPhotosWorld()
    {
        // The event is anchored on tomorrow's UTC date, so the calendar's contents do not depend
        // on the day the tests run.
        var day = DateTime.UtcNow.Date.AddDays(1);
        foreach (var (path, text) in new Dictionary<string, string>
        {
            ["/rss.xml"] = """
                <rss version="2.0"><channel><title>R</title>
                <item><title>Old &amp; plain</title><link>/stories/1</link><pubDate>Mon, 01 Jan 2024 10:00:00 GMT</pubDate></item>
                <item><title>New</title><link>http://example.com/a[1]</link><pubDate>Tue, 02 Jan 2024 10:00:00 +0100</pubDate></item>
                </channel></rss>
                """,
            ["/atom.xml"] = """
                <feed xmlns="http://www.w3.org/2005/Atom"><entry><title type="html">&lt;b&gt;Mid&lt;/b&gt;</title>
                <link rel="alternate" href="https://example.org/mid"/><id>m</id><updated>2024-01-02T00:00:00Z</updated></entry></feed>
                """,
            ["/work.ics"] = $"""
                BEGIN:VCALENDAR
                BEGIN:VEVENT
                UID:standup
                SUMMARY:Standup
                DTSTART:{day:yyyyMMdd}T100000Z
                DTEND:{day:yyyyMMdd}T101500Z
                RRULE:FREQ=DAILY;COUNT=3
                EXDATE:{day.AddDays(1):yyyyMMdd}T100000Z
                END:VEVENT
                END:VCALENDAR
                """,
        }) Files[path] = text;
        var port = AgentProcess.FreePort();
        FilesUrl = $"http://127.0.0.1:{port}/";
        _files.Prefixes.Add(FilesUrl);
        _files.Start();
        // Answers each request from Files by its path, with 404 when the path is absent; requests
        // are handled one at a time in this loop.
        _ = Task.Run(async () =>
        {
            while (_files.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await _files.GetContextAsync(); } catch { return; }
                var found = Files.TryGetValue(ctx.Request.Url!.AbsolutePath, out var text);
                ctx.Response.StatusCode = found ? 200 : 404;
                if (found) await ctx.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(text!));
                ctx.Response.Close();
            }
        });

        // The photo folder: two photos at the top, one in a subfolder, and files that are no photos.
        var photos = Directory.CreateDirectory(Path.Combine(Dir, "photos")).FullName;
        File.WriteAllBytes(Path.Combine(photos, "a.jpg"), Frame1);
        // b.png is only the PNG signature plus two zero bytes. notes.txt is not a photo, and
        // sub/c.jpg is left out because subfolders is false.
        File.WriteAllBytes(Path.Combine(photos, "b.png"), [0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A, 0, 0]);
        File.WriteAllText(Path.Combine(photos, "notes.txt"), "not a photo");
        File.WriteAllBytes(Path.Combine(Directory.CreateDirectory(Path.Combine(photos, "sub")).FullName, "c.jpg"), Frame2);
        var album = Directory.CreateDirectory(Path.Combine(Dir, "albums", "Trip")).FullName;
        File.WriteAllBytes(Path.Combine(album, "1.jpg"), Frame1);
        File.WriteAllBytes(Path.Combine(album, "2.jpg"), Frame2);
        (_immich, ImmichUrl) = Stub("immich/immich_stub.py", "--port", "0", "--key", "secret", "--dir", Path.Combine(Dir, "albums"));
        File.WriteAllBytes(Path.Combine(Dir, "f1.jpg"), Frame1);
        File.WriteAllBytes(Path.Combine(Dir, "f2.jpg"), Frame2);
        (_camera, CameraUrl) = Stub("camera/camera_stub.py", "--port", "0", Path.Combine(Dir, "f1.jpg"), Path.Combine(Dir, "f2.jpg"));

        // The browser: a stand-in xdg-open on the agent's PATH that notes the address it was given.
        var bin = Directory.CreateDirectory(Path.Combine(Dir, "bin")).FullName;
        // The fake xdg-open writes its first argument to a file named opened beside itself. Mode
        // 0b111_101_101 is rwxr-xr-x.
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\nprintf '%s' \"$1\" > \"$(dirname \"$0\")/opened\"\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), (UnixFileMode)0b111_101_101);
        // bin is placed first on PATH, so the agent's browser call lands on the fake.
        Agent = new AgentProcess(Config(FolderPhotos),
            env: new Dictionary<string, string> { ["PATH"] = bin + ":" + Environment.GetEnvironmentVariable("PATH") });
    }

    /// <summary>
    /// Json quotes the path as a JSON string, so backslashes or quotes in it keep the config valid.
    /// </summary>
    public string FolderPhotos => $$"""{ "source": "folder", "folder": {{Json(Path.Combine(Dir, "photos"))}}, "subfolders": false }""";

    /// <summary>
    /// Only the photos section varies, so the photo test can resave this same config switched to
    /// Immich. The feed and calendar named Gone point at missing paths, giving exactly one error
    /// each.
    /// </summary>
    public string Config(string photos) => $$"""
        {
          "ping": { "host": "127.0.0.1" },
          "pages": [{ "id": "p", "widgets": [{ "id": "f", "type": "feeds", "options": { "allowOpen": true } }] }],
          "feeds": [
            { "name": "Rss", "url": "{{FilesUrl}}rss.xml", "category": "news" },
            { "name": "Atom", "url": "{{FilesUrl}}atom.xml", "category": "tech" },
            { "name": "Gone", "url": "{{FilesUrl}}missing.xml" }
          ],
          "calendars": [
            { "name": "Work", "url": "{{FilesUrl}}work.ics", "color": "#ff0000" },
            { "name": "Gone", "url": "{{FilesUrl}}missing.ics" }
          ],
          "photos": {{photos}},
          "cameras": { "sources": [ { "id": "mj", "name": "Yard", "url": "{{CameraUrl}}/mjpeg", "fps": 0.2 } ] }
        }
        """;

    public static string Json(string s) => JsonValue.Create(s).ToJsonString();

    /// <summary>Starts a stand-in from stubs/ on a free port; it prints its address first.</summary>
    private static (Process, string) Stub(string script, params string[] args)
    {
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(AgentProcess.Repo, "stubs", script));
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        var line = p.StandardOutput.ReadLine()!;
        return (p, line[line.IndexOf("http://", StringComparison.Ordinal)..]);
    }

    public void Dispose()
    {
        Agent.Dispose();
        // The stubs are killed and waited on before their folder is deleted.
        foreach (var p in new[] { _immich, _camera }) { p.Kill(); p.WaitForExit(); p.Dispose(); }
        _files.Close();
        Directory.Delete(Dir, true);
    }
}

public class FeedsPhotosTests(FeedsPhotosWorld world) : IClassFixture<FeedsPhotosWorld>
{
    private HttpClient Http => world.Agent.Http;

    /// <summary>A JPEG as far as its markers go, with an EXIF thumbnail's own end marker, a stuffed
    /// 0xFF and a restart marker in it; <paramref name="tag"/> tells frames apart.</summary>
    internal static byte[] Jpeg(byte tag) =>
    [
        0xFF, 0xD8,
        0xFF, 0xE1, 0x00, 0x0A, (byte)'E', (byte)'x', 0xFF, 0xD8, 0xFF, 0xD9, 0x00, 0x00,
        0xFF, 0xDA, 0x00, 0x04, 0x01, 0x00,
        tag, 0xFF, 0x00, 0x12, 0xFF, 0xD0, 0x34,
        0xFF, 0xD9,
    ];

    /// <summary>
    /// Polls every 200 ms for up to 30 s. A null result means keep waiting, and running past the
    /// limit throws TimeoutException.
    /// </summary>
    private static async Task<T> Until<T>(Func<Task<T?>> probe) where T : class
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            if (await probe() is { } found) return found;
            if (DateTime.UtcNow > until) throw new TimeoutException("the agent never got there");
            await Task.Delay(200);
        }
    }

    private async Task<JsonNode> Get(string path) => JsonNode.Parse(await Http.GetStringAsync(path))!;

    /// <summary>
    /// Each call writes the JSON to a fresh temporary folder and opens a ConfigStore on it, so a
    /// monitor can run apart from the shared agent.
    /// </summary>
    private static ConfigStore Store(string json)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("zenreno-cfg-").FullName, "config.json");
        File.WriteAllText(path, json);
        return new ConfigStore(path);
    }

    [Fact]
    public async Task Feeds_are_merged_newest_first_and_a_story_opens_in_the_computers_browser()
    {
        // The feed named Gone adds no items, only an error, so three items are expected. Newest
        // first means New (2 Jan 09:00 UTC once the +0100 offset is applied), then Mid (2 Jan
        // 00:00), then Old (1 Jan 10:00).
        var feeds = await Until(async () => await Get("api/feeds") is var j && j["items"]!.AsArray().Count == 3 ? j : null);
        var items = feeds["items"]!.AsArray();
        Assert.Equal(["New", "Mid", "Old & plain"], items.Select(i => (string)i!["title"]!));
        Assert.Equal(["Rss", "Atom", "Rss"], items.Select(i => (string)i!["feed"]!));
        // The relative /stories/1 link is resolved against the URL of the feed it came from.
        Assert.Equal(world.FilesUrl + "stories/1", (string)items[2]!["link"]!);
        Assert.True((bool)feeds["canOpen"]!);
        Assert.StartsWith("Gone: ", (string)Assert.Single(feeds["errors"]!.AsArray())!);

        var opened = Path.Combine(world.Dir, "bin", "opened");
        // Opening by an item's id hands its link to xdg-open with the brackets percent-encoded as
        // %5B and %5D. An id that matches no item gets 400.
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync($"api/feeds/open?path={items[0]!["id"]}", null)).StatusCode);
        Assert.Equal("http://example.com/a%5B1%5D", await Until(() => Task.FromResult(File.Exists(opened) ? File.ReadAllText(opened) : null)));
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync("api/feeds/open?path=0123456789abcdef", null)).StatusCode);
    }

    [Fact]
    public void A_story_is_not_opened_unless_a_feeds_widget_allows_it()
    {
        var started = 0;
        var feeds = new FeedMonitor(Store("""{ "pages": [{ "id": "p", "widgets": [{ "id": "f", "type": "feeds" }] }] }"""),
            NullLogger<FeedMonitor>.Instance) { StartProcess = _ => started++ };
        Assert.False(feeds.OpenAllowed());
        Assert.StartsWith("Opening stories on the computer is off", feeds.Open("anything"));
        Assert.Equal(0, started);
    }

    [Fact]
    public async Task The_calendar_expands_ics_events_and_names_a_calendar_that_failed()
    {
        // updated stays 0 until the first calendar fetch has finished.
        var cal = await Until(async () => await Get("api/calendar") is var j && (long)j["updated"]! != 0 ? j : null);
        var events = cal["events"]!.AsArray();
        // COUNT=3 less the EXDATE: the first and the third day.
        Assert.Equal(2, events.Count);
        Assert.All(events, e => Assert.Equal("Standup", (string)e!["title"]!));
        // The two occurrences are two days apart, each runs 15 minutes (10:00 to 10:15 UTC), and
        // each carries the calendar's colour.
        Assert.Equal(2 * 86_400_000L, (long)events[1]!["start"]! - (long)events[0]!["start"]!);
        Assert.Equal(15 * 60_000L, (long)events[0]!["end"]! - (long)events[0]!["start"]!);
        Assert.Equal("#ff0000", (string)events[0]!["color"]!);
        Assert.StartsWith("Gone: ", (string)Assert.Single(cal["errors"]!.AsArray())!);
    }

    [Fact]
    public async Task A_calendar_that_stops_answering_keeps_its_last_events()
    {
        // flaky.ics starts as a copy of work.ics and is removed later, so the file server answers
        // it with 404.
        world.Files["/flaky.ics"] = world.Files["/work.ics"];
        var calendar = new CalendarMonitor(Store($$"""{ "calendars": [{ "name": "Flaky", "url": "{{world.FilesUrl}}flaky.ics" }] }"""),
            NullLogger<CalendarMonitor>.Instance);
        await calendar.StartAsync(CancellationToken.None);
        try
        {
            var first = await Until(() => Task.FromResult(calendar.Snapshot() is { Updated: not 0 } s ? s : null));
            Assert.Equal(2, first.Events.Count);
            world.Files.TryRemove("/flaky.ics", out _);
            // The test relies on Wake.Now to bring the next fetch within Until's 30 s. After that
            // fetch, Updated changes, Events stay those of the last good fetch, and Errors names
            // Flaky.
            Wake.Now();
            var later = await Until(() => Task.FromResult(calendar.Snapshot() is var s && s.Updated != first.Updated ? s : null));
            Assert.Equal(first.Events, later.Events);
            Assert.StartsWith("Flaky: ", Assert.Single(later.Errors));
        }
        finally { await calendar.StopAsync(CancellationToken.None); }
    }

    [Fact]
    public async Task Photos_come_from_a_folder_and_from_an_immich_album()
    {
        // The test waits until the scan is over and at least one id is listed.
        var list = await Until(async () => await Get("api/photos") is var j && !(bool)j["scanning"]! && j["ids"]!.AsArray().Count > 0 ? j : null);
        // Only the pictures at the top: the subfolder is off and notes.txt is no picture.
        var types = new List<string>();
        foreach (var id in list["ids"]!.AsArray())
        {
            var res = await Http.GetAsync($"api/photos/{id}");
            Assert.Equal(HttpStatusCode.OK, res.StatusCode);
            types.Add(res.Content.Headers.ContentType!.MediaType!);
        }
        Assert.Equal(["image/jpeg", "image/png"], types.Order());
        // An id that the scan did not produce gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/photos/0123456789abcdef")).StatusCode);

        // Albums are listed by posting a URL and key. A wrong key is refused with a message, and
        // the right key gives the single Trip album with its two photos.
        var refused = await Http.PostAsync("api/immich/albums", JsonContent($$"""{ "url": "{{world.ImmichUrl}}", "key": "wrong" }"""));
        Assert.Equal("The Immich server rejected the API key", (string)JsonNode.Parse(await refused.Content.ReadAsStringAsync())!["error"]!);
        var albums = JsonNode.Parse(await (await Http.PostAsync("api/immich/albums", JsonContent($$"""{ "url": "{{world.ImmichUrl}}", "key": "secret" }"""))).Content.ReadAsStringAsync())!["albums"]!.AsArray();
        var album = Assert.Single(albums)!;
        Assert.Equal(("Trip", 2), ((string)album["name"]!, (int)album["count"]!));

        // Saving the settings with the album switches the widget over.
        var version = (string)(await Get("api/config"))["version"]!;
        var put = new HttpRequestMessage(HttpMethod.Put, "api/settings") { Content = JsonContent(world.Config(
            $$"""{ "source": "immich", "immichUrl": "{{world.ImmichUrl}}", "immichKey": "secret", "immichAlbum": "{{album["id"]}}" }""")) };
        put.Headers.Add("X-Config-Version", version);
        Assert.Equal(HttpStatusCode.OK, (await Http.SendAsync(put)).StatusCode);
        var ids = (await Until(async () => await Get("api/photos") is var j && j["ids"]!.AsArray().Count == 2 ? j : null))["ids"]!.AsArray();
        var photos = new List<byte[]>();
        foreach (var id in ids) photos.Add(await Http.GetByteArrayAsync($"api/photos/{id}"));
        // Both album photos must come back byte-identical to the frames the stub was given.
        Assert.Equal(2, photos.Count(p => p.SequenceEqual(world.Frame1) || p.SequenceEqual(world.Frame2)));
    }

    [Fact]
    public async Task The_camera_widget_gets_whole_frames_cut_from_an_mjpeg_stream()
    {
        // The camera endpoint does not answer 200 until a first frame exists, so the request is
        // retried. X-ZenreNo-Device names the asking device.
        var res = await Until(async () =>
        {
            var r = new HttpRequestMessage(HttpMethod.Get, "api/camera?id=mj");
            r.Headers.Add("X-ZenreNo-Device", "phone-1");
            var answer = await Http.SendAsync(r);
            return answer.StatusCode == HttpStatusCode.OK ? answer : null;
        });
        Assert.Equal("image/jpeg", res.Content.Headers.ContentType!.MediaType);
        var frame = await res.Content.ReadAsByteArrayAsync();
        // The frame must equal one of the stub's files exactly. That means the cut kept the inner
        // end marker, the stuffed 0xFF and the restart marker, and ended at the real end marker.
        Assert.True(frame.SequenceEqual(world.Frame1) || frame.SequenceEqual(world.Frame2));
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/camera?id=nope")).StatusCode);
    }

    [Fact]
    public async Task A_phone_gets_each_camera_frame_once_and_a_dead_camera_is_reported()
    {
        var cameras = new CameraFeeds(Store($$"""
            { "cameras": { "sources": [
              { "id": "door", "url": "{{world.CameraUrl}}/snapshot.jpg", "fps": 0.1 },
              { "id": "dead", "url": "http://127.0.0.1:{{world.DeadPort}}/snapshot.jpg" } ] } }
            """), NullLogger<CameraFeeds>.Instance);
        // Frame(device, camera, fresh) returns a status, a JPEG and a state word. It gives 202
        // connecting before any frame, 200 with a frame the device has not seen, 204 once the
        // device has it, 404 unknown for a missing id, and 502 offline for a camera that cannot be
        // reached.
        Assert.Equal((202, (byte[]?)null, "connecting"), cameras.Frame("a", "door", false));
        var first = await Until(() => Task.FromResult(cameras.Frame("a", "door", false) is (200, { } jpeg, _) ? jpeg : null));
        Assert.Equal(204, cameras.Frame("a", "door", false).Status);
        // Frames are tracked per device, so device b still gets the frame that device a has
        // already taken.
        Assert.Equal(first, cameras.Frame("b", "door", false).Jpeg);
        // A fresh request gets the frame again, and asks the camera for a new one.
        Assert.Equal(first, cameras.Frame("a", "door", true).Jpeg);
        var next = await Until(() => Task.FromResult(cameras.Frame("a", "door", false) is (200, { } jpeg, _) ? jpeg : null));
        // The next frame must differ from the first.
        Assert.NotEqual(first, next);

        Assert.Equal((404, (byte[]?)null, "unknown"), cameras.Frame("a", "nope", false));
        // The connection to the dead port takes time to fail, hence the poll for offline.
        await Until(() => Task.FromResult(cameras.Frame("a", "dead", false) is (502, null, "offline") ? "" : null));
    }

    [Fact]
    public async Task The_wallpaper_is_set_against_the_config_version_revalidated_by_etag_and_removed()
    {
        var version = (string)(await Get("api/config"))["version"]!;
        var jpeg = Jpeg(7);
        // A body that is not a JPEG gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Upload([1, 2, 3], version)).StatusCode);
        var set = await Upload(jpeg, version);
        Assert.Equal(HttpStatusCode.OK, set.StatusCode);
        // A successful upload moves the config version and returns it as revision. Another upload
        // sent with the old version then gets 409.
        var revision = (string)JsonNode.Parse(await set.Content.ReadAsStringAsync())!["revision"]!;
        Assert.NotEqual(version, revision);
        // A page that loaded the settings before this upload is refused.
        Assert.Equal(HttpStatusCode.Conflict, (await Upload(Jpeg(8), version)).StatusCode);

        // ContentRevision derives the revision from the image bytes. It is stored as wallpaperRev,
        // served in quotes as the ETag, and sending it back in If-None-Match gets 304.
        var rev = WallpaperStore.ContentRevision(jpeg).ToString(System.Globalization.CultureInfo.InvariantCulture);
        Assert.Equal(rev, (string)(await Get("api/config"))["config"]!["wallpaperRev"]!);
        var got = await Http.GetAsync("api/wallpaper");
        Assert.Equal(jpeg, await got.Content.ReadAsByteArrayAsync());
        Assert.Equal($"\"{rev}\"", got.Headers.ETag!.Tag);
        var again = new HttpRequestMessage(HttpMethod.Get, "api/wallpaper");
        again.Headers.IfNoneMatch.Add(got.Headers.ETag);
        Assert.Equal(HttpStatusCode.NotModified, (await Http.SendAsync(again)).StatusCode);

        // Deleting also needs the current revision, and afterwards the wallpaper is 404.
        var delete = new HttpRequestMessage(HttpMethod.Delete, "api/settings/wallpaper");
        delete.Headers.Add("X-Config-Version", revision);
        Assert.Equal(HttpStatusCode.OK, (await Http.SendAsync(delete)).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, (await Http.GetAsync("api/wallpaper")).StatusCode);
    }

    /// <summary>
    /// The body is always typed image/jpeg, so the 400 for [1, 2, 3] comes from the bytes, not the
    /// header.
    /// </summary>
    private Task<HttpResponseMessage> Upload(byte[] body, string version)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, "api/settings/wallpaper") { Content = new ByteArrayContent(body) };
        req.Content.Headers.ContentType = new MediaTypeHeaderValue("image/jpeg");
        req.Headers.Add("X-Config-Version", version);
        return Http.SendAsync(req);
    }

    private static StringContent JsonContent(string json) => new(json, Encoding.UTF8, "application/json");
}
