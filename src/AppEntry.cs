/*
 * Holds three strings, Id, Name and Path, as one immutable value compared field by field.
 */
namespace ZenreNo.Agent;

public sealed record AppEntry(string Id, string Name, string Path);
