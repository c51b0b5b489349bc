using System;
using System.Linq;

namespace ZenreNo.Agent;

/// <summary>An agent's loopback port and everything derived from it.</summary>
public sealed record AgentEndpoint(int Port = 8765)
{
    /// <summary>The settings UI, served on loopback only.</summary>
    public string SettingsUrl => $"http://127.0.0.1:{Port}/";

    /// <summary>
    /// Single-instance token in the session-local namespace; the default port keeps the unsuffixed name.
    /// </summary>
    public string MutexName => Port == 8765 ? @"Local\ZenreNo.Agent" : $@"Local\ZenreNo.Agent.{Port}";

    /// <summary>
    /// Reads an optional --port argument; throws when it is repeated, missing its value or out of range.
    /// </summary>
    public static AgentEndpoint FromArgs(string[] args)
    {
        // Every --port index is collected so that a repeated flag is rejected instead of one
        // silently winning.
        int[] portFlags = args.Select((arg, i) => (arg, i)).Where(x => x.arg == "--port").Select(x => x.i).ToArray();
        if (portFlags.Length == 0) return new();
        int flagAt = portFlags[0];
        // A trailing --port with no value fails here. Both 1024 and 65535 are accepted.
        if (portFlags.Length != 1 || flagAt + 1 >= args.Length || !int.TryParse(args[flagAt + 1], out int port) || port < 1024 || port > 65535)
            throw new ArgumentException("--port requires one integer between 1024 and 65535");
        return new(port);
    }
}
