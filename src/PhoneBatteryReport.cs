namespace ZenreNo.Agent;

/// <summary>
/// The phone's latest battery report (POST /api/phone/battery): level in percent, whether it is
/// plugged in, the battery temperature in °C if sent, when it arrived (Unix ms), where the level
/// came from and the USB port type, both lower-cased or null.
/// </summary>
public sealed record PhoneBatteryReport(int Level, bool Plugged, double? Temp, long At,
    string? Source = null, string? Usb = null);
