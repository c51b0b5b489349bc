/*
 * Runs real sh commands through ToolProcess and Sh to pin down their contract. RunAsync returns
 * the exit code, stdout and stderr separately, and writes the given text to the tool's stdin. A
 * timeout raises TimeoutException and ends the whole process tree, not just the top process. A
 * path that does not exist throws at start. Sh.Run returns output only after a zero exit, while
 * Sh.RunKeepingOutput returns it whatever the exit code.
 */
using System.Diagnostics;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

public class ToolProcessTests
{
    [Fact]
    public async Task RunAsync_gives_output_error_and_exit_code_and_feeds_stdin()
    {
        var psi = new ProcessStartInfo("sh") { ArgumentList = { "-c", "read x; echo \"got $x\"; echo oops >&2; exit 3" } };
        var r = await ToolProcess.RunAsync(psi, TimeSpan.FromSeconds(10), CancellationToken.None, "hello\n");
        Assert.Equal(3, r.ExitCode);
        Assert.Equal("got hello\n", r.Output);
        Assert.Equal("oops\n", r.Error);
    }

    [Fact]
    public async Task RunAsync_past_its_timeout_kills_the_tool_and_its_children()
    {
        var marker = Path.Combine(Path.GetTempPath(), "toolprocess-" + Guid.NewGuid().ToString("N"));
        // The background subshell would create the marker after 2 s. If only sh were killed at 300
        // ms, that orphaned subshell would still touch the file.
        var psi = new ProcessStartInfo("sh") { ArgumentList = { "-c", $"(sleep 2; touch {marker}) & sleep 30" } };
        var watch = Stopwatch.StartNew();
        await Assert.ThrowsAsync<TimeoutException>(() => ToolProcess.RunAsync(psi, TimeSpan.FromMilliseconds(300), CancellationToken.None));
        Assert.True(watch.Elapsed < TimeSpan.FromSeconds(10));
        // Waits past the subshell's 2 s delay, so a surviving child would have had time to create
        // the marker.
        await Task.Delay(2500);
        Assert.False(File.Exists(marker), "the child outlived the timeout");
    }

    [Fact]
    public async Task A_missing_tool_is_not_found_and_does_not_start()
    {
        Assert.Null(ToolProcess.Find("no-such-tool-zenreno"));
        Assert.NotNull(ToolProcess.Find("sh"));
        await Assert.ThrowsAsync<System.ComponentModel.Win32Exception>(() =>
            ToolProcess.RunAsync(new ProcessStartInfo("/nonexistent/tool"), TimeSpan.FromSeconds(5), CancellationToken.None));
    }

    [Fact]
    public void Sh_gives_output_only_for_a_clean_exit()
    {
        Assert.Equal("hi\n", Sh.Run("sh", "-c", "echo hi"));
        Assert.Null(Sh.Run("sh", "-c", "echo hi; exit 1"));
        Assert.Equal("hi\n", Sh.RunKeepingOutput("sh", "-c", "echo hi; exit 1"));
    }
}
