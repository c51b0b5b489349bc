/*
 * Declares the immutable, value-equality records that SessionMonitor, a background service, uses
 * for session header, annotation and detail data, title cache entries and the published snapshot
 * of sessions with extra directories.
 */
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.Text.Json;
using Microsoft.Extensions.Hosting;

namespace ZenreNo.Agent;

public sealed partial class SessionMonitor : BackgroundService
{
    private sealed partial record AgyHeader(
        bool IsUser,
        long? StartedAtMs);

    private sealed record AgyAnnotation(
        DateTime LastWriteUtc,
        long Length,
        bool TitlesEnabled,
        bool Archived,
        string Title);

    /// <summary>
    /// ReadOffset is the only non-nullable number here, so every instance carries an offset even
    /// when all token and timing fields are null.
    /// </summary>
    private sealed record AgyDetails(
        string? Model,
        long? InputTokens,
        long? OutputTokens,
        long? CachedInputTokens,
        long? LastActivityAt,
        long? TurnStartedAt,
        bool InFlight,
        string? Outcome,
        string? LastTool,
        long ReadOffset,
        bool TokensComplete,
        bool HasPriorChunks);

    /// <summary>
    /// Holds the sessions and extra directories through read-only interfaces, so holders of a
    /// snapshot cannot change them through it.
    /// </summary>
    private sealed record Published(
        IReadOnlyList<AgentSession> Sessions,
        IReadOnlyDictionary<string, string> ExtraDirs);

    /// <summary>
    /// As a record, two entries with equal length, write time and titles compare equal.
    /// </summary>
    private sealed record TitleCacheEntry(
        long Length,
        DateTime Written,
        string? Custom,
        string? Ai);
    private sealed partial record CodexDetails(
        string? Model, string? Effort,
        long? TotalTokens, long? InputTokens, long? OutputTokens,
        long? CachedInputTokens, long? ReasoningTokens,
        long? LastInputTokens, long? ContextWindow,
        long? LastActivityAt, long? TurnStartedAt,
        string? Lifecycle, string? LastTool, long ReadOffset);
}
