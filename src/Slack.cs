namespace ZenreNo.Agent;

/// <summary>
/// One message Slack delivered.
/// </summary>
/// <param name="Kind">What kind of message it was.</param>
public sealed record SlackMessage(
    string Kind,
    string Sender,
    string Conversation,
    long At,
    string Text);

/// <summary>
/// What the box has seen — enough for the device to show it without asking again, and to say
/// when the connection is not running.
/// </summary>
public sealed record SlackSnapshot(
    bool Connected,
    string? Error,
    long? Updated,
    int Count,
    bool Capped,
    IReadOnlyList<SlackMessage> Items);

/// <summary>An error Slack answered with: its code, and whether and how long it asked to wait.</summary>
internal sealed class SlackErrorException : Exception
{
    public SlackErrorException(string message, string? code = null, bool rateLimited = false, TimeSpan? retryAfter = null)
        : base(message)
    {
        // Null when Slack's answer named no error code.
        Code = code;
        RateLimited = rateLimited;
        // Null when no wait was given, even when rateLimited is true.
        RetryAfter = retryAfter;
    }

    public string? Code { get; }

    public bool RateLimited { get; }

    public TimeSpan? RetryAfter { get; }

    /// <summary>Whether the error says the token is no longer good.</summary>
    public bool Auth => IsAuth(Code);

    /// <summary>
    /// Only these codes count as a bad token; any other code, or none, is not an auth error.
    /// </summary>
    internal static bool IsAuth(string? code) =>
        code is "invalid_auth" or "not_authed" or "token_revoked" or "token_expired" or "account_inactive";
}
