using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>
/// Single immutable snapshot of llama-swap state.
/// </summary>
public sealed record LlamaSwapSnapshot(
    bool Connected,
    string? Error,
    string? Version,
    IReadOnlyList<string> LoadedModels,
    double? GenTps,
    int? TodayRequests,
    long? TodayInputTokens,
    long? TodayOutputTokens,
    DateTime? LastRequestAt,
    int Inflight,
    IReadOnlyList<LlamaSwapInflight> InflightRequests);
