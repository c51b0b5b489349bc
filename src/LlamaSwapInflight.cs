namespace ZenreNo.Agent;

/// <summary>
/// One upstream call llama-swap is in the middle of, with everything that says how far along it
/// is.
/// </summary>
public sealed record LlamaSwapInflight(string Id, string Model, string Path, int ElapsedMs, long RespBytes);
