/*
 * Describes what a phone page holds (icon, layout, widgets, photo background, free-form options)
 * and the rule records that act on events, all as plain property bags that System.Text.Json fills
 * and writes back. Each widget keeps its settings as raw JSON elements. Code reads those settings
 * through typed accessors that all go through Opt, and writes them with Set. Clone gives an
 * independent copy of a widget, so a change to the copy leaves the original alone.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

/// <summary>One editable display on the phone.</summary>
public sealed class PageConfig
{
    [JsonConverter(typeof(IconJsonConverter))] public string Icon { get; set; } = "";
    public string? Template { get; set; }
    public string? Type { get; set; }

    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public AppearanceConfig? Appearance { get; set; }
    public int? IdleSec { get; set; }
    public System.Collections.Generic.List<WidgetConfig>? Widgets { get; set; }
    public PhotoBgConfig? PhotoBg { get; set; }
    public bool? Upright { get; set; }
    /// <summary>
    /// Raw JSON values keyed by name, so page settings need no fixed schema here.
    /// </summary>
    public Dictionary<string, JsonElement>? Options { get; set; }
}

public sealed class PhotoBgConfig
{
    public bool Enabled { get; set; }
    public int Dim { get; set; } = 45;
}

public sealed class WidgetConfig
{
    public string Id { get; set; } = "";
    public string Type { get; set; } = "";
    public AppearanceConfig? Appearance { get; set; }
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; } = 1;
    public int H { get; set; } = 1;

    // Free-form widget settings.
    public Dictionary<string, JsonElement>? Options { get; set; }

    /// <summary>Grid cell when upright. Null = the defaults above.</summary>
    public GridPlace? Upright { get; set; }
    /// <summary>Hidden in landscape.</summary>
    [JsonConverter(typeof(OptionalTrueJsonConverter))] public bool? LandscapeHidden { get; set; }

    /// <summary>
    /// Yields null both when Options is null and when the key is absent, so every typed accessor
    /// below treats "no options" and "no such key" the same.
    /// </summary>
    public JsonElement? Opt(string key) =>
        Options != null && Options.TryGetValue(key, out var v) ? v : null;
    public string? Str(string key) => Opt(key) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    /// <summary>
    /// Reads the number as a double and casts it, which truncates toward zero: 2.7 gives 2 and -2.7
    /// gives -2. A non-numeric value, such as the string "3", gives null.
    /// </summary>
    public int? Int(string key) => Opt(key) is { ValueKind: JsonValueKind.Number } v && v.TryGetDouble(out var d) ? (int)d : null;
    /// <summary>
    /// Only JSON true or false count; a string like "true" or a number like 1 gives null.
    /// </summary>
    public bool? Bool(string key) => Opt(key) is { } v ? v.ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => null,
    } : null;
    /// <summary>
    /// Creates the dictionary on first write and overwrites any existing key, serializing the value
    /// with default serializer options.
    /// </summary>
    public void Set(string key, object value) =>
        (Options ??= [])[key] = JsonSerializer.SerializeToElement(value);

    /// <summary>
    /// Option elements are cloned with JsonElement.Clone so they stay valid apart from the source
    /// document; Appearance and Upright are cloned through their own Clone methods.
    /// </summary>
    public WidgetConfig Clone() => new()
    {
        Id = Id, Type = Type, X = X, Y = Y, W = W, H = H,
        Appearance = Appearance?.Clone(),
        Options = Options?.ToDictionary(kv => kv.Key, kv => kv.Value.Clone()),
        Upright = Upright?.Clone(), LandscapeHidden = LandscapeHidden,
    };
}

/// <summary>A widget's cell under one orientation.</summary>
public sealed class GridPlace
{
    public int X { get; set; }
    public int Y { get; set; }
    public int W { get; set; } = 1;
    public int H { get; set; } = 1;
    public GridPlace Clone() => new() { X = X, Y = Y, W = W, H = H };
}

public sealed class RuleConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string? Match { get; set; }
    public string When { get; set; } = "session-waiting";
    public bool WhileActive { get; set; } = true;
    public int Priority { get; set; } = 5;
    public double? Value { get; set; }
    public string Then { get; set; } = "goto";          // goto | notify | push | shortcut | night
    public string? Page { get; set; }
    public string? Text { get; set; }
    public string? Level { get; set; }
    public string? Key { get; set; }
    public string? PushValue { get; set; }
    public string? Shortcut { get; set; }

    public int ForSec { get; set; }
    public int CooldownMin { get; set; }
    public string? Days { get; set; }
    public string? During { get; set; }
    public int? CountdownSec { get; set; }

    public string? Op { get; set; }
    public string? Arg { get; set; }

    /// <summary>Known trigger kinds, for a phone-side rule editor.</summary>
    public static readonly string[] Triggers =
        ["session-waiting", "session-busy", "media-playing", "process-running",
         "app-in-front", "mic-in-use", "camera-in-use", "obs-live",
         "calendar-event", "calendar-soon", "cpu-above", "cpu-temp-above",
         "phone-battery-temp-above", "idle", "time", "push", "quota-above",
         "review-requested", "ci-failed", "battery-low", "ping-high", "always"];
    /// <summary>
    /// Lists the same values as the Then comment above.
    /// </summary>
    public static readonly string[] Actions = ["goto", "notify", "push", "shortcut", "night"];
}
