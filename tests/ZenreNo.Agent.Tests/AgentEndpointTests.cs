/*
 * Checks how AgentEndpoint.FromArgs reads the command line. No arguments give port 8765, and one
 * --port among other options sets the port and the settings address; a repeated --port, a --port
 * with no value, or a port such as 80 or 65536 throws ArgumentException.
 */
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

public class AgentEndpointTests
{
    [Fact]
    public void FromArgs_reads_one_port_in_range()
    {
        Assert.Equal(8765, AgentEndpoint.FromArgs([]).Port);
        var e = AgentEndpoint.FromArgs(["--config", "x.json", "--port", "9001"]);
        Assert.Equal(9001, e.Port);
        Assert.Equal("http://127.0.0.1:9001/", e.SettingsUrl);
        // A non-default port must also change the mutex name from the default endpoint's.
        Assert.NotEqual(new AgentEndpoint().MutexName, e.MutexName);
    }

    [Theory]
    [InlineData("--port", "9001", "--port", "9002")]
    [InlineData("--port", "80")]
    [InlineData("--port", "65536")]
    [InlineData("--port")]
    public void FromArgs_refuses_a_repeated_missing_or_out_of_range_port(params string[] args) =>
        Assert.Throws<ArgumentException>(() => AgentEndpoint.FromArgs(args));
}
