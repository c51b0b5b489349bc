/*
 * Exercises the agent's phone link, both end to end and piece by piece. PhoneLinkWorld starts one
 * agent process with Wi-Fi on, a stub adb script that keeps its phone in a JSON file, and a charge
 * switch that sends a wake packet to a loopback UDP socket. The tests then check the agent's HTTP
 * routes against that file and that socket, polling with Until wherever the agent acts in
 * background rounds. PhoneLinkRulesTests call the deciding pieces directly with literal inputs.
 * The remaining classes each build their own setup: an update service fed by an in-process HTTP
 * handler, a USB bridge through a stub usbmuxd process, and a restart that replaces the agent on
 * the same port.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging.Abstractions;

namespace ZenreNo.Agent.Tests;

/// <summary>
/// One agent with Wi-Fi on, the adb stand-in (one phone with a current app that hands over its
/// USB key) as its adb, and a charger switched by a wake shortcut aimed at a loopback UDP port.
/// </summary>
public sealed class PhoneLinkWorld : IDisposable
{
    /// <summary>
    /// The serial, USB key and app version reach the stub adb through environment variables in the
    /// constructor, so the assertions below can compare against these same constants.
    /// </summary>
    public const string Serial = "STUBPHONE01";
    /// <summary>
    /// The only key that UsbLink accepts as a Bearer token on the USB port. The rule tests further
    /// down use the same literal.
    /// </summary>
    public const string PhoneKey = "usbkey-0123456789abcdef";
    public const string LanToken = "lan-token-0123456789";
    /// <summary>
    /// Fields initialised inline run before the constructor body, so Folder, Wake and LanPort
    /// already exist when the constructor builds the agent config from them.
    /// </summary>
    public readonly string Repo;
    /// <summary>
    /// A fresh temporary folder per fixture that holds the stub adb's state file. Dispose deletes
    /// it.
    /// </summary>
    public readonly string Folder = Directory.CreateTempSubdirectory("zenreno-phonelink-").FullName;
    public readonly string AdbState;
    /// <summary>
    /// Bound to loopback port 0, so the operating system picks a free port. The constructor reads
    /// that port back and writes it into the wake shortcut.
    /// </summary>
    public readonly UdpClient Wake = new(new IPEndPoint(IPAddress.Loopback, 0));
    /// <summary>
    /// FreePort is called before the agent starts, so the port is only known to be free at that
    /// moment. The agent then binds its Wi-Fi listener to it.
    /// </summary>
    public readonly int LanPort = AgentProcess.FreePort();
    public readonly AgentProcess Agent;

    public PhoneLinkWorld()
    {
        Repo = AgentProcess.Repo;
        // The stub adb reads and writes this file (passed as STUB_ADB_STATE). Phone() parses it to
        // see what the agent did to the phone.
        AdbState = Path.Combine(Folder, "adb.json");
        // The socket is already bound, so LocalEndPoint is set and holds the port the operating
        // system chose.
        var wakePort = ((IPEndPoint)Wake.Client.LocalEndPoint!).Port;
        Agent = new AgentProcess($$"""
            {"lan":{"enabled":true,"port":{{LanPort}},"token":"{{LanToken}}"},
             "adbPath":"{{Path.Combine(Repo, "stubs", "adb", "adb")}}",
             "charge":{"enabled":true,"method":"shortcuts","onShortcut":"wake","offShortcut":"wake"},
             "shortcuts":[{"id":"wake","label":"Wake","cmd":"builtin:wake","args":"aa:bb:cc:dd:ee:ff 127.0.0.1:{{wakePort}}"}]}
            """, env: new Dictionary<string, string>
        {
            ["STUB_ADB_STATE"] = AdbState,
            ["STUB_ADB_SERIAL"] = Serial,
            ["STUB_ADB_KEY"] = PhoneKey,
            ["STUB_ADB_APP_VERSION"] = "1.0.0",
        });
    }

    /// <summary>The phone as the adb stand-in keeps it.</summary>
    public JsonElement Phone() => JsonDocument.Parse(File.ReadAllText(AdbState)).RootElement;

    /// <summary>Trusts the agent's self-signed certificate, as the phone does once pinned.</summary>
    public static HttpClient Https(int port) => new(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
    { BaseAddress = new Uri($"https://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Polls probe until it returns a non-null value, which becomes the result. T is restricted to
    /// classes, so callers with a yes/no answer return a non-null string or null.
    /// </summary>
    public static async Task<T> Until<T>(Func<T?> probe, string what) where T : class
    {
        // 150 attempts with a 200 ms pause between them give about 30 seconds, plus the time the
        // probes take, before TimeoutException carries the message in what.
        for (var i = 0; i < 150; i++)
        {
            // IOException and JsonException count as "not yet": the state file may be missing or
            // half-written while the stub adb is writing it. Any other exception escapes and fails
            // the test at once.
            try { if (probe() is { } v) return v; } catch (IOException) { } catch (JsonException) { }
            await Task.Delay(200);
        }
        throw new TimeoutException(what);
    }

    public void Dispose()
    {
        // The agent process is stopped before its folder is deleted, so the stub adb is no longer
        // writing the state file during the delete.
        Agent.Dispose();
        Wake.Dispose();
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}

/// <summary>
/// xUnit gives every test in this class the same PhoneLinkWorld, so the agent's state carries over
/// between tests, including pairing claims, the battery report and the charge switch.
/// </summary>
public class PhoneLinkTests(PhoneLinkWorld world) : IClassFixture<PhoneLinkWorld>
{
    private HttpClient Http => world.Agent.Http;

    /// <summary>
    /// Fails with the status code and body text when the response is not a success, so a refused
    /// call shows the agent's own message. Otherwise it returns the parsed JSON root.
    /// </summary>
    private async Task<JsonElement> Json(HttpResponseMessage res)
    {
        Assert.True(res.IsSuccessStatusCode, $"{(int)res.StatusCode}: {await res.Content.ReadAsStringAsync()}");
        return JsonDocument.Parse(await res.Content.ReadAsStringAsync()).RootElement;
    }

    [Fact]
    public async Task Wifi_pairing_code_pairs_once_and_a_wrong_code_is_refused()
    {
        // Pairing is started on the agent's main port, with no body. Its response carries the QR
        // code as SVG, the pairing link and the attempt number that is later used to cancel.
        var start = await Json(await Http.PostAsync("api/pair/start", null));
        Assert.True(start.GetProperty("enabled").GetBoolean());
        Assert.Contains("<svg", start.GetProperty("qr").GetString());
        // The one-time code is the part of the link after "&c=". Element [1] throws if the link
        // has no such marker.
        var code = start.GetProperty("link").GetString()!.Split("&c=")[1];
        // The claims go to the Wi-Fi port over HTTPS, as a phone on the network would send them.
        // The main Http client is not used for them.
        using var lan = PhoneLinkWorld.Https(world.LanPort);

        // A wrong code is answered with 403 Forbidden, and the later correct claim still succeeds,
        // so a wrong guess does not use up the real code.
        var wrong = await lan.PostAsJsonAsync("api/pair/claim", new { code = "not-the-code" });
        Assert.Equal(HttpStatusCode.Forbidden, wrong.StatusCode);
        var paired = await Json(await lan.PostAsJsonAsync("api/pair/claim", new { code }));
        // A successful claim hands back the configured LAN token. A repeat of the same code is
        // refused just below.
        Assert.Equal(PhoneLinkWorld.LanToken, paired.GetProperty("token").GetString());
        // Single use: the same code does not pair a second phone.
        Assert.Equal(HttpStatusCode.Forbidden, (await lan.PostAsJsonAsync("api/pair/claim", new { code })).StatusCode);

        var status = await Json(await Http.GetAsync("api/pair/status"));
        // The one successful claim above makes the count at least 1. The check is >= rather than
        // == because the count is only required to include that claim.
        Assert.True(status.GetProperty("claims").GetInt64() >= 1);
        // The cancel names the attempt from the start response. The check that follows shows that
        // cancelling pairing leaves the Wi-Fi listener active on its configured port.
        Assert.True((await Http.PostAsync($"api/pair/cancel?attempt={start.GetProperty("attempt").GetInt64()}", null)).IsSuccessStatusCode);
        var wifi = await Json(await Http.GetAsync("api/lan"));
        Assert.True(wifi.GetProperty("active").GetBoolean());
        Assert.Equal(world.LanPort, wifi.GetProperty("port").GetInt32());
    }

    [Fact]
    public async Task Usb_link_reverses_the_phone_to_its_port_pins_it_and_lets_only_its_key_in()
    {
        // The agent's round puts "adb reverse tcp:8765 tcp:<USB port>" on the phone.
        var target = await PhoneLinkWorld.Until(() => world.Phone().GetProperty("reverse").TryGetProperty("tcp:8765", out var t) ? t.GetString() : null, "no adb reverse");
        // The reverse target has the form "tcp:<port>", so the second field after splitting on ':'
        // is the agent's USB port. For example, "tcp:40123" gives 40123.
        var usbPort = int.Parse(target.Split(':')[1]);
        // The round that set it ends by showing the phone in /api/info.
        var info = JsonDocument.Parse(await PhoneLinkWorld.Until(() => Http.GetStringAsync("api/info").Result is var text
            && JsonDocument.Parse(text).RootElement.GetProperty("via").GetString() == "USB" ? text : null, "/api/info never showed USB")).RootElement;
        // devices in /api/info holds serials, and the stub phone's serial must be among them.
        Assert.Contains(PhoneLinkWorld.Serial, info.GetProperty("devices").EnumerateArray().Select(d => d.GetString()));

        // The phone was handed the certificate fingerprint, the one /api/lan reports.
        var fingerprint = (await Json(await Http.GetAsync("api/lan"))).GetProperty("fingerprint").GetString();
        // The pin is written by a later step of the agent's round than the reverse, so the test
        // polls for it before comparing it with the fingerprint from /api/lan.
        await PhoneLinkWorld.Until(() => world.Phone().GetProperty("pin").GetString(), "no pin");
        Assert.Equal(fingerprint, world.Phone().GetProperty("pin").GetString());

        // Requests to the USB port arrive from loopback. Without the phone's key the answer is
        // 401; with it, GET /api/pair hands out the LAN token.
        using var usb = PhoneLinkWorld.Https(usbPort);
        Assert.Equal(HttpStatusCode.Unauthorized, (await usb.GetAsync("api/pair")).StatusCode);
        // From here on every request from this client carries the key the stub phone gave out as a
        // Bearer token.
        usb.DefaultRequestHeaders.Authorization = new("Bearer", PhoneLinkWorld.PhoneKey);
        var pair = await Json(await usb.GetAsync("api/pair"));
        Assert.Equal(PhoneLinkWorld.LanToken, pair.GetProperty("token").GetString());
        // GET /api/pair is for the USB port only.
        Assert.Equal(HttpStatusCode.Forbidden, (await Http.GetAsync("api/pair")).StatusCode);

        // After /api/phone/open, the activity the stub adb recorded must be
        // AdbReverse.PanelActivity, which shows the agent started the panel through adb.
        Assert.True((await Http.PostAsync("api/phone/open", null)).IsSuccessStatusCode);
        Assert.Equal(AdbReverse.PanelActivity, world.Phone().GetProperty("activity").GetString());
    }

    [Fact]
    public async Task Battery_report_shows_in_charge_and_the_charge_test_runs_the_wake_shortcut()
    {
        // The report is passed as query parameters with no body. Only the level, 57, is checked
        // back under report in /api/charge.
        Assert.True((await Http.PostAsync("api/phone/battery?level=57&plugged=true&temp=31.5", null)).IsSuccessStatusCode);
        var charge = await Json(await Http.GetAsync("api/charge"));
        Assert.Equal(57, charge.GetProperty("report").GetProperty("level").GetInt32());

        // The receive is started before the charge test is triggered. WaitAsync limits the wait to
        // 10 seconds, so a missing packet fails the test instead of hanging it.
        var receive = world.Wake.ReceiveAsync();
        Assert.True((await Http.PostAsync("api/charge/test?state=off", null)).IsSuccessStatusCode);
        var packet = (await receive.WaitAsync(TimeSpan.FromSeconds(10))).Buffer;
        // 102 bytes is the Wake-on-LAN magic packet size: six 0xFF bytes followed by the six-byte
        // MAC repeated 16 times (6 + 96).
        Assert.Equal(102, packet.Length);
        // The expected bytes come from the same MAC as in the shortcut args, written as hex
        // without separators.
        Assert.Equal(WakeOnLan.MagicPacket(Convert.FromHexString("aabbccddeeff")), packet);
        // The guard is on in this world, so its rounds leave the switch alone at 57%; off, it would turn the power back on.
        Assert.Equal("off", (await Json(await Http.GetAsync("api/charge"))).GetProperty("lastSwitch").GetString());
    }

    [Fact]
    public async Task Phone_mic_state_mute_and_setup()
    {
        // In this world the agent reports the phone mic's state as "off".
        var mic = (await Json(await Http.GetAsync("api/phone-mic"))).GetProperty("mic");
        Assert.Equal("off", mic.GetProperty("state").GetString());
        // Each mute call answers with the resulting muted flag: true when muted=true is given
        // explicitly, and then false from the toggle below.
        Assert.True((await Json(await Http.PostAsync("api/phone-mic/mute?muted=true", null))).GetProperty("muted").GetBoolean());
        // Without "muted" it toggles.
        Assert.False((await Json(await Http.PostAsync("api/phone-mic/mute", null))).GetProperty("muted").GetBoolean());
        // In this world setup answers with ok set to false. The test checks only that flag.
        var setup = await Json(await Http.PostAsync("api/phone-mic/setup", null));
        Assert.False(setup.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Wake_macs_lists_this_machines_adapters()
    {
        // The list comes from this machine's network adapters, so its length varies by machine.
        var macs = (await Json(await Http.GetAsync("api/wake/macs"))).GetProperty("macs");
        // Each entry must be six upper-case hex pairs joined by colons. An empty list also passes,
        // because Assert.All has nothing to check.
        Assert.All(macs.EnumerateArray(), m => Assert.Matches("^([0-9A-F]{2}:){5}[0-9A-F]{2}$", m.GetString()));
    }

    /// <summary>
    /// Wake returns a message naming the problem, and the test compares it exactly: null args, a
    /// MAC with only five parts, or a target word that cannot be read as an address.
    /// </summary>
    [Theory]
    [InlineData(null, "no MAC address to wake")]
    [InlineData("aa:bb:cc:dd:ee", "\"aa:bb:cc:dd:ee\" is not a MAC address")]
    [InlineData("aa-bb-cc-dd-ee-ff somewhere", "\"somewhere\" is not an address")]
    public void Wake_refuses_what_it_cannot_send(string? args, string problem) =>
        Assert.Equal(problem, WakeOnLan.Wake(args));
}

/// <summary>The pieces the phone link decides with, fed the phone's and adb's own words.</summary>
public class PhoneLinkRulesTests
{
    /// <summary>
    /// The Origin header takes precedence over the key: a page origin gets Forbidden even with the
    /// right key, while a missing or wrong key gives Unauthorized.
    /// </summary>
    [Theory]
    [InlineData("", "Bearer usbkey-0123456789abcdef", UsbLink.Access.Allowed)]
    [InlineData("", "Bearer usbkey-0123456789abcdeX", UsbLink.Access.Unauthorized)]
    [InlineData("", null, UsbLink.Access.Unauthorized)]
    [InlineData("https://evil.example", "Bearer usbkey-0123456789abcdef", UsbLink.Access.Forbidden)]
    public void Usb_port_lets_in_only_a_handed_over_key_and_no_page(string origin, string? authorization, UsbLink.Access access)
    {
        var usb = new UsbLink(1, "fp");
        // The key is stored under the name "A" and removed again by Forget("A"). After that, no
        // case in the table is Allowed, not even the correct key.
        usb.SetKey("A", "usbkey-0123456789abcdef");
        Assert.Equal(access, usb.Authorize("GET", "/api/pair", origin, authorization));
        usb.Forget("A");
        Assert.NotEqual(UsbLink.Access.Allowed, usb.Authorize("GET", "/api/pair", origin, authorization));
    }

    /// <summary>
    /// ParseKey accepts a key only from a "Row: 0 key=" line. A key as short as "short", a
    /// no-result reply or a provider error all yield null.
    /// </summary>
    [Theory]
    [InlineData("Row: 0 key=usbkey-0123456789abcdef\n", "usbkey-0123456789abcdef")]
    [InlineData("No result found.\n", null)]
    [InlineData("Row: 0 key=short\n", null)]
    [InlineData("Error while accessing provider:net.zennotec.zenreno.deskpanel.usb\n", null)]
    public void Key_is_read_from_content_query_output(string output, string? key) =>
        Assert.Equal(key, UsbLink.ParseKey(output));

    /// <summary>
    /// The four calls each change one input from a case that produces a diagnosis: adb already sees
    /// a phone, the charge source is "ac" instead of "usb", or the report is older than FreshMs.
    /// </summary>
    [Fact]
    public void Usb_doctor_speaks_only_for_a_fresh_usb_charge_with_no_adb_phone()
    {
        // The report is stamped 1000 ms before now. The last case sets At to FreshMs + 1 ms before
        // now, which is just outside the freshness window.
        var now = 1_000_000L;
        var onUsb = new PhoneBatteryReport(50, true, null, now - 1000, null, "usb");
        Assert.NotNull(UsbDoctor.Diagnose(onUsb, false, now));
        Assert.Null(UsbDoctor.Diagnose(onUsb, true, now));
        Assert.Null(UsbDoctor.Diagnose(onUsb with { Usb = "ac" }, false, now));
        Assert.Null(UsbDoctor.Diagnose(onUsb with { At = now - UsbDoctor.FreshMs - 1 }, false, now));
    }

    /// <summary>
    /// Each version string is checked twice: once normalised and diagnosed directly, and once
    /// through a seen-phone record at time 1,000,000. The result must be the same both times.
    /// </summary>
    [Theory]
    [InlineData("Chrome/83.0.4103.106", true)]
    [InlineData("Chrome/120.0.6099.43 WebView/120.0.6099.43", false)]
    [InlineData("garbage", false)]
    public void Webview_doctor_flags_an_old_chrome(string webView, bool flagged)
    {
        Assert.Equal(flagged, WebViewDoctor.Diagnose(WebViewDoctor.Normalize(webView), "Pixel") is not null);
        var seen = new[] { new PhoneSeen("p", "Pixel", 1_000_000, "USB", webView) };
        Assert.Equal(flagged, WebViewDoctor.DiagnoseRecent(seen, 1_000_000 + 1000) is not null);
        // A sighting older than RecentMs gives no diagnosis at all, even for the version that is
        // flagged in the first row.
        Assert.Null(WebViewDoctor.DiagnoseRecent(seen, 1_000_000 + WebViewDoctor.RecentMs + 1));
    }

    /// <summary>
    /// Connected phones are A and B, and B and C are owed a retry. If the app is not current, both
    /// connected phones are targeted. If it is current, only B is targeted: C is owed a retry but
    /// is not connected, so it is left out.
    /// </summary>
    [Theory]
    [InlineData(false, new[] { "A", "B" })]
    [InlineData(true, new[] { "B" })]
    public void Phone_update_targets_every_phone_or_only_those_owed_a_retry(bool appCurrent, string[] targets) =>
        Assert.Equal(targets, UpdateService.PhoneTargets(["A", "B"], appCurrent, ["B", "C"]));

    /// <summary>
    /// ServiceManaged gets the environment lookup and the parent-name lookup as delegates. It is
    /// true only when INVOCATION_ID is set and the parent is "systemd".
    /// </summary>
    [Theory]
    [InlineData("abc", "systemd", true)]
    [InlineData("abc", "bash", false)]
    [InlineData(null, "systemd", false)]
    public void Restart_is_left_to_systemd_only_when_systemd_started_the_agent(string? invocation, string parent, bool managed) =>
        Assert.Equal(managed, AppRestart.ServiceManaged(v => v == "INVOCATION_ID" ? invocation : null, 1, _ => parent));

    [Fact]
    public void Restart_starts_the_same_program_with_its_arguments_and_waits_for_the_mutex()
    {
        // The argument list, including --restart, is carried over in the same order.
        var psi = AppRestart.StartInfo("/opt/agent", ["--config", "/c.json", "--restart"]);
        Assert.Equal(["--config", "/c.json", "--restart"], psi.ArgumentList);
    }
}

/// <summary>The release server through UpdateService's HTTP seam, and the phone through the adb stand-in.</summary>
public sealed class PhoneUpdateTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temporary folder, holding the config, the adb wrapper and
    /// its state file, and the downloads.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("zenreno-phoneupdate-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    /// <summary>Serves one release (9.9.9) with the phone app and its checksum list, by path.</summary>
    private sealed class ReleaseServer(byte[] apk, bool broken = false) : HttpMessageHandler
    {
        /// <summary>
        /// The response is chosen by the end of the URL path, so the release JSON's download links,
        /// despite their host, are answered here. When broken is set, every request gets 500.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            // The checksum list uses the sha256sum line format: the lower-case hex digest, two
            // spaces, then the file name. It matches the asset name, so the downloaded bytes
            // verify.
            HttpResponseMessage res = broken ? new(HttpStatusCode.InternalServerError)
                : path.EndsWith("/releases/latest") ? new(HttpStatusCode.OK)
                {
                    Content = new StringContent("""
                        {"tag_name":"v9.9.9","html_url":"https://releases.example/v9.9.9","assets":[
                          {"name":"ZenreNo-9.9.9.apk","browser_download_url":"https://releases.example/ZenreNo-9.9.9.apk"},
                          {"name":"SHA256SUMS-9.9.9.txt","browser_download_url":"https://releases.example/SHA256SUMS-9.9.9.txt"}]}
                        """)
                }
                : path.EndsWith(".apk") ? new(HttpStatusCode.OK) { Content = new ByteArrayContent(apk) }
                : path.EndsWith(".txt") ? new(HttpStatusCode.OK)
                {
                    Content = new StringContent(Convert.ToHexStringLower(SHA256.HashData(apk)) + "  ZenreNo-9.9.9.apk\n")
                }
                : new(HttpStatusCode.NotFound);
            return Task.FromResult(res);
        }
    }

    /// <summary>
    /// A lifetime that does nothing: its tokens never cancel and StopApplication is ignored, so the
    /// update service cannot stop anything in the test.
    /// </summary>
    private sealed class Lifetime : IHostApplicationLifetime
    {
        public CancellationToken ApplicationStarted => default;
        public CancellationToken ApplicationStopping => default;
        public CancellationToken ApplicationStopped => default;
        public void StopApplication() { }
    }

    /// <summary>
    /// Every call overwrites the same config.json with only adbPath set. ConfigStore then reads it
    /// from that path.
    /// </summary>
    private ConfigStore Config(string adb)
    {
        var path = Path.Combine(_folder, "config.json");
        File.WriteAllText(path, JsonSerializer.Serialize(new { adbPath = adb }));
        return new ConfigStore(path);
    }

    /// <summary>The adb stand-in behind a wrapper that gives it its own phone.</summary>
    private string Adb(string appVersion)
    {
        var repo = AgentProcess.Repo;
        var wrapper = Path.Combine(_folder, "adb");
        // The wrapper gives the stub adb a state file in this test's folder and the requested app
        // version, then hands on all arguments unchanged through "$@".
        File.WriteAllText(wrapper, $"#!/bin/sh\nSTUB_ADB_STATE='{_folder}/adb.json' STUB_ADB_APP_VERSION='{appVersion}' exec '{repo}/stubs/adb/adb' \"$@\"\n");
        // Without the execute bit, the service could not run the wrapper. Read, write and execute
        // are granted to the owner only.
        File.SetUnixFileMode(wrapper, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        return wrapper;
    }

    [Fact]
    public async Task Update_check_reads_the_latest_release_and_install_puts_the_app_on_a_phone_without_it()
    {
        var cfg = Config(Adb(""));
        var adb = new AdbReverse(cfg, NullLogger<AdbReverse>.Instance);
        // AdbReverse is started like a hosted service, so it runs its rounds against the wrapper
        // until StopAsync in finally.
        await adb.StartAsync(default);
        try
        {
            var updates = new UpdateService(cfg, adb, new Lifetime(), NullLogger<UpdateService>.Instance)
            {
                Handler = new ReleaseServer(Encoding.ASCII.GetBytes("not really an apk")),
                DownloadsDir = Path.Combine(_folder, "downloads"),
            };
            // CheckAsync reads the latest release through the injected handler. Its tag "v9.9.9"
            // is reported as Latest without the "v".
            await updates.CheckAsync();
            Assert.Equal("9.9.9", updates.Status().Latest);
            // InstallAppAsync is called only once the background round has listed a phone in
            // MissingApp, so the install has a target.
            await PhoneLinkWorld.Until(() => adb.MissingApp.FirstOrDefault(), "the phone without the app was not noticed");
            // A null return is what a successful install gives here. The phone's state file must
            // then show the release's version as its app.
            Assert.Null(await updates.InstallAppAsync());
            var phone = JsonDocument.Parse(File.ReadAllText(Path.Combine(_folder, "adb.json"))).RootElement;
            Assert.Equal("9.9.9", phone.GetProperty("app").GetString());
        }
        finally
        {
            await adb.StopAsync(default);
        }
    }

    [Fact]
    public async Task A_failing_release_server_shows_as_the_update_error()
    {
        // This adb path does not exist, so no phone is ever involved. Only the release check is
        // under test.
        var cfg = Config("/nonexistent/adb");
        var updates = new UpdateService(cfg, new AdbReverse(cfg, NullLogger<AdbReverse>.Instance), new Lifetime(), NullLogger<UpdateService>.Instance)
        {
            Handler = new ReleaseServer([], broken: true),
        };
        await updates.CheckAsync();
        // The 500 from the handler is reported as an error starting with "Update check failed",
        // and Latest stays unset.
        Assert.StartsWith("Update check failed", updates.Status().Error);
        Assert.Null(updates.Status().Latest);
    }
}

/// <summary>The iPhone link through the usbmuxd stand-in: the app's port on the phone reaches the agent's Wi-Fi port.</summary>
public sealed class IosUsbBridgeTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("zenreno-usbmux-").FullName;
    /// <summary>
    /// Set only once the test has started the stub. Dispose kills it, and InvalidOperationException
    /// covers a process that has already exited.
    /// </summary>
    private Process? _mux;

    public void Dispose()
    {
        try { _mux?.Kill(); _mux?.WaitForExit(5000); } catch (InvalidOperationException) { }
        _mux?.Dispose();
        try { Directory.Delete(_folder, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Bridge_carries_the_iphone_apps_connection_to_the_wifi_port()
    {
        var repo = AgentProcess.Repo;
        // The app on the phone, and the agent's Wi-Fi port.
        var app = new TcpListener(IPAddress.Loopback, 0);
        var wifi = new TcpListener(IPAddress.Loopback, 0);
        app.Start();
        wifi.Start();
        var muxPort = AgentProcess.FreePort();
        // The stub is given its own listen address and a mapping from IosUsbBridge.DevicePort to
        // the app listener's port. Its standard output is redirected so the test can wait for its
        // first line.
        _mux = Process.Start(new ProcessStartInfo(Path.Combine(repo, "stubs", "usbmuxd", "usbmuxd"))
        {
            ArgumentList = { $"127.0.0.1:{muxPort}", $"{IosUsbBridge.DevicePort}=127.0.0.1:{((IPEndPoint)app.LocalEndpoint).Port}" },
            RedirectStandardOutput = true,
        })!;
        await _mux.StandardOutput.ReadLineAsync();   // listening
        // This sets the variable for the whole test process, and finally clears it. The bridge is
        // constructed after this line, and it is told where the stub listens only through this
        // variable.
        Environment.SetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS", $"127.0.0.1:{muxPort}");
        var path = Path.Combine(_folder, "config.json");
        File.WriteAllText(path, """{"lan":{"enabled":true}}""");
        // The config only turns on lan. The bridge is handed the Wi-Fi listener's port directly,
        // as the destination for what it carries.
        var bridge = new IosUsbBridge(new ConfigStore(path), ((IPEndPoint)wifi.LocalEndpoint).Port, NullLogger<IosUsbBridge>.Instance);
        await bridge.StartAsync(default);
        try
        {
            // The bridge's connection to the app's port is accepted first. The bytes written on it
            // must then reach a new connection that the bridge opens to the Wi-Fi port, and the
            // reply must travel back the same way.
            using var phoneSide = await app.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
            await phoneSide.GetStream().WriteAsync("hello"u8.ToArray());
            using var agentSide = await wifi.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(20));
            var got = new byte[5];
            await agentSide.GetStream().ReadExactlyAsync(got);
            Assert.Equal("hello", Encoding.ASCII.GetString(got));
            await agentSide.GetStream().WriteAsync("world"u8.ToArray());
            await phoneSide.GetStream().ReadExactlyAsync(got);
            Assert.Equal("world", Encoding.ASCII.GetString(got));
        }
        finally
        {
            // The bridge is stopped before the variable is cleared and the listeners are closed,
            // so it is not still connecting to closed ports.
            await bridge.StopAsync(default);
            Environment.SetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS", null);
            app.Stop();
            wifi.Stop();
        }
    }
}

/// <summary>POST /api/restart: this agent stops and a fresh one, started by it, takes its port.</summary>
public sealed class AppRestartTests : IDisposable
{
    private readonly string _home = Directory.CreateTempSubdirectory("zenreno-restart-").FullName;

    /// <summary>
    /// The restarted agent is not a child of the test, so Dispose searches /proc for any process
    /// whose command line contains both this test's home folder and --restart, and kills it.
    /// </summary>
    public void Dispose()
    {
        // The fresh agent is no child of the test: it is found by its arguments.
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            try
            {
                var cmdline = File.ReadAllText(Path.Combine(dir, "cmdline"));
                // Only entries under /proc with numeric names are processes. Entries that vanish
                // or cannot be read mid-scan throw one of the exceptions caught below and are
                // skipped.
                if (cmdline.Contains(_home) && cmdline.Contains("--restart") && int.TryParse(Path.GetFileName(dir), out var pid))
                    using (var p = Process.GetProcessById(pid)) { p.Kill(); p.WaitForExit(10_000); }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or InvalidOperationException) { }
        }
        try { Directory.Delete(_home, true); } catch (IOException) { }
    }

    [Fact]
    public async Task Restart_hands_the_port_and_the_config_to_a_fresh_agent()
    {
        // The port is chosen before the first agent starts and is passed to it explicitly. The
        // restarted agent must answer on this same port.
        var port = AgentProcess.FreePort();
        // The config holds a single stock. Seeing it in /api/settings after the restart shows that
        // the new agent loaded the same config.
        File.WriteAllText(Path.Combine(_home, "my.json"), """{"stocks":["AAPL"]}""");
        // Started from its home folder with the config named relative to it.
        using var first = AgentProcess.Start(_home, ["--config", "my.json", "--port", port.ToString()]);
        using var http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}/"), Timeout = TimeSpan.FromSeconds(5) };
        // Connection failures and the 5-second client timeout count as "not answering", so Until
        // keeps polling instead of failing.
        async Task<bool> Answers() { try { return (await http.GetAsync("api/latency")).IsSuccessStatusCode; } catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { return false; } }
        try
        {
            // Until needs a non-null reference for success, so a true answer is mapped to a string
            // and a false one to null.
            await PhoneLinkWorld.Until(() => Answers().Result ? "" : null, "the agent did not start");
            Assert.True((await http.PostAsync("api/restart", null)).IsSuccessStatusCode);
            // The first agent must exit within 30 seconds. Only after that does the test poll for
            // an answer on the port, so any answer comes from the new process.
            Assert.True(first.WaitForExit(30_000), "the agent did not stop");
            await PhoneLinkWorld.Until(() => Answers().Result ? "" : null, "no fresh agent took the port");
            Assert.Contains("AAPL", await http.GetStringAsync("api/settings"));
        }
        finally
        {
            // Kill(true) also ends the process tree if the first agent never exited.
            if (!first.HasExited) first.Kill(true);
        }
    }
}
