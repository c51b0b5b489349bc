using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>One pushed value: the JSON it holds, when it was set (Unix ms) and when it expires
/// (Unix ms, null for never).</summary>
public sealed record PushItem(JsonElement Data, long At, long? ExpiresAt);
