using System.Text.Json;

namespace ZenreNo.Agent;

/// Running processes, for the processes widget, grouped by executable.
public sealed record ProcGroup(string Name, string Title, int Count, double Cpu, double MemMb, bool Locked, bool HasIcon);

/// One running instance of a group.
public sealed record ProcInstance(int Pid, double Cpu, double MemMb, long? StartedAt, string? Session, string? Window, string? Args, bool Locked);

/// <summary>
/// One group's detail: its name, title and locked flag, plus each running instance.
/// </summary>
public sealed record ProcDetail(string Name, string Title, bool Locked, IReadOnlyList<ProcInstance> Instances);
