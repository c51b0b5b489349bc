namespace ZenreNo.Agent;

// One permission request OpenCode is waiting on: the session that asked, the
// action and what it touches, the message to show, and the project directory.
internal sealed record OpenCodePermission(
    string Id,
    string SessionId,
    string Action,
    string[] Resources,
    string Message,
    string Directory,
    string[]? Save = null);
