using System.Text.Json;
using Microsoft.Extensions.Hosting;
namespace ZenreNo.Agent;

public sealed partial class SessionMonitor : BackgroundService
{
    private sealed partial record PiDetails(
        string Id, string Cwd, string Provider, string Model, string Effort,
        bool HasUsage, bool TokensComplete, long Input, long Output, long CacheRead,
        long CacheWrite, long Reasoning, long LastInputTokens, bool TurnOpen,
        bool TurnClosed, string? Outcome, long? TurnStartedAt, long? LastActivityAt,
        string? LastTool, string? Title, long ReadOffset);

    /// <summary>
    /// Header of one transcript entry; Role and Timestamp are null when the entry doesn't carry
    /// them.
    /// </summary>
    private sealed record PiRecordHead(string Type, string? Role, long? Timestamp);

    /// <summary>
    /// Value equality: sources with the same Tool and SessionsRoot compare equal.
    /// </summary>
    internal readonly record struct PiSource(string Tool, string SessionsRoot);
}
