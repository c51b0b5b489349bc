/*
 * Positional records holding a Steam game's listing fields and a bare id-name pick.
 */
using System.Text.Json;

namespace ZenreNo.Agent;

public sealed record SteamGame(string Id, string Name, long LastPlayed, double SizeGb,
    string State, double? Progress, bool Cover);

public sealed record SteamPick(string Id, string Name);
