/*
 * Immutable shapes for Steam friend data: friend and activity records that keep game id and avatar
 * out of JSON output, a snapshot bundling them with connection state and counts, and an exception
 * carrying an HTTP status and a retry delay.
 */
using System.Diagnostics;
using System.Net;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http.HttpResults;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

public sealed record SteamFriend(
    string Id,
    string Name,
    int? State,
    string Game,
    [property: JsonIgnore] string GameId,
    [property: JsonIgnore] string Avatar,
    long? LastLogoff)
{
    /// <summary>
    /// True only when Avatar holds non-whitespace text; since Avatar is left out of JSON, this flag
    /// is all that serialized output shows about it.
    /// </summary>
    public bool HasAvatar => !string.IsNullOrWhiteSpace(Avatar);
}

public sealed record SteamActivityEvent(
    string Id,
    string Name,
    [property: JsonIgnore] string Avatar,
    string Kind,
    string Game,
    long At)
{
    public bool HasAvatar => !string.IsNullOrWhiteSpace(Avatar);
}

public sealed record SteamSnapshot(
    bool Connected,
    string Error,
    int TotalFriends,
    int OnlineCount,
    long? Updated,
    IReadOnlyList<SteamFriend> Friends,
    IReadOnlyList<SteamActivityEvent> Activity);

readonly record struct SteamProfileReference(string SteamId, string VanityName);

/// <summary>
/// StatusCode and RetryAfter stay null when the caller does not supply them.
/// </summary>
sealed class SteamErrorException(
    string message,
    HttpStatusCode? statusCode = null,
    TimeSpan? retryAfter = null,
    Exception innerException = null) : Exception(message, innerException)
{
    public HttpStatusCode? StatusCode { get; } = statusCode;
    public TimeSpan? RetryAfter { get; } = retryAfter;
}
