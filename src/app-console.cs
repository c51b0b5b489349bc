/*
 * Lets a phone widget send keyboard shortcuts to the app in front on the computer. Profiles in the
 * config tie comma-separated process names to up to twelve keys and three dial actions, each a key
 * spec string that KeySender parses into combos. State tells the phone which profile matches the
 * focused process, so it can label its buttons. Act looks a spec up by profile id and slot, then
 * sends its combos one at a time under a semaphore, rechecking the config and the focused app
 * before every press. FocusedNow finds the front process through user32 on Windows, xdotool and
 * /proc on Linux, and osascript on macOS.
 */
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZenreNo.Agent;

/// An App console widget's key configuration. The app decides what every key does.
public sealed class ConsoleConfig
{
    /// <summary>
    /// Order matters: State takes the first profile whose apps match the focused process, so an app
    /// listed in two profiles gets the earlier one.
    /// </summary>
    public List<ConsoleProfile> Profiles { get; set; } = new();
}

public sealed class ConsoleProfile
{
    /// <summary>
    /// Validate enforces this limit; Spec only checks a slot against the list's actual count.
    /// </summary>
    public const int MaxKeys = 12;

    /// <summary>
    /// Act finds a profile by this id, so with duplicate ids the first one wins.
    /// </summary>
    public string Id { get; set; } = "";
    /// Shown in the editor and on the tile.
    public string Label { get; set; } = "";
    public string Apps { get; set; } = "";
    public List<ConsoleKey> Keys { get; set; } = new();
    /// <summary>
    /// A null dial action means that action is unbound; State reports only whether each one is set.
    /// </summary>
    public string? DialLeft { get; set; }
    public string? DialRight { get; set; }
    public string? DialPress { get; set; }

    /// Process names ("devenv", "small.app"), without a trailing ".exe".
    public IEnumerable<string> AppNames() => Apps.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
        .Select(a => a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? a[..^4] : a)
        .Where(a => a.Length > 0);

    /// <summary>
    /// AppNames strips ".exe" and both sides compare case-insensitively: Apps "devenv.exe, Code"
    /// gives "devenv" and "Code", so a process named "code" matches.
    /// </summary>
    public bool Matches(string process) => AppNames().Any(a => string.Equals(a, process, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Key slots are "k" plus a plain index: with 4 keys, "k3" returns Keys[3].Keys. "k03" fails
    /// the round-trip check, "k+1" fails NumberStyles.None, and "k4" is out of range, so all of
    /// these and any unknown slot give null.
    /// </summary>
    public string? Spec(string slot) => slot switch
    {
        "dial-left" => DialLeft,
        "dial-right" => DialRight,
        "dial-press" => DialPress,
        _ when slot is ['k', .. var digits] && int.TryParse(digits, System.Globalization.NumberStyles.None, null, out var k)
                                            && k < Keys.Count && digits == k.ToString() => Keys[k].Keys,
        _ => null,
    };
}

public sealed class ConsoleKey
{
    public string Label { get; set; } = "";
    public string Keys { get; set; } = "";
}

/// What the agent found in front, taken while the phone was talking to it.
public sealed record FocusedApp(string Process, bool Elevated, nint Window = 0);

public sealed class AppConsole
{
    private readonly ConfigStore _config;
    private readonly ILogger<AppConsole> _log;
    /// <summary>
    /// One slot, so concurrent Act calls from separate requests wait for each other rather than
    /// interleave presses.
    /// </summary>
    private readonly SemaphoreSlim _sending = new(1, 1);

    /// <summary>
    /// MaxApps and MaxSpec count characters of the Apps string and of one spec; MaxCombos counts
    /// combos after parsing.
    /// </summary>
    internal const int MaxApps = 300;
    internal const int MaxSpec = 200;
    internal const int MaxProfiles = 30;
    internal const int MaxCombos = 20;

    // Tests swap these for fakes.
    internal bool Supported { get; set; }
    /// <summary>
    /// Focused, ForegroundWindow and SendCombo default to the real OS calls set in the constructor;
    /// Act calls them on every press.
    /// </summary>
    internal Func<FocusedApp?> Focused { get; set; }
    internal Func<nint> ForegroundWindow { get; set; }
    internal Func<List<string>, bool> SendCombo { get; set; }
    internal bool AgentElevated { get; set; }

    public AppConsole(ConfigStore config, ILogger<AppConsole> log)
    {
        _config = config;
        _log = log;
        // Only Windows counts as supported, so State and Act stop early on other systems.
        Supported = OperatingSystem.IsWindows();
        Focused = FocusedNow;
        ForegroundWindow = ForegroundNow;
        SendCombo = KeySender.SendCombo;
        // Compared with the focused app's elevation in Act, which refuses to send when only the
        // app is elevated.
        AgentElevated = Environment.IsPrivilegedProcess;
    }

    /// The widget configuration the phone's requests are checked against.
    public static WidgetConfig? WidgetFor(AgentConfig c, string deviceId, string key)
        => PanelWidgets.Find(c, deviceId, key, "app-console");

    /// What the phone needs to draw the tile: the matching profile and what the buttons are named.
    public (int Status, object Body) State(string deviceId, string widget)
    {
        var config = _config.Get();
        var w = WidgetFor(config, deviceId, widget);
        if (w is null) return (404, new { error = "this app console widget isn't on an enabled page of this phone" });
        // A widget without the "control" setting reads as false.
        var control = w.Bool("control") == true;
        if (!Supported) return (200, new { supported = false, control, profile = (object?)null });
        var app = Focused();
        // No focused app or no matching profile still gives 200, with a null profile.
        var profile = app is null ? null : config.Console.Profiles.FirstOrDefault(p => p.Matches(app.Process));
        return (200, new
        {
            supported = true,
            control,
            profile = profile is null ? null : new
            {
                profile.Id,
                profile.Label,
                keys = profile.Keys.Select(k => k.Label),
                dial = new { left = profile.DialLeft is not null, right = profile.DialRight is not null, press = profile.DialPress is not null },
            },
        });
    }

    /// Sends what one key of one profile is set to. The binding, the app and the window are all
    /// checked here, on the agent, so a phone that lies about any of them sends nothing.
    public async Task<(int Status, string? Error)> Act(string deviceId, string widget, string profileId, string slot,
        int times, CancellationToken ct)
    {
        var config = _config.Get();
        var w = WidgetFor(config, deviceId, widget);
        // A missing widget also lands here, since null is not true.
        if (w?.Bool("control") != true) return (403, "sending keys is off: turn on \"Send keys to the computer\" in the app console widget's settings");
        if (!Supported) return (409, "the app console needs Windows");
        // The phone names the profile; whether the focused app belongs to it is checked inside the
        // loop.
        var profile = config.Console.Profiles.FirstOrDefault(p => p.Id == profileId);
        if (profile is null) return (404, "no such profile");
        var spec = profile.Spec(slot);
        if (string.IsNullOrWhiteSpace(spec)) return (404, "nothing is set for this key");
        List<List<string>> combos;
        try { combos = KeySender.Parse(spec); } catch (ArgumentException e) { return (400, e.Message); }
        if (combos.Count > MaxCombos) return (400, $"more than {MaxCombos} key presses; shorten this binding in the app console settings");
        // Only dial turns repeat: times 0 becomes 1 and 9 becomes 5; keys and dial press always
        // send once.
        var turns = slot is "dial-left" or "dial-right" ? Math.Clamp(times, 1, 5) : 1;
        // One at a time: two turns of the dial while the first batch is still playing out must
        // not interleave their presses.
        if (!await _sending.WaitAsync(TimeSpan.FromSeconds(2), ct)) return (429, "still sending the previous keys");
        try
        {
            // Each turn replays the whole combo list, so 3 combos over 2 turns are 6 presses.
            for (var turn = 0; turn < turns; turn++)
            {
                foreach (var combo in combos)
                {
                    // Config and focus are re-read before every press, so a settings change or a
                    // focus switch mid-sequence stops the remaining presses; ones already sent
                    // stay sent.
                    var app = Focused();
                    var cur = _config.Get();
                    var cw = WidgetFor(cur, deviceId, widget);
                    if (cw?.Bool("control") != true) return (403, "sending keys was turned off");
                    var binding = cur.Console.Profiles.FirstOrDefault(p => p.Id == profileId);
                    if (binding is null || binding.Spec(slot) != spec) return (409, "the app console binding changed");
                    // Both the profile found at the start and the current one must still match the
                    // process in front.
                    if (app is null || !profile.Matches(app.Process) || !binding.Matches(app.Process))
                        return (409, "the focused app changed");
                    if (app.Elevated && !AgentElevated)
                        return (409, "the focused app runs as administrator, so Windows doesn't let the agent send keys to it");
                    // Compares the window Focused returned with a fresh foreground query, catching
                    // a switch between the two calls; window 0 skips this.
                    if (app.Window != 0 && ForegroundWindow() != app.Window) return (409, "the focused app changed");
                    ct.ThrowIfCancellationRequested();
                    if (!SendCombo(combo)) return (500, "Windows refused the key press");
                    // The 40 ms pause only happens when more than one press is sent, and it also
                    // follows the last one.
                    if (combos.Count > 1 || turns > 1) await Task.Delay(40, ct);
                }
            }
            return (200, null);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception e)
        {
            // Only the message is logged; cancellation was rethrown above and never reaches this.
            _log.LogWarning("app console {Profile}/{Slot}: {Msg}", profileId, slot, e.Message);
            return (500, "the keys could not be sent");
        }
        finally { _sending.Release(); }
    }

    /// <summary>
    /// Returns the first problem as a message naming the profile's label, or null when the profile
    /// is within every limit.
    /// </summary>
    public static string? Validate(ConsoleProfile p)
    {
        // An Apps value like "," or ".exe" yields no names and fails here.
        if (!p.AppNames().Any()) return $"App console profile '{p.Label}' has no app";
        if (p.Apps.Length > MaxApps) return $"App console profile '{p.Label}': the app list is longer than {MaxApps} characters";
        if (p.Keys.Count > ConsoleProfile.MaxKeys) return $"App console profile '{p.Label}' has more than {ConsoleProfile.MaxKeys} keys";
        // Keys are numbered from 1 in messages, followed by the three dial actions.
        foreach (var (spec, what) in p.Keys.Select((k, i) => (k.Keys, $"key {i + 1}"))
            .Append((p.DialLeft, "dial left")).Append((p.DialRight, "dial right")).Append((p.DialPress, "dial press")))
        {
            // Null specs occur only for unbound dial actions and are skipped.
            if (spec is null) continue;
            if (spec.Length > MaxSpec) return $"App console profile '{p.Label}', {what}: longer than {MaxSpec} characters";
            try
            {
                if (KeySender.Parse(spec).Count > MaxCombos)
                    return $"App console profile '{p.Label}', {what}: more than {MaxCombos} key presses";
            }
            catch (ArgumentException e) { return $"App console profile '{p.Label}', {what}: {e.Message}"; }
        }
        return null;
    }

    /// <summary>
    /// Returns 0 when no window can be found; FocusedNow reads 0 as nothing in front.
    /// </summary>
    private static nint ForegroundNow()
    {
        if (OperatingSystem.IsWindows()) return GetForegroundWindow();
        // X11 window ids; macOS has none to compare, so 0 skips the check.
        if (OperatingSystem.IsMacOS()) return 0;
        // Without a window manager there is no active window, only the input focus.
        var id = Sh.Run("xdotool", "getactivewindow") ?? Sh.Run("xdotool", "getwindowfocus");
        // xdotool prints a decimal id; output that doesn't parse gives 0.
        return long.TryParse(id?.Trim(), out var window) ? (nint)window : 0;
    }

    /// The process that owns the window in front, with whether it runs elevated (Windows only).
    internal static FocusedApp? FocusedNow()
    {
        // macOS gives only a process name, so the app has no window to compare and is never
        // treated as elevated.
        if (OperatingSystem.IsMacOS())
        {
            var name = Sh.Run("osascript", "-e",
                "tell application \"System Events\" to get name of first process whose frontmost is true")?.Trim();
            return string.IsNullOrEmpty(name) ? null : new FocusedApp(name, false);
        }
        var window = ForegroundNow();
        if (window == 0) return null;
        if (OperatingSystem.IsWindows())
        {
            GetWindowThreadProcessId(window, out var pid);
            // A pid of 0 means the owner couldn't be found, reported as no focused app.
            if (pid == 0) return null;
            try
            {
                // ProcessName has no ".exe", which is why AppNames strips it from the config.
                using var process = System.Diagnostics.Process.GetProcessById((int)pid);
                return new FocusedApp(process.ProcessName, Elevated(process), window);
            }
            catch (ArgumentException) { return null; } // exited meanwhile
        }
        // The owner pid goes through /proc/<pid>/comm to get the process name that profiles match
        // against.
        var owner = Sh.Run("xdotool", "getwindowpid", ((long)window).ToString())?.Trim();
        var comm = owner is { Length: > 0 } ? Sh.ReadFile($"/proc/{owner}/comm")?.Trim() : null;
        return string.IsNullOrEmpty(comm) ? null : new FocusedApp(comm, false, window);
    }

    // A process the agent may not even query (a protected or elevated one) counts as elevated.
    private static bool Elevated(System.Diagnostics.Process process)
    {
        // Stays 0 unless OpenProcessToken succeeds, so the finally block closes only a handle that
        // was opened.
        nint token = 0;
        try
        {
            if (!OpenProcessToken(process.Handle, TokenQuery, out token)) return true;
            // A nonzero TokenElevation value means elevated; a failed query counts as elevated
            // too.
            return GetTokenInformation(token, TokenElevation, out var elevated, sizeof(int), out _) ? elevated != 0 : true;
        }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { return true; }
        finally { if (token != 0) CloseHandle(token); }
    }

    /// <summary>
    /// Win32 TOKEN_QUERY access right and the TokenElevation information class number.
    /// </summary>
    private const uint TokenQuery = 0x0008;
    private const int TokenElevation = 20;

    /// <summary>
    /// Windows-only imports; they are reached only on Windows paths.
    /// </summary>
    [DllImport("user32.dll")] private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(nint window, out uint processId);
    [DllImport("advapi32.dll", SetLastError = true)] private static extern bool OpenProcessToken(nint process, uint access, out nint token);
    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool GetTokenInformation(nint token, int infoClass, out int info, int length, out int returned);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
}
