using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>Parsing and merging of the GPU sources SystemMonitor reads: nvidia-smi's CSV, the kernel's DRM
/// entries in sysfs, and LibreHardwareMonitor's value strings.</summary>
public static partial class Gpus
{
    /// <summary>One list from the sources in priority order. A later source adds only the cards of vendors no
    /// earlier source reported, so a card seen both by nvidia-smi and by sysfs is listed once. Dedicated cards come
    /// before integrated ones, so the first entry is the main GPU.</summary>
    public static IReadOnlyList<GpuInfo> Compose(IEnumerable<IReadOnlyList<GpuInfo>?> sources)
    {
        var all = new List<GpuInfo>();
        foreach (var source in sources)
        {
            if (source is null) continue;
            var seen = all.Select(g => g.Vendor).ToHashSet();
            all.AddRange(source.Where(g => g.Vendor is null || !seen.Contains(g.Vendor)));
        }
        // OrderBy is stable, so cards keep their source order within each kind.
        return all.OrderBy(g => g.Integrated).ToList();
    }

    /// <summary>`nvidia-smi --query-gpu=index,name,driver_version --format=csv,noheader`: card index to name and driver.</summary>
    public static IReadOnlyDictionary<int, (string Name, string Driver)> ParseNvidiaNames(string csv)
    {
        var names = new Dictionary<int, (string, string)>();
        foreach (var line in csv.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var f = line.Split(',', StringSplitOptions.TrimEntries);
            if (f.Length >= 3 && int.TryParse(f[0], CultureInfo.InvariantCulture, out var idx))
                names[idx] = (f[1], f[2]);
        }
        return names;
    }

    /// <summary>One line of the nounits stream: index, utilization, temperature, power draw and limit, memory used and
    /// total (MiB), fan %, graphics and memory clocks. "[N/A]" figures read as null; a line without a numeric index
    /// or with too few fields gives null.</summary>
    public static (int Index, GpuInfo Info)? ParseNvidiaLine(string line, IReadOnlyDictionary<int, (string Name, string Driver)> names)
    {
        var f = line.Split(',', StringSplitOptions.TrimEntries);
        if (f.Length < 10 || !int.TryParse(f[0], CultureInfo.InvariantCulture, out var idx)) return null;
        double? Num(int i) => double.TryParse(f[i], NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
        double? Gib(int i) => Num(i) is { } mib ? Math.Round(mib / 1024, 1) : null;
        var known = names.TryGetValue(idx, out var n);
        return (idx, new GpuInfo(known ? n.Name : "NVIDIA GPU", Num(1), Num(2), Num(3), Num(4), Gib(5), Gib(6), Num(7), Num(8),
            "nvidia", "nvidia-smi", MemClockMhz: Num(9)) { Driver = known ? n.Driver : null });
    }

    /// <summary>AMD and Intel cards under /sys/class/drm (card0, card1 …; connectors such as card0-DP-1 are skipped).
    /// Names come from the card's product_name, else the PCI id database, else the vendor. Integrated cards (Intel, and
    /// AMD parts with under 1 GiB of their own memory) share system memory, whose total comes from procDir/meminfo.
    /// NVIDIA cards are left to nvidia-smi: the driver publishes nothing here.</summary>
    public static IReadOnlyList<GpuInfo> ReadSysfs(string drmDir, string? pciIds, string procDir, Func<string, string?>? read)
    {
        read ??= Sh.ReadFile;
        var gpus = new List<GpuInfo>();
        if (!Directory.Exists(drmDir)) return gpus;
        foreach (var card in Directory.GetDirectories(drmDir).Where(d => CardDir().IsMatch(Path.GetFileName(d)))
                     .OrderBy(d => int.Parse(Path.GetFileName(d)[4..], CultureInfo.InvariantCulture)))
        {
            var dev = Path.Combine(card, "device");
            string? Text(string file) => read(Path.Combine(dev, file))?.Trim();
            double? Num(string file) => double.TryParse(Text(file), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : null;
            var vendorId = Text("vendor")?.ToLowerInvariant();
            var vendor = vendorId switch { "0x1002" => "amd", "0x8086" => "intel", _ => null };
            if (vendor is null) continue;
            var hwmon = Directory.Exists(Path.Combine(dev, "hwmon"))
                ? Directory.GetDirectories(Path.Combine(dev, "hwmon")).Order(StringComparer.Ordinal).FirstOrDefault() : null;
            double? Hw(string file, double scale)
                => hwmon is not null && double.TryParse(read(Path.Combine(hwmon, file))?.Trim(), NumberStyles.Float,
                    CultureInfo.InvariantCulture, out var v) ? Math.Round(v / scale, 1) : null;
            var vramTotal = Num("mem_info_vram_total");
            var integrated = vendor == "intel" || vramTotal is null or < 1_073_741_824;
            var memTotal = integrated
                ? UnixMemTotal(procDir, read)
                : vramTotal is { } t ? Math.Round(t / 1_073_741_824, 1) : null;
            // Intel's i915/xe report the current frequency on the card itself; amdgpu lists its levels with the
            // active one starred.
            var clock = read(Path.Combine(card, "gt_cur_freq_mhz"))?.Trim() is { } gt
                        && double.TryParse(gt, CultureInfo.InvariantCulture, out var mhz) ? mhz
                : ActiveLevel(Text("pp_dpm_sclk"));
            var pwm = Hw("pwm1", 2.55);
            gpus.Add(new GpuInfo(
                Text("product_name") is { Length: > 0 } product ? product
                    : PciName(pciIds, vendorId!, Text("device")) ?? (vendor == "amd" ? "AMD GPU" : "Intel GPU"),
                Num("gpu_busy_percent"),
                Hw("temp1_input", 1000),
                Hw("power1_average", 1_000_000) ?? Hw("power1_input", 1_000_000),
                Hw("power1_cap", 1_000_000),
                Num("mem_info_vram_used") is { } used && !integrated ? Math.Round(used / 1_073_741_824, 1) : null,
                memTotal,
                pwm,
                clock,
                vendor, "sysfs",
                Integrated: integrated,
                MemClockMhz: ActiveLevel(Text("pp_dpm_mclk")),
                FanRpm: Hw("fan1_input", 1)));
        }
        return gpus;
    }

    [GeneratedRegex(@"^card\d+$")]
    private static partial Regex CardDir();

    static double? UnixMemTotal(string procDir, Func<string, string?> read)
        => Regex.Match(read(Path.Combine(procDir, "meminfo")) ?? "", @"^MemTotal:\s+(\d+)", RegexOptions.Multiline) is { Success: true } m
            ? Math.Round(double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) * 1024 / 1_073_741_824, 1) : null;

    /// <summary>The starred level of an amdgpu pp_dpm_* list: "1: 1800Mhz *" gives 1800.</summary>
    static double? ActiveLevel(string? levels)
        => levels is null ? null
            : Regex.Match(levels, @"^\d+:\s*(\d+)\s*Mhz\s*\*", RegexOptions.Multiline | RegexOptions.IgnoreCase) is { Success: true } m
                ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : null;

    /// <summary>The device's name in the pci.ids database ("vendor" lines at the margin, devices one tab in); null when
    /// the database or the entry is missing.</summary>
    static string? PciName(string? pciIds, string vendorId, string? deviceId)
    {
        if (deviceId is null) return null;
        var path = pciIds ?? new[] { "/usr/share/misc/pci.ids", "/usr/share/hwdata/pci.ids" }.FirstOrDefault(File.Exists);
        if (path is null || !File.Exists(path)) return null;
        string vendor = vendorId[2..], device = deviceId.ToLowerInvariant()[2..];
        var inVendor = false;
        foreach (var line in File.ReadLines(path))
        {
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] != '\t') { inVendor = line.StartsWith(vendor + "  ", StringComparison.OrdinalIgnoreCase); continue; }
            if (inVendor && line.Length > 1 && line[1] != '\t' && line[1..].StartsWith(device + "  ", StringComparison.OrdinalIgnoreCase))
            {
                var name = line[(device.Length + 3)..].Trim();
                // "Navi 31 [Radeon RX 7900 XT/7900 XTX]": the bracketed marketing name is the one people know.
                return Regex.Match(name, @"\[([^\]]+)\]\s*$") is { Success: true } b ? b.Groups[1].Value : name;
            }
        }
        return null;
    }

    /// <summary>A LibreHardwareMonitor value string ("45.0 °C", "12.3 W", "35 %", "1500 MHz", "1200 RPM", "2048 MB")
    /// as its kind and number: temp, power, load (fan for a Control sensor), clock, rpm or mem (in GiB). The decimal
    /// separator may be a comma. Null when the text holds no number or an unknown unit.</summary>
    public static (string, double)? ParseLhmValue(string text, string? type)
    {
        var m = Regex.Match(text.Trim(), @"^(-?\d+(?:[.,]\d+)?)\s*(.*)$");
        if (!m.Success) return null;
        var value = double.Parse(m.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        return m.Groups[2].Value.Trim() switch
        {
            "°C" => ("temp", value),
            "W" => ("power", value),
            "%" => (type == "Control" ? "fan" : "load", value),
            "MHz" => ("clock", value),
            "RPM" => ("rpm", value),
            "MB" => ("mem", Math.Round(value / 1024, 1)),
            "GB" => ("mem", value),
            _ => null,
        };
    }
}
