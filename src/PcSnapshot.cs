namespace ZenreNo.Agent;

/// <summary>One sample of the computer for the state stream. Memory and disks are in GiB, network
/// rates in bytes per second, uptime in seconds. Seq and RunId are set by SystemMonitor.PublishSample.</summary>
public sealed record PcSnapshot(
    double? Cpu,
    double? CpuTemp,
    string CpuName,
    double MemUsed,
    double MemTotal,
    GpuInfo? Gpu,
    double NetDown,
    double NetUp,
    IReadOnlyList<DiskInfo> Disks,
    long Uptime,
    IReadOnlyList<GpuInfo> Gpus,
    double? CpuPower)
{
    public long Seq { get; init; }
    public string RunId { get; init; } = "";
}

/// <summary>One listed volume: its label, and used and total space in GiB.</summary>
public sealed record DiskInfo(string Name, double Used, double Total);

/// <summary>One graphics card. Memory is in GiB, power in watts, fan in percent, clocks in MHz; a figure the source
/// does not report is null. Temp can be replaced after the reading (macOS takes the SMC's die temperature).</summary>
public sealed record GpuInfo(
    string Name,
    double? Usage,
    double? Temp,
    double? Power,
    double? PowerLimit,
    double? MemUsed,
    double? MemTotal,
    double? Fan,
    double? ClockMhz,
    string? Vendor,
    string Source,
    bool Integrated = false,
    double? MemClockMhz = null,
    double? FanRpm = null)
{
    public double? Temp { get; set; } = Temp;
    /// <summary>The driver version, where the source names it (nvidia-smi).</summary>
    public string? Driver { get; init; }
}
