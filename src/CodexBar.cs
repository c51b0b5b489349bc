using System.Diagnostics;
using System.Globalization;
using System.Text.Json;

namespace ZenreNo.Agent;

internal static class CodexBar
{
    // 60 minutes.
    internal const long OverviewStaleMs = 60 * 60 * 1000;

    // Holds the last good reading across transient `usage` failures, so a
    // failed, slow or skipped run never blanks a bar. Past this the
    // reading clears — a shown-but-wrong quota would be worse than none.
    internal const long LastGoodHoldMs = 6 * 3600 * 1000;

    // Inside this a live CodexBar reading supersedes the local CLI
    // fallback even when it is not NEWER: independent runs complete out
    // of order, and a local busy-skip on a slow pass could otherwise pin
    // an old local reading against healthy, fresh quota data.
    internal const long FreshExternalMs = 10 * 60 * 1000;

    internal static string DisplayName(string rawId)
    {
        return Names.TryGetValue(rawId, out var name) ? name : FormatName(rawId);
    }

    // The shown overview may never cross a successful-read age gate.
    internal static QuotaOverview SelectOverview(
        QuotaOverview overview, bool enabled, long now)
    {
        // A reading exactly 60 minutes old is still shown. A disabled or missing overview yields
        // null.
        if (enabled && overview is not null
            && now - overview.UpdatedAt <= OverviewStaleMs)
            return overview;
        return null;
    }

    public static async Task<QuotaOverview> ReadCostAsync(
        string path, CancellationToken ct)
    {
        var info = new ProcessStartInfo(path);
        info.ArgumentList.Add("cost");
        info.ArgumentList.Add("--days");
        info.ArgumentList.Add("30");
        info.ArgumentList.Add("--format");
        info.ArgumentList.Add("json");
        // Both tool runs use the same 25-second limit.
        var result = await ToolProcess.RunAsync(info, TimeSpan.FromSeconds(25), ct);
        return ParseCost(result.Output, result.ExitCode);
    }

    // Adapter for the UsageLedger payload CodexBar emits. Rows are grouped
    // by currency (never summed across currencies); the group with the most
    // rows is shown, USD breaking ties before the higher total cost.
    // Missing fields stay absent; a malformed or unsuccessful report never
    // becomes zero usage.
    public static QuotaOverview ParseCost(string json, int exitCode = 0,
        DateOnly? referenceDate = null)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind is not JsonValueKind.Array)
            throw new JsonException("Expected a CodexBar cost array");
        // Every surviving row must cover the same 30-day window: a stray
        // truncated report must not silently relabel a whole subscription.
        var windowDays = (int?)null;
        // Rows are collected first because the shared window must be known before any row's spend
        // can be cut to it.
        var candidates = new List<(JsonElement Entry, string Raw, string Id)>();
        foreach (var entry in doc.RootElement.EnumerateArray())
        {
            var raw = Str(entry, "provider")?.Trim();
            // Rows with no provider, or with provider "cli" in any case, are skipped.
            if (string.IsNullOrEmpty(raw) || string.Equals(raw, "cli",
                StringComparison.OrdinalIgnoreCase)) continue;
            var id = raw.ToLowerInvariant();
            candidates.Add((entry, raw, id));
            var totals = Prop(entry, "totals");
            var daily = Prop(entry, "daily");
            // Only a row with actual spend evidence (or a determined, empty
            // 30-day report) can shorten the shared window: a stray stub's
            // historyDays:1 and completely blank rows must not relabel an
            // otherwise valid 30-day overview.
            var measured =
                (Num(entry, "last30DaysCostUSD") ?? Num(totals, "totalCost") ?? 0) > 0
                || (Num(entry, "last30DaysTokens") ?? Num(totals, "totalTokens") ?? 0) > 0
                || (daily.ValueKind == JsonValueKind.Array
                    && daily.GetArrayLength() > 0);
            if (measured)
            {
                var days = Num(entry, "historyDays");
                // historyDays of 1 or more is capped at 30, and a missing or smaller value counts
                // as 30. For example, 7 gives 7 and 45 gives 30.
                var candidate = days is >= 1 ? Math.Min((int)days.Value, 30) : 30;
                // The shared window is the smallest one among measured rows. Rows reporting 30 and
                // 7 give a 7-day window for every row.
                windowDays = windowDays is { } minimum
                    ? Math.Min(minimum, candidate) : candidate;
            }
        }
        // With no measured row, the window stays at the full 30 days.
        var anchor = windowDays ?? 30;
        var usable = new List<QuotaSubscriptionCost>();
        var merged = new Dictionary<(string ProviderId, string Model, string Currency),
            (string Model, string ProviderId, string ProviderName, double Cost, long Tokens,
            string CurrencyCode)>();
        foreach (var (entry, raw, id) in candidates)
        {
            var name = DisplayName(raw);
            var currency = Str(entry, "currencyCode")?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(currency)) currency = "USD";
            var totals = Prop(entry, "totals");
            var daily = Prop(entry, "daily");
            var days = new List<(DateOnly Date, double Cost, long Tokens,
                JsonElement Models)>();
            if (daily.ValueKind == JsonValueKind.Array)
                foreach (var day in daily.EnumerateArray())
                {
                    // Days with a missing or unparsable date are dropped.
                    var dateText = Str(day, "date");
                    if (dateText is not null && DateOnly.TryParse(dateText,
                        CultureInfo.InvariantCulture, DateTimeStyles.None,
                        out var parsed))
                        days.Add((parsed, Num(day, "totalCost") ?? 0,
                            (long)(Num(day, "totalTokens") ?? 0),
                            Prop(day, "modelBreakdowns")));
                }
            // The window's last day comes from referenceDate if given, then the row's updatedAt as
            // a UTC date, then its latest daily date, then today in UTC.
            var last = referenceDate is { } reference ? reference
                : Date(Str(entry, "updatedAt")) is { } updated
                    ? DateOnly.FromDateTime(
                        DateTimeOffset.FromUnixTimeMilliseconds(updated).UtcDateTime)
                : days.Count > 0 ? days.Max(x => x.Date)
                : DateOnly.FromDateTime(DateTime.UtcNow);
            // The window is inclusive. With anchor 30 it starts 29 days before the last day, so it
            // covers 30 calendar days.
            var start = last.AddDays(-(anchor - 1));
            var window = days.Where(d => d.Date >= start && d.Date <= last).ToList();
            var windowed = window.Count > 0;
            double measuredCost = 0;
            long measuredTokens = 0;
            var measuredModels = new List<(string Model, double Cost, long Tokens)>();
            foreach (var day in window)
            {
                measuredCost += day.Cost; measuredTokens += day.Tokens;
                if (day.Models.ValueKind == JsonValueKind.Array)
                    foreach (var model in day.Models.EnumerateArray())
                    {
                        // Unnamed models are dropped. Negative model cost and tokens are clamped
                        // to zero.
                        var modelName = Str(model, "modelName")?.Trim();
                        if (!string.IsNullOrEmpty(modelName))
                            measuredModels.Add((modelName,
                                Math.Max(0,
                                    Num(model, "cost") ?? 0),
                                Math.Max(0, (long)(Num(model, "totalTokens") ?? 0))));
                    }
            }
            // Prefer the report's own KPI only when historyDays says it
            // covers the shared window; provider names its KPI exactly as
            // last30Days*.
            int? historyDays = Num(entry, "historyDays") is { } hd && hd >= 1
                ? (int)hd : null;
            double? cost;
            long? tokens;
            // The report's own 30-day KPI or totals are trusted only when its history length
            // matches the shared window. A missing historyDays counts as a match only for the
            // default 30 days.
            if (historyDays == anchor || (historyDays is null && anchor == 30))
            {
                cost = Num(entry, "last30DaysCostUSD")
                    ?? (Num(totals, "totalCost") is { } tc ? (double?)tc
                    : windowed ? measuredCost : null);
                tokens = (Num(entry, "last30DaysTokens")
                    ?? Num(totals, "totalTokens")) is { } tt ? (long)tt
                    : windowed ? measuredTokens : null;
            }
            else if (historyDays is > 30 && anchor == 30)
            {
                // Report carries more history than the shown 30-day
                // window: summing it would label extras as 30-day spend.
                cost = Num(entry, "last30DaysCostUSD")
                    ?? (windowed ? measuredCost : null);
                // When historyDays exceeds 30, totals are skipped because they span the longer
                // history. Only the explicit 30-day KPI or the windowed daily sums are used.
                tokens = Num(entry, "last30DaysTokens") is { } ht ? (long)ht
                    : windowed ? measuredTokens : null;
            }
            else if (windowed)
            {
                // History shorter than, or different from, the shared window falls back to summing
                // the daily rows inside the window.
                cost = measuredCost;
                tokens = measuredTokens;
            }
            else continue;
            // A row where neither cost nor tokens could be determined is dropped, not shown as
            // zero.
            if (cost is null && tokens is null) continue;
            // Negative costs or tokens are clamped to zero.
            var valueCost = Math.Max(0, cost ?? 0);
            var valueTokens = Math.Max(0, tokens ?? 0);
            // A determined empty 30-day report is a real (zero) measurement;
            // blank rows with unknown historyDays stay absent instead.
            if (valueCost <= 0 && valueTokens <= 0 && !windowed) continue;
            var sessionCost = Math.Max(0, Num(entry, "sessionCostUSD") ?? 0);
            var sessionTokens = Math.Max(0, (long)(Num(entry, "sessionTokens") ?? 0));
            usable.Add(new QuotaSubscriptionCost(
                id, name, valueTokens, valueCost, currency, sessionCost, sessionTokens));
            foreach (var model in measuredModels)
            {
                var key = (id, model.Model.ToLowerInvariant(), currency);
                merged.TryGetValue(key, out var accumulated);
                merged[key] = (accumulated.Model ?? model.Model, accumulated.ProviderId
                    ?? id, accumulated.ProviderName ?? name,
                    accumulated.Cost + model.Cost,
                    accumulated.Tokens + model.Tokens, currency);
            }
        }
        // With no usable rows, a non-zero exit is an error. A clean exit returns null rather than
        // a zero-spend overview.
        if (usable.Count == 0)
        {
            if (exitCode != 0)
                throw new IOException($"CodexBar cost exited with code {exitCode}");
            return null;
        }
        // For example, two EUR rows and one USD row pick EUR. One EUR row and one USD row pick
        // USD.
        var overviewCurrency = usable.GroupBy(s => s.CurrencyCode,
                StringComparer.OrdinalIgnoreCase)
            .OrderByDescending(g => g.Count()).ThenByDescending(g => string.Equals(
                g.Key, "USD", StringComparison.OrdinalIgnoreCase))
            .ThenByDescending(g => g.Sum(s => s.Cost)).Select(g => g.Key).First();
        // Currency codes were upper-cased when read, so exact comparison matches the
        // case-insensitive group key.
        double totalCost = usable.Where(s => s.CurrencyCode
            == overviewCurrency).Sum(s => s.Cost);
        long totalTokens = usable.Where(s => s.CurrencyCode
            == overviewCurrency).Sum(s => s.Tokens);
        // Providers in other currencies stay listed, after the chosen currency, but are left out
        // of the totals.
        var providers = usable.OrderByDescending(s => s.CurrencyCode
            == overviewCurrency).ThenByDescending(s => s.Cost)
            .ThenByDescending(s => s.Tokens).ToList();
        // Only the six costliest models in the chosen currency are kept.
        var models = merged.Values.Where(m => m.CurrencyCode
            == overviewCurrency).OrderByDescending(m => m.Cost)
            .ThenByDescending(m => m.Tokens).Take(6)
            .Select(m => new QuotaTopModelCost(
                m.Model, m.ProviderId, m.ProviderName, m.Cost, m.Tokens, m.CurrencyCode)).ToList();
        // The provider count includes every currency. The timestamp is the parse time, not the
        // report's.
        return new QuotaOverview(totalTokens, totalCost, overviewCurrency,
            anchor, providers.Count,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), providers, models);
    }

    public static async Task<IReadOnlyList<QuotaProvider>> ReadAsync(
        string path, CancellationToken ct)
    {
        var info = new ProcessStartInfo(path);
        info.ArgumentList.Add("usage");
        info.ArgumentList.Add("--json");
        var result = await ToolProcess.RunAsync(info, TimeSpan.FromSeconds(25), ct);
        return Parse(result.Output, result.ExitCode);
    }

    // Invariants: absent fields stay null; synthetic placeholder windows
    // and windows without a used percentage never become bars.
    public static IReadOnlyList<QuotaProvider> Parse(string json, int exitCode = 0)
    {
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind is not JsonValueKind.Array)
            throw new JsonException("Expected a CodexBar provider array");

        var providers = new List<QuotaProvider>();
        foreach (var entry in doc.RootElement.EnumerateArray())
        {
            var rawId = Str(entry, "provider")?.Trim();
            if (string.IsNullOrEmpty(rawId)
                || string.Equals(rawId, "cli", StringComparison.OrdinalIgnoreCase))
                continue;
            var id = rawId.ToLowerInvariant();
            var name = DisplayName(rawId);
            var usage = Prop(entry, "usage");
            var pace = Prop(entry, "pace");
            var error = Prop(entry, "error");
            var message = error.ValueKind is JsonValueKind.String
                ? error.GetString() : Str(error, "message");
            if (error.ValueKind is JsonValueKind.Object && message is null)
                message = "CodexBar provider unavailable";

            var limits = new List<QuotaLimit>();
            var labels = Prop(entry, "rateWindowLabels");
            void Limit(JsonElement window, string label, JsonElement providerPace = default)
            {
                // A bar needs a finite numeric usedPercent. A placeholder window never yields one.
                if (Prop(window, "isSyntheticPlaceholder").ValueKind is JsonValueKind.True
                    || Num(window, "usedPercent") is not { } rawUsed) return;
                var windowMinutes = Num(window, "windowMinutes");
                var labelValue = Str(labels, label);
                // The label comes from rateWindowLabels, then from the window length. For example,
                // 300 minutes gives "5-hour session", 10080 gives "Weekly", and 90 gives
                // "1.5-hour". Extra windows keep their title.
                var displayLabel = labelValue ?? label switch
                {
                    "primary" or "secondary" or "tertiary" when windowMinutes is 300 => "5-hour session",
                    "primary" or "secondary" or "tertiary" when windowMinutes is 10080 => "Weekly",
                    "primary" or "secondary" or "tertiary" when windowMinutes is > 0 =>
                        string.Create(CultureInfo.InvariantCulture, $"{windowMinutes / 60:0.#}-hour"),
                    "primary" => "Primary limit",
                    "secondary" => "Secondary limit",
                    "tertiary" => "Additional limit",
                    _ => label
                };
                // Only the lower bound is clamped. Values over 100 pass through.
                var used = Math.Max(0, rawUsed);
                var reset = Str(window, "resetDescription")?.Trim();
                if (string.IsNullOrEmpty(reset)) reset = null;
                var deltaPercent = Num(providerPace, "deltaPercent");
                var expectedUsed = Num(providerPace, "expectedUsedPercent");
                var willLastToReset = Bool(providerPace, "willLastToReset");
                // Window length becomes seconds only for 1 to 525600 minutes (one year); 300
                // minutes gives 18000. Severity is critical at 95 or more and warning at 80 or
                // more.
                limits.Add(new QuotaLimit(displayLabel, used,
                    Date(Str(window, "resetsAt")),
                    windowMinutes is > 0 and <= 525600
                        ? (long?)(windowMinutes.Value * 60) : null,
                    used >= 95 ? "critical" : used >= 80 ? "warning" : "normal",
                    reset, deltaPercent, expectedUsed, willLastToReset));
            }

            Limit(Prop(usage, "primary"), "primary", Prop(pace, "primary"));
            Limit(Prop(usage, "secondary"), "secondary", Prop(pace, "secondary"));
            Limit(Prop(usage, "tertiary"), "tertiary", Prop(pace, "tertiary"));
            var extra = Prop(usage, "extraRateWindows");
            if (extra.ValueKind is JsonValueKind.Array)
                foreach (var item in extra.EnumerateArray())
                {
                    var window = Prop(item, "window");
                    var extraLabel = Str(item, "title") ?? "Additional limit";
                    // Extra windows carry no pace, so the pace fields stay null.
                    Limit(window, extraLabel);
                }

            // The plan shown falls back from loginMethod to rawPlan to the display name.
            var subscription = Str(usage, "loginMethod")
                ?? Str(Prop(usage, "planObservation"), "rawPlan") ?? name;

            // Bars only; remaining credits are shown as text.
            var displayText = Num(Prop(entry, "credits"), "remaining") is { } credits
                ? $"Credits: {credits.ToString("0.##", CultureInfo.InvariantCulture)}" : null;
            // The reading time comes from usage.updatedAt, then the entry's updatedAt, then now.
            var updated = Date(Str(usage, "updatedAt"))
                ?? Date(Str(entry, "updatedAt")) ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A provider with no bars and no explicit error still gets an error, so it is never
            // treated as a success.
            providers.Add(new QuotaProvider(id, name, subscription, limits, displayText,
                updated, message ?? (limits.Count == 0 ? "CodexBar returned no measured limits" : null), Source: "codexbar"));
        }

        // A non-zero exit is partial, not fatal, as long as stdout parsed
        // into usable entries — an all-errors report is a failure, not
        // "ready with nothing connected".
        if (exitCode != 0 && providers.Count == 0)
            throw new IOException($"CodexBar exited with code {exitCode}");
        // Duplicate ids keep the first entry. The failure check above counts entries before this
        // dedup.
        return providers.GroupBy(p => p.Id).Select(g => g.First()).ToList();
    }

    // A provider whose latest read failed keeps its last good reading
    // only while it is still fresh (LastGoodHoldMs); limits that have
    // already reset are dropped, and nothing is held once none remain.
    internal static QuotaProvider HeldReading(QuotaProvider previous, long now)
    {
        // Failed, empty or undated readings are never held.
        if (previous is null || previous.Error is not null
            || previous.Limits is not { Count: > 0 } || previous.UpdatedAt is not { } updated)
            return null;
        if (now - updated > LastGoodHoldMs) return null;
        // Limits with no reset time are kept. A limit resetting exactly at now is dropped.
        var unexpired = previous.Limits.Where(l => l.ResetsAt is not { } reset || reset > now).ToList();
        if (unexpired.Count == 0) return null;
        // The same instance is returned when no limit was dropped.
        return unexpired.Count == previous.Limits.Count ? previous : previous with { Limits = unexpired };
    }

    // A successful read always wins with its own timestamp; a failed one
    // falls back to the held reading.
    internal static IReadOnlyList<QuotaProvider> Merge(IReadOnlyList<QuotaProvider> previous,
        IReadOnlyList<QuotaProvider> latest, long now)
    {
        var result = new List<QuotaProvider>(latest.Count);
        foreach (var p in latest)
        {
            var prior = previous.FirstOrDefault(o => o.Id == p.Id);
            if (p is { Error: null, Limits: { Count: > 0 } })
            {
                result.Add(p);
                continue;
            }
            // On failure the held reading comes first. Otherwise, when the new read has no bars,
            // the prior entry is kept but marked with an error. Otherwise the new entry is used as
            // it came.
            var held = HeldReading(prior, now);
            if (held is not null) result.Add(held);
            else if (p.Limits.Count == 0 && prior is not null)
                result.Add(prior with { Error = p.Error ?? "CodexBar returned no data" });
            else result.Add(p);
        }
        foreach (var removed in previous.Where(o => latest.All(p => p.Id != o.Id)))
        {
            // A provider omitted from the latest read keeps its entry but
            // loses its bars.
            result.Add(removed with
            {
                Limits = Array.Empty<QuotaLimit>(),
                Error = "CodexBar omitted this provider"
            });
        }
        return result;
    }

    // Cascade: prefer a fresh successful live CodexBar reading; fall back
    // to local CLI probes only when CodexBar provided nothing usable and
    // promote a remembered reading only after both live sources failed.
    // A fresh CodexBar reading supersedes local even when it is not newer
    // (runs complete out of order on a busy host).
    internal static QuotaProvider Select(QuotaProvider local,
        QuotaProvider external, long now)
    {
        // An external reading at most 10 minutes old wins. The local Codex data is still carried
        // over.
        if (external is { Error: null, Limits: { Count: > 0 },
            UpdatedAt: { } at } && now - at <= FreshExternalMs)
            return external with { Codex = local?.Codex };
        // A healthy local reading beats a stale or failed external one.
        if (local is { Error: null, Limits: { Count: > 0 } }) return local;
        if (HeldReading(external, now) is { } held)
            return held with { Codex = local?.Codex };
        // Without anything usable, the external entry is returned marked with an error. Without
        // one, local is returned, which may be null or failed.
        return external is not null
            ? external with { Error = external.Error ?? "CodexBar data is stale",
                Codex = local?.Codex }
            : local;
    }

    /// <summary>
    /// Callers pass a non-empty id, since empty ids are skipped before reaching here.
    /// </summary>
    private static string FormatName(string id)
        => char.ToUpperInvariant(id[0]) + id[1..];
    /// <summary>
    /// Non-objects and missing keys give a default element, so lookups can be chained without null
    /// checks.
    /// </summary>
    private static JsonElement Prop(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? v : default;
    private static string Str(JsonElement e, string key)
        => Prop(e, key).ValueKind == JsonValueKind.String ? Prop(e, key).GetString() : null;
    /// <summary>
    /// Only finite JSON numbers count. Numeric strings, NaN and infinities give null.
    /// </summary>
    private static double? Num(JsonElement e, string key)
        => Prop(e, key).ValueKind == JsonValueKind.Number && Prop(e, key).TryGetDouble(out var d)
            && double.IsFinite(d) ? d : null;
    private static bool? Bool(JsonElement e, string key)
        => Prop(e, key).ValueKind is JsonValueKind.True or JsonValueKind.False
            ? Prop(e, key).GetBoolean() : null;

    /// <summary>
    /// A null or unparsable value gives null. A time without an offset is read as UTC.
    /// </summary>
    private static long? Date(string value) =>
        DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var d) ? d.ToUnixTimeMilliseconds() : null;

    /// <summary>
    /// Lookup ignores case. Unknown ids only get their first letter upper-cased.
    /// </summary>
    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["claude"] = "Claude", ["codex"] = "Codex", ["antigravity"] = "Antigravity",
        ["cursor"] = "Cursor", ["copilot"] = "Copilot", ["gemini"] = "Gemini",
        ["windsurf"] = "Windsurf", ["zai"] = "z.ai", ["openrouter"] = "OpenRouter",
        ["alibaba"] = "Alibaba Coding Plan", ["alibabatokenplan"] = "Alibaba Token Plan",
        ["deepseek"] = "DeepSeek", ["perplexity"] = "Perplexity", ["warp"] = "Warp",
        ["kimi"] = "Kimi", ["longcat"] = "LongCat", ["minimax"] = "MiniMax",
        ["moonshot"] = "Moonshot", ["amp"] = "Amp", ["augment"] = "Augment",
        ["factory"] = "Factory", ["jetbrains"] = "JetBrains AI", ["kilo"] = "Kilo",
        ["kiro"] = "Kiro", ["ollama"] = "Ollama", ["opencode"] = "OpenCode",
        ["opencodego"] = "OpenCode Go", ["opencodex"] = "OpenCodex",
        ["synthetic"] = "Synthetic", ["vertexai"] = "Vertex AI", ["abacus"] = "Abacus"
    };
}
