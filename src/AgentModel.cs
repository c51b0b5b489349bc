using System.Text.Json;

namespace ZenreNo.Agent;

/// One detected agent session, by value.
public sealed record AgentSession(
    string Id,
    string Tool,
    string Name,
    string Project,
    string Status,
    string WaitingFor,
    long Since,
    long StartedAt,
    int? Pid = null,
    string? Model = null,
    string? Effort = null,
    long? TotalTokens = null, long? InputTokens = null, long? OutputTokens = null,
    long? CachedInputTokens = null, long? ReasoningTokens = null,
    long? LastInputTokens = null, long? ContextWindow = null, long? TurnStartedAt = null,
    string? Outcome = null, string? LastTool = null,
    string? Title = null,
    long? Heartbeat = null,
    bool? Recent = null);

/// <summary>
/// The property names sessions, github and workbuddy become the frame's JSON keys. workbuddy is
/// null rather than an empty object when no config is passed.
/// </summary>
public static class WorkFeed
{
    /// The dynamic (work) WebSocket's first and refresh frame. `workbuddy`
    /// carries the hook install state and the phone-control settings, or null
    /// when there is no config.
    public static object Build(SessionMonitor sessions, GitHubMonitor gh, WorkBuddyConfig? workbuddy = null, bool hookInstalled = false)
        => new
        {
            sessions = sessions.Snapshot(),
            github = gh.Snapshot(),
            workbuddy = workbuddy is null
                ? null
                : new { installed = hookInstalled, approvals = workbuddy.PhoneApprovals, sessions = workbuddy.Sessions },
        };
}
