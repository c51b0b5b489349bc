/*
 * Reads CPU load counters, memory use, CPU name, CPU temperature and CPU package power on macOS or
 * Linux, branching on the running OS. macOS data comes from Mach host_statistics and from sysctl
 * and vm_stat output run through Sh.Run; Linux data comes from /proc and /sys files. CpuTimes
 * returns cumulative counters, so a caller diffs two samples to get a load figure. The macOS
 * memory result is cached in shared static fields for five seconds. RaplPower keeps its previous
 * energy sample between Read calls, so it needs two successive calls with Stopwatch timestamps
 * before it yields a wattage.
 */
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// System metrics for macOS and Linux via native calls (Mach host_statistics on
/// macOS) and plain files (/proc, /sys).
/// </summary>
public static partial class UnixSystem
{
    // ---- macOS Mach ----

    [DllImport("/usr/lib/libSystem.dylib")]
    private static extern uint mach_host_self();

    [DllImport("/usr/lib/libSystem.dylib")]
    private static extern int host_statistics(uint host, int flavor, [In, Out] int[] info, ref int count);

    /// <summary>
    /// Last macOS memory result and the TickCount64 milliseconds when it was taken; only the macOS
    /// branch of Memory reads or writes them.
    /// </summary>
    private static (double Used, double Total) _mem;
    private static long _memAt;

    // ---- CPU load: (idle, total) since boot ----

    public static (long Idle, long Total) CpuTimes()
    {
        if (OperatingSystem.IsMacOS())
        {
            var info = new int[4];
            int count = 4;
            // Flavor 3 fills four counters, and count is passed in and out as the array length; a
            // nonzero return means failure and yields (0, 0).
            if (host_statistics(mach_host_self(), 3 /* CPU_LOAD_INFO */, info, ref count) != 0)
                return (0, 0);
            return (info[2], (long)info[0] + info[1] + info[2] + info[3]);
        }
        // The first /proc/stat line is the aggregate cpu line; the label is skipped and the first
        // eight counters are kept.
        var fields = File.ReadLines("/proc/stat").First().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Skip(1).Take(8).Select(long.Parse).ToArray();
        // Idle counts idle plus iowait, for example "cpu 10 0 5 80 5 0 0 0" gives (85, 100).
        return (fields[3] + fields[4], fields.Sum());
    }

    // ---- Memory: (used, total) bytes ----

    public static (double Used, double Total) Memory()
    {
        if (OperatingSystem.IsMacOS())
        {
            // A zero Total, as after a failed sysctl, skips the cache, so the next call retries
            // instead of reusing the failure for five seconds.
            if (Environment.TickCount64 - _memAt < 5000 && _mem.Total > 0) return _mem;
            _memAt = Environment.TickCount64;
            double total = double.TryParse(Sh.Run("sysctl", "-n", "hw.memsize")?.Trim(), out var t) ? t : 0;
            var vm = Sh.Run("vm_stat") ?? "";
            var ps = PageSizeRe().Match(vm);
            // Falls back to 4096-byte pages when vm_stat output has no page-size header.
            double page = ps.Success ? double.Parse(ps.Groups[1].Value) : 4096;
            double Get(string name)
            {
                var m = Regex.Match(vm, Regex.Escape(name) + @":\s+(\d+)");
                return m.Success ? double.Parse(m.Groups[1].Value) : 0;
            }
            double anon = Get("Anonymous pages");
            // App memory is anonymous minus purgeable pages, clamped at zero, or active pages when
            // there is no anonymous count; for example, anon 1000, purgeable 200, wired 300 and
            // compressor 100 at 16384-byte pages give 1200 × 16384 bytes used.
            double app = anon > 0 ? Math.Max(0, anon - Get("Pages purgeable")) : Get("Pages active");
            double used = (app + Get("Pages wired down") + Get("Pages occupied by compressor")) * page;
            return _mem = (used, total);
        }
        // Both values are converted to bytes by MemKb, so used is MemTotal minus MemAvailable in
        // bytes.
        long memTotal = MemKb("MemTotal"), memAvail = MemKb("MemAvailable");
        return (memTotal - memAvail, memTotal);
    }

    /// <summary>
    /// Takes the second whitespace token of the first line starting with key and a colon, times
    /// 1024, so "MemTotal: 16384 kB" gives 16777216; a missing key gives 0.
    /// </summary>
    internal static long MemKb(string key) =>
        File.ReadLines("/proc/meminfo").Where(l => l.StartsWith(key + ":"))
            .Select(l => long.Parse(l.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1])).FirstOrDefault() * 1024;

    [GeneratedRegex(@"page size of (\d+) bytes")]
    private static partial Regex PageSizeRe();

    public static string CpuName()
    {
        if (OperatingSystem.IsMacOS())
        {
            var n = Sh.Run("sysctl", "-n", "machdep.cpu.brand_string")?.Trim();
            return !string.IsNullOrEmpty(n) ? n : "CPU";
        }
        var info = Sh.ReadFile("/proc/cpuinfo") ?? "";
        foreach (var pat in new[] { "model name", "Model", "Hardware" })
        {
            // Multiline makes ^ and $ match at each line, and the first label in list order that
            // matches wins.
            var m = Regex.Match(info, "^" + pat + @"\s*:\s*(.+)$", RegexOptions.Multiline);
            if (m.Success) return m.Groups[1].Value.Trim();
        }
        return "CPU";
    }

    /// <summary>CPU package temperature in °C, or null when unavailable. Prefers the
    /// known CPU sensors (k10temp, zenpower, coretemp) over generic ones.</summary>
    public static double? CpuTemp()
    {
        if (!OperatingSystem.IsLinux() || !Directory.Exists("/sys/class/hwmon")) return null;
        var preferred = new[] { "k10temp", "zenpower", "coretemp", "cpu_thermal", "soc_thermal", "acpitz" };
        // Keeps only hwmon directories whose name file is in the preferred list, ordered by list
        // position so earlier sensors are tried first.
        var hwmons = Directory.GetDirectories("/sys/class/hwmon")
            .Select(d => (Dir: d, Name: Sh.ReadFile(Path.Combine(d, "name"))?.Trim() ?? ""))
            .Where(s => preferred.Contains(s.Name))
            .OrderBy(s => Array.IndexOf(preferred, s.Name));
        foreach (var s in hwmons)
        {
            var raw = Sh.ReadFile(Path.Combine(s.Dir, "temp1_input"))?.Trim();
            // temp1_input holds millidegrees, so 45500 becomes 45.5; a sensor whose reading does
            // not parse is skipped for the next one.
            if (double.TryParse(raw, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var milli))
                return Math.Round(milli / 1000, 1);
        }
        return null;
    }
}

/// <summary>
/// CPU package power via the Linux RAPL powercap interface. Power = delta of the
/// monotonically increasing energy_uj counter over the sample interval. The first
/// reading (no previous sample) and any non-positive interval yield null.
/// </summary>
internal sealed class RaplPower
{
    private readonly string _zone;
    /// <summary>
    /// Previous energy counter in microjoules with its Stopwatch timestamp.
    /// </summary>
    private (long Energy, long Time)? _last;

    public RaplPower(string zone = "/sys/class/powercap/intel-rapl:0") => _zone = zone;

    public double? Read(long timestamp)
    {
        long? energy = long.TryParse(
            Sh.ReadFile(Path.Combine(_zone, "energy_uj"))?.Trim(),
            System.Globalization.CultureInfo.InvariantCulture, out var e) ? e : null;
        var last = _last;
        // The sample is replaced before any check, so a failed read clears it and the next call
        // starts over without a result.
        _last = energy.HasValue ? (energy.Value, timestamp) : null;
        if (energy is null || last is null || timestamp <= last.Value.Time) return null;
        long delta = energy.Value - last.Value.Energy;
        if (delta < 0)   // counter wrapped — add the wraparound range
        {
            if (!long.TryParse(Sh.ReadFile(Path.Combine(_zone, "max_energy_range_uj"))?.Trim(),
                    System.Globalization.CultureInfo.InvariantCulture, out var max)) return null;
            // For example, last 999000, now 1000 and range 1000000 give -998000 + 1000000 = 2000
            // µJ.
            delta += max;
        }
        double seconds = (double)(timestamp - last.Value.Time) / System.Diagnostics.Stopwatch.Frequency;
        // Microjoules become joules, then are divided by seconds; 15000000 µJ over one second
        // gives 15.0 W, and values outside 0 to 1000 W yield null.
        double watts = delta / 1e6 / seconds;
        return watts is >= 0 and <= 1000 ? Math.Round(watts, 1) : null;
    }
}
