namespace ZenreNo.Agent;

/// <summary>
/// What the phone's chat shows of one session: its newest messages and tool steps, oldest first.
/// </summary>
public sealed record ConversationView(
    IReadOnlyList<ConversationMessage> Messages,
    IReadOnlyList<ConversationStep> Steps);

/// <summary>
/// One turn's text. Role is "user" or "assistant"; At is Unix milliseconds, 0 when unknown.
/// </summary>
public sealed record ConversationMessage(string Role, string Text, long At);

/// <summary>
/// One tool call: the tool, the part worth showing (or null), when, and whether it is still
/// waiting for its result.
/// </summary>
public sealed record ConversationStep(string Tool, string? Detail, long At, bool Running);
