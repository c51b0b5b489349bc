using Microsoft.Extensions.Hosting;

namespace ZenreNo.Agent;

public sealed partial class SessionMonitor : BackgroundService
{
    /// <summary>Token usage and turn state parsed from a codex session log.</summary>
    private sealed partial record CodexDetails;

    /// <summary>A live grok process, keyed by pid and its start time.</summary>
    private readonly record struct GrokLive(int Pid, long PidStart);

    /// <summary>Turn state read from the tail of a grok session log.</summary>
    private readonly record struct GrokTail(
        bool Open,
        bool Waiting,
        string? Outcome,
        string? LastTool,
        long? TurnStartedAt);

    /// <summary>Identity and token usage parsed from a grok session.</summary>
    private sealed record GrokParsed(
        string Project,
        long Since,
        long StartedAt,
        string? Model,
        string? Effort,
        long? TotalTokens,
        long? InputTokens,
        long? OutputTokens,
        long? CachedInputTokens,
        long? ReasoningTokens,
        long? LastInputTokens,
        long? ContextWindow);

    /// <summary>Identity, token usage and turn state parsed from a pi session.</summary>
    private sealed partial record PiDetails(
        string Id,
        string Cwd,
        string? Provider,
        string? Model,
        string? Effort,
        bool HasUsage,
        bool TokensComplete,
        long Input,
        long Output,
        long CacheRead,
        long CacheWrite,
        long Reasoning,
        long LastInputTokens,
        bool TurnOpen,
        bool TurnClosed,
        string? Outcome,
        long? TurnStartedAt,
        long? LastActivityAt,
        string? LastTool,
        string? Title,
        long ReadOffset);
}
