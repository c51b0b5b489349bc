namespace ZenreNo.Agent;

/// <summary>Home Assistant connection; the token is sent as Bearer.</summary>
public sealed class HomeAssistantConfig
{
    /// <summary>API base (say "http://ha.local:8123").</summary>
    public string? Url { get; set; }
    public string? Token { get; set; }
}

public sealed class PhoneConfig
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Lists page ids for this phone. Null and an empty list are distinct values.
    /// </summary>
    public List<string>? Pages { get; set; }
    public string? HomePage { get; set; }
}

/// <summary>One feed source.</summary>
public sealed class FeedSource
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string Category { get; set; } = "";
}

/// <summary>One calendar source.</summary>
public sealed class CalendarSource
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public string? Color { get; set; }     // "#rrggbb"
}

/// <summary>
/// One shortcut tile: a command to run plus the tile's look.
/// </summary>
public sealed class Shortcut
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    [System.Text.Json.Serialization.JsonConverter(typeof(IconJsonConverter))] public string Icon { get; set; } = "";
    public string Color { get; set; } = "#6b7280";
    public string Cmd { get; set; } = "";
    /// <summary>Arguments — its own field rather than crammed into Cmd so a path with a space in it still runs as one command.</summary>
    public string? Args { get; set; }
    public string? Cwd { get; set; }
    /// <summary>Two-state: whether the next tap should run OffCmd or Cmd.</summary>
    public bool Toggle { get; set; }
    public string? StateKey { get; set; }
    public string? OffCmd { get; set; }
    public string? OffArgs { get; set; }
    public string? LongPress { get; set; }
    public List<string>? Steps { get; set; }
    /// <summary>
    /// Upper bound on the number of Cycle entries.
    /// </summary>
    public const int MaxCycle = 20;
    public List<string>? Cycle { get; set; }
    // A numeric magnitude rather than button steps.
    public ShortcutValue? Value { get; set; }
    [System.Text.Json.Serialization.JsonConverter(typeof(IconSizeJsonConverter))] public string? IconSize { get; set; }
    public static readonly string[] IconSizes = ["m", "l", "max"];
}

/// <summary>A shortcut card's numeric magnitude.</summary>
public sealed class ShortcutValue
{
    /// <summary>
    /// Largest magnitude accepted for Min, Max and Step.
    /// </summary>
    internal const double Limit = 1e12;
    /// <summary>Smallest accepted step.</summary>
    internal const double MinStep = 1e-6;
    /// <summary>
    /// Six decimals matches MinStep: 1e-6 is 0.000001, so rounding to this many places keeps the
    /// smallest step.
    /// </summary>
    internal const int Decimals = 6;
    public double Min { get; set; }
    /// <summary>
    /// The defaults give a 0 to 100 range in steps of 1, which is 101 values.
    /// </summary>
    public double Max { get; set; } = 100;
    public double Step { get; set; } = 1;
}
