/*
 * Starts the agent as a separate process and checks how it behaves at start-up. It checks the
 * ready line and the config written with a generated token, and that a second start on the same
 * port exits while the first keeps answering. It also checks the default config written into an
 * empty home, and the --print-install-dir mode that writes the cleaned ignored-serials list.
 */
using System.Diagnostics;
using System.Net;
using System.Text;

namespace ZenreNo.Agent.Tests;

public class StartTests
{
    [Fact]
    public void The_agent_starts_logs_its_settings_page_and_a_second_start_leaves_it_running()
    {
        using var agent = new AgentProcess();
        // The log must name the loopback address with the chosen port.
        Assert.Contains($"ready on http://127.0.0.1:{agent.Port}", agent.Log);
        // The first start wrote the config it was pointed at, with the key it generated.
        Assert.Contains("\"token\"", File.ReadAllText(agent.ConfigPath));

        // This uses the same config and port as the running agent, and the second process has to
        // exit by itself within 30 seconds.
        var second = AgentProcess.Start(agent.Home, ["--config", agent.ConfigPath, "--port", agent.Port.ToString()]);
        Assert.True(second.WaitForExit(30_000), "the second start did not exit");
        // The first agent still answers after the second has exited.
        Assert.Equal(HttpStatusCode.OK, agent.Http.GetAsync("api/latency").Result.StatusCode);
    }

    [Fact]
    public void A_first_run_without_a_config_writes_the_default_one()
    {
        var home = Directory.CreateTempSubdirectory("zenreno-first-").FullName;
        var port = AgentProcess.FreePort();
        using var p = AgentProcess.Start(home, ["--port", port.ToString()]);
        try
        {
            var config = Path.Combine(home, ".config", "ZenreNo", "config.json");
            // Polls every 200 ms for up to 60 seconds, stopping early if the process exits. If the
            // file never appears, ReadAllText throws and the test fails.
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!File.Exists(config) && DateTime.UtcNow < until && !p.HasExited) Thread.Sleep(200);
            Assert.Contains("\"pages\"", File.ReadAllText(config));
        }
        finally { p.Kill(true); p.WaitForExit(); Directory.Delete(home, true); }
    }

    [Fact]
    public void Print_install_dir_writes_the_ignored_serials_first_and_a_missing_file_fails()
    {
        var home = Directory.CreateTempSubdirectory("zenreno-install-").FullName;
        try
        {
            Directory.CreateDirectory(Path.Combine(home, ".config", "ZenreNo"));
            // The list holds a duplicate, a padded entry and an entry with a space inside it.
            File.WriteAllText(Path.Combine(home, ".config", "ZenreNo", "config.json"), """{ "ignoredDeviceSerials": ["A1", " B2 ", "A1", "has space"] }""");
            var list = Path.Combine(home, "ignored.txt");
            var log = new StringBuilder();
            using (var p = AgentProcess.Start(home, ["--print-install-dir", "--write-ignored-usb", list], log: log))
            {
                Assert.True(p.WaitForExit(30_000));
                // The parameterless WaitForExit follows the timed one so that any asynchronous
                // output reading finishes before the log is checked.
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            // The written list is trimmed and deduplicated in first-seen order, and the entry
            // containing a space is dropped.
            Assert.Equal(["A1", "B2"], File.ReadAllLines(list));
            Assert.Contains(Path.Combine(home, ".local", "share", "ZenreNo", "app"), log.ToString());

            // With no file after --write-ignored-usb, the command exits with code 1.
            using var missing = AgentProcess.Start(home, ["--print-install-dir", "--write-ignored-usb"]);
            Assert.True(missing.WaitForExit(30_000));
            Assert.Equal(1, missing.ExitCode);
        }
        finally { Directory.Delete(home, true); }
    }
}
