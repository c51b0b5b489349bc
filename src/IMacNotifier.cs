namespace ZenreNo.Agent;

/// <summary>
/// Posts one banner on this computer's screen.
/// </summary>
internal interface IMacNotifier
{
    /// <summary>
    /// The bool is the only answer the caller gets back about the banner.
    /// </summary>
    Task<bool> PostAsync(string title, string? subtitle, string? body, byte[]? iconPng, string? replaceId,
        CancellationToken ct);
}

/// <summary>
/// Where the notifier stands with the system's permission to show banners.
/// </summary>
public enum NotifierState
{
    NotStarted,
    Preparing,
    Ready,
    NotAllowed,
    Undecided,
    Unavailable,
}

/// <summary>
/// What handing one notification over did.
/// </summary>
public enum NotifyResult
{
    /// <summary>
    /// Queued is the first member, so default(NotifyResult) reads as Queued.
    /// </summary>
    Queued,
    Duplicate,
    Off,
}
