using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// Tells when a phone's WebView is too old for the panel. The phone reports its WebView stack in
/// the X-ZenreNo-WebView header; the Chrome major version in it decides.
/// </summary>
public static partial class WebViewDoctor
{
    /// <summary>The oldest Chrome (WebView) the panel runs on.</summary>
    public const int MinChromeMajor = 90;
    /// <summary>Phones seen longer ago than this (ten minutes) are left out of DiagnoseRecent.</summary>
    public const long RecentMs = 600_000;

    /// <summary>
    /// The reported stack as stored: printable ASCII only, trimmed, at most 120 characters; null
    /// when nothing usable was sent.
    /// </summary>
    public static string? Normalize(string? webView)
    {
        if (string.IsNullOrWhiteSpace(webView)) return null;
        var kept = new string(webView.Where(c => c is >= ' ' and <= '~').Take(120).ToArray()).Trim();
        return kept.Length == 0 ? null : kept;
    }

    /// <summary>What is wrong with this WebView, or null when nothing is (or it cannot be told).</summary>
    public static string? Diagnose(string? webView, string model)
    {
        if (webView is null) return null;
        var m = ChromeVersion().Match(webView);
        if (!m.Success || !int.TryParse(m.Groups[1].Value, out var major) || major >= MinChromeMajor) return null;
        return $"{model} runs WebView {major}, too old for the panel (it needs {MinChromeMajor} or later): "
            + "update Android System WebView (or Chrome) from the Play Store.";
    }

    /// <summary>The first problem among the phones seen lately, newest first.</summary>
    public static string? DiagnoseRecent(IEnumerable<PhoneSeen> phones, long nowMs) =>
        phones.Where(p => nowMs - p.LastSeen <= RecentMs)
            .OrderByDescending(p => p.LastSeen)
            .Select(p => Diagnose(p.WebView, p.Model))
            .FirstOrDefault(problem => problem is not null);

    /// <summary>"Chrome/120.0…", or a bare leading version as older apps sent it.</summary>
    [GeneratedRegex(@"(?:Chrome/|^)(\d+)\.")]
    private static partial Regex ChromeVersion();
}
