using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// Screen brightness on a KDE Plasma desktop, over the session D-Bus with busctl. Plasma 6 lists
/// each display under org.kde.ScreenBrightness; Plasma 5's PowerDevil has a single control for the
/// built-in screen. Levels are 0..100 here and scaled to the display's own maximum. Other desktops
/// have none.
/// </summary>
public sealed partial class KdeBrightness
{
    private const string Service6 = "org.kde.ScreenBrightness", Path6 = "/org/kde/ScreenBrightness";
    private const string Service5 = "org.kde.Solid.PowerManagement",
        Path5 = "/org/kde/Solid/PowerManagement/Actions/BrightnessControl",
        Interface5 = "org.kde.Solid.PowerManagement.Actions.BrightnessControl";
    /// The id of Plasma 5's one screen.
    private const string Single = "powerdevil";

    private readonly Func<string[], string?> _busctl;

    internal KdeBrightness(Func<string[], string?> busctl) => _busctl = busctl;

    /// A KDE session on Linux with busctl; null elsewhere.
    public static KdeBrightness? TryCreate()
    {
        if (!OperatingSystem.IsLinux()
            || !(Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP") ?? "").Contains("KDE", StringComparison.OrdinalIgnoreCase)
            || Sh.Which("busctl") is null) return null;
        return new KdeBrightness(args => Sh.Run("busctl", ["--user", .. args]));
    }

    /// The screens whose brightness can be set, with their level now.
    public IReadOnlyList<DeckMonitor> List()
    {
        var displays = Strings(_busctl(["get-property", Service6, Path6, Service6, "DisplaysDBusNames"]));
        if (displays.Count > 0)
            return [.. displays.Select(name =>
            {
                var path = Path6 + "/" + name;
                var label = Strings(_busctl(["get-property", Service6, path, Service6 + ".Display", "Label"])).FirstOrDefault() ?? name;
                return new DeckMonitor(name, label, Percent(Number(_busctl(["get-property", Service6, path, Service6 + ".Display", "Brightness"])),
                    Number(_busctl(["get-property", Service6, path, Service6 + ".Display", "MaxBrightness"]))), 0, 0, 0);
            })];
        var max = Number(_busctl(["call", Service5, Path5, Interface5, "brightnessMax"]));
        if (max is not > 0) return [];
        return [new DeckMonitor(Single, "Built-in display", Percent(Number(_busctl(["call", Service5, Path5, Interface5, "brightness"])), max), 0, 0, 0)];
    }

    /// Sets a screen to a level of 0..100.
    public bool Set(string id, int value)
    {
        if (id == Single)
        {
            var max = Number(_busctl(["call", Service5, Path5, Interface5, "brightnessMax"]));
            return max is > 0 && _busctl(["call", Service5, Path5, Interface5, "setBrightness", "i", Scaled(value, max.Value)]) is not null;
        }
        if (!Strings(_busctl(["get-property", Service6, Path6, Service6, "DisplaysDBusNames"])).Contains(id)) return false;
        var path = Path6 + "/" + id;
        var top = Number(_busctl(["get-property", Service6, path, Service6 + ".Display", "MaxBrightness"]));
        // The flags argument 0 asks for the usual on-screen indicator.
        return top is > 0 && _busctl(["call", Service6, path, Service6 + ".Display", "SetBrightness", "iu", Scaled(value, top.Value), "0"]) is not null;
    }

    private static string Scaled(int percent, int max) => ((int)Math.Round(Math.Clamp(percent, 0, 100) * max / 100.0)).ToString();

    private static int? Percent(int? value, int? max) =>
        value is { } v && max is > 0 ? (int)Math.Round(v * 100.0 / max.Value) : null;

    /// busctl's "i 500" or "u 500".
    private static int? Number(string? reply) =>
        reply is not null && NumberRe().Match(reply) is { Success: true } m ? int.Parse(m.Groups[1].Value) : null;

    /// busctl's `s "text"` or `as 2 "a" "b"`.
    private static List<string> Strings(string? reply) =>
        reply is null ? [] : [.. QuotedRe().Matches(reply).Select(m => Regex.Unescape(m.Groups[1].Value))];

    [GeneratedRegex(@"^[a-z]\s+(-?\d+)")]
    private static partial Regex NumberRe();

    [GeneratedRegex(@"""((?:[^""\\]|\\.)*)""")]
    private static partial Regex QuotedRe();
}
