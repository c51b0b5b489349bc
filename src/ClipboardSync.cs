namespace ZenreNo.Agent;

/// <summary>
/// How a stored clipboard text was refused, when it was.
/// </summary>
public enum ClipboardResult
{
    /// <summary>
    /// Stored is the only success, and the others give the reason for a refusal. Stored is also the
    /// first member, so default(ClipboardResult) reads as Stored.
    /// </summary>
    Stored,
    Off,
    TooLarge,
    Failed,
}

/// <summary>
/// Moves text between the system pasteboard and the agent.
/// </summary>
internal interface ITextPasteboard
{
    /// <summary>The pasteboard's change count.</summary>
    long ChangeCount { get; }

    /// <summary>
    /// The text on the pasteboard that may be shared, or null.
    /// </summary>
    string? ReadShareableText();

    /// <summary>
    /// Whether the last reading was refused.
    /// </summary>
    bool LastReadRefused { get; }

    /// <summary>Whether the copy at this change count may be shared.</summary>
    bool CanShare(long changeCount);

    /// <summary>
    /// Whether the user's privacy settings barred the reading.
    /// </summary>
    bool AccessDenied { get; }

    /// <summary>
    /// Puts the text on the pasteboard; the change count it left, or null.
    /// </summary>
    long? WriteText(string text);
}
