using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

/// <summary>Claude Code page settings.</summary>
public sealed class ClaudeConfig
{
    /// <summary>Answer plain questions on the phone without handing control over. Off by default; enabling it asks for an explicit opt-in.</summary>
    [JsonConverter(typeof(OptInBoolJsonConverter))] public bool AnswerQuestions { get; set; }
    /// <summary>
    /// Unlike AnswerQuestions and TypedAnswers, this flag has no opt-in converter and binds as a
    /// plain bool.
    /// </summary>
    public bool ShareConversation { get; set; }
    [JsonConverter(typeof(OptInBoolJsonConverter))] public bool TypedAnswers { get; set; }
    public bool WatchWsl { get; set; }
    /// <summary>
    /// The only approval flag in this file that defaults to on; the Cursor, Pi, Gentle Shell,
    /// WorkBuddy and OpenCode ones all start off.
    /// </summary>
    public bool PhoneApprovals { get; set; } = true;
    /// <summary>Share session titles with the relay. Off by default.</summary>
    public bool ShareSessionTitles { get; set; }
    public bool OnlyWhenAway { get; set; }
    /// <summary>Trigger a notification on every turn end so the phone speaks Claude's reply. Off by default.</summary>
    public bool ReplyOnStop { get; set; }
    /// <summary>How long the PC waits for a tap before it stops asking (seconds).</summary>
    public int TimeoutSec { get; set; } = 90;
    /// <summary>Extra Claude Code config dirs to read the credential from (besides the default ~/.claude), so the quota ring can show a second account.</summary>
    public ClaudeCredentialDir[] ExtraCredentialDirs { get; set; } = [];
}

/// <summary>
/// One extra Claude Code config dir. Both fields default to "", so an entry read without "dir" has
/// an empty path. Key then throws and TryKey returns null.
/// </summary>
public sealed class ClaudeCredentialDir
{
    /// <summary>Tile initial on quota pages.</summary>
    public string Label { get; set; } = "";
    /// <summary>Config dir holding the .credentials.json; a leading "~" resolves to the user profile.</summary>
    public string Dir { get; set; } = "";

    public const int MaxLabel = 20;

    /// <summary>The stored string with a leading "~" expanded to the user profile.</summary>
    public string FullPath()
    {
        var p = Dir;
        // Only the first character is replaced: "~/.claude-work" becomes the profile path followed
        // by "/.claude-work". A "~" anywhere else is kept literally.
        if (p.StartsWith('~'))
            p = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + p[1..];
        return p;
    }

    /// <summary>The dedupe key for this config dir.</summary>
    public string Key() => KeyOf(FullPath());

    /// <summary>The dedupe key, or null for a malformed or oversized path — the one caller that shouldn't die on a bad string.</summary>
    public string? TryKey()
    { try { return Key(); } catch (Exception e) when (e is ArgumentException or PathTooLongException or NotSupportedException) { return null; } }

    // The one canonicalization, so the Dir-change and label-edit paths can't
    // drift apart over who ignores case and who folds the trailing slash.
    internal static string KeyOf(string path)
    {
        // GetFullPath resolves relative paths against the process's current directory and folds
        // "." and ".." segments. Trimming the end separator makes "C:\x\" and "C:\x" the same key.
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        // Case is folded on Windows and macOS, so "~/.Claude" and "~/.claude" dedupe there, but
        // stay distinct elsewhere. ToLowerInvariant keeps the key independent of the user's
        // culture.
        return OperatingSystem.IsWindows() || OperatingSystem.IsMacOS() ? full.ToLowerInvariant() : full;
    }
}

public sealed class CursorConfig
{
    public bool Sessions { get; set; }
    public bool WatchWsl { get; set; }
    public bool PhoneApprovals { get; set; }
}

public sealed class BatteriesConfig
{
    /// <summary>A Corsair wireless keyboard or mouse in the battery list.</summary>
    [JsonConverter(typeof(OptInBoolJsonConverter))] public bool Corsair { get; set; }
}

public sealed class PiConfig
{
    /// <summary>Tap the Pi page's icon to open a background terminal.</summary>
    public bool Sessions { get; set; }
    /// <summary>Show session titles in lists on the phone.</summary>
    public bool ShareSessionTitles { get; set; }
    /// <summary>Phone buzz-to-approve for tool use. Off by default.</summary>
    [JsonConverter(typeof(OptInBoolJsonConverter))] public bool PhoneApprovals { get; set; }
}

public sealed class GentleShellConfig
{
    /// <summary>Tap the Gentle Shell page's icon to open a background terminal.</summary>
    [JsonConverter(typeof(OptInBoolJsonConverter))] public bool Sessions { get; set; }
    /// <summary>Show session titles in lists on the phone.</summary>
    [JsonConverter(typeof(OptInBoolJsonConverter))] public bool ShareSessionTitles { get; set; }
    /// <summary>Phone buzz-to-approve for tool use. Off by default.</summary>
    [JsonConverter(typeof(OptInBoolJsonConverter))] public bool PhoneApprovals { get; set; }
}

public sealed class AntigravityConfig
{
    /// <summary>Tap the Antigravity page's icon to open a background terminal.</summary>
    public bool Sessions { get; set; }
    /// <summary>Show session titles in lists on the phone.</summary>
    public bool ShareSessionTitles { get; set; }
}

public sealed class WorkBuddyConfig
{
    public bool PhoneApprovals { get; set; }
    /// <summary>Tap the WorkBuddy page's icon to open a background terminal.</summary>
    public bool Sessions { get; set; }
    public bool OnlyWhenAway { get; set; }
    /// <summary>How long the PC waits for a tap before it stops asking (seconds).</summary>
    public int TimeoutSec { get; set; } = 90;
}

public sealed class OpenCodeConfig
{
    public bool Sessions { get; set; }
    public bool WatchWsl { get; set; }
    public bool PhoneApprovals { get; set; }
    public bool ShareSessionTitles { get; set; }
    /// <summary>Only phone-notify approvals while the user is away from the PC.</summary>
    public bool OnlyWhenAway { get; set; }
    /// <summary>Seconds the PC waits for a tap before it stops asking.</summary>
    public int TimeoutSec { get; set; } = 90;
    public int AlwaysCountdownSec { get; set; } = 10;
}
