using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>One forum post: Time as the forum gives it (China time, "yyyy-MM-dd HH:mm:ss").</summary>
public sealed record GubaPost(string Id, string Title, string Author, string Time, int Reads,
    int Replies, string Url);

/// <summary>
/// The newest posts of a stock's Eastmoney Guba forum, for the Stock forum widget beside
/// StockService. The forum's list page carries its posts as a `var article_list={...}` script
/// object; that object is read, nothing else of the page. Answers are cached for a minute per
/// code, and a failed read falls back to the last good list.
/// </summary>
public static partial class GubaFeed
{
    /// <summary>Test seam: the client the list page is fetched with.</summary>
    internal static HttpClient Http { get; set; } = new(new HttpClientHandler { AllowAutoRedirect = false })
    {
        Timeout = TimeSpan.FromSeconds(8),
        MaxResponseContentBufferSize = 4 * 1024 * 1024,
    };

    internal const int MaxPosts = 50;
    private static readonly Lock Gate = new();
    private static readonly Dictionary<string, (long At, List<GubaPost> Posts)> Cache = new();

    // A-share codes are six digits; other bars (hk00700, usAAPL) are short letters and digits.
    [GeneratedRegex(@"\A[A-Za-z0-9]{1,12}\z", RegexOptions.CultureInvariant)]
    private static partial Regex CodePattern();

    public static async Task<(List<GubaPost>? Posts, long Updated, string? Error)> LatestAsync(string code, int count)
    {
        if (!CodePattern().IsMatch(code)) return (null, 0, "bad code");
        count = Math.Clamp(count, 1, MaxPosts);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        (long At, List<GubaPost> Posts) hit;
        lock (Gate) Cache.TryGetValue(code, out hit);
        if (hit.Posts is not null && now - hit.At < 60000) return (hit.Posts.Take(count).ToList(), hit.At, null);
        try
        {
            var body = await Http.GetByteArrayAsync($"https://guba.eastmoney.com/list,{code}.html");
            var posts = Parse(Encoding.UTF8.GetString(body), code);
            lock (Gate) Cache[code] = (now, posts);
            return (posts.Take(count).ToList(), now, null);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or InvalidDataException)
        {
            // The last good list is served with its own time, so the widget can tell its age.
            return hit.Posts is not null ? (hit.Posts.Take(count).ToList(), hit.At, "stale") : (null, 0, "fetch failed");
        }
    }

    /// <summary>The posts of the page's article_list object, in the page's order.</summary>
    internal static List<GubaPost> Parse(string html, string code)
    {
        var at = html.IndexOf("var article_list", StringComparison.Ordinal);
        var start = at < 0 ? -1 : html.IndexOf('{', at);
        if (start < 0) throw new InvalidDataException("no article list in the page");
        // The object is read as one JSON value; the script text after it is never looked at.
        var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(html[start..]));
        using var doc = JsonDocument.ParseValue(ref reader);
        if (!doc.RootElement.TryGetProperty("re", out var re) || re.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("no posts in the article list");
        var posts = new List<GubaPost>();
        foreach (var p in re.EnumerateArray())
        {
            var id = p.TryGetProperty("post_id", out var pid) ? pid.ToString() : "";
            var title = Str(p, "post_title")?.Trim();
            if (id.Length == 0 || string.IsNullOrEmpty(title)) continue;
            posts.Add(new GubaPost(id, title, Str(p, "user_nickname") ?? "", Str(p, "post_publish_time") ?? "",
                Int(p, "post_click_count"), Int(p, "post_comment_count"),
                $"https://guba.eastmoney.com/news,{code},{id}.html"));
            if (posts.Count >= MaxPosts) break;
        }
        return posts;
    }

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static int Int(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : 0;
}
