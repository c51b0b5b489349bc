using System.Runtime.InteropServices;

namespace ZenreNo.Agent;

/// <summary>
/// Sends key presses and text to the app in front. A spec is one or more combos separated by
/// spaces or commas, each combo keys joined by '+': "ctrl+shift+p", "ctrl+k ctrl+s". "win" is the
/// Windows key, Command on macOS and Super on Linux. Linux goes through xdotool, macOS through
/// System Events, Windows through SendInput.
/// </summary>
public static class KeySender
{
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["control"] = "ctrl", ["cmd"] = "win", ["command"] = "win", ["super"] = "win", ["meta"] = "win",
        ["option"] = "alt", ["opt"] = "alt", ["return"] = "enter", ["esc"] = "escape", ["del"] = "delete",
        ["pgup"] = "pageup", ["pgdn"] = "pagedown", ["spacebar"] = "space",
    };

    private static readonly HashSet<string> Modifiers = ["ctrl", "shift", "alt", "win"];

    private static readonly HashSet<string> Named =
    [
        "enter", "tab", "escape", "space", "backspace", "delete", "insert", "home", "end", "pageup", "pagedown",
        "up", "down", "left", "right", "plus", "minus", "comma", "period", "slash", "capslock", "printscreen",
        "volumeup", "volumedown", "volumemute", "playpause", "nexttrack", "prevtrack", "mediastop",
    ];

    /// <summary>The combos of a spec, each as lower-case key names. Throws ArgumentException
    /// naming the first key it doesn't know.</summary>
    public static List<List<string>> Parse(string spec)
    {
        var combos = new List<List<string>>();
        foreach (var part in spec.Split([' ', ',', '\t', '\n'], StringSplitOptions.RemoveEmptyEntries))
        {
            var combo = new List<string>();
            foreach (var raw in part.Split('+'))
            {
                var key = raw.Trim().ToLowerInvariant();
                if (Aliases.TryGetValue(key, out var alias)) key = alias;
                var known = Modifiers.Contains(key) || Named.Contains(key)
                            || (key.Length == 1 && char.IsAsciiLetterOrDigit(key[0]))
                            || (key.Length is 2 or 3 && key[0] == 'f' && int.TryParse(key[1..], out var f) && f is >= 1 and <= 24);
                if (!known) throw new ArgumentException($"unknown key \"{raw}\" in \"{part}\"");
                combo.Add(key);
            }
            if (combo.All(Modifiers.Contains) && combo.Count > 1)
                throw new ArgumentException($"\"{part}\" has no key besides its modifiers");
            combos.Add(combo);
        }
        if (combos.Count == 0) throw new ArgumentException("no keys given");
        return combos;
    }

    /// <summary>Presses every combo of a spec in turn.</summary>
    public static void SendKeys(string spec)
    {
        foreach (var combo in Parse(spec))
            if (!SendCombo(combo)) throw new InvalidOperationException("the key press could not be sent");
    }

    public static void TypeText(string text)
    {
        if (!TryTypeText(text, CancellationToken.None)) throw new InvalidOperationException("the text could not be typed");
    }

    /// <summary>Presses one combo: modifiers held while the last key goes down and up.</summary>
    public static bool SendCombo(List<string> combo)
    {
        if (combo.Count == 0) return false;
        if (OperatingSystem.IsWindows()) return WindowsCombo(combo);
        if (OperatingSystem.IsMacOS()) return MacCombo(combo);
        return Sh.RunWithTimeout(5000, "xdotool", "key", "--clearmodifiers", string.Join('+', combo.Select(XKey))) != null;
    }

    public static bool TryTypeText(string text, CancellationToken ct)
    {
        if (text.Length == 0) return true;
        ct.ThrowIfCancellationRequested();
        if (OperatingSystem.IsWindows()) return WindowsType(text);
        if (OperatingSystem.IsMacOS())
            return Sh.RunWithTimeout(10_000, "osascript", "-e", "on run argv", "-e",
                "tell application \"System Events\" to keystroke (item 1 of argv)", "-e", "end run", text) != null;
        return Sh.RunWithTimeout(10_000, "xdotool", "type", "--clearmodifiers", "--delay", "5", "--", text) != null;
    }

    private static string XKey(string key) => key switch
    {
        "ctrl" => "ctrl", "shift" => "shift", "alt" => "alt", "win" => "super",
        "enter" => "Return", "tab" => "Tab", "escape" => "Escape", "space" => "space", "backspace" => "BackSpace",
        "delete" => "Delete", "insert" => "Insert", "home" => "Home", "end" => "End", "pageup" => "Prior",
        "pagedown" => "Next", "up" => "Up", "down" => "Down", "left" => "Left", "right" => "Right",
        "plus" => "plus", "minus" => "minus", "comma" => "comma", "period" => "period", "slash" => "slash",
        "capslock" => "Caps_Lock", "printscreen" => "Print", "volumeup" => "XF86AudioRaiseVolume",
        "volumedown" => "XF86AudioLowerVolume", "volumemute" => "XF86AudioMute", "playpause" => "XF86AudioPlay",
        "nexttrack" => "XF86AudioNext", "prevtrack" => "XF86AudioPrev", "mediastop" => "XF86AudioStop",
        _ when key.Length > 1 && key[0] == 'f' => key.ToUpperInvariant(),
        _ => key,
    };

    // ── macOS: System Events key codes for named keys, keystroke for characters ──

    private static bool MacCombo(List<string> combo)
    {
        var mods = combo.Where(Modifiers.Contains).Select(m => m switch
        {
            "ctrl" => "control down", "shift" => "shift down", "alt" => "option down", _ => "command down",
        }).ToList();
        var key = combo.LastOrDefault(k => !Modifiers.Contains(k));
        if (key == null) return false;
        var code = key switch
        {
            "enter" => 36, "tab" => 48, "space" => 49, "backspace" => 51, "escape" => 53, "delete" => 117,
            "home" => 115, "end" => 119, "pageup" => 116, "pagedown" => 121, "left" => 123, "right" => 124,
            "down" => 125, "up" => 126, "f1" => 122, "f2" => 120, "f3" => 99, "f4" => 118, "f5" => 96, "f6" => 97,
            "f7" => 98, "f8" => 100, "f9" => 101, "f10" => 109, "f11" => 103, "f12" => 111, _ => -1,
        };
        var press = code >= 0 ? $"key code {code}" : $"keystroke \"{MacChar(key)}\"";
        var using_ = mods.Count == 0 ? "" : " using {" + string.Join(", ", mods) + "}";
        return Sh.RunWithTimeout(5000, "osascript", "-e", $"tell application \"System Events\" to {press}{using_}") != null;
    }

    private static string MacChar(string key) => key switch
    {
        "plus" => "+", "minus" => "-", "comma" => ",", "period" => ".", "slash" => "/", _ => key,
    };

    // ── Windows: SendInput ──

    private const uint InputKeyboard = 1, KeyUp = 0x0002, Unicode = 0x0004;

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput { public ushort Vk; public ushort Scan; public uint Flags; public uint Time; public nint Extra; }

    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input { [FieldOffset(0)] public uint Type; [FieldOffset(8)] public KeyboardInput Ki; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    private static ushort Vk(string key) => key switch
    {
        "ctrl" => 0x11, "shift" => 0x10, "alt" => 0x12, "win" => 0x5B, "enter" => 0x0D, "tab" => 0x09,
        "escape" => 0x1B, "space" => 0x20, "backspace" => 0x08, "delete" => 0x2E, "insert" => 0x2D, "home" => 0x24,
        "end" => 0x23, "pageup" => 0x21, "pagedown" => 0x22, "left" => 0x25, "up" => 0x26, "right" => 0x27,
        "down" => 0x28, "plus" => 0xBB, "minus" => 0xBD, "comma" => 0xBC, "period" => 0xBE, "slash" => 0xBF,
        "capslock" => 0x14, "printscreen" => 0x2C, "volumemute" => 0xAD, "volumedown" => 0xAE, "volumeup" => 0xAF,
        "nexttrack" => 0xB0, "prevtrack" => 0xB1, "mediastop" => 0xB2, "playpause" => 0xB3,
        _ when key.Length > 1 && key[0] == 'f' => (ushort)(0x70 + int.Parse(key[1..], CultureInfo.InvariantCulture) - 1),
        _ => char.ToUpperInvariant(key[0]),
    };

    private static Input Key(ushort vk, ushort scan, uint flags) =>
        new() { Type = InputKeyboard, Ki = new KeyboardInput { Vk = vk, Scan = scan, Flags = flags } };

    private static bool WindowsCombo(List<string> combo)
    {
        var vks = combo.Select(Vk).ToList();
        var inputs = vks.Select(v => Key(v, 0, 0)).Concat(Enumerable.Reverse(vks).Select(v => Key(v, 0, KeyUp))).ToArray();
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;
    }

    private static bool WindowsType(string text)
    {
        var inputs = text.SelectMany(c => new[] { Key(0, c, Unicode), Key(0, c, Unicode | KeyUp) }).ToArray();
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;
    }
}
