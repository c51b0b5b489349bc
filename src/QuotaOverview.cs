namespace ZenreNo.Agent;

// Token usage and cost over a window of days, per subscription and per top model.
public sealed record QuotaSubscriptionCost(
    string Id,
    string Name,
    long Tokens,
    double Cost,
    string CurrencyCode = "USD",
    double SessionCost = 0,
    long SessionTokens = 0);

/// <summary>
/// Cost is in CurrencyCode, which defaults to USD when it is not given.
/// </summary>
public sealed record QuotaTopModelCost(
    string ModelName,
    string ProviderId,
    string ProviderName,
    double Cost,
    long Tokens,
    string CurrencyCode = "USD");

/// <summary>
/// TotalCost is in this CurrencyCode, which, unlike the per-row records, has no default.
/// </summary>
public sealed record QuotaOverview(
    long TotalTokens,
    double TotalCost,
    string CurrencyCode,
    int WindowDays,
    int ProviderCount,
    long UpdatedAt,
    IReadOnlyList<QuotaSubscriptionCost> Subscriptions,
    IReadOnlyList<QuotaTopModelCost> TopModels);
