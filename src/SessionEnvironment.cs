using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Hosting;

namespace ZenreNo.Agent;

/// <summary>
/// Every tool ZenreNo runs (xdg-open, xdotool, gsettings, notify-send, and the
/// browsers it starts) is a child process, and a child process gets its
/// environment from its parent. A service started by systemd's user manager
/// before the desktop session is up has no `DISPLAY` or `WAYLAND_DISPLAY`; this
/// service takes them, and the other desktop-session variables, from
/// `systemctl --user show-environment` once the session has exported them there.
/// </summary>
internal sealed class SessionEnvironment : BackgroundService
{
    /// <summary>
    /// Only these names are imported. Every other variable in the user manager is ignored.
    /// </summary>
    internal static readonly string[] Keys =
    [
        "WAYLAND_DISPLAY", "DISPLAY", "XAUTHORITY",
        "XDG_CURRENT_DESKTOP", "XDG_SESSION_TYPE", "XDG_SESSION_DESKTOP",
        "DESKTOP_SESSION", "KDE_FULL_SESSION", "KDE_SESSION_VERSION",
        "GNOME_SETUP_DISPLAY",
    ];

    /// How long to keep looking: long enough to cover a session coming up
    /// after boot.
    internal static readonly TimeSpan WaitFor = TimeSpan.FromMinutes(3);
    /// <summary>
    /// 3 minutes at 2 s per pass means at most 90 queries.
    /// </summary>
    internal static readonly TimeSpan Every = TimeSpan.FromSeconds(2);

    private readonly ILogger<SessionEnvironment> _log;

    /// Imports the session environment from the systemd user manager into this
    /// process, for variables the process doesn't already have. Returns the
    /// names imported, for the log.
    internal static List<string> Adopt(
        string? shown, Func<string, string?> get, Action<string, string> set)
    {
        var taken = new List<string>();
        // A null output, from a missing or failing systemctl, imports nothing.
        foreach (var line in (shown ?? "").Split('\n'))
        {
            var entry = line.TrimEnd('\r');
            var eq = entry.IndexOf('=');
            // Lines without '=' or starting with '=' are skipped. The value keeps any further '='
            // characters.
            if (eq <= 0) continue;
            var key = entry[..eq];
            var value = entry[(eq + 1)..];
            if (!Keys.Contains(key)) continue;
            // A variable the process already has is never overwritten.
            if (!string.IsNullOrEmpty(get(key))) continue;
            // A value in systemctl's $'…' quoted form is skipped rather than unquoted.
            if (value.Length == 0 || value.StartsWith("$'", StringComparison.Ordinal)) continue;
            // values with control characters in them are left out
            if (value.Any(char.IsControl)) continue;
            set(key, value);
            taken.Add(key);
        }
        return taken;
    }

    public SessionEnvironment(ILogger<SessionEnvironment> log)
    {
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // only a Linux process started without a display has anything to take
        if (!OperatingSystem.IsLinux() || !NoDisplay(Environment.GetEnvironmentVariable)) return;
        var until = DateTime.UtcNow + WaitFor;
        while (!ct.IsCancellationRequested && DateTime.UtcNow < until)
        {
            var taken = Adopt(
                Sh.Run("systemctl", "--user", "show-environment"),
                Environment.GetEnvironmentVariable,
                Environment.SetEnvironmentVariable);
            // The loop stops once either display variable is set. The other keys were taken in the
            // same pass.
            if (!NoDisplay(Environment.GetEnvironmentVariable))
            {
                _log.LogInformation(
                    "desktop session found after the agent started: took {Vars} from the user manager",
                    string.Join(", ", taken));
                return;
            }
            try { await Task.Delay(Every, ct); }
            catch (OperationCanceledException) { return; }
        }
        // When the service is stopping, no message about a missing session is logged.
        if (!ct.IsCancellationRequested)
            _log.LogInformation(
                "no desktop session (no Wayland or X11 display) in the user manager");
    }

    internal static bool NoDisplay(Func<string, string?> env) => string.IsNullOrEmpty(env("WAYLAND_DISPLAY")) && string.IsNullOrEmpty(env("DISPLAY"));
}
