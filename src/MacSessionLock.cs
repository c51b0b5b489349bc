using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>Whether the macOS console session is locked, from the IORegistry root's console-user entry
/// (`ioreg -n Root -d1`), where the window server sets CGSSessionScreenIsLocked while the lock screen shows.</summary>
public static partial class MacSessionLock
{
    /// <summary>True while the screen is locked, false when it is not; null off macOS or when ioreg gives nothing,
    /// as the state cannot be told.</summary>
    public static bool? IsLocked()
        => OperatingSystem.IsMacOS() ? Parse(Sh.RunWithTimeout(3000, "ioreg", "-n", "Root", "-d1")) : null;

    internal static bool? Parse(string? ioreg) => string.IsNullOrEmpty(ioreg) ? null : LockedKey().IsMatch(ioreg);

    [GeneratedRegex("\"(?:CGSSessionScreenIsLocked|IOConsoleLocked)\"\\s*=\\s*Yes")]
    private static partial Regex LockedKey();
}
