namespace ZenreNo.Agent;

/// <summary>The body of POST /api/pair/claim: {"code": "…"} from the pairing link.</summary>
public sealed record PairClaim(string? Code);
