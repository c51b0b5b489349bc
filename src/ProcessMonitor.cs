using System.Collections.Concurrent;
using System.Diagnostics;

namespace ZenreNo.Agent;

/// <summary>The outcome of a kill request: how many processes ended, how many refused, and why nothing did.</summary>
public sealed record KillResult(int Killed, int Failed, string? Error);

/// <summary>
/// Running processes for the processes widget, grouped by executable name and sorted by CPU. Sampled every two
/// seconds while the widget asks (within the last minute), so an idle agent does not walk the process table.
/// CPU is the share of one core between two samples; a process seen for the first time shows 0.
/// Processes of other users, system processes (UnixProc.Protected) and the agent itself are locked: never killed.
/// </summary>
public sealed class ProcessMonitor(ILogger<ProcessMonitor> log) : BackgroundService
{
    const long IdleMs = 60_000;
    readonly object _gate = new();
    readonly ConcurrentDictionary<string, byte[]?> _icons = new(StringComparer.Ordinal);
    readonly Dictionary<int, (TimeSpan Cpu, long At)> _cpuBefore = [];
    readonly Dictionary<string, string> _titles = new(StringComparer.Ordinal);
    volatile IReadOnlyList<Sample> _samples = [];
    volatile IReadOnlyList<ProcGroup> _groups = [];
    long _askedAt = long.MinValue / 2;
    bool _sampled;

    /// <summary>One process in the last sample.</summary>
    sealed record Sample(int Pid, string Name, string? Path, double Cpu, double MemMb, long? StartedAt, string? Session,
        string? Window, bool Locked);

    /// <summary>The groups, busiest first. The first call samples at once; later ones read the last sample.</summary>
    public IReadOnlyList<ProcGroup> Snapshot()
    {
        Asked();
        return _groups;
    }

    /// <summary>Keeps the sampling going for another minute; the first ask samples at once.</summary>
    void Asked()
    {
        Volatile.Write(ref _askedAt, Environment.TickCount64);
        if (!_sampled) Refresh();
    }

    /// <summary>The group's icon as PNG, or null when the app has none.</summary>
    public byte[]? Icon(string name)
    {
        var path = _samples.FirstOrDefault(s => s.Name == name)?.Path;
        return _icons.GetOrAdd(name, n => IconOf(n, path));
    }

    /// <summary>The group and each of its instances with arguments; null when no process has this name.</summary>
    public ProcDetail? Detail(string name)
    {
        Asked();
        var group = _groups.FirstOrDefault(g => g.Name == name);
        if (group is null) return null;
        var instances = _samples.Where(s => s.Name == name).OrderByDescending(s => s.Cpu)
            .Select(s => new ProcInstance(s.Pid, s.Cpu, s.MemMb, s.StartedAt, s.Session, s.Window,
                OperatingSystem.IsWindows() ? null : UnixProc.Args(s.Pid), s.Locked))
            .ToList();
        return new ProcDetail(group.Name, group.Title, group.Locked, instances);
    }

    /// <summary>Ends every unlocked process of the group.</summary>
    public KillResult Kill(string name)
    {
        Asked();
        var targets = _samples.Where(s => s.Name == name).ToList();
        if (targets.Count == 0) return new KillResult(0, 0, $"No process named {name} is running");
        if (targets.All(s => s.Locked)) return new KillResult(0, 0, $"{name} is protected and is not ended");
        return End(targets.Where(s => !s.Locked).Select(s => s.Pid));
    }

    /// <summary>Ends one process, when the last sample has it and it is not locked.</summary>
    public KillResult KillPid(int pid)
    {
        Refresh();
        var target = _samples.FirstOrDefault(s => s.Pid == pid);
        if (target is null) return new KillResult(0, 0, $"No process with id {pid} is running");
        if (target.Locked) return new KillResult(0, 0, $"{target.Name} is protected and is not ended");
        return End([pid]);
    }

    KillResult End(IEnumerable<int> pids)
    {
        int killed = 0, failed = 0;
        foreach (var pid in pids)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                p.Kill();
                killed++;
            }
            // Gone in the meantime, or refused by the system.
            catch (Exception ex)
            {
                log.LogInformation("kill {Pid}: {Msg}", pid, ex.Message);
                failed++;
            }
        }
        Refresh();
        return new KillResult(killed, failed, killed == 0 ? "The process could not be ended" : null);
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(2000, ct);
            if (Environment.TickCount64 - Volatile.Read(ref _askedAt) > IdleMs) continue;
            try { Refresh(); }
            catch (Exception ex) { log.LogDebug("processes: {Msg}", ex.Message); }
        }
    }

    /// <summary>Walks the process table once and rebuilds the groups.</summary>
    void Refresh()
    {
        lock (_gate)
        {
            var now = Stopwatch.GetTimestamp();
            var own = Environment.ProcessId;
            var samples = new List<Sample>();
            var seen = new Dictionary<int, (TimeSpan, long)>();
            foreach (var p in Process.GetProcesses())
            {
                using (p)
                {
                    try
                    {
                        var name = (OperatingSystem.IsMacOS() ? UnixProc.Comm(p.Id) : null) ?? p.ProcessName;
                        if (p.Id == 0 || name.Length == 0) continue;
                        double cpu = 0;
                        // Processes of other users can refuse their times (macOS, Windows); they count as idle.
                        try
                        {
                            var total = p.TotalProcessorTime;
                            seen[p.Id] = (total, now);
                            if (_cpuBefore.TryGetValue(p.Id, out var before) && now > before.At)
                                cpu = Math.Max(0, (total - before.Cpu).TotalSeconds
                                    / ((now - before.At) / (double)Stopwatch.Frequency) * 100);
                        }
                        catch { }
                        var mem = OperatingSystem.IsMacOS() ? UnixProc.RssBytes(p.Id) : p.WorkingSet64;
                        long? started = null;
                        try { started = new DateTimeOffset(p.StartTime).ToUnixTimeMilliseconds(); } catch { }
                        string? session = null;
                        try { session = p.SessionId.ToString(); } catch { }
                        string? window = null;
                        if (OperatingSystem.IsWindows())
                            try { window = p.MainWindowTitle is { Length: > 0 } t ? t : null; } catch { }
                        string? path = null;
                        // Opening a Windows process's module list is slow, so it is done only for a name not titled yet.
                        try { path = !OperatingSystem.IsWindows() ? UnixProc.ImagePath(p) : _titles.ContainsKey(name) ? null : p.MainModule?.FileName; }
                        catch { }
                        var locked = p.Id == own || UnixProc.Protected.Contains(name)
                            || (OperatingSystem.IsWindows() ? session == "0" : !UnixProc.IsOwn(p.Id));
                        samples.Add(new Sample(p.Id, name, path, Math.Round(cpu, 1), Math.Round(mem / 1_048_576.0, 1),
                            started, session, window, locked));
                    }
                    // Exited while being read.
                    catch (InvalidOperationException) { }
                }
            }
            _cpuBefore.Clear();
            foreach (var (pid, v) in seen) _cpuBefore[pid] = v;
            _samples = samples;
            _groups = samples.GroupBy(s => s.Name, StringComparer.Ordinal)
                .Select(g => new ProcGroup(g.Key, TitleOf(g.Key, g.First().Path), g.Count(),
                    Math.Round(g.Sum(s => s.Cpu), 1), Math.Round(g.Sum(s => s.MemMb), 1),
                    g.All(s => s.Locked), Icon(g.Key) is not null))
                .OrderByDescending(g => g.Cpu).ThenByDescending(g => g.MemMb)
                .ToList();
            _sampled = true;
        }
    }

    string TitleOf(string name, string? path)
    {
        if (_titles.TryGetValue(name, out var title)) return title;
        title = name;
        // A Windows executable names itself in its version resource.
        if (OperatingSystem.IsWindows())
            try { if (path is not null && FileVersionInfo.GetVersionInfo(path).FileDescription is { Length: > 0 } d) title = d; } catch { }
        else title = UnixProc.Title(name, path);
        return _titles[name] = title;
    }

    /// <summary>Linux and macOS through UnixProc; Windows executables carry no PNG, so they show none.</summary>
    static byte[]? IconOf(string name, string? path)
        => OperatingSystem.IsWindows() ? null : UnixProc.Icon(name, path);
}
