namespace ZenreNo.Agent;

using System.Text.Json;

/// Codex CLI PermissionRequest hook: when Codex would show its approval prompt,
/// relay the tool call to the phone and return the buttons verdict in Codex's
/// hooks.json shape (hookSpecificOutput.decision). Shares the whole relay with
/// Claude Code's PreToolUse hook via ClaudeHook.HandlePermissionAsync.
public static class CodexHook {
    /// Path of the hook endpoint.
    public const string Endpoint = "/api/hooks/codex/permission";

    /// <summary>
    /// Read once at type initialization together with HooksPath, so changing CODEX_HOME later in
    /// the process has no effect. An unset or empty CODEX_HOME falls back to the .codex folder
    /// under this profile directory.
    /// </summary>
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    /// Codex's user-level hooks file: $CODEX_HOME/hooks.json, default ~/.codex.
    public static readonly string HooksPath = Path.Combine(
        Environment.GetEnvironmentVariable("CODEX_HOME") is { Length: > 0 } ch ? ch : Path.Combine(Home, ".codex"),
        "hooks.json");

    /// Answer a forwarded PermissionRequest with the Codex hooks.json response:
    /// {"hookSpecificOutput":{"hookEventName":"PermissionRequest",
    ///   "decision":{"behavior":"allow"}|{"behavior":"deny","message":"..."}}}
    /// The relay is shared with Claude Code's PreToolUse; only the response
    /// envelope differs.
    public static Task<object> HandleAsync(JsonElement input, ConfigStore cfg,
        ApprovalStore approvals, SessionMonitor sessions, CancellationToken aborted)
        => ClaudeHook.HandlePermissionAsync(input, cfg, approvals, sessions, aborted, "Codex", "codex:", false);

    /// ~/.codex/hooks.json carries our URL-hook entry.
    public static bool Installed() => ClaudeHook.Installed(HooksPath, Endpoint);

    /// What the settings page shows: whether the hook is in place, and where.
    public static object Check() => new { installed = Installed(), path = HooksPath };

    /// The Codex "input needed" banner toggle: writes/removes the hook entry
    /// in ~/.codex/hooks.json.
    public static string Configure(bool install, int port, int timeoutSec)
        => ClaudeHook.Configure(install, port, timeoutSec, HooksPath, Endpoint);

    /// Test seams: same logic against an explicit hooks.json path.
    internal static bool Installed(string path) => ClaudeHook.Installed(path, Endpoint);
    /// <summary>
    /// Keeps Endpoint fixed so an entry written here is the one the path-taking Installed overload
    /// looks for, while tests can point at a scratch file instead of the user's real hooks.json.
    /// </summary>
    internal static string Configure(bool install, int port, int timeoutSec, string path)
        => ClaudeHook.Configure(install, port, timeoutSec, path, Endpoint);
}
