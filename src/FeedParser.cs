using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace ZenreNo.Agent;

internal static partial class FeedParser {
    /// <summary>
    /// Titles are cut to this many UTF-16 units before the trailing ellipsis.
    /// </summary>
    private const int MaxTitle = 300;
    /// <summary>
    /// Input to Clean is cut to 2400 characters before tags are stripped or entities decoded, which
    /// bounds the work on a huge title.
    /// </summary>
    private const int MaxRaw = 600 * 4;

    // An item's own id within a feed, hashed together with the feed's key so the same story in
    // two feeds gets two ids.
    internal static string IdOf(string feedKey, string itemKey) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(feedKey + "\n" + itemKey)))[..16].ToLowerInvariant();

    /// <summary>
    /// Items are taken in document order, and the count is checked only after an item is added.
    /// </summary>
    internal static List<FeedItem> Parse(byte[] xml, Uri baseUri, string feedKey, int max)
    {
        // DtdProcessing.Ignore and no resolver: a <!DOCTYPE ...> is neither fetched nor expanded.
        var settings = new XmlReaderSettings {
            DtdProcessing = DtdProcessing.Ignore,
            XmlResolver = null,
            MaxCharactersFromEntities = 0,
            MaxCharactersInDocument = 8 * 1024 * 1024,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
        };
        using var reader = XmlReader.Create(new MemoryStream(xml), settings);
        var doc = XDocument.Load(reader);
        var root = doc.Root ?? throw new XmlException("empty document");
        // An Atom root is "feed"; "rss" is RSS 2.0 and "RDF" is RSS 1.0. Names are compared
        // without namespace.
        bool atom = root.Name.LocalName == "feed";
        if (!atom && root.Name.LocalName != "rss" && root.Name.LocalName != "RDF")
            throw new XmlException("not a feed");

        // Descendants rather than children, because RSS 2.0 items sit inside channel while RSS 1.0
        // items are siblings of it.
        var entries = root.Descendants().Where(e => e.Name.LocalName == (atom ? "entry" : "item"));
        var items = new List<FeedItem>();
        foreach (var e in entries)
        {
            // An Atom title is stripped and decoded only when type is "html"; otherwise the parser
            // has already decoded its entities.
            var title = atom ? AtomText(Child(e, "title")) : Clean(Child(e, "title")?.Value, true);
            var link  = atom ? AtomLink(e, baseUri)        : RssLink(e, baseUri);
            // The item's own id within the feed: atom <id> / RSS <guid>, falling back to the link,
            // then to the title.
            var itemKey = atom ? Child(e, "id")?.Value?.Trim() : Child(e, "guid")?.Value?.Trim();
            // The key is taken before the host fallback below, so it is the link or the real
            // title. A kept item never has an empty key: with no link and no title it is skipped.
            if (string.IsNullOrEmpty(itemKey)) itemKey = link ?? title;
            if (string.IsNullOrEmpty(title))
                title = link is not null && Uri.TryCreate(link, UriKind.Absolute, out var u) ? u.Host : "";
            if (string.IsNullOrEmpty(title)) continue;
            // The first publish time is preferred over the last update; for RSS, "date" is the
            // Dublin Core fallback.
            var stamp = atom ? Child(e, "published")?.Value ?? Child(e, "updated")?.Value
                             : Child(e, "pubDate")?.Value ?? Child(e, "date")?.Value;
            // ParseDate gives 0 when the stamp is missing or unreadable.
            items.Add(new(IdOf(feedKey, itemKey), title, "", ParseDate(stamp), link, ""));
            if (items.Count >= max) break;
        }
        return items;
    }

    // First direct child with this local name, in any namespace.
    private static XElement? Child(XElement e, string local) =>
        e.Elements().FirstOrDefault(c => c.Name.LocalName == local);

    private static string AtomText(XElement? t)
    {
        if (t is null) return "";
        var type = (string?)t.Attribute("type");
        return Clean(t.Value, type == "html");
    }

    // The first link whose rel is unset or "alternate", else the first link at all; its href
    // resolves against the xml:base in scope.
    private static string? AtomLink(XElement e, Uri baseUri)
    {
        var links = e.Elements().Where(c => c.Name.LocalName == "link").ToList();
        // A link with no rel counts as "alternate". A chosen link without href yields no link at
        // all.
        var chosen = links.FirstOrDefault(l => (string?)l.Attribute("rel") is null or "alternate")
                     ?? links.FirstOrDefault();
        return chosen is null ? null : Absolute(chosen.Attribute("href")?.Value, BaseOf(chosen, baseUri));
    }

    // The base an href resolves against: xml:base values chain, so each level resolves against
    // the one outside it.
    private static Uri BaseOf(XElement el, Uri feedUri)
    {
        var baseUri = feedUri;
        // Ancestors come innermost-first, so resolve outermost-first by reversing.
        foreach (var ancestor in el.AncestorsAndSelf().Reverse())
        {
            var raw = ancestor.Attribute((XNamespace)"http://www.w3.org/XML/1998/namespace" + "base")?.Value;
            // An empty, over-long or unresolvable xml:base is skipped and the outer base stays.
            if (raw is not null && raw.Length is > 0 and <= 2048
                && Uri.TryCreate(baseUri, raw.Trim(), out var resolved))
                baseUri = resolved;
        }
        return baseUri;
    }

    // A <link> element first, then a guid unless its isPermaLink is "false".
    private static string? RssLink(XElement e, Uri baseUri)
    {
        var direct = Absolute(Child(e, "link")?.Value, baseUri);
        if (direct is not null) return direct;
        var g = Child(e, "guid");
        // A missing isPermaLink counts as a permalink. A guid such as "tag:..." resolves to a
        // non-http scheme, so Absolute drops it.
        if (g is null || string.Equals((string?)g.Attribute("isPermaLink"), "false", StringComparison.OrdinalIgnoreCase))
            return null;
        return Absolute(g.Value, baseUri);
    }

    // Resolves a possibly relative href against the base; only http(s) results are kept.
    private static string? Absolute(string? href, Uri baseUri)
    {
        if (string.IsNullOrWhiteSpace(href)) return null;
        // An absolute href ignores the base.
        if (!Uri.TryCreate(baseUri, href.Trim(), out var u)) return null;
        return SafeLink(u.AbsoluteUri)?.AbsoluteUri;
    }

    // The address with square brackets after the authority percent-escaped.
    internal static string LaunchAddress(Uri uri)
    {
        var authority = uri.GetLeftPart(UriPartial.Authority);
        return authority + uri.AbsoluteUri[authority.Length..]
            .Replace("[", "%5B")
            .Replace("]", "%5D");
    }

    // An absolute http or https URL of at most 4096 characters, else null.
    internal static Uri? SafeLink(string link) =>
        Uri.TryCreate(link, UriKind.Absolute, out var u) && u.Scheme is "http" or "https" && u.AbsoluteUri.Length <= 4096 ? u : null;

    internal static string Clean(string? s, bool decodeEntities = true)
    {
        if (string.IsNullOrEmpty(s)) return "";
        if (s.Length > MaxRaw) s = s[..MaxRaw];
        // Tags are removed before decoding, so an encoded "&lt;b&gt;" stays as literal text rather
        // than being stripped.
        if (decodeEntities) s = WebUtility.HtmlDecode(StripTags(s));

        // Whitespace and control runs become one space between words; bidi and directional
        // format marks are dropped.
        var sb = new StringBuilder(Math.Min(s.Length, MaxTitle + 1));
        var pendingSpace = false;
        foreach (var rune in s.EnumerateRunes()) {
            if (System.Text.Rune.IsWhiteSpace(rune) || System.Text.Rune.IsControl(rune)) {
                // Leading whitespace never produces a space, and a trailing run never gets one,
                // since the space is written only before the next kept character.
                pendingSpace = sb.Length > 0;
                continue;
            }
            var scalar = rune.Value;
            // A dropped mark leaves a pending space pending.
            if ((scalar is >= 0x200E and <= 0x200F) || (scalar is >= 0x202A and <= 0x202E) || scalar == 0x2066 || scalar == 0x2067 || scalar == 0x2068 || scalar == 0x2069 || scalar == 0x061C || scalar == 0xFEFF) continue;
            if (pendingSpace) {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(rune);
            // Length counts UTF-16 units, so a surrogate pair appended at 299 ends at 301, or 302
            // with the ellipsis.
            if (sb.Length >= MaxTitle) {
                sb.Append('…');
                break;
            }
        }
        return sb.ToString();
    }

    // Each tag becomes a space so the words on either side stay apart.
    private static string StripTags(string s)
    {
        var lt = s.IndexOf('<');
        if (lt < 0) return s;
        var sb = new StringBuilder(s.Length);
        var from = 0;
        while (lt >= 0) {
            var gt = s.IndexOf('>', lt + 1);
            // A '<' with no later '>' and everything after it is kept as text; "a<b>c" becomes "a
            // c".
            if (gt < 0) break;
            sb.Append(s, from, lt - from).Append(' ');
            from = gt + 1;
            lt = s.IndexOf('<', from);
        }
        return sb.Append(s, from, s.Length - from).ToString();
    }

    private static readonly string[] Months = ["jan", "feb", "mar", "apr", "may", "jun", "jul", "aug", "sep", "oct", "nov", "dec"];

    // Named RFC 822 zones, in hours from UTC.
    private static readonly Dictionary<string, int> Zones = new(StringComparer.OrdinalIgnoreCase)
    {
        ["GMT"] = 0, ["UT"] = 0, ["UTC"] = 0, ["Z"] = 0,
        ["EST"] = -5, ["EDT"] = -4, ["CST"] = -6, ["CDT"] = -5,
        ["MST"] = -7, ["MDT"] = -6, ["PST"] = -8, ["PDT"] = -7,
    };

    // RFC 822 style: optional weekday, day, month name, year, hh:mm[:ss], then a zone.
    [GeneratedRegex(@"^(?:[A-Za-z]+,?\s*)?(\d{1,2})\s+([A-Za-z]{3})[A-Za-z]*\.?\s+(\d{2,4})\s+(\d{1,2}):(\d{2})(?::(\d{2}))?\s*(.*)$")]
    private static partial Regex Rfc822();

    // Unix milliseconds, or 0 when the date can't be read.
    internal static long ParseDate(string? s)
    {
        const long bad = 0;
        if (string.IsNullOrWhiteSpace(s)) return bad;
        s = s.Trim();
        // Longer strings are rejected before any regex or parse work.
        if (s.Length > 64) return bad;
        var m = Rfc822().Match(s);
        if (!m.Success)
        {
            // Covers ISO 8601 Atom stamps; AssumeUniversal reads a stamp without a zone as UTC.
            return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowLeadingWhite | System.Globalization.DateTimeStyles.AllowTrailingWhite
                | System.Globalization.DateTimeStyles.AllowInnerWhite | System.Globalization.DateTimeStyles.AssumeUniversal,
                out var p) ? p.ToUnixTimeMilliseconds() : bad;
        }

        // Only the first three letters are captured, so "September" matches "sep".
        var month = Array.IndexOf(Months, m.Groups[2].Value.ToLowerInvariant());
        if (month < 0) return bad;
        var year = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
        // Two-digit years pivot at 50: "99" gives 1999 and "24" gives 2024.
        if (m.Groups[3].Value.Length == 2) year += year < 50 ? 2000 : 1900;
        var zone = m.Groups[7].Value.Trim();
        var off = TimeSpan.Zero;
        // A numeric +HHMM/-HHMM zone, else a named one; anything else counts as UTC.
        if (zone.Length == 5 && zone[0] is '+' or '-' && int.TryParse(zone.AsSpan(1), System.Globalization.NumberStyles.None, CultureInfo.InvariantCulture, out var num))
            off = TimeSpan.FromMinutes((num / 100 * 60 + num % 100) * (zone[0] == '-' ? -1 : 1));
        else if (Zones.TryGetValue(zone, out var h))
            off = TimeSpan.FromHours(h);
        try
        {
            int sec = m.Groups[6].Success ? int.Parse(m.Groups[6].Value, CultureInfo.InvariantCulture) : 0;
            // A leap second of 60 is clamped to 59. An impossible day, hour or minute throws here
            // and reads as 0.
            return new DateTimeOffset(year, month + 1, int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[4].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[5].Value, CultureInfo.InvariantCulture), Math.Min(sec, 59), off).ToUnixTimeMilliseconds();
        }
        catch (ArgumentOutOfRangeException) { return bad; }
    }
}
