using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace ZenreNo.Agent;

/// <summary>A station logo: its bytes and type, and whether it is the placeholder drawn when
/// no logo could be had.</summary>
public readonly record struct RadioLogo(byte[] Bytes, string Mime, bool IsFallback);

/// <summary>
/// Radio station logos. With online logos allowed, a station's logo address (its Argument) is
/// fetched once and kept for the life of the agent; a failed fetch is tried again after
/// <see cref="RetryMs"/>. Without one, the station gets a placeholder with its initial.
/// </summary>
public sealed class RadioLogoCache : IDisposable
{
    internal const int MaxBytes = 512 * 1024;
    internal const long RetryMs = 10 * 60_000;

    private readonly HttpClient _http;
    private readonly Func<long> _now;
    private readonly ConcurrentDictionary<string, (long At, Task<RadioLogo?> Fetch)> _logos = new(StringComparer.Ordinal);

    public RadioLogoCache(HttpMessageHandler? handler, Func<long>? now)
    {
        _http = handler is null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        _http.Timeout = TimeSpan.FromSeconds(10);
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenreNo");
        _now = now ?? (static () => Environment.TickCount64);
    }

    /// A hex key that changes whenever the logo shown for the station would change.
    public static string CacheKey(DeckAction action, bool allowOnline) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            string.Join('\n', action.Id, action.Label, action.Argument ?? "", allowOnline ? "online" : "offline"))));

    /// The station's logo, or its placeholder.
    public async Task<RadioLogo> GetAsync(DeckAction action, bool allowOnline, CancellationToken ct)
    {
        if (allowOnline && Uri.TryCreate(action.Argument, UriKind.Absolute, out var url) && url.Scheme is "http" or "https")
        {
            var key = url.AbsoluteUri;
            var entry = _logos.AddOrUpdate(key, _ => (_now(), FetchAsync(url)),
                (_, held) => held.Fetch is { IsCompleted: true, Result: null } && _now() - held.At >= RetryMs ? (_now(), FetchAsync(url)) : held);
            if (await entry.Fetch.WaitAsync(ct) is { } logo) return logo;
        }
        return Placeholder(string.IsNullOrWhiteSpace(action.Label) ? action.Id : action.Label);
    }

    /// Any failure, a non-image or an oversized body gives null.
    private async Task<RadioLogo?> FetchAsync(Uri url)
    {
        try
        {
            using var response = await _http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            var mime = response.Content.Headers.ContentType?.MediaType;
            if (!response.IsSuccessStatusCode || mime is null || !mime.StartsWith("image/", StringComparison.OrdinalIgnoreCase)
                || response.Content.Headers.ContentLength > MaxBytes) return null;
            await using var body = await response.Content.ReadAsStreamAsync();
            var bytes = new MemoryStream();
            var buffer = new byte[16384];
            for (int read; (read = await body.ReadAsync(buffer)) > 0;)
            {
                bytes.Write(buffer, 0, read);
                if (bytes.Length > MaxBytes) return null;
            }
            return bytes.Length == 0 ? null : new RadioLogo(bytes.ToArray(), mime.ToLowerInvariant(), false);
        }
        catch
        {
            return null;
        }
    }

    /// A square with the station's first letter.
    internal static RadioLogo Placeholder(string name)
    {
        var initial = name.Trim().EnumerateRunes().FirstOrDefault(r => Rune.IsLetterOrDigit(r));
        var letter = initial.Value == 0 ? "♪" : Rune.ToUpperInvariant(initial).ToString();
        var svg = $"<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 96 96\"><rect width=\"96\" height=\"96\" rx=\"16\" fill=\"#37474f\"/>"
            + $"<text x=\"48\" y=\"64\" font-family=\"sans-serif\" font-size=\"48\" text-anchor=\"middle\" fill=\"#fff\">{System.Net.WebUtility.HtmlEncode(letter)}</text></svg>";
        return new RadioLogo(Encoding.UTF8.GetBytes(svg), "image/svg+xml", true);
    }

    public void Dispose() => _http.Dispose();
}
