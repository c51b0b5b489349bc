using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>Outcome of a lyrics lookup.</summary>
public sealed record LyricsResult(string Status, string? Title = null, string? Artist = null,
                                  string? Synced = null, string? Plain = null, bool Instrumental = false);
