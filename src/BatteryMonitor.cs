using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// Batteries for the batteries widget and the battery-low rule, read every 30 seconds: the computer's own
/// (Linux /sys/class/power_supply, macOS pmset, Windows GetSystemPowerStatus), and the wireless devices the
/// batteries settings ask for (a Corsair keyboard or mouse, which Linux lists in power_supply with device scope).
/// </summary>
public sealed partial class BatteryMonitor(ILogger<BatteryMonitor> log, ConfigStore? config = null) : BackgroundService
{
    volatile IReadOnlyList<DeviceBattery> _devices = [];

    internal string PowerSupplyDir { get; init; } = "/sys/class/power_supply";

    public IReadOnlyList<DeviceBattery> Snapshot() => _devices;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try { _devices = Read(); }
            catch (Exception ex) { log.LogDebug("batteries: {Msg}", ex.Message); }
            await Task.Delay(30_000, ct);
        }
    }

    internal IReadOnlyList<DeviceBattery> Read()
    {
        var corsair = config?.Get().Batteries.Corsair ?? false;
        if (OperatingSystem.IsMacOS()) return ParsePmset(Sh.Run("pmset", "-g", "batt") ?? "");
        if (OperatingSystem.IsWindows()) return WindowsBattery() is { } b ? [b] : [];
        return ReadPowerSupply(PowerSupplyDir, corsair);
    }

    /// <summary>Each Battery entry of power_supply. System batteries (no scope, or scope System) are the computer's;
    /// device-scope batteries are peripherals, listed only when they are Corsair's and Corsair is asked for.</summary>
    internal static IReadOnlyList<DeviceBattery> ReadPowerSupply(string dir, bool corsair)
    {
        var list = new List<DeviceBattery>();
        if (!Directory.Exists(dir)) return list;
        foreach (var supply in Directory.GetDirectories(dir).Order(StringComparer.Ordinal))
        {
            string? Text(string file) => Sh.ReadFile(Path.Combine(supply, file))?.Trim();
            if (Text("type") != "Battery") continue;
            var device = Text("scope") == "Device";
            var model = Text("model_name");
            var maker = Text("manufacturer");
            if (device && !(corsair && $"{maker} {model}".Contains("corsair", StringComparison.OrdinalIgnoreCase))) continue;
            int? level = int.TryParse(Text("capacity"), CultureInfo.InvariantCulture, out var c) ? c : null;
            // Without capacity, the energy (µWh) or charge (µAh) counters give the share.
            level ??= Share(Text("energy_now"), Text("energy_full")) ?? Share(Text("charge_now"), Text("charge_full"));
            if (level is not { } pct) continue;
            bool? charging = Text("status") switch
            {
                "Charging" or "Full" => true,
                "Discharging" or "Not charging" => false,
                _ => null,
            };
            list.Add(new DeviceBattery(
                device ? (model is { Length: > 0 } ? model : Path.GetFileName(supply)) : "Computer",
                Math.Clamp(pct, 0, 100),
                device ? KindOf(model) : "computer",
                charging));
        }
        return list;
    }

    static int? Share(string? now, string? full)
        => long.TryParse(now, out var n) && long.TryParse(full, out var f) && f > 0 ? (int)Math.Round(100.0 * n / f) : null;

    static string KindOf(string? model)
        => model is null ? "device"
            : model.Contains("mouse", StringComparison.OrdinalIgnoreCase) ? "mouse"
            : model.Contains("keyboard", StringComparison.OrdinalIgnoreCase) ? "keyboard"
            : model.Contains("headset", StringComparison.OrdinalIgnoreCase) ? "headset"
            : "device";

    /// <summary>`pmset -g batt`: " -InternalBattery-0 (id=…)	85%; charging; 1:02 remaining present: true".</summary>
    internal static IReadOnlyList<DeviceBattery> ParsePmset(string text)
        => PmsetLine().Matches(text).Select(m => new DeviceBattery("Computer",
                int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), "computer",
                m.Groups[2].Value.Trim() switch
                {
                    "charging" or "charged" or "finishing charge" => true,
                    "discharging" or "AC attached" => false,
                    _ => null,
                }))
            .ToList();

    [GeneratedRegex(@"InternalBattery\S*\s*(?:\(id=\d+\))?\s*(\d+)%;\s*([^;]+);")]
    private static partial Regex PmsetLine();

    [StructLayout(LayoutKind.Sequential)]
    struct SystemPowerStatus
    {
        public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag;
        public int BatteryLifeTime, BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    static extern bool GetSystemPowerStatus(out SystemPowerStatus status);

    /// <summary>The computer's battery on Windows; null on a desktop (flag 128) or when the percentage is unknown (255).</summary>
    static DeviceBattery? WindowsBattery()
    {
        if (!GetSystemPowerStatus(out var s) || (s.BatteryFlag & 128) != 0 || s.BatteryLifePercent > 100) return null;
        bool? charging = (s.BatteryFlag & 8) != 0 ? true : s.ACLineStatus switch { 0 => false, 1 => s.BatteryLifePercent == 100, _ => null };
        return new DeviceBattery("Computer", s.BatteryLifePercent, "computer", charging);
    }
}
