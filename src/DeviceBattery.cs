/*
 * Immutable battery record: name, level, kind, and charging state or null.
 */
namespace ZenreNo.Agent;

public sealed record DeviceBattery(string Name, int Level, string Kind, bool? Charging);
