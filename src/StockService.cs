using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

public sealed record StockQuote(string Code, string Name, double Price,
    double PrevClose, double Change, double ChangePct, string Market, string Time, string? EnglishName = null);

/// <summary>
/// Public stock quotes for the Stock mini app via Tencent's token-free
/// qt.gtimg.cn line protocol — a GBK/ASCII "v_code="fields~…"" line of ~47
/// fields (incomplete fields degrade to 0/"").
/// </summary>
public sealed partial class StockService
{
    /// <summary>
    /// Each point is { time string, price double }. Updated is in Unix milliseconds and is 0 when
    /// there is no trace.
    /// </summary>
    public sealed record MinuteResult(List<object[]>? Points, double PrevClose,
        string Date, long Updated, string? Error);

    private ConfigStore configs;
    private ILogger<StockService> log;
    public StockService(ConfigStore config, ILogger<StockService> log)
    {
        configs = config;
        this.log = log;
    }
    private const int TimeoutMs = 6000;
    private readonly Lock _gate = new();
    private readonly HttpClient _http = Http;
    private Dictionary<string, StockQuote> _cache = new();
    private long _lastAttempt;
    private long _updatedAt;
    private string? _error;
    private string _symbolsKey = "";

    // One process-lifetime client so the sockets to the quote hosts are
    // pooled and reused by the watchlist poll and every intraday request.
    // Redirects off so a captive portal's Location can't redirect these
    // requests elsewhere.
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromMilliseconds(TimeoutMs),
        MaxResponseContentBufferSize = 2 * 1024 * 1024,
    };

    static StockService()
    {
        // Without this provider, Encoding.GetEncoding("GB18030") throws on .NET, because only a
        // few encodings are built in.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>Test seam: a handler-backed client.</summary>
    internal StockService(ConfigStore config, ILogger<StockService> log, HttpClient http)
        : this(config, log) => _http = http;

    [GeneratedRegex("v_(\\w+)=\"([^\"]*)\"")]
    private static partial Regex LineRe();

    // qt.gtimg.cn prefixes: sh/sz/bj CN, hk HK (5 digits), us-ticker US.
    [GeneratedRegex(@"\A(?:(?:sh|sz|bj)[0-9]{6}|hk[0-9]{5}|us[a-z][a-z0-9]{0,7})\z", RegexOptions.CultureInvariant)]
    private static partial Regex CodePattern();

    /// <summary>Normalise and validate a tencent code; NYSE and Nasdaq US quotes both share the
    /// "us" prefix here. Null for anything that doesn't
    /// look like one, so code can never carry HTTP control characters to the
    /// URL builder.</summary>
    internal static string? NormalizeCode(string? code)
    {
        var c = code?.Trim().ToLowerInvariant();
        // For example, " SH600000 " becomes "sh600000". Null input or any non-matching shape gives
        // null.
        return c != null && CodePattern().IsMatch(c) ? c : null;
    }

    /// <summary>Current cached quotes in watchlist order, refreshing JIT when the watchlist
    /// has changed or the cache is older than 15s.</summary>
    public (List<StockQuote> Quotes, long Updated, string? Error) Snapshot()
    {
        var symbols = configs.Get().Stocks.ToArray();
        if (symbols.Length == 0) return (new List<StockQuote>(), 0, null);
        var key = string.Join(",", symbols); // order-sensitive
        // The fetch below runs synchronously under this lock for up to TimeoutMs. Concurrent
        // callers wait, then see the new _lastAttempt, so only one fetch happens per window.
        using var _ = _gate.EnterScope();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The 15 s window counts from the last attempt, not the last success. Reordering the
        // watchlist also forces a refetch.
        if (key != _symbolsKey || now - _lastAttempt > 15000)
        {
            // Evict codes dropped from the watchlist so they can't reappear in later snapshots.
            foreach (var stale in _cache.Keys.Except(symbols).ToList()) _cache.Remove(stale);
            Fetch(symbols, now);
            _symbolsKey = key;
            _lastAttempt = now; // throttle failures too
        }
        // Codes without a cached quote are skipped, so the list can be shorter than the watchlist.
        // Its order follows the watchlist.
        var quotes = symbols.Select(c => _cache.TryGetValue(c, out var q) ? q : null).Where(q => q != null).ToList()!;
        // Updated is the time of the last complete batch, and stays 0 until one succeeds.
        return (quotes!, _updatedAt, _error);
    }

    private void Fetch(string[] symbols, long now)
    {
        try
        {
            // Tencent's line protocol takes the codes joined by ','.
            var url = "https://qt.gtimg.cn/q=" + string.Join(",", symbols.Select(Sanitize));
            // Raw bytes so the body is decoded as GB18030 whatever charset
            // the response declares.
            var body = _http.GetByteArrayAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
            var txt = Encoding.GetEncoding("GB18030").GetString(body);
            var fresh = new Dictionary<string, StockQuote>();
            foreach (Match mt in LineRe().Matches(txt))
            {
                var q = Parse(mt.Groups[1].Value, mt.Groups[2].Value.Split('~'));
                // Parse lower-cases the code, so a US line echoed upper-cased still matches its
                // lowercase watchlist entry. Lines for codes that weren't requested are ignored.
                if (q != null && symbols.Contains(q.Code, StringComparer.Ordinal)) fresh[q.Code] = q;
            }
            // With zero quotes, the cache and _updatedAt keep their previous values.
            if (fresh.Count == 0) { _error = "no quotes"; return; }
            foreach (var (code, quote) in fresh) _cache[code] = quote; // keep prior entries on a partial batch
            if (fresh.Count == symbols.Length)
            {
                _updatedAt = now;
                _error = null;
            }
            else
            {
                // A partial batch still replaces the cache (those codes) but
                // does NOT refresh _updatedAt: a bad/renamed code must not look
                // fresh while the other symbols sit unquoted.
                _error = "incomplete quotes";
            }
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "stock fetch failed");
            // The cache and _updatedAt are left as they were, so earlier quotes are still served
            // alongside the error.
            _error = "fetch failed";
        }
    }

    private readonly Lock _minuteGate = new();
    private readonly Dictionary<string, (long At, Task<MinuteResult> Task)> _minutes = new();

    /// <summary>1-minute trace for the Intraday mini-window: the public
    /// tencent minute/query endpoint (30 s client cache + request coalescing).
    /// Returns ONLY (timeMinutes, price) pairs plus the previous close — volume/avg
    /// fields are intentionally never read or relayed.</summary>
    public Task<MinuteResult> MinutesAsync(string code)
    {
        // Code is validated against the watchlist (closed set), so the
        // SSRF-prevention shape holds by construction.
        var c = NormalizeCode(code);
        var watchList = configs.Get().Stocks;
        if (c == null || !watchList.Contains(c, StringComparer.Ordinal))
            return Task.FromResult(new MinuteResult(null, 0, "", 0, "code not in watchlist"));
        using var _ = _minuteGate.EnterScope();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Drop traces for codes no longer on the watchlist.
        foreach (var stale in _minutes.Keys.Except(watchList).ToList()) _minutes.Remove(stale);
        // A cached task is handed back even while it is still running, so concurrent requests for
        // one code within 30 s share a single upstream call. A failed result is also reused until
        // it ages out.
        if (_minutes.TryGetValue(c, out var hit) && now - hit.At < 30000) return hit.Task;
        // Keep the last good trace so a failed refresh can fall back to it
        // instead of nulling the chart.
        var prior = hit.Task is { IsCompletedSuccessfully: true } ? hit.Task.Result : null;
        var task = FetchMinutesAsync(c, prior, now);
        _minutes[c] = (now, task);
        return task;
    }

    private async Task<MinuteResult> FetchMinutesAsync(string code, MinuteResult? previous, long now)
    {
        try
        {
            var url = "https://proxy.finance.qq.com/ifzqgtimg/appstock/app/minute/query?code=" + Sanitize(code);
            var txt = await _http.GetStringAsync(url);
            using var doc = System.Text.Json.JsonDocument.Parse(txt);
            // The response is keyed by the upstream form of the code, with the US ticker
            // upper-cased, so the same Sanitize is applied here.
            var root = doc.RootElement.GetProperty("data").GetProperty(Sanitize(code));
            var d = root.GetProperty("data");
            var date = d.TryGetProperty("date", out var dt) ? dt.GetString() ?? "" : "";
            var points = new List<object[]>();
            foreach (var e in d.GetProperty("data").EnumerateArray())
            {
                // Only the first two space-separated parts are used: the time text as given, and
                // the price. Rows with an unparsable or non-positive price are skipped.
                var parts = e.GetString()?.Split(' ') ?? Array.Empty<string>();
                if (parts.Length >= 2 && double.TryParse(parts[1],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var px) && double.IsFinite(px) && px > 0)
                    points.Add(new object[] { parts[0], px });
            }
            // Throwing here sends an empty trace through the same fallback as a network failure.
            if (points.Count == 0) throw new InvalidDataException("No usable minute prices");
            double prev = 0;
            // The previous close comes from qt field [4], and stays 0 when that field is absent or
            // not positive.
            if (root.TryGetProperty("qt", out var qt) && qt.TryGetProperty(Sanitize(code), out var f) && f.GetArrayLength() > 4
                && double.TryParse(f[4].GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var pc)
                && double.IsFinite(pc) && pc > 0) prev = pc;
            return new MinuteResult(points, prev, date, now, null);
        }
        catch (Exception ex)
        {
            log.LogDebug("stock minutes fetch failed: {Error}", ex.GetType().Name);
            // The fallback keeps the earlier Date and Updated, so a client can tell how old the
            // shown trace is.
            return previous?.Points is { Count: > 0 }
                ? previous with { Error = "stale" }
                : new MinuteResult(null, 0, "", 0, "fetch failed");
        }
    }

    // US tickers go upstream upper-cased behind the lowercase "us" prefix;
    // all other codes pass through unchanged.
    private static string Sanitize(string code) =>
        code.StartsWith("us") ? "us" + code[2..].ToUpperInvariant() : code;

    // v_(code)="~-joined fields"; pinned fields: [1]=名称 [3]=price [4]=昨收
    // [30]=成交时间 [31]=涨跌 [32]=涨跌%. A field count < 34 (i.e. ≤33) is
    // treated as a failed quote. HK/US English names ride at [46].
    private static StockQuote? Parse(string code, string[] f)
    {
        var c = NormalizeCode(code);
        if (c == null || f.Length < 34) return null;
        try
        {
            var name = f[1].Trim();
            var price = ParseD(f[3]);
            var prev = ParseD(f[4]);
            if (price <= 0) return null; // wrong code / halted echo instead of quote
            var change = ParseD(f[31]);
            var changePct = ParseD(f[32]);
            // CodePattern guarantees at least seven characters, so the slice is safe. The sh, sz
            // and bj prefixes all map to "A".
            var market = c[..2] switch
            {
                "hk" => "HK",
                "us" => "US",
                _ => "A",
            };
            // Only HK/US lines are read at [46]; an empty name becomes null.
            var en = (market is "HK" or "US") && f.Length > 46 ? f[46].Trim() : "";
            return new StockQuote(c, name, price, prev, change, changePct, market, f[30],
                en.Length > 0 ? en : null);
        }
        catch { return null; }
    }

    // Tencent fields are numeric strings; reject NaN/Infinity, which
    // double.TryParse accepts.
    private static double ParseD(string s) =>
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var v) && double.IsFinite(v) ? v : 0;
}
