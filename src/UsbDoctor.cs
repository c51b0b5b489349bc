namespace ZenreNo.Agent;

/// <summary>
/// Says why USB is not working when the phone itself shows it is on a cable: its battery report
/// says it charges from a USB port, yet adb lists no usable phone.
/// </summary>
public static class UsbDoctor
{
    /// <summary>Reports older than this (three minutes) say nothing about the cable now.</summary>
    public const long FreshMs = 180_000;

    public static string? Diagnose(PhoneBatteryReport? report, bool connected, long nowMs)
    {
        if (connected || report is null || !report.Plugged || report.Usb != "usb") return null;
        if (nowMs - report.At is < 0 or > FreshMs) return null;
        return "The phone is charging from this computer's USB port, but adb does not see it. "
            + "Turn on USB debugging in the phone's developer options, accept the \"Allow USB debugging\" prompt, "
            + "and use a data cable rather than a charge-only one.";
    }
}
