using System.Collections.Concurrent;

namespace ZenreNo.Agent;

/// <summary>
/// Phones that have called <c>/api/register</c>, shown on the computer's status page. Held in
/// memory: forgetting a phone is forgetting its page token, which is already in memory only.
///
/// It also keeps the one warning a phone cannot give itself. The panel diagnoses its own WebView
/// every time it opens, but a panel whose WebView is too old never runs that script at all, and
/// that is exactly the phone the warning is for. The status page reads <see cref="Warned"/> from
/// here instead, once per phone per stack revision.
/// </summary>
public static class PhoneRegistry
{
    static readonly ConcurrentDictionary<string, PhoneSeen> Seen = new();

    /// <summary>
    /// Which problems have been shown for this phone. One Chrome serves every WebView on the
    /// device, so its revision answers for all of them; the WebView provider's own revision is the
    /// one that can still differ. Either one moving shows the warning again.
    /// </summary>
    static readonly ConcurrentDictionary<string, string> Warned = new();
    /// <summary>
    /// Makes the read and the write of Warned one step, so two registrations of the same phone at
    /// once cannot both see the old value and both return the warning.
    /// </summary>
    static readonly Lock WarningGate = new();

    /// <summary>
    /// Records a phone and says whether its WebView needs a warning shown now. <c>webView</c> is the
    /// stack's version string as the phone reports it, or null when it predates that report.
    /// Returns null again once the problems were reported, so the page says each one only once.
    /// </summary>
    public static string? Touch(string id, string model, string via, string? webView = null)
    {
        // The id must be 1 to 32 ASCII letters or digits. Anything else is not recorded and gets
        // no warning.
        if (string.IsNullOrWhiteSpace(id) || id.Length > 32 || !id.All(char.IsAsciiLetterOrDigit))
            return null;
        // Keeps only printable ASCII, space through tilde, and at most 40 of those characters.
        model = string.IsNullOrWhiteSpace(model) ? "Android phone" : new string(model.Where(c => c is >= ' ' and <= '~').Take(40).ToArray());
        // Normalized here on its own: this is recorded for every phone, the panel or not.
        var normalized = WebViewDoctor.Normalize(webView);
        var current = new PhoneSeen(id, model, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), via, normalized, null);
        // A phone the settings screen already tracked keeps the screen it reported there: registering
        // again must not forget a viewport it measured for exactly that layout.
        Seen.AddOrUpdate(id, current, (_, previous) => current with { Viewport = previous.Viewport });
        var problems = WebViewDoctor.Diagnose(normalized, model);
        using (WarningGate.EnterScope())
        {
            var before = Warned.TryGetValue(id, out var seenBefore) ? seenBefore : null;
            // The latest diagnosis is always stored, even when it matches. Any change, including a
            // return to an earlier one, therefore shows again.
            Warned[id] = problems;
            return problems != before ? problems : null;
        }
    }

    /// <summary>
    /// Records where a phone's settings screen last put things, per the phone's own reading and in
    /// the phone's own units: the window's width and height. Only the settings screen reports this,
    /// and a token with no matching phone is dropped without being invented for it.
    /// </summary>
    internal static void SetViewport(string id, int? width, int? height)
    {
        // A measurement outside these bounds is nothing the page ever sends.
        if (width is not (>= 100 and <= 8192) || height is not (>= 100 and <= 8192)
            || !Seen.TryGetValue(id, out var previous))
            return;
        var viewport = new PhoneViewport(width.Value, height.Value);
        // The update works on the entry as it is now rather than on the one read above, so a Touch
        // that lands in between keeps its fields.
        Seen.AddOrUpdate(id, previous, (_, prev) => prev with { Viewport = viewport });
    }

    /// <summary>Every phone seen since the agent started.</summary>
    public static IReadOnlyCollection<PhoneSeen> All() => [.. Seen.Values];
}
