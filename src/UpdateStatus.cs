/*
 * Immutable snapshot of versions, available updates, last check and state.
 */
namespace ZenreNo.Agent;

public sealed record UpdateStatus(
    string AgentVersion, string AppVersion, string? Latest, string? ReleaseUrl,
    bool AgentUpdate, bool AppUpdate, long? LastCheck,
    string State, string? Error);
