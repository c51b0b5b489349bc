namespace ZenreNo.Agent;

using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

/// <summary>System monitoring: CPU, GPU, memory, volumes, and network rates.</summary>
public sealed partial class SystemMonitor(ILogger<SystemMonitor> log, ConfigStore? config = null) : BackgroundService
{
    static readonly string[] CpuTempNames =
    [
        "Core (Tctl/Tdie)",
        "Tctl/Tdie",
        "CPU Package",
        "Tdie",
        "Tctl",
        "Core (Tdie)",
    ];
    static readonly ConcurrentDictionary<string, IfFlags> _ifFlags = new();

    readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(2) };
    readonly string _cpuName = ReadCpuName();
    /// <summary>
    /// This stays null until the first publish, about a second after start.
    /// </summary>
    volatile PcSnapshot _snap;
    volatile IReadOnlyList<GpuInfo>? _nvidia;
    volatile IReadOnlyList<GpuInfo>? _lhmGpus;
    // Non-NVIDIA cards the OS can describe: sysfs on Linux, ioreg's IOAccelerator entries on macOS.
    volatile IReadOnlyList<GpuInfo>? _osGpus;
    double? _cpuTemp;
    double? _cpuPower;
    // GPU die temperature from the SMC, read in the same pass as the CPU's; on Apple Silicon it replaces the
    // accelerator's own reading.
    double? _appleGpuTemp;
    IReadOnlyList<DiskInfo> _disks = [];
    long _seq;
    // Names the agent's lifetime; the server resets its sample cursor when this changes.
    readonly string _runId = Guid.NewGuid().ToString("N");

    internal const int LhmKeepFailures = 3;
    // MIB_IF_ROW2 on 64-bit Windows and the offset of its InterfaceAndOperStatusFlags byte.
    internal const int IfRow2Size = 1352;
    internal const int IfRow2FlagsOffset = 1152;
    const int MaxDisks = 26;

    [DllImport("iphlpapi.dll")]
    static extern int ConvertInterfaceGuidToLuid(in Guid interfaceGuid, out ulong interfaceLuid);

    [DllImport("iphlpapi.dll")]
    static extern int GetIfEntry2(nint row);

    public string? LhmStatus => null;

    public PcSnapshot Snapshot() => _snap;

    /// <summary>Publishes a sample with its sequence and run. The only path that assigns a snapshot's sequence.</summary>
    internal void PublishSample(PcSnapshot sample)
        => _snap = sample with { Seq = Interlocked.Increment(ref _seq), RunId = _runId };

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        _ = Task.Run(() => GpuLoop(ct), ct);
        _ = Task.Run(() => CpuTempLoop(ct), ct);
        var (idle0, total0) = CpuTimes();
        var net = new NetworkRateSampler(NetBytes, log);
        // A first reading primes the sampler, so the first loop pass already has a baseline to
        // measure a rate against.
        net.Sample(Chosen(), Stopwatch.GetTimestamp());
        var tick = 0;
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(1000, ct);
            var (idle, total) = CpuTimes();
            var dt = total - total0;
            // Busy share is the non-idle part of the elapsed ticks. For example, 1000 total and
            // 250 idle ticks since the last pass give 75.0. When no ticks elapsed or the total
            // went backwards, the value is null rather than a division by zero.
            double? cpu = dt <= 0 ? null : Math.Clamp(100.0 * (dt - (idle - idle0)) / dt, 0, 100);
            idle0 = idle; total0 = total;
            var (down, up) = net.Sample(Chosen(), Stopwatch.GetTimestamp());
            // Disks are read on the first pass and then on every 15th, so the list can be up to 15
            // seconds old.
            if (tick++ % 15 == 0) _disks = ReadDisks();
            var (memUsed, memTotal) = Memory();
            var gpus = Gpus.Compose([_nvidia, _lhmGpus, _osGpus]);
            // 1_073_741_824 is 2^30, so bytes become GiB. For example, 17_179_869_184 bytes is
            // 16.0.
            PublishSample(new PcSnapshot(
                cpu is { } c ? Math.Round(c, 1) : null,
                _cpuTemp,
                _cpuName,
                Math.Round(memUsed / 1_073_741_824.0, 1),
                Math.Round(memTotal / 1_073_741_824.0, 1),
                gpus.FirstOrDefault(),
                Math.Round(down),
                Math.Round(up),
                _disks,
                Environment.TickCount64 / 1000,
                gpus,
                _cpuPower
            ));
        }
    }

    /// <summary>GPU sources per OS: NVIDIA via nvidia-smi, AMD/Intel via the kernel on Linux and IOKit on macOS.</summary>
    Task GpuLoop(CancellationToken ct)
    {
        // On macOS neither nvidia-smi nor sysfs is polled; AppleGpuLoop fills _osGpus instead.
        if (OperatingSystem.IsMacOS()) return AppleGpuLoop(ct);
        _ = Task.Run(() => OsGpuLoop(ct), ct);
        return NvidiaLoop(ct);
    }

    async Task NvidiaLoop(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (!NvidiaSmi())
            {
                _nvidia = null;
                try { await Task.Delay(TimeSpan.FromSeconds(5), ct); }
                catch (OperationCanceledException) { break; }
                continue;
            }
            try
            {
                var names = Gpus.ParseNvidiaNames(await RunAsync("nvidia-smi",
                    "--query-gpu=index,name,driver_version --format=csv,noheader", ct));
                // Re-check between steps: the switch may have been turned off while the query ran.
                if (!NvidiaSmi()) continue;
                var psi = new ProcessStartInfo("nvidia-smi",
                    "--query-gpu=index,utilization.gpu,temperature.gpu,power.draw,power.limit,memory.used,memory.total,fan.speed,clocks.gr,clocks.mem " +
                    "--format=csv,noheader,nounits -lms 1000")
                {
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = AppPaths.NeutralCwd,
                };
                using var p = Process.Start(psi)!;
                JobObject.Track(p);
                // With -lms nvidia-smi keeps printing every second and never exits by itself, so
                // shutdown has to kill it.
                using var reg = ct.Register(() => { try { p.Kill(); } catch { /* exited */ } });
                // A switch turned off mid-stream would leave the reader waiting on the next line; the timer ends the process.
                using var watch = new Timer(_ =>
                {
                    if (NvidiaSmi()) return;
                    try { p.Kill(); } catch { /* exited */ }
                }, null, 1000, 1000);
                var cards = new SortedDictionary<int, GpuInfo>();
                string? line;
                while ((line = await p.StandardOutput.ReadLineAsync(ct)) != null)
                {
                    if (!NvidiaSmi()) { try { p.Kill(); } catch { /* exited */ } break; }
                    // Lines that do not parse are skipped and do not clear earlier cards.
                    if (Gpus.ParseNvidiaLine(line, names) is not ({ } idx, var info)) continue;
                    cards[idx] = info;
                    // A new array is built on every line, so readers of _nvidia always get a
                    // complete list ordered by card index, never the dictionary being filled.
                    _nvidia = [.. cards.Values];
                }
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex) { log.LogDebug("nvidia-smi: {Msg}", ex.Message); }
            // The stream has ended or failed, so earlier readings are dropped before the pause
            // rather than shown as current.
            _nvidia = null;
            await Task.Delay(TimeSpan.FromSeconds(10), ct);
        }
    }

    /// <summary>AMD/Intel cards through sysfs. Polled every 2 seconds while cards are found, every minute otherwise.</summary>
    async Task OsGpuLoop(CancellationToken ct)
    {
        var failures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                _osGpus = Gpus.ReadSysfs("/sys/class/drm", null, "/proc", null);
                failures = 0; // a recovered read clears the gap count, so a later hiccup logs again
            }
            catch (Exception ex)
            {
                // Only the first failure after a good read logs a warning, so a persistent failure
                // logs once.
                if (failures++ == 0) log.LogWarning("gpu: {Msg}", ex.Message);
                _osGpus = null;
            }
            await Task.Delay(_osGpus is { Count: > 0 } ? TimeSpan.FromSeconds(2) : TimeSpan.FromSeconds(60), ct);
        }
    }

    internal readonly record struct MacPciGpu(string Name, double Bytes, int Vendor);

    /// <summary>Metal from IOKit where Core Graphics and WMI are blind (macOS has neither). inUseVidMemoryBytes is the
    /// card's own memory in use; Alloc system memory is unified memory and says nothing about the card.</summary>
    async Task AppleGpuLoop(CancellationToken ct)
    {
        // Card inventory is per machine, not per sample: the registry ids of cards with dedicated VRAM come from a PCI
        // walk that runs only when the set of own-memory accelerators changes or a retry is due.
        IReadOnlyDictionary<string, MacPciGpu> cards = new Dictionary<string, MacPciGpu>();
        var cardsFor = "";
        var triesFor = ""; // the accelerator set those tries were spent on
        var tries = 0;
        var failures = 0;
        // MinValue lets the first pass walk right away.
        var retryPci = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var text = await RunIoreg(ct, "-r", "-d", "1", "-w", "0", "-c", "IOAccelerator");
                var own = OwnMemoryAccelerators(text);
                // With no own-memory accelerators, as on Apple Silicon, the PCI walk never runs
                // and cards stays empty.
                if (own.Length > 0 && own != cardsFor && DateTime.UtcNow >= retryPci)
                {
                    // A different accelerator set is a new question: reset the bound, so a card that shows up later
                    // does not inherit the retries spent on the previous set.
                    if (own != triesFor)
                    {
                        triesFor = own;
                        tries = 0;
                    }
                    // Two levels deep keeps each card's service children inside its entry.
                    var found = ParseMacPciGpus(await RunIoreg(ct, "-r", "-d", "2", "-w", "0", "-c", "IOPCIDevice"));
                    cards = MergeCards(cards, found);
                    var wait = NextPciRead(found.Count > 0, HasEveryCard(cards, own), ref tries, ref failures);
                    // A null wait marks this accelerator set as settled, so no further PCI walk
                    // runs until the set changes. Otherwise the walk is deferred until retryPci.
                    if (wait is not { } gap) cardsFor = own;
                    else retryPci = DateTime.UtcNow + gap;
                }
                List<GpuInfo> gpus = ParseAppleGpus(text, Memory().Total, cards);
                // An empty list becomes null, matching the other GPU sources when there is nothing
                // to show.
                _osGpus = gpus.Count == 0 ? null : gpus.Select(g =>
                {
                    // The SMC's GPU die reading takes the place of the accelerator's own where there is one.
                    if (!g.Integrated || g.Vendor != "apple") return g;
                    var t = g with { };
                    // The field is read once, so the null test and the assignment see the same
                    // value.
                    var fed = _appleGpuTemp;
                    t.Temp = fed is not null ? fed : g.Temp;
                    return t;
                }).ToList();
            }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                log.LogDebug("apple-gpu: {Msg}", ex.Message);
                _osGpus = null;
            }
            await Task.Delay(TimeSpan.FromSeconds(2), ct);
        }
    }

    /// <summary>ioreg ids of the IOAccelerators driven by a PCI function's own memory, sorted to compare as sets.</summary>
    internal static string OwnMemoryAccelerators(string ioreg)
        => string.Join(',', AcceleratorEntries(ioreg)
            .Where(e => e.Contains("\"inUseVidMemoryBytes\"", StringComparison.Ordinal))
            .Select(e => RegistryId(e) is { Length: > 0 } id ? id : AcceleratorClass(e))
            .Distinct()
            .Order(StringComparer.Ordinal));

    /// <summary>IOPCIDevice entries carrying `VRAM,totalMB` (AMD), keyed by the registry ids of the device and of the
    /// nodes beneath it. vendor-id is read as the little-endian value it is stored as.</summary>
    internal static IReadOnlyDictionary<string, MacPciGpu> ParseMacPciGpus(string ioreg)
    {
        var cards = new Dictionary<string, MacPciGpu>();
        // The split is a lookahead, so each chunk keeps its leading "+-o " line and the two-deep
        // children printed under it.
        foreach (var device in Regex.Split(ioreg, "(?m)^(?=\\+-o )"))
        {
            var vram = Regex.Match(device, "\"VRAM,totalMB\"\\s*=\\s*(\\d+)");
            if (!vram.Success) continue;
            // The pattern admits only digits, so the value is never negative; a zero capacity is
            // skipped on the next line.
            var megabytes = double.Parse(vram.Groups[1].Value, CultureInfo.InvariantCulture);
            if (megabytes <= 0) continue;
            var model = Regex.Match(device, "\"model\"\\s*=\\s*<?\"([^\"]+)\"");
            // The first two bytes are stored low byte first and swapped before parsing. For
            // example, <3412...> reads as 0x1234, which is 4660. With no vendor-id, 0 is used.
            var vendor = Regex.Match(device, "\"vendor-id\"\\s*=\\s*<([0-9a-fA-F]{2})([0-9a-fA-F]{2})");
            var card = new MacPciGpu(model.Success ? model.Groups[1].Value : "GPU",
                megabytes * 1024 * 1024,
                vendor.Success ? Convert.ToInt32(vendor.Groups[2].Value + vendor.Groups[1].Value, 16) : 0);
            // One regex pass finds both the device entry and its service children via the `+-o ` prefix.
            foreach (Match node in Regex.Matches(device, "(?m)^[ |]+\\+-o [^<]*<class [^,>]+, id (0x[0-9a-fA-F]+)"))
                cards[node.Groups[1].Value.ToLowerInvariant()] = card;
        }
        return cards;
    }

    /// <summary>Adds this pass's cards to the previous ones, so a walk that misses a card does not drop it.</summary>
    internal static IReadOnlyDictionary<string, MacPciGpu> MergeCards(
        IReadOnlyDictionary<string, MacPciGpu> before, IReadOnlyDictionary<string, MacPciGpu> found)
    {
        // When the walk found nothing, the previous map instance is returned unchanged.
        if (found.Count == 0) return before;
        var merged = new Dictionary<string, MacPciGpu>(before);
        foreach (var (id, gpu) in found) merged[id] = gpu;
        return merged;
    }

    /// <summary>Delay before the next IOPCIDevice walk, or null when this accelerator set needs no further walk: every
    /// card found ends it, a walk that finds nothing backs off exponentially up to 30 minutes, and one that finds only
    /// some retries after a minute, three times at most.</summary>
    internal static TimeSpan? NextPciRead(bool foundAny, bool foundEvery, ref int tries, ref int failures)
    {
        if (foundEvery)
        {
            failures = 0;
            return null;
        }
        if (!foundAny)
            return TimeSpan.FromMinutes(Math.Min(30, 1 << Math.Min(failures++, 5)));
        failures = 0;
        // A partial find resets the empty-walk count. The first and second partial walks for the
        // same set wait a minute, and the third returns null, which stops walking for that set.
        return ++tries < 3 ? TimeSpan.FromMinutes(1) : null;
    }

    /// <summary>
    /// An empty set yields true because All holds on no items. The caller only asks when the set is
    /// non-empty.
    /// </summary>
    internal static bool HasEveryCard(IReadOnlyDictionary<string, MacPciGpu> cards, string ownMemoryAccelerators)
        => ownMemoryAccelerators.Split(',', StringSplitOptions.RemoveEmptyEntries).All(cards.ContainsKey);

    /// <summary>Parses accelerator entries from an ioreg listing. Stats that macOS does not report, or reports as zero,
    /// stay null. Cards with dedicated VRAM take their name and capacity from `cards`, keyed by registry id.</summary>
    internal static List<GpuInfo> ParseAppleGpus(string ioreg, double totalMemoryBytes,
        IReadOnlyDictionary<string, MacPciGpu>? cards = null)
    {
        var gpus = new List<GpuInfo>();
        foreach (var entry in AcceleratorEntries(ioreg))
        {
            double? Stat(string key)
            {
                var kv = Regex.Match(entry, "\"" + Regex.Escape(key) + "\"\\s*=\\s*(\\d+)");
                // A zero reading counts as not reported and yields null, like a missing key.
                return kv.Success && double.Parse(kv.Groups[1].Value, CultureInfo.InvariantCulture) is > 0 and var v ? v : null;
            }
            var util = Regex.Match(entry, "\"Device Utilization %\"\\s*=\\s*(\\d+)");
            if (!util.Success) continue;
            var usage = double.Parse(util.Groups[1].Value, CultureInfo.InvariantCulture);
            var model = Regex.Match(entry, "\"model\"\\s*=\\s*\"([^\"]+)\"");
            var inUse = Regex.Match(entry, "\"inUseVidMemoryBytes\"\\s*=\\s*(\\d+)");
            // Apple Silicon reports `Alloc system memory` instead of inUseVidMemoryBytes.
            if (!inUse.Success)
            {
                var mem = Regex.Match(entry, "\"Alloc system memory\"\\s*=\\s*(\\d+)");
                gpus.Add(new GpuInfo(
                    model.Success ? model.Groups[1].Value : "Apple GPU",
                    usage,
                    null, null, null,
                    mem.Success ? Math.Round(double.Parse(mem.Groups[1].Value, CultureInfo.InvariantCulture) / 1_073_741_824, 1) : null,
                    totalMemoryBytes > 0 ? Math.Round(totalMemoryBytes / 1_073_741_824, 1) : null,
                    null, null, "apple", "ioreg",
                    Integrated: true // shares the unified memory pool, so "Alloc system memory" is not card capacity
                ));
                continue;
            }
            var owner = AcceleratorClass(entry);
            var vendor = owner.StartsWith("AMD", StringComparison.Ordinal) ? "amd"
                : owner.StartsWith("Intel", StringComparison.Ordinal) ? "intel"
                : null;
            // Card keys always come from a non-empty "0x..." id, so an entry without a registry id
            // never matches and gets no name or capacity from the PCI walk.
            var pci = cards is not null && cards.TryGetValue(RegistryId(entry), out var p) ? p : (MacPciGpu?)null;
            gpus.Add(new GpuInfo(
                pci?.Name ?? (model.Success ? model.Groups[1].Value : "GPU"),
                usage,
                Stat("Temperature(C)"),
                Stat("Total Power(W)"),
                null,
                Math.Round(double.Parse(inUse.Groups[1].Value, CultureInfo.InvariantCulture) / 1_073_741_824, 1),
                pci is { } card ? Math.Round(card.Bytes / 1_073_741_824, 1) : null,
                Stat("Fan Speed(%)"),
                Stat("Core Clock(MHz)"),
                vendor, "ioreg",
                // Intel's accelerators draw on system memory, so they count as integrated.
                Integrated: vendor == "intel",
                MemClockMhz: Stat("Memory Clock(MHz)"),
                FanRpm: Stat("Fan Speed(RPM)")
            ));
        }
        return gpus;
    }

    /// <summary>First parsed GPU only, for callers with one card in hand; the full walk is ParseAppleGpus.</summary>
    internal static GpuInfo? ParseAppleGpu(string ioreg, double totalMemoryBytes)
        => ParseAppleGpus(ioreg, totalMemoryBytes) is { Count: > 0 } gpus ? gpus[0] : null;

    /// <summary>The class name must come from the block in hand, not from the last "IOClass" in the whole tree.</summary>
    static string AcceleratorClass(string block)
        => Regex.Match(block, "\"IOClass\"\\s*=\\s*\"([^\"]+)\"") is { Success: true } m ? m.Groups[1].Value : "";

    async Task CpuTempLoop(CancellationToken ct)
    {
        _lhmGpus = null;
        // macOS reads both the CPU and the GPU die from the SMC.
        if (OperatingSystem.IsMacOS()) { await AppleTempLoop(ct); return; }
        // Elsewhere the temperature comes from the kernel and package power from powercap RAPL; polled every 2 seconds,
        // or every 30 while neither reads.
        var rapl = new RaplPower("/sys/class/powercap/intel-rapl:0");
        while (!ct.IsCancellationRequested)
        {
            _cpuTemp = UnixSystem.CpuTemp();
            _cpuPower = rapl.Read(Stopwatch.GetTimestamp());
            // 2000 ms while either sensor reads, and 30000 ms while both are null.
            await Task.Delay(_cpuTemp is not null || _cpuPower is not null ? 2000 : 30000, ct);
        }
    }

    internal static string LhmDataUrl(int port) => $"http://127.0.0.1:{port}/data.json";

    /// <summary>Counts a failed read: retry soon for the first few, then give up and wait longer.</summary>
    internal static (bool GiveUp, TimeSpan Delay) LhmFailed(ref int failures)
        => ++failures < LhmKeepFailures ? (false, TimeSpan.FromSeconds(2)) : (true, TimeSpan.FromSeconds(30));

    /// <summary>A named package/die sensor where there is one; otherwise the hottest "Core #n" under a CPU node.</summary>
    internal static double? FindCpuTemp(JsonElement root)
    {
        // The named sensor is the first node, depth first, whose Text is any of CpuTempNames. The
        // order of that array sets no priority.
        if (FindTemp(root, CpuTempNames) is { } named) return named;
        double? hottest = null;
        void Visit(JsonElement node, bool inCpu)
        {
            if (node.ValueKind != JsonValueKind.Object) return;
            // Once a CPU node is passed, every descendant counts as inside it.
            inCpu = inCpu || IsCpuNode(node);
            // The anchors exclude longer texts. "Core #2" and "CPU Core #2" match, but "Core #2
            // Distance to TjMax" does not.
            if (inCpu && StrProp(node, "Text") is { } text && CoreSensor().IsMatch(text)
                && ReadCelsius(node) is { } t && (hottest is null || t > hottest))
                hottest = t;
            if (node.TryGetProperty("Children", out var children) && children.ValueKind == JsonValueKind.Array)
                foreach (var child in children.EnumerateArray()) Visit(child, inCpu);
        }
        Visit(root, false);
        return hottest;
    }

    internal static double? FindCpuPower(JsonElement root)
    {
        double? Visit(JsonElement node, bool inCpu)
        {
            if (node.ValueKind != JsonValueKind.Object) return null;
            inCpu = inCpu || IsCpuNode(node);
            // Only a package reading that parses as power is taken. The first such node, depth
            // first, wins.
            if (inCpu && StrProp(node, "Text") is "CPU Package" or "Package"
                && StrProp(node, "Value") is { } value
                && Gpus.ParseLhmValue(value, StrProp(node, "Type")) is { } parsed && parsed.Item1 == "power")
                return parsed.Item2;
            if (node.TryGetProperty("Children", out var children) && children.ValueKind == JsonValueKind.Array)
                foreach (var child in children.EnumerateArray())
                    if (Visit(child, inCpu) is { } found) return found;
            return null;
        }
        return Visit(root, false);
    }

    static string? StrProp(JsonElement node, string name)
        => node.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    static bool IsCpuNode(JsonElement node)
        => StrProp(node, "HardwareId") is { } id
            && (id.StartsWith("/intelcpu/", StringComparison.OrdinalIgnoreCase) || id.StartsWith("/amdcpu/", StringComparison.OrdinalIgnoreCase))
           || StrProp(node, "ImageURL") is { } image && image.EndsWith("/cpu.png", StringComparison.OrdinalIgnoreCase);

    static double? ReadCelsius(JsonElement node)
    {
        // A value without a degree sign is not a temperature reading and yields null.
        if (!node.TryGetProperty("Value", out var v) || v.ValueKind != JsonValueKind.String
            || v.GetString() is not { } text || !text.Contains('°'))
            return null;
        // An unset sensor type serializes as null; only an explicit type other than "Temperature" rules the reading out.
        if (node.TryGetProperty("Type", out var type) && type.ValueKind != JsonValueKind.Null
            && (type.ValueKind != JsonValueKind.String || type.GetString() != "Temperature"))
            return null;
        return Gpus.ParseLhmValue(text, "Temperature") is { } parsed && parsed.Item1 == "temp" ? parsed.Item2 : null;
    }

    [GeneratedRegex(@"^(?:CPU )?Core #\d+$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex CoreSensor();

    static double? FindTemp(JsonElement node, string[] names)
    {
        if (node.ValueKind != JsonValueKind.Object) return null;
        if (node.TryGetProperty("Text", out var text) && text.ValueKind == JsonValueKind.String
            && names.Contains(text.GetString()) && ReadCelsius(node) is { } t)
            return t;
        if (node.TryGetProperty("Children", out var children) && children.ValueKind == JsonValueKind.Array)
            foreach (var child in children.EnumerateArray())
                if (FindTemp(child, names) is { } found) return found;
        return null;
    }

    async Task AppleTempLoop(CancellationToken ct)
    {
        AppleSmc? smc = null;
        // The delay after a failed read can throw on cancellation outside the inner try; the outer
        // catch ends the loop quietly, and finally still disposes the SMC.
        try
        {
            while (!ct.IsCancellationRequested)
            {
                try
                {
                    // Opened lazily, and reopened after a failed read.
                    smc ??= AppleSmc.Open();
                    if (smc is null)
                    {
                        log.LogInformation("CPU temperature: no SMC temperature sensors on this Mac");
                        break;
                    }
                    (_cpuTemp, _appleGpuTemp) = smc.Read();
                    await Task.Delay(2000, ct);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    log.LogDebug("apple-smc: {Msg}", ex.Message);
                    _cpuTemp = null;
                    _appleGpuTemp = null;
                    // The failed handle is discarded so the next pass, 30 seconds later, opens a
                    // fresh one.
                    smc?.Dispose();
                    smc = null;
                    await Task.Delay(30000, ct);
                }
            }
        }
        catch (OperationCanceledException) { }
        finally { smc?.Dispose(); }
    }

    /// <summary>Runs ioreg, bounded to 5 seconds so a wedged listing cannot stall the loop.</summary>
    static async Task<string> RunIoreg(CancellationToken ct, params string[] args)
    {
        var psi = new ProcessStartInfo("ioreg")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppPaths.NeutralCwd,
        };
        foreach (var a in args) psi.ArgumentList.Add(a);
        var p = Process.Start(psi)!;
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The timeout is linked to ct, so the caller's cancellation also stops the read.
        timeout.CancelAfter(TimeSpan.FromSeconds(5));
        try
        {
            // On timeout the process is killed and the listing reads as empty; the caller's cancellation still propagates.
            try
            {
                var text = await p.StandardOutput.ReadToEndAsync(timeout.Token);
                await p.WaitForExitAsync(timeout.Token);
                return text;
            }
            catch (OperationCanceledException) { try { p.Kill(); } catch { } if (ct.IsCancellationRequested) throw; return ""; }
        }
        finally { p.Dispose(); }
    }

    /// <summary>The registry id (`id 0x...`) of an ioreg entry, normalized to lowercase; empty when the entry carries
    /// none. Keys in this module that come from it are all lowercased, so the comparison has one currency everywhere.</summary>
    static string RegistryId(string entry)
        => Regex.Match(entry, "<class [^,>]+, id (0x[0-9a-fA-F]+)") is { Success: true } m ? m.Groups[1].Value.ToLowerInvariant() : "";

    /// <summary>Entries of an ioreg listing that report `Device Utilization %`, each registry id once.</summary>
    static List<string> AcceleratorEntries(string ioreg)
    {
        var entries = new List<string>();
        // An entry can appear more than once per walk; keep the first, so callers do not scan the same block twice.
        var seen = new HashSet<string>();
        foreach (var block in ioreg.Split("+-o ", StringSplitOptions.RemoveEmptyEntries))
        {
            if (!block.Contains("\"Device Utilization %\"", StringComparison.Ordinal)) continue;
            var id = RegistryId(block);
            // Blocks without a registry id cannot be deduplicated and are all kept.
            if (id.Length > 0 && !seen.Add(id)) continue;
            entries.Add(block);
        }
        return entries;
    }

    IReadOnlyList<string> Chosen() => config?.Get().Ping.Adapters ?? new List<string>();

    /// <summary>Whether an adapter's traffic counts: the chosen adapters when there are any, otherwise physical
    /// Ethernet and Wi-Fi adapters, leaving out filter drivers, virtual switches, VPN taps and container bridges.</summary>
    internal static bool Counted(string name, string description, NetworkInterfaceType type,
        IReadOnlyList<string> chosen, IfFlags? flags = null)
    {
        // A filter driver never counts, even when the user chose its name.
        if (flags is { Filter: true }) return false;
        // Any chosen adapter overrides the type, flag and name rules. Names are compared ignoring
        // case.
        if (chosen.Count > 0) return chosen.Contains(name, StringComparer.OrdinalIgnoreCase);
        // Flags exist only on Windows. Neither hardware nor connector marks a software adapter,
        // while a null flags value skips this test.
        if (flags is { Hardware: false, Connector: false }) return false;
        if (type is not (NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211 or NetworkInterfaceType.GigabitEthernet))
            return false;
        var text = description + " " + name;
        // Interface name prefixes only apply outside Windows, where names are kernel interface
        // names.
        if (!OperatingSystem.IsWindows()
            && (name.StartsWith("docker") || name.StartsWith("veth") || name.StartsWith("br-") || name.StartsWith("virbr")
                || name.StartsWith("utun") || name.StartsWith("awdl") || name.StartsWith("llw")))
            return false;
        return !text.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("vEthernet", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("VMware", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("WSL", StringComparison.OrdinalIgnoreCase)
            && !text.Contains("TAP", StringComparison.Ordinal)
            && !text.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The adapters that are up, for the picker, each with whether it counts by default.</summary>
    public static IReadOnlyList<object> Adapters(IReadOnlyList<string> chosen)
        => NetworkInterface.GetAllNetworkInterfaces()
            .Where(ni => ni.OperationalStatus == OperationalStatus.Up && ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .Select(ni => (ni, flags: FlagsOf(ni.Id)))
            .Where(x => x.flags is not { Filter: true })
            .Select(x => (object)new
            {
                name = x.ni.Name,
                description = x.ni.Description,
                auto = Counted(x.ni.Name, x.ni.Description, x.ni.NetworkInterfaceType, [], x.flags),
            })
            .ToList();

    internal static IfFlags? FlagsOf(string id)
    {
        if (!OperatingSystem.IsWindows()) return null;
        // Only successful reads are cached, so an adapter whose flags could not be read is tried
        // again on the next call.
        if (_ifFlags.TryGetValue(id, out var cached)) return cached;
        if (ReadFlags(id) is not { } flags) return null;
        _ifFlags[id] = flags;
        return flags;
    }

    /// <summary>The hardware, filter and connector bits of an adapter's MIB_IF_ROW2, on 64-bit Windows.</summary>
    static IfFlags? ReadFlags(string id)
    {
        // IfRow2Size and IfRow2FlagsOffset describe the 64-bit layout, so other process sizes get
        // no flags.
        if (!Guid.TryParse(id, out var guid) || IntPtr.Size != 8) return null;
        var row = Marshal.AllocHGlobal(IfRow2Size);
        try
        {
            if (ConvertInterfaceGuidToLuid(in guid, out var luid) != 0) return null;
            // The row is zeroed, then the LUID is set at offset 0, because GetIfEntry2 picks the
            // interface from the LUID in the row it is given.
            for (var i = 0; i < IfRow2Size; i += 8) Marshal.WriteInt64(row, i, 0);
            Marshal.WriteInt64(row, 0, (long)luid);
            if (GetIfEntry2(row) != 0) return null;
            var bits = Marshal.ReadByte(row, IfRow2FlagsOffset);
            // Bit 0 is hardware, bit 1 is filter and bit 2 is connector, matching the IfFlags
            // order.
            return new IfFlags((bits & 1) != 0, (bits & 2) != 0, (bits & 4) != 0);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { return null; }
        finally { Marshal.FreeHGlobal(row); }
    }

    static Dictionary<string, (long Received, long Sent)> NetBytes(IReadOnlyList<string> chosen)
    {
        var bytes = new Dictionary<string, (long Received, long Sent)>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up
                || !Counted(ni.Name, ni.Description, ni.NetworkInterfaceType, chosen, FlagsOf(ni.Id)))
                continue;
            try
            {
                var stats = ni.GetIPStatistics();
                bytes[ni.Id] = (stats.BytesReceived, stats.BytesSent);
            }
            catch { /* counters unavailable */ }
        }
        return bytes;
    }

    /// <summary>Bytes per second between two counter readings; adapters missing from either, and counters that went
    /// backwards, add nothing.</summary>
    internal static (double Down, double Up) NetworkRates(IReadOnlyDictionary<string, (long, long)> before,
        IReadOnlyDictionary<string, (long, long)> after, double seconds)
    {
        double down = 0, up = 0;
        foreach (var (id, (received, sent)) in after)
        {
            if (!before.TryGetValue(id, out var prev)) continue;
            // A counter that went backwards, from a reset or wrap, adds nothing instead of a
            // negative amount. For example, received 1000 then 4000 over 2 seconds gives 1500
            // bytes per second.
            if (received >= prev.Item1) down += received - prev.Item1;
            if (sent >= prev.Item2) up += sent - prev.Item2;
        }
        return (down / seconds, up / seconds);
    }

    static IReadOnlyList<DiskInfo> ReadDisks()
    {
        var drives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady && SafeSize(d) > 2_147_483_648L);
        if (!OperatingSystem.IsWindows()) drives = drives.Where(d => ListedVolume(d.Name));
        var volumes = drives.Select(ReadVolume).Where(v => v.HasValue).Select(v => v!.Value);
        // Bind mounts of one filesystem repeat its size and free space; list it once.
        if (!OperatingSystem.IsWindows()) volumes = volumes.DistinctBy(v => (v.Total, v.Free / 1_073_741_824));
        return volumes
            .Select(v => new DiskInfo(DiskLabel(v.Name),
                Math.Round((v.Total - v.Free) / 1_073_741_824.0),
                Math.Round(v.Total / 1_073_741_824.0)))
            .Take(MaxDisks)
            .ToList();
    }

    internal static bool ListedVolume(string name)
        => name.Length > 0
           && (name == "/" || name.StartsWith("/home") || name.StartsWith("/mnt/") || name.StartsWith("/media/")
               || name.StartsWith("/run/media/") || name == "/var/home" || name.StartsWith("/var/home/")
               || name == "/var/mnt" || name.StartsWith("/var/mnt/") || name.StartsWith("/Volumes/") || name.StartsWith("/data"))
           && !name.Contains("/wsl") && !name.Contains("docker") && !name.StartsWith("/mnt/c");

    static (string Name, long Total, long Free)? ReadVolume(DriveInfo d)
    {
        try { return (d.Name, d.TotalSize, d.TotalFreeSpace); }
        catch { return null; }
    }

    static long SafeSize(DriveInfo d)
    {
        try { return d.TotalSize; }
        catch { return 0; }
    }

    static string DiskLabel(string name)
        => OperatingSystem.IsWindows() ? name.TrimEnd('\\')
            : name == "/" ? "/" : Path.GetFileName(name.TrimEnd('/'));

    static string ReadCpuName()
        => !OperatingSystem.IsWindows() ? UnixSystem.CpuName()
            : Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                "ProcessorNameString", null) is string { Length: > 0 } name ? name.Trim() : "CPU";

    static async Task<string> RunAsync(string file, string args, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file, args)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            WorkingDirectory = AppPaths.NeutralCwd,
        };
        using var p = Process.Start(psi)!;
        var output = await p.StandardOutput.ReadToEndAsync(ct);
        await p.WaitForExitAsync(ct);
        return output;
    }

    static (long Idle, long Total) CpuTimes()
    {
        if (!OperatingSystem.IsWindows()) return UnixSystem.CpuTimes();
        // Kernel time already contains the idle time, so kernel plus user is the total.
        return GetSystemTimes(out var idle, out var kernel, out var user) ? (idle, kernel + user) : (0, 0);
    }

    static (double Used, double Total) Memory()
    {
        if (!OperatingSystem.IsWindows()) return UnixSystem.Memory();
        var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
        return GlobalMemoryStatusEx(ref status) ? (status.TotalPhys - status.AvailPhys, status.TotalPhys) : (0, 0);
    }

    [DllImport("kernel32.dll")]
    static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [StructLayout(LayoutKind.Sequential)]
    struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhys, AvailPhys, TotalPageFile, AvailPageFile, TotalVirtual, AvailVirtual, AvailExtendedVirtual;
    }

    [DllImport("kernel32.dll")]
    static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);

    bool NvidiaSmi() => config?.Get().NvidiaSmi ?? true;

    internal readonly record struct IfFlags(bool Hardware, bool Filter, bool Connector);
}
