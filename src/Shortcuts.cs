using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZenreNo.Agent;

public static class Shortcuts
{
    static readonly ConcurrentDictionary<string, bool> Remembered = new();
    internal static Action<string> TestKeys;
    internal static Action<string> TestType;
    internal static readonly AsyncLocal<Action<System.Diagnostics.ProcessStartInfo>> TestStart = new();

    public static Action<AgentConfig> OnLocked { get; set; }

    // On macOS `pmset displaysleepnow` turns the display off, which on many configurations
    // also locks the session — best effort.
    internal static Action LockComputer { get; set; } = PlatformLock;

    static void PlatformLock()
    {
        if (OperatingSystem.IsMacOS())
        {
            Unix("pmset", "displaysleepnow");
            return;
        }
        // xdg-screensaver is asked only when loginctl answered null.
        if (Sh.Run("loginctl", "lock-session") == null)
            Unix("xdg-screensaver", "lock"); // older desktops
    }

    /// <summary>
    /// Run a shortcut by id. <paramref name="hold"/> runs its long press instead; a key
    /// without one answers an error.
    /// </summary>
    public static string Run(AgentConfig cfg, string id, ILogger log,
                             PushStore push = null, AudioControl audio = null, bool hold = false,
                             CheckedValue number = null)
    {
        // If two shortcuts share an id, the first one in the config wins.
        var sc = cfg.Shortcuts.FirstOrDefault(s => s.Id == id);
        if (sc == null) return "no such shortcut: " + id;
        if (hold)
        {
            var alt = sc.LongPress != null
                ? cfg.Shortcuts.FirstOrDefault(s => s.Id == sc.LongPress) : null;
            if (alt == null) return "shortcut " + id + " has no long press";
            // The value is checked against the long press, which declares none.
            if (number != null) return "a long press takes no value";
            sc = alt;
        }
        return RunCore(cfg, sc, log, push, audio, 0, number);
    }
    static string RunCore(AgentConfig cfg, Shortcut sc, ILogger log, PushStore push, AudioControl audio, int depth,
                          CheckedValue number = null)
    {
        if (!sc.Toggle) return Execute(sc, log, cfg, depth, push, audio, number);
        if (number != null) return "an on / off key takes no value";
        // A toggle that is on runs its off command, if it has one. Its new state is remembered
        // here only when nothing else reports it: `StateKey` is read back from pushed data,
        // and a built-in keeps its own answer.
        var on = State(sc, push, audio) == true;
        // The off command is a new shortcut. Its Value is not copied, and it never takes a number.
        var command = on && sc.OffCmd != null
            ? new Shortcut { Label = sc.Label, Cmd = sc.OffCmd, Args = sc.OffArgs, Cwd = sc.Cwd }
            : sc;
        var result = Execute(command, log, cfg, depth, push, audio);
        // The remembered state flips only when the command succeeded, so a failed press leaves the
        // key where it was.
        if (result == null && sc.StateKey == null && sc.Cmd is not ("builtin:mute" or "builtin:phone-mic"))
            Remembered[sc.Id] = !on;
        return result;
    }

    /// <summary>
    /// Where the toggles stand, for the keys whose state is knowable: the toggles, the mute
    /// and the phone microphone. A key whose state cannot be read is left out.
    /// </summary>
    public static Dictionary<string, bool> States(AgentConfig cfg, PushStore push, AudioControl audio)
    {
        Dictionary<string, bool> map = null;
        foreach (var sc in cfg.Shortcuts.Where(s => s.Toggle || s.Cmd is "builtin:mute" or "builtin:phone-mic"))
        {
            if (State(sc, push, audio) is bool on)
                (map ??= new())[sc.Id] = on;
        }
        // This is null rather than an empty map when no key has a readable state.
        return map;
    }

    /// <summary>
    /// Where a toggle stands, NOW. The mute is the audio output's own mute and the phone's
    /// microphone is its device's, so what a key shows is the machine's state rather than
    /// this agent's count of its own presses. A key with <c>StateKey</c> shows what the
    /// pushed item says.
    /// </summary>
    public static bool? State(Shortcut sc, PushStore push, AudioControl audio)
    {
        if (sc.Cmd == "builtin:mute" && sc.StateKey == null)  // unreadable audio answers nothing, not unmuted
            return audio?.Snapshot()?.Muted;
        if (sc.Cmd == "builtin:phone-mic" && sc.StateKey == null)
            return PhoneDevices.MicOn;
        if (sc.StateKey is string key) return PushIsOn(push, key);
        // A plain toggle that was never pressed since start reads as off, not unknown. Only the
        // two built-ins can answer null.
        return Remembered.TryGetValue(sc.Id, out var known) && known;
    }

    static string ListOf(Shortcut sc) => string.Join('\n', sc.Cycle ?? []);

    // Where each cycle stopped, so the phone can show what is playing without running them.
    public static Dictionary<string, string> CycleStates(AgentConfig cfg)
    {
        Dictionary<string, string> map = null;
        lock (CycleLock)
            foreach (var sc in cfg.Shortcuts.Where(s => s.Cmd == "builtin:cycle"))
            {
                // A snapshot taken of a different list is never shown as if it were this one.
                if (!Cycles.TryGetValue(sc.Id, out var state) || state.List != ListOf(sc)) continue;
                // Shown stays null until some key in the cycle has answered without error.
                if (state.Shown is int slot && slot < (sc.Cycle?.Count ?? 0))
                    (map ??= new())[sc.Id] = sc.Cycle[slot];
            }
        return map;
    }

    // Where a cycle key stands.
    sealed class CycleState
    {
        public readonly string List;    // the shortcut's keys when this snapshot was taken
        public int Cursor;              // where the last press left off (-1 = start again)
        public int? Retry;              // set when a key failed — the next press asks this key again
        public int? Shown;              // the key that last answered, for the phone to show
        public CycleState(string list) { List = list; Cursor = -1; }
    }
    /// <summary>
    /// Entries are keyed by shortcut id, and they are read and written only under CycleLock.
    /// </summary>
    static readonly Dictionary<string, CycleState> Cycles = new();
    static readonly object CycleLock = new();

    static string RunCycle(AgentConfig cfg, Shortcut sc, ILogger log, PushStore push, AudioControl audio, int depth)
    {
        // The depth grows by one for each cycle, macro or shortcut step that runs another key, so
        // keys that point at each other stop here.
        if (depth > 3) return "keys call each other too deeply";
        var ids = sc.Cycle ?? [];
        // An empty list, or no config to look keys up in, answers null, which counts as success,
        // and nothing runs.
        if (cfg == null || ids.Count == 0) return null;
        var fingerprint = ListOf(sc);
        int slot;
        CycleState state;
        Shortcut target;
        // Only the bookkeeping is locked. The key itself runs after the lock is released, so a
        // slow program or a nested cycle does not hold up other cycles or CycleStates.
        lock (CycleLock)
        {
            // Any change to the list's ids, their order or their count starts the cycle over from
            // its first key.
            if (!Cycles.TryGetValue(sc.Id, out state) || state.List != fingerprint)
                Cycles[sc.Id] = state = new CycleState(fingerprint);
            // a key that failed last time asks that key again next time, so a failure does
            // not skip it.
            slot = (state.Retry ?? state.Cursor + 1) % ids.Count;
            state.Retry = null;
            state.Cursor = slot;
        }
        target = cfg.Shortcuts.FirstOrDefault(s => s.Id == ids[slot]);
        var result = target == null ? "no such shortcut: " + ids[slot]
            : RunCore(cfg, target, log, push, audio, depth + 1);
        lock (CycleLock)
            if (Cycles.TryGetValue(sc.Id, out var current) && current == state)
            {
                if (result == null) state.Shown = slot;   // this key is the one that answered
                else state.Retry ??= slot;                 // try it again — unless already handed back to the cursor
            }
        return result;
    }

    // Where a toggle stands, off what this machine's last JSON push for the key said.
    // Plain on/off, or "key=value" — a selector's keys are distinct values, not a flag,
    // so each one's toggle answers whether the item is THIS value.
    internal static bool PushIsOn(PushStore push, string key)
    {
        string want = null;
        var i = key.IndexOf('=');
        // "mode=eco" compares the item "mode" against "eco". A key with no '=' asks whether the
        // item is on.
        if (i >= 0) { want = key[(i + 1)..].Trim(); key = key[..i]; }
        // No store, or no item under that key, reads as off.
        if (push?.Snapshot().TryGetValue(key.Trim(), out var item) != true) return false;
        var data = item.Data;
        if (want != null)
        {
            if (data.ValueKind is JsonValueKind.Object && data.TryGetProperty("value", out var v)) data = v;
            return PushEquals(data, want);
        }
        return DataIsOn(data);
    }

    internal static bool DataIsOn(JsonElement d)
    {
        // Examples: "Off", "no" and "" are off; "yes" and "2" are on; 0 and 0.0 are off; null,
        // false and arrays are off.
        if (d.ValueKind is JsonValueKind.Object && d.TryGetProperty("value", out var v)) d = v;
        return d.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.Number => d.GetDouble() != 0,
            JsonValueKind.String => d.GetString() is { Length: > 0 } s
                && s.ToLowerInvariant() is not ("0" or "false" or "off" or "no"),
            _ => false,
        };
    }

    // The value itself, not just its truth — a select item holds a string,
    // a number or a bool, and they do not all spell themselves the same way.
    static bool PushEquals(JsonElement d, string want) => d.ValueKind switch
    {
        JsonValueKind.String => string.Equals(d.GetString()?.Trim(), want, StringComparison.OrdinalIgnoreCase),
        // the item is JSON, so the number has to be JSON before they can be compared
        JsonValueKind.Number => JsonNumber(want) is JsonElement n && JsonElement.DeepEquals(d, n),
        JsonValueKind.True => want.Equals("true", StringComparison.OrdinalIgnoreCase),
        JsonValueKind.False => want.Equals("false", StringComparison.OrdinalIgnoreCase),
        _ => false,
    };

    static JsonElement? JsonNumber(string want)
    {
        try
        {
            using var doc = JsonDocument.Parse(want);
            // The element is cloned because the document is disposed on return. Text that is not a
            // JSON number gives null, which never matches.
            return doc.RootElement.ValueKind == JsonValueKind.Number ? doc.RootElement.Clone() : null;
        }
        catch (JsonException) { return null; }
    }

    // Stubbed in tests.
    static void PressKeys(string spec)  // KeySender owns the parsing
    {
        if (TestKeys != null) { TestKeys(spec); return; }
        KeySender.SendKeys(spec);
    }

    static void TypeOut(string text)
    {
        if (TestType != null) { TestType(text); return; }
        KeySender.TypeText(text);
    }
    const string ClipboardTag = "{clipboard}";
    const int MaxClipboardChars = 10_000;  // a phone can store megabytes; the tag is for words

    // `{clipboard}` in text or a step's operand is typed out as the PC's current clipboard,
    // so "script this" is a key whose words are the moment's, not the ones on its key.
    internal static string WithClipboard(string text)
    {
        // Text without the tag is returned as it is, and the clipboard is not read.
        if (!text.Contains(ClipboardTag, StringComparison.Ordinal)) return text;
        var clip = Clipboard.GetText();
        if (clip.Length > MaxClipboardChars)   // never cut a surrogate pair in half
            clip = clip[..(char.IsHighSurrogate(clip[MaxClipboardChars - 1]) ? MaxClipboardChars - 1 : MaxClipboardChars)];
        return text.Replace(ClipboardTag, clip, StringComparison.Ordinal);
    }

    // One at a time, and the user's text back afterwards — but only while the clipboard
    // still holds what was pasted, so a copy made in the meantime is not overwritten.
    static readonly object PasteGate = new();
    /// <summary>
    /// This is not constant, so it can be shortened.
    /// </summary>
    internal static int PasteSettleMs = 400;

    static void PasteThroughClipboard(string text)
    {
        lock (PasteGate)
        {
            string previous;
            // If the old text cannot be read, it is not restored afterwards.
            try { previous = Clipboard.GetText(); }
            catch (Exception e) when (e is InvalidOperationException or TimeoutException) { previous = null; }
            Clipboard.SetText(text, true);
            var pasted = false;
            try
            {
                Thread.Sleep(40);
                PressKeys(OperatingSystem.IsMacOS() ? "win+v" : "ctrl+v");
                pasted = true;
            }
            finally
            {
                // If the key press threw, pasted stays false, and the restore happens without
                // waiting.
                if (previous != null)
                {
                    // The key event is asynchronous: the target reads the clipboard when the
                    // keystroke arrives, so a restore right away could beat the paste.
                    if (pasted) Thread.Sleep(PasteSettleMs);
                    // A clipboard that no longer holds the pasted text was changed by someone
                    // else, and it is left alone.
                    try { if (Clipboard.GetText() == text) Clipboard.SetText(previous, true); }
                    catch (Exception e) when (e is InvalidOperationException or TimeoutException) { }
                }
            }
        }
    }

    // `builtin:macro` runs its own steps; `keys:` / `text:` / `clipboard:` run like shortcuts.
    // `value` is a number a phone attached — checked against the shortcut's declared
    // range in the one place every entry point meets, so nothing takes a value it did
    // not declare no matter how it arrived.
    public static string Execute(Shortcut sc, ILogger log, AgentConfig cfg = null, int depth = 0, PushStore push = null, AudioControl audio = null,
                                CheckedValue number = null)
    {
        try
        {
            // A value is refused when the shortcut declares none, or when ShortcutValues says it
            // cannot take one.
            if (number != null && (sc.Value == null || !ShortcutValues.CanTake(sc)))
                throw new InvalidOperationException("this shortcut takes no value");
            if (sc.Cmd is "builtin:text") TypeOut(WithClipboard(sc.Args ?? ""));
            else if (sc.Cmd is "builtin:cycle") return RunCycle(cfg, sc, log, push, audio, depth);
            else if (sc.Cmd is "builtin:keys") PressKeys(sc.Args ?? "");
            else if (sc.Cmd is "builtin:macro")
            {
                if (depth > 3) throw new InvalidOperationException("macros call each other too deeply");
                var steps = sc.Steps ?? [];
                MacroFlow.Check(steps, cfg);

                // `if:` / `else` / `endif` nest; a step runs only when every enclosing
                // condition holds.
                var stack = new Stack<(bool Outer, bool Taken)>();
                var run = true;
                foreach (var raw in steps)
                {
                    switch (MacroFlow.Classify(raw, out var condition))
                    {
                        case MacroFlow.Word.If:
                            var outer = run;
                            // Inside a branch that is not running, the condition is not evaluated
                            // at all, and the branch stays off.
                            var cond = outer && MacroFlow.Evaluate(condition, cfg, push, audio);
                            stack.Push((outer, cond));
                            run = cond;
                            break;
                        case MacroFlow.Word.Else:
                            var (outerE, taken) = stack.Peek();
                            // The else part runs only when the enclosing code runs and the if's
                            // condition was false.
                            run = outerE && !taken;
                            break;
                        case MacroFlow.Word.EndIf:
                            // endif gives back whatever was running before its if.
                            run = stack.Pop().Outer;
                            break;
                        default:
                            if (!run) break;
                            // a step without a kind is a key press
                            var colon = raw.IndexOf(':');
                            // With no colon, or a colon in the first place, the whole step counts
                            // as keys. "ctrl+c" and ":x" are both pressed as keys.
                            var kind = colon <= 0 ? "keys" : raw[..colon].Trim().ToLowerInvariant();
                            var arg = colon <= 0 ? raw.Trim() : raw[(colon + 1)..].Trim();
                            switch (kind)
                            {
                                case "keys": PressKeys(arg); break;
                                case "text": TypeOut(WithClipboard(arg)); break;
                                case "clipboard": Clipboard.SetText(WithClipboard(arg), false); break;
                                case "paste": PasteThroughClipboard(WithClipboard(arg)); break;
                                case "wait":
                                    // The wait is in milliseconds and held between 0 and 10,000.
                                    // "wait: abc" waits 0, and "wait: 99999" waits 10 seconds.
                                    Thread.Sleep(Math.Clamp(
                                        int.TryParse(arg, out var w) ? w : 0, 0, 10_000));
                                    break;
                                case "shortcut":
                                    var found = cfg == null ? null : cfg.Shortcuts.FirstOrDefault(s => s.Id == arg);
                                    if (found == null) throw new InvalidOperationException("no such shortcut: " + arg);
                                    // A failing nested key stops the macro. Its message becomes
                                    // the macro's answer through the catch below.
                                    if (RunCore(cfg, found, log, push, audio, depth + 1) is { } failed)
                                        throw new InvalidOperationException(failed);
                                    break;
                                default: throw new InvalidOperationException("unknown macro step \"" + raw + "\" (use keys:, text:, clipboard:, paste:, wait:, shortcut: or if: … else … endif)");
                            }
                            // The pause also follows a wait step, and it follows every step that
                            // ran.
                            Thread.Sleep(40);   // let the target application catch up
                            break;
                    }
                }
            }
            else if (sc.Cmd is "builtin:wake")
            {
                if (WakeOnLan.Wake(sc.Args) is { } problem) throw new InvalidOperationException(problem);
            }
            else if (sc.Cmd is "builtin:phone-mic") PhoneDevices.Run(sc.Cmd, sc.Args);
            else if (sc.Cmd is "builtin:lock")
            {
                LockComputer();
                // Without a config, the lock happens and no one is told.
                if (cfg != null) OnLocked?.Invoke(cfg);
            }
            else if (sc.Cmd is "builtin:monitor-off")
            {
                if (OperatingSystem.IsMacOS())
                    Unix("pmset", "displaysleepnow");
                else
                    MonitorOffLinux();
            }
            else if (sc.Cmd is "builtin:mute")
            {
                // When the caller has no audio control, a new one is made for this press.
                if (!(audio ?? new AudioControl()).ToggleMute())
                    throw new InvalidOperationException("could not toggle mute on the current output");
            }
            else Start(sc, number);
            // The log line is written only when nothing threw.
            log.LogInformation("shortcut: {Label}", sc.Label);
            return null;
        }
        catch (Exception e)
        {
            log.LogWarning("shortcut {Label} failed: {Msg}", sc.Label, e.Message);
            return e.Message;
        }
    }

    // What a program shortcut will be started as — built here, started by Start, so that
    // what would run (and what it would be run with) can be seen without running it.
    internal static System.Diagnostics.ProcessStartInfo StartInfo(Shortcut sc, CheckedValue value)
    {
        System.Diagnostics.ProcessStartInfo info;
        // With no declared value, the shortcut is handed to the shell with its argument string
        // unchanged.
        if (sc.Value == null)
            info = new System.Diagnostics.ProcessStartInfo(Home(sc.Cmd), Home(sc.Args ?? "")) { UseShellExecute = true };
        else
        {
            // A shortcut that takes a value: a program gets its arguments one by one, with
            // the value put into them.
            var run = ShortcutValues.Program(sc.Cmd, sc.Cwd);
            if (run != null)
            {
                // No shell is used here, and ArgumentList keeps each argument whole, so a value
                // with spaces stays a single argument.
                info = new System.Diagnostics.ProcessStartInfo(run) { UseShellExecute = false };
                foreach (var a in ShortcutValues.Arguments(sc.Args, value))
                    info.ArgumentList.Add(Home(a));
            }
            else
            {
                // Otherwise only an address with a placeholder can carry a value.
                if (value != null && (!ShortcutValues.IsAddress(sc.Cmd)
                    || !sc.Cmd.Contains("{value}", StringComparison.Ordinal)))
                    throw new InvalidOperationException("the shortcut's program is not there any more");
                // With no value, the placeholder is removed and left empty.
                var command = sc.Cmd.Replace("{value}", value?.Text ?? "",
                    StringComparison.Ordinal);
                info = new System.Diagnostics.ProcessStartInfo(Home(command),
                    Home(ShortcutValues.WithoutPlaceholder(sc.Args) ?? "")) { UseShellExecute = true };
            }
        }
        if (!string.IsNullOrEmpty(sc.Cwd)) info.WorkingDirectory = Home(sc.Cwd);
        return info;
    }
    static void Start(Shortcut sc, CheckedValue value)
    {
        var info = StartInfo(sc, value);
        // AsyncLocal keeps a test's hook inside its own async flow, so tests running in parallel
        // do not see each other's hooks.
        if (TestStart.Value is { } test)
        {
            test(info);
            return;
        }
        // A well-known program that is not installed is replaced by the first installed
        // stand-in for it, so a key made on one desktop still opens something on another.
        if (value == null && TerminalStandIns(sc.Cmd, Environment.GetEnvironmentVariable("TERMINAL")) is { Length: > 0 } hosts
            && Sh.Which(sc.Cmd) == null
            && hosts.Select(Sh.Which).FirstOrDefault(p => p != null) is { } host)
        {
            StartStandIn(host, sc);
            return;
        }
        System.Diagnostics.Process.Start(info);
    }

    static void StartStandIn(string path, Shortcut sc)
    {
        var info = new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = false };
        if (!string.IsNullOrEmpty(sc.Cwd)) info.WorkingDirectory = Home(sc.Cwd);
        // Disposing releases only the handle, and the started process keeps running.
        System.Diagnostics.Process.Start(info)?.Dispose();  // we don't track it; the window lives on its own
    }

    // The stand-ins for a program, in the order they are asked. Empty for anything that has
    // none. `$TERMINAL` — a terminal of the user's own choosing — goes first for the generic
    // terminal starter.
    internal static string[] TerminalStandIns(string cmd, string terminalEnv = null) => cmd.Trim().ToLowerInvariant() switch
    {
        "wt.exe" or "wt" => ["powershell.exe", "cmd.exe"],
        "x-terminal-emulator" =>
            [.. (string.IsNullOrWhiteSpace(terminalEnv) ? [] : new[] { terminalEnv.Trim() }),
             "kgx", "gnome-terminal", "konsole", "xfce4-terminal", "mate-terminal", "lxterminal",
             "tilix", "alacritty", "kitty", "foot", "wezterm", "xterm"],
        "gnome-calculator" => ["kcalc", "mate-calc", "galculator", "qalculate-gtk", "xfce4-calculator"],
        "gnome-control-center" => ["systemsettings", "systemsettings5", "xfce4-settings-manager", "mate-control-center", "cinnamon-settings", "budgie-control-center", "lxqt-config"],
        "gnome-system-monitor" => ["plasma-systemmonitor", "ksysguard", "xfce4-taskmanager", "mate-system-monitor", "lxtask"],
        _ => [],
    };

    /// <summary>
    /// A leading <c>~</c>, and <c> ~/</c> inside the arguments, become the user's home folder,
    /// which a plain process start does not expand.
    /// </summary>
    internal static string Home(string s) =>
        s == "~" || s.StartsWith("~/") ? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + s[1..]
                                       : s.Replace(" ~/", " " + Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + "/");

    // How a Linux session turns its screens off: `xset dpms force off` on X11, on Wayland
    // through whichever tool speaks to the compositor — kscreen-doctor for KDE Plasma, the
    // Mutter interface for GNOME. Ordered by what the session declares about itself.
    internal static IReadOnlyList<(string Cmd, string[] Args)> LinuxMonitorOff(Func<string, string> env)
    {
        // Either variable is enough to treat the session as Wayland.
        var wayland = !string.IsNullOrEmpty(env("WAYLAND_DISPLAY"))
            || string.Equals(env("XDG_SESSION_TYPE"), "wayland", StringComparison.OrdinalIgnoreCase);
        if (!wayland) return [("xset", ["dpms", "force", "off"])];
        // "ubuntu:GNOME" becomes ["ubuntu", "GNOME"], and the names are matched without regard to
        // case.
        var desktop = (env("XDG_CURRENT_DESKTOP") ?? "").Split(':',
            StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var asks = new List<(string, string[])>();
        if (desktop.Contains("KDE", StringComparer.OrdinalIgnoreCase))
            asks.Add(("kscreen-doctor", ["-platform", "wayland", "--dpms", "off"]));
        // the Mutter power-save property, on the session bus
        if (desktop.Contains("GNOME", StringComparer.OrdinalIgnoreCase))
            asks.Add(("busctl", ["--user", "set-property", "org.gnome.Mutter.DisplayConfig", "/org/gnome/Mutter/DisplayConfig",
                                 "org.gnome.Mutter.DisplayConfig", "PowerSaveMode", "i", "1"]));
        // This list is empty for any other Wayland desktop, and MonitorOffLinux reports that as
        // unsupported.
        return asks;
    }

    static void MonitorOffLinux()
    {
        var asks = LinuxMonitorOff(Environment.GetEnvironmentVariable);
        foreach (var (cmd, args) in asks)
            if (Sh.Run(cmd, args) != null) return;
        throw new InvalidOperationException(asks.Count == 0
            ? "turning the screens off is supported on X11, KDE Plasma and GNOME; this Wayland desktop is not one of them"
            : "could not turn the screens off (" + string.Join(", ", asks.Select(a => a.Cmd)) + " failed or is not installed)");
    }

    static void Unix(string tool, params string[] args)
    {
        // This throws only when the run answered null and the tool cannot be found. A null answer
        // from an installed tool passes without error.
        if (Sh.Run(tool, args) == null && Sh.Which(tool) == null)
            throw new InvalidOperationException(tool + " is not installed");
    }
}
