using System.Globalization;
using System.Runtime.InteropServices;

namespace ZenreNo.Agent;

/// <summary>
/// How long the computer has gone without keyboard or pointer input, in seconds. 0 when it
/// cannot be told, which reads as the computer being in use.
/// </summary>
public static partial class Idle
{
    public static double Seconds()
    {
        try
        {
            if (OperatingSystem.IsWindows()) return WindowsSeconds();
            if (OperatingSystem.IsMacOS()) return MacSeconds();
            return LinuxSeconds();
        }
        catch { return 0; }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [LibraryImport("user32.dll", EntryPoint = "GetLastInputInfo")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static partial bool GetLastInputInfo(ref LastInputInfo info);

    private static double WindowsSeconds()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        if (!GetLastInputInfo(ref info)) return 0;
        // Both counts are milliseconds since boot in 32 bits; the unsigned difference survives
        // the wrap after 49.7 days.
        return unchecked((uint)Environment.TickCount - info.Time) / 1000.0;
    }

    /// <summary>IOHIDSystem's HIDIdleTime, in nanoseconds.</summary>
    private static double MacSeconds()
    {
        var output = Sh.Run("ioreg", "-c", "IOHIDSystem", "-d", "4");
        if (output is null) return 0;
        foreach (var line in output.Split('\n'))
        {
            var at = line.IndexOf("\"HIDIdleTime\" = ", StringComparison.Ordinal);
            if (at < 0) continue;
            var digits = new string(line[(at + 16)..].TakeWhile(char.IsAsciiDigit).ToArray());
            if (long.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var ns)) return ns / 1e9;
        }
        return 0;
    }

    /// <summary>xprintidle on X11 (milliseconds); otherwise logind's idle hint for this session.</summary>
    private static double LinuxSeconds()
    {
        if (Sh.Run("xprintidle")?.Trim() is { Length: > 0 } ms
            && long.TryParse(ms, NumberStyles.None, CultureInfo.InvariantCulture, out var idleMs)) return idleMs / 1000.0;
        var hint = Sh.Run("loginctl", "show-session", "auto", "-p", "IdleHint", "-p", "IdleSinceHint");
        if (hint is null || !hint.Contains("IdleHint=yes", StringComparison.Ordinal)) return 0;
        foreach (var line in hint.Split('\n'))
            // IdleSinceHint is microseconds since the Unix epoch.
            if (line.StartsWith("IdleSinceHint=", StringComparison.Ordinal)
                && long.TryParse(line["IdleSinceHint=".Length..].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var since) && since > 0)
                return Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - since / 1000) / 1000.0;
        return 0;
    }
}
