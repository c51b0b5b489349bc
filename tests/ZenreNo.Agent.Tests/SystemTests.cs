/*
 * Tests the agent's system endpoints (figures, processes, apps, batteries, network adapters and
 * Docker) and the parsing rules beneath them. DockerStub runs a python3 Docker Engine stub on a
 * unix socket, seeded with a container list. SystemAgent is an xUnit class fixture shared by all
 * SystemTests: it starts one AgentProcess pointed at that socket through DOCKER_HOST and writes
 * two desktop launchers into its home. Because the agent samples in the background, tests poll
 * with Until, and tests that need a process of their own copy /bin/sleep under a unique name. The
 * nested Rules class calls the monitor and parser classes directly on files in a temp folder.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging.Abstractions;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

/// <summary>The Docker Engine stand-in (stubs/docker) on a unix socket in a temp folder, keeping a running "web"
/// and a stopped "db" container.</summary>
public sealed class DockerStub : IDisposable
{
    /// <summary>
    /// The stub process, killed in Dispose.
    /// </summary>
    readonly Process _process;
    public string Dir { get; } = Directory.CreateTempSubdirectory("zenreno-docker-").FullName;
    public string Host => "unix://" + Path.Combine(Dir, "docker.sock");

    public DockerStub()
    {
        // The seed list: web is running and db has exited. The Docker tests start from this state.
        var containers = Path.Combine(Dir, "containers.json");
        File.WriteAllText(containers, """
            [{"Id":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa","Names":["/web"],"Image":"nginx","State":"running"},
             {"Id":"bbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbbb","Names":["/db"],"Image":"postgres","State":"exited"}]
            """);
        // UseShellExecute must be false for standard output to be redirected.
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in new[] { Path.Combine(AgentProcess.Repo, "stubs", "docker", "docker_engine.py"),
                     "--socket", Path.Combine(Dir, "docker.sock"), "--containers", containers })
            psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        // Reading this line blocks the constructor until the stub prints "ready", so the socket
        // can be used once construction returns.
        Assert.Equal("ready", _process.StandardOutput.ReadLine());
    }

    public void Dispose()
    {
        // Kill throws InvalidOperationException if the stub has already exited, and leftover files
        // are allowed to keep the folder. Neither stops Dispose.
        try { _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
        _process.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}

/// <summary>One agent whose layout allows killing processes, controlling containers and opening apps, its Docker
/// pointed at the stand-in through DOCKER_HOST. Its launchers are written before any request reads them: one names
/// the zrmarker program with an icon, one opens by touching a file.</summary>
public sealed class SystemAgent : IDisposable
{
    public DockerStub Docker { get; } = new();
    public AgentProcess Agent { get; }

    public SystemAgent()
    {
        // One agent serves every test in SystemTests. Its config allows killing processes and,
        // since the docker widget has no options, allows container control too.
        Agent = new AgentProcess("""
            {"pages":[{"id":"p","widgets":[
              {"type":"processes","options":{"allowKill":true}},{"type":"docker"},{"type":"apps"}]}]}
            """, env: new Dictionary<string, string> { ["DOCKER_HOST"] = Docker.Host });
        // Launchers go into the applications folder under the agent's home, where the apps tests
        // expect the agent to find them.
        var apps = Path.Combine(Agent.Home, ".local", "share", "applications");
        Directory.CreateDirectory(apps);
        File.WriteAllBytes(Icon, [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3]);
        // Exec names zrmarker, the name a test later gives its sleep copy, so the process list can
        // attach this launcher's title and icon to that process.
        File.WriteAllText(Path.Combine(apps, "zrmarker.desktop"), $"[Desktop Entry]\nType=Application\nName=Marker App\nExec=zrmarker\nIcon={Icon}\n");
        // Opening this launcher runs touch, so the Opened file appearing shows the agent really
        // launched it.
        File.WriteAllText(Path.Combine(apps, "zrapp.desktop"), $"[Desktop Entry]\nType=Application\nName=Zr Opener\nExec=touch {Opened}\nIcon={Icon}\n");
    }

    public string Icon => Path.Combine(Agent.Home, "marker.png");
    public string Opened => Path.Combine(Agent.Home, "opened");

    public void Dispose()
    {
        // The agent is disposed before the Docker stub it points at.
        Agent.Dispose();
        Docker.Dispose();
    }
}

/// <summary>The computer's own state: system figures, processes, apps, batteries, screen lock and Docker.</summary>
public sealed class SystemTests(SystemAgent fixture) : IClassFixture<SystemAgent>, IDisposable
{
    /// <summary>
    /// Per-test folder for the sleep copies, removed in Dispose.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("zenreno-system-").FullName;
    HttpClient Http => fixture.Agent.Http;

    public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

    /// <summary>The body as JSON; an empty body (a null answer) reads as undefined.</summary>
    static JsonElement Json(HttpResponseMessage res)
        => res.Content.ReadAsStringAsync().Result is { Length: > 0 } text ? JsonDocument.Parse(text).RootElement.Clone() : default;

    /// <summary>The answer once it passes the check; the agent samples every second or two.</summary>
    async Task<JsonElement> Until(string url, Func<JsonElement, bool> ok)
    {
        // Makes up to 51 requests 200 ms apart, about ten seconds. The last answer is returned
        // even when it fails the check, so the caller's assertion reports what was seen.
        for (var i = 0; ; i++, await Task.Delay(200))
        {
            var answer = Json(await Http.GetAsync(url));
            if (ok(answer) || i == 50) return answer;
        }
    }

    /// <summary>A copy of sleep under its own name, so the process table shows a program only this test runs.</summary>
    Process Sleeper(string name)
    {
        var exe = Path.Combine(_dir, name);
        // Each test uses its own name, because File.Copy fails if that name already exists in the
        // folder.
        File.Copy("/bin/sleep", exe);
        File.SetUnixFileMode(exe, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        // Runs for 60 seconds, long enough for the test, and the tests kill it in finally.
        return Process.Start(exe, "60");
    }

    [Fact]
    public async Task The_state_stream_carries_the_system_figures_in_sequence()
    {
        // Waits until the agent has taken a first sample and pc is an object.
        var pc = (await Until("api/state", s => s.GetProperty("pc").ValueKind == JsonValueKind.Object)).GetProperty("pc");
        Assert.True(pc.GetProperty("memTotal").GetDouble() > 0);
        Assert.InRange(pc.GetProperty("cpu").GetDouble(), 0, 100);
        // After 1.5 seconds seq must have grown while runId stays the same, which shows one run
        // kept sampling.
        await Task.Delay(1500);
        var later = Json(await Http.GetAsync("api/state")).GetProperty("pc");
        Assert.True(later.GetProperty("seq").GetInt64() > pc.GetProperty("seq").GetInt64());
        Assert.Equal(pc.GetProperty("runId").GetString(), later.GetProperty("runId").GetString());
    }

    [Fact]
    public async Task Procs_lists_the_top_groups_and_the_icon_of_a_program_with_a_launcher()
    {
        using var sleeper = Sleeper("zrmarker");
        try
        {
            // top=200 leaves room for the marker among the busiest groups.
            var procs = await Until("api/procs?top=200", p => p.GetProperty("groups").EnumerateArray()
                .Any(g => g.GetProperty("name").GetString() == "zrmarker"));
            var groups = procs.GetProperty("groups").EnumerateArray().ToList();
            // total counts all groups, so it is never smaller than the number returned.
            Assert.True(procs.GetProperty("total").GetInt32() >= groups.Count);
            var marker = Assert.Single(groups, g => g.GetProperty("name").GetString() == "zrmarker");
            Assert.Equal("Marker App", marker.GetProperty("title").GetString());
            Assert.True(marker.GetProperty("hasIcon").GetBoolean());
            // The icon endpoint serves the launcher's icon file byte for byte.
            Assert.Equal(File.ReadAllBytes(fixture.Icon), await Http.GetByteArrayAsync("api/procs/icon?name=zrmarker"));
            // top=1 cuts the list to a single group.
            Assert.Single(Json(await Http.GetAsync("api/procs?top=1")).GetProperty("groups").EnumerateArray());
        }
        finally { sleeper.Kill(); }
    }

    [Fact]
    public async Task Procs_detail_lists_each_instance_of_a_program()
    {
        using var one = Sleeper("zrdetail");
        // A second process from the same copy, given 61 so the two instances can be told apart by
        // their arguments.
        using var two = Process.Start(Path.Combine(_dir, "zrdetail"), "61");
        try
        {
            var detail = await Until("api/procs/detail?name=zrdetail", d => d.ValueKind == JsonValueKind.Object
                && d.GetProperty("instances").GetArrayLength() == 2);
            var instances = detail.GetProperty("instances").EnumerateArray().ToList();
            // Both pid lists are sorted, so the order the instances are listed in does not matter.
            Assert.Equal(new[] { one.Id, two.Id }.Order(), instances.Select(i => i.GetProperty("pid").GetInt32()).Order());
            Assert.Contains(instances, i => i.GetProperty("args").GetString() == "61");
            Assert.False(detail.GetProperty("locked").GetBoolean());
        }
        finally { one.Kill(); two.Kill(); }
    }

    [Fact]
    public async Task Kill_ends_a_process_of_the_tests_own_when_the_settings_allow_it()
    {
        using var sleeper = Sleeper("zrkill");
        // The fixture's processes widget allows kill, so a pid owned by the test is ended.
        var res = await Http.PostAsync($"api/procs/kill?pid={sleeper.Id}", null);
        Assert.Equal(HttpStatusCode.OK, res.StatusCode);
        // killed counts the processes ended, here exactly one.
        Assert.Equal(1, Json(res).GetProperty("killed").GetInt32());
        Assert.True(sleeper.WaitForExit(5000));
    }

    [Fact]
    public async Task Kill_and_container_control_are_refused_when_the_settings_do_not_allow_them()
    {
        // This test starts its own Docker stub and agent so that both permissions can be turned
        // off without affecting the shared fixture.
        using var docker = new DockerStub();
        using var agent = new AgentProcess("""
            {"pages":[{"id":"p","widgets":[
              {"type":"processes","options":{"allowKill":false}},{"type":"docker","options":{"allowControl":false}}]}]}
            """, env: new Dictionary<string, string> { ["DOCKER_HOST"] = docker.Host });
        using var sleeper = Sleeper("zrkeep");
        try
        {
            Assert.Equal(HttpStatusCode.Forbidden, (await agent.Http.PostAsync($"api/procs/kill?pid={sleeper.Id}", null)).StatusCode);
            // The sleeper is still running half a second after the refused kill.
            Assert.False(sleeper.WaitForExit(500));
            Assert.False(Json(await agent.Http.GetAsync("api/docker")).GetProperty("control").GetBoolean());
            // Container control is refused with 400 while the listing reports control false.
            Assert.Equal(HttpStatusCode.BadRequest, (await agent.Http.PostAsync("api/docker/db/start", null)).StatusCode);
        }
        finally { sleeper.Kill(); }
    }

    [Fact]
    public async Task Apps_lists_a_launcher_serves_its_icon_and_opens_it()
    {
        var list = Json(await Http.GetAsync("api/apps"));
        // canOpen tells the client that this agent may launch apps.
        Assert.True(list.GetProperty("canOpen").GetBoolean());
        var id = list.GetProperty("apps").EnumerateArray()
            .Single(a => a.GetProperty("name").GetString() == "Zr Opener").GetProperty("id").GetString();
        Assert.Equal(File.ReadAllBytes(fixture.Icon), await Http.GetByteArrayAsync($"api/apps/icon?id={id}"));
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync($"api/apps/open?id={id}", null)).StatusCode);
        // The launch runs in the background, so the test polls up to 50 times, 100 ms apart (about
        // five seconds), for the touched file.
        for (var i = 0; i < 50 && !File.Exists(fixture.Opened); i++) await Task.Delay(100);
        Assert.True(File.Exists(fixture.Opened));
        // An unknown app id gets 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync("api/apps/open?id=nope", null)).StatusCode);
    }

    [Fact]
    public async Task Batteries_and_network_adapters_answer_with_this_computers_lists()
    {
        // This machine has no battery; the rules are in Power_supply_lists_the_computers_battery_and_the_devices_asked_for.
        Assert.Equal(JsonValueKind.Array, Json(await Http.GetAsync("api/batteries")).GetProperty("devices").ValueKind);
        var adapters = Json(await Http.GetAsync("api/network/adapters")).EnumerateArray().ToList();
        // The loopback adapter is left out of the list.
        Assert.DoesNotContain(adapters, a => a.GetProperty("name").GetString() == "lo");
    }

    [Fact]
    public async Task Docker_lists_the_containers_and_starts_stops_and_restarts_them()
    {
        var docker = Json(await Http.GetAsync("api/docker"));
        Assert.True(docker.GetProperty("control").GetBoolean());
        var snapshot = docker.GetProperty("snapshot");
        Assert.True(snapshot.GetProperty("available").GetBoolean());
        // The containers are listed in the stub's seed order, each with its state.
        Assert.Equal(["web:running", "db:exited"], snapshot.GetProperty("containers").EnumerateArray()
            .Select(c => c.GetProperty("name").GetString() + ":" + c.GetProperty("state").GetString()));

        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync("api/docker/db/start", null)).StatusCode);
        // The first 12 characters of web's id are accepted instead of its name.
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync("api/docker/aaaaaaaaaaaa/stop", null)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Http.PostAsync("api/docker/db/restart", null)).StatusCode);
        var after = Json(await Http.GetAsync("api/docker")).GetProperty("snapshot").GetProperty("containers");
        // After the three calls, db is running and web has exited, and db is now listed first.
        Assert.Equal(["db:running", "web:exited"], after.EnumerateArray()
            .Select(c => c.GetProperty("name").GetString() + ":" + c.GetProperty("state").GetString()));

        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync("api/docker/nosuch/start", null)).StatusCode);
        // An unknown container and an unknown action both get 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await Http.PostAsync("api/docker/db/remove", null)).StatusCode);
    }

    /// <summary>The rules under the jobs, on the classes themselves with files made in a temporary folder.</summary>
    public sealed class Rules : IDisposable
    {
        readonly string _dir = Directory.CreateTempSubdirectory("zenreno-system-").FullName;

        public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

        [Fact]
        public async Task Docker_out_of_reach_reads_as_unavailable_with_the_reason()
        {
            // DOCKER_HOST is saved and restored in finally, because the variable is process-wide.
            // It is pointed at a socket file that does not exist.
            var old = Environment.GetEnvironmentVariable("DOCKER_HOST");
            Environment.SetEnvironmentVariable("DOCKER_HOST", "unix://" + Path.Combine(_dir, "none.sock"));
            try
            {
                var snap = await new DockerMonitor(NullLogger<DockerMonitor>.Instance).SnapshotAsync(CancellationToken.None);
                Assert.False(snap.Available);
                Assert.Empty(snap.Containers);
                Assert.StartsWith("Docker is not reachable", snap.Error);
            }
            finally { Environment.SetEnvironmentVariable("DOCKER_HOST", old); }
        }

        [Fact]
        public void The_agent_itself_and_unknown_names_are_never_killed()
        {
            var procs = new ProcessMonitor(NullLogger<ProcessMonitor>.Instance);
            // The test process's own pid is refused outright: nothing is killed, nothing fails,
            // and the error says the process is protected.
            var self = procs.KillPid(Environment.ProcessId);
            Assert.Equal((0, 0), (self.Killed, self.Failed));
            Assert.Contains("protected", self.Error);
            // An unknown name kills nothing, and its detail is null.
            Assert.Equal(0, procs.Kill("zr-no-such-program").Killed);
            Assert.Null(procs.Detail("zr-no-such-program"));
        }

        [Theory]
        [InlineData(false, new[] { "Computer:81:computer:True" })]
        [InlineData(true, new[] { "Computer:81:computer:True", "CORSAIR SLIPSTREAM Mouse:40:mouse:False" })]
        public void Power_supply_lists_the_computers_battery_and_the_devices_asked_for(bool corsair, string[] expected)
        {
            void Supply(string name, params (string File, string Text)[] files)
            {
                Directory.CreateDirectory(Path.Combine(_dir, name));
                foreach (var (file, text) in files) File.WriteAllText(Path.Combine(_dir, name, file), text + "\n");
            }
            // The mains supply is never listed.
            Supply("AC", ("type", "Mains"), ("online", "1"));
            // No capacity file: the energy counters give the share.
            Supply("BAT0", ("type", "Battery"), ("status", "Charging"), ("energy_now", "40500000"), ("energy_full", "50000000"));
            // This device battery is listed in neither case.
            Supply("hidpp_battery_0", ("type", "Battery"), ("scope", "Device"), ("model_name", "MX Master 3"), ("capacity", "70"));
            Supply("corsair_1", ("type", "Battery"), ("scope", "Device"), ("model_name", "CORSAIR SLIPSTREAM Mouse"),
                ("capacity", "40"), ("status", "Discharging"));
            // Charging BAT0 reads as the computer at 81: 40500000 divided by 50000000 is 0.81. The
            // CORSAIR mouse is added only when corsair is true, at capacity 40, and its
            // Discharging status gives False.
            Assert.Equal(expected, BatteryMonitor.ReadPowerSupply(_dir, corsair)
                .Select(d => $"{d.Name}:{d.Level}:{d.Kind}:{d.Charging}"));
        }

        [Theory]
        [InlineData("0, 37, 61, 120.50, 250.00, 2048, 8192, 30, 1800, 7000", 37.0, 61.0, 2.0, 30.0)]
        [InlineData("1, [N/A], [N/A], [N/A], [N/A], 512, 4096, [N/A], [N/A], [N/A]", null, null, 0.5, null)]
        public void An_nvidia_smi_line_gives_the_card_with_unreported_figures_null(string line, double? usage, double? temp, double memUsed, double? fan)
        {
            // Maps GPU index 0 to its name. Index 1 in the second case has no entry, so its name
            // falls back to "NVIDIA GPU".
            var names = Gpus.ParseNvidiaNames("0, NVIDIA GeForce RTX 4080, 555.42\n");
            // Memory is read in MiB and reported in GiB, so 2048 gives 2.0 and 512 gives 0.5, and
            // a [N/A] field gives null.
            var (_, gpu) = Gpus.ParseNvidiaLine(line, names)!.Value;
            Assert.Equal<(double?, double?, double?, double?)>((usage, temp, memUsed, fan), (gpu.Usage, gpu.Temp, gpu.MemUsed, gpu.Fan));
            Assert.Equal(line.StartsWith('0') ? "NVIDIA GeForce RTX 4080" : "NVIDIA GPU", gpu.Name);
            // A line with too few fields gives null instead of a card.
            Assert.Null(Gpus.ParseNvidiaLine("0, 37, 61", names));
        }

        [Fact]
        public void Sysfs_lists_amd_and_intel_cards_and_compose_puts_the_dedicated_card_first()
        {
            void Card(string card, params (string File, string Text)[] files)
            {
                foreach (var (file, text) in files)
                {
                    var path = Path.Combine(_dir, "drm", card, file);
                    Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                    File.WriteAllText(path, text + "\n");
                }
            }
            // card0 is expected to read as the Intel card, card1 as the AMD one, and card2 is not
            // listed. The connector entry card1-DP-1 is not counted as a card.
            Card("card0", ("device/vendor", "0x8086"), ("device/device", "0x46a6"), ("gt_cur_freq_mhz", "1300"));
            Card("card1", ("device/vendor", "0x1002"), ("device/product_name", "Radeon RX 7900 XTX"), ("device/gpu_busy_percent", "12"),
                ("device/mem_info_vram_used", "2147483648"), ("device/mem_info_vram_total", "25769803776"),
                ("device/hwmon/hwmon3/temp1_input", "55000"), ("device/hwmon/hwmon3/power1_average", "45000000"),
                ("device/pp_dpm_sclk", "0: 500Mhz\n1: 2300Mhz *"));
            Card("card1-DP-1", ("status", "connected"));
            Card("card2", ("device/vendor", "0x10de"));
            Directory.CreateDirectory(Path.Combine(_dir, "proc"));
            // The Intel card has no VRAM files, so its memory comes from this meminfo total.
            File.WriteAllText(Path.Combine(_dir, "proc", "meminfo"), "MemTotal:       33554432 kB\n");

            // The pci.ids path does not exist, so names come from the files or from the vendor
            // fallback.
            var sysfs = Gpus.ReadSysfs(Path.Combine(_dir, "drm"), Path.Combine(_dir, "no-pci.ids"), Path.Combine(_dir, "proc"), null);
            Assert.Equal(["intel", "amd"], sysfs.Select(g => g.Vendor));
            var intel = sysfs[0];
            // 33554432 kB divided by 1024 twice is 32, so the integrated card reports 32.0 GiB.
            // Its clock comes from gt_cur_freq_mhz.
            Assert.Equal<(string, bool, double?, double?)>(("Intel GPU", true, 32.0, 1300.0), (intel.Name, intel.Integrated, intel.MemTotal, intel.ClockMhz));
            var amd = sysfs[1];
            // 2147483648 bytes is 2 GiB and 25769803776 is 24 GiB. 55000 is read as 55 degrees and
            // 45000000 as 45 watts. The clock is taken from the pp_dpm_sclk line marked with *,
            // giving 2300.
            Assert.Equal<(string, bool, double?, double?, double?, double?, double?, double?)>(("Radeon RX 7900 XTX", false, 12.0, 55.0, 45.0, 2.0, 24.0, 2300.0),
                (amd.Name, amd.Integrated, amd.Usage, amd.Temp, amd.Power, amd.MemUsed, amd.MemTotal, amd.ClockMhz));

            // An empty names map, so this card gets the fallback name.
            var nvidia = Gpus.ParseNvidiaLine("0, 5, 40, 20, 200, 1024, 8192, 0, 200, 400", new Dictionary<int, (string, string)>())!.Value.Info;
            // The same NVIDIA card seen by a later source is listed once.
            var nvidiaAgain = nvidia with { Name = "same card, second source" };
            // Compose skips the null source and puts the dedicated NVIDIA and AMD cards ahead of
            // the integrated Intel one.
            Assert.Equal([nvidia, amd, intel], Gpus.Compose([[nvidia], null, [nvidiaAgain], sysfs]));
        }

        [Theory]
        [InlineData("45.5 °C", "Temperature", "temp", 45.5)]
        [InlineData("12,3 W", "Power", "power", 12.3)]
        [InlineData("40 %", "Control", "fan", 40.0)]
        [InlineData("2048 MB", "SmallData", "mem", 2.0)]
        public void An_lhm_value_reads_as_its_kind_and_number(string text, string type, string kind, double value)
            => Assert.Equal((kind, value), Gpus.ParseLhmValue(text, type));

        [Theory]
        [InlineData("+-o Root  <class IORegistryEntry>\n    \"IOConsoleUsers\" = ({\"CGSSessionScreenIsLocked\"=Yes,\"kCGSSessionOnConsoleKey\"=Yes})", true)]
        [InlineData("+-o Root  <class IORegistryEntry>\n    \"IOConsoleUsers\" = ({\"kCGSSessionOnConsoleKey\"=Yes})", false)]
        [InlineData("", null)]
        public void The_mac_console_entry_tells_whether_the_session_is_locked(string ioreg, bool? locked)
            => Assert.Equal(locked, MacSessionLock.Parse(ioreg));
    }
}
