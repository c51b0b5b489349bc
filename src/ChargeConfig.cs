using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

/// <summary>
/// Keeps the phone's charge within a range: at or under Min charging is
/// turned on, at or above Max it is turned off, and anywhere between is
/// left alone.
/// </summary>
public sealed class ChargeConfig
{
    public const string MethodHa = "ha", MethodShortcuts = "shortcuts", ActionOn = "on", ActionOff = "off";
    public bool Enabled { get; set; }
    /// <summary>
    /// With the defaults, charging goes on at 50% or below and off at 80% or above. From 51 to 79
    /// the current state is left as is, so it doesn't flip on every reading.
    /// </summary>
    public int Max { get; set; } = 80;
    /// <summary>The other half of the range: drops to here put charging back on.</summary>
    public int Min { get; set; } = 50;
    public string Method { get; set; } = "ha";

    /// <summary>Instead of stopping charge at max, show a reminder.</summary>
    [JsonConverter(typeof(OptInBoolJsonConverter))] public bool Reminders { get; set; }
    [JsonConverter(typeof(OptInBoolJsonConverter))] public bool ReminderAutoDismiss { get; set; }
    /// <summary>Home Assistant entity to switch.</summary>
    public string? Entity { get; set; }
    public string? OnShortcut { get; set; }

    public string? OffShortcut { get; set; }
}
