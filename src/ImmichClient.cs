/*
 * Talks to an Immich server over HTTP with an API key: it lists albums, pages through one album's
 * images, and fetches a resized preview of one image. Every request goes through Send. Send checks
 * the key, applies a timeout linked to the caller's token, turns status codes and transport
 * failures into short user-facing messages, and reads the body through ReadCapped under a byte
 * cap. Public methods return a (value, error) pair in which one side is null instead of throwing,
 * and cancellation by the caller is rethrown.
 */
namespace ZenreNo.Agent;

using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

// What the Immich row in Settings › General asks Immich.
internal sealed class ImmichClient
{
    internal const int MaxAlbums = 500;

    private HttpClient http;
    private Uri server;
    private string key;
    /// <summary>
    /// 16L &lt;&lt; 20 is 16,777,216 bytes (16 MiB). The image cap below works out to 12 MiB the
    /// same way.
    /// </summary>
    private const long MaxJsonBytes = 16L << 20;
    private const long MaxImageBytes = 12L << 20;
    private const int PageSize = 1000;
    /// <summary>
    /// With PageSize this allows up to 10,000 search results, but AlbumAssets also stops at 5000
    /// kept assets, whichever comes first.
    /// </summary>
    private const int MaxPages = 10;
    private const int MaxForbiddenBytes = 4096;
    internal const string BadKey = "The Immich API key has characters that are not allowed";
    internal const string Unreachable = "The Immich server can't be reached";
    internal const string TimedOut = "The Immich server didn't answer in time";

    public ImmichClient(HttpClient http, Uri server, string key)
    {
        this.http = http;
        this.server = server;
        this.key = key;
        RequestTimeout = TimeSpan.FromSeconds(30);
    }

    /// <summary>
    /// Matches Send's exact wording, so a 503 answer ("answered 503") counts as transient while 4xx
    /// and key errors do not. Rewording those messages in Send changes this result.
    /// </summary>
    internal static bool IsTransient(string error) => error == Unreachable
        || error == TimedOut
        || (error?.StartsWith("The Immich server answered 5", StringComparison.Ordinal) ?? false);

    /// <summary>
    /// One budget per Send call, covering headers and the full body read; init lets a caller
    /// override the 30-second default at construction.
    /// </summary>
    internal TimeSpan RequestTimeout { get; init; }

    // An empty or unusable address gives null.
    internal static Uri ParseServer(string? url)
    {
        if (string.IsNullOrWhiteSpace(url)) return null;
        if (!Uri.TryCreate(url.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri)) return null;
        // Rejects non-HTTP schemes and any address carrying credentials, a query or a fragment,
        // since those would not survive path resolution cleanly.
        return uri.Scheme is not ("http" or "https")
            || uri.Host.Length == 0 || uri.UserInfo.Length > 0 || uri.Query.Length > 0 || uri.Fragment.Length > 0
            ? null : uri;
    }

    // Enough to tell keys apart without carrying the secret itself.
    internal static string KeyTag(string key) => Convert.ToHexStringLower(
        SHA256.HashData(Encoding.UTF8.GetBytes(key))).Substring(0, 16);

    internal async Task<(IReadOnlyList<ImmichAlbum> Albums, string? Error)> ListAlbums(CancellationToken ct)
    {
        var (body, error) = await Send(HttpMethod.Get, "api/albums", null, MaxJsonBytes, ct);
        if (body is null) return (null, error);
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Array)
                return (null, "That doesn't look like an Immich server");

            var albums = new List<ImmichAlbum>();
            foreach (var album in doc.RootElement.EnumerateArray())
            {
                // Malformed entries are skipped one by one, so a single bad album doesn't fail the
                // whole list.
                if (album.ValueKind != JsonValueKind.Object) continue;
                var id = Str(album, "id");
                if (id is null || !Guid.TryParse(id, out _)) continue;
                // A missing name becomes empty, and a count that is absent, non-numeric or outside
                // int range becomes 0.
                albums.Add(new(id, Str(album, "albumName") ?? "",
                    album.TryGetProperty("assetCount", out var n) && n.ValueKind == JsonValueKind.Number
                        && n.TryGetInt32(out var count) ? count : 0));
                // The cap applies in server order before sorting, so which albums survive past 500
                // depends on the server's ordering.
                if (albums.Count >= MaxAlbums) break;
            }
            albums.Sort(static (x, y) => string.Compare(x.Name, y.Name, StringComparison.CurrentCultureIgnoreCase));
            return (albums, null);
        }
        catch (JsonException)
        {
            return (null, "That doesn't look like an Immich server");
        }
    }

    internal async Task<(IReadOnlyList<Asset> Assets, string? Error)> AlbumAssets(string album, CancellationToken ct)
    {
        // Rejecting anything that isn't a GUID means no request is sent for an unset or garbled
        // setting.
        if (!Guid.TryParse(album, out _)) return (null, "Choose an album in Settings › General");
        var assets = new List<Asset>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (var page = 1; page <= MaxPages && assets.Count < 5000; page++)
        {
            ct.ThrowIfCancellationRequested();
            // The anonymous object's property names become the JSON keys, and page is the 1-based
            // loop counter.
            var request = JsonSerializer.Serialize(new
            {
                albumIds = new[] { album }, type = "IMAGE", size = PageSize, page
            });
            var (body, error) = await Send(HttpMethod.Post, "api/search/metadata", request, MaxJsonBytes, ct);
            // A 400 or 404 here means the album itself, so Send's generic message is replaced with
            // an album-specific one.
            if (body is null) return (null, error == "Immich couldn't find that" ? "Immich couldn't read that album" : error);
            try
            {
                using var doc = JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind != JsonValueKind.Object
                    || !doc.RootElement.TryGetProperty("assets", out var result)
                    || result.ValueKind != JsonValueKind.Object
                    || !result.TryGetProperty("items", out var items)
                    || items.ValueKind != JsonValueKind.Array)
                    return (null, "That doesn't look like an Immich server");

                foreach (var item in items.EnumerateArray())
                {
                    if (item.ValueKind != JsonValueKind.Object || Str(item, "type") != "IMAGE") continue;
                    var id = Str(item, "id");
                    // seen deduplicates across pages as well, so an asset repeated on a later page
                    // is kept once.
                    if (id is null || !Guid.TryParse(id, out _) || !seen.Add(id)) continue;
                    if (item.TryGetProperty("isTrashed", out var trashed) && trashed.ValueKind == JsonValueKind.True) continue;
                    var stamp = Str(item, "updatedAt");
                    // A timestamp without an offset is read as UTC, and an unparsable or missing
                    // one gives 0 ticks.
                    var ticks = stamp is not null && DateTimeOffset.TryParse(
                        stamp, null, System.Globalization.DateTimeStyles.AssumeUniversal, out var at)
                        ? at.UtcTicks : 0;
                    assets.Add(new(id, ticks));
                    if (assets.Count >= 5000) break;
                }
                var nextPage = Str(result, "nextPage");
                // nextPage only signals whether to continue; its value is not used, and the loop
                // counter supplies the next page number.
                if (nextPage is null || nextPage.Length == 0) break;
            }
            catch (JsonException)
            {
                return (null, "That doesn't look like an Immich server");
            }
        }
        return (assets, null);
    }

    // Asks for the resized preview rather than the full original.
    internal async Task<(byte[] Body, string? Error)> Preview(string asset, CancellationToken ct)
    {
        if (!Guid.TryParse(asset, out _)) return (null, "Unknown photo");
        // The GUID check above means only a GUID is ever interpolated into this path.
        return await Send(HttpMethod.Get, $"api/assets/{asset}/thumbnail?size=preview", null, MaxImageBytes, ct);
    }

    /// <summary>
    /// Returns null unless o is an object with a string-valued property of that name, so callers
    /// can chain it on any element.
    /// </summary>
    private static string Str(JsonElement o, string name) => o.ValueKind == JsonValueKind.Object
        && o.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static async Task<string> Forbidden(HttpResponseMessage res, CancellationToken ct)
    {
        // An announced length over the cap gives the plain message without reading anything.
        if (res.Content.Headers.ContentLength > MaxForbiddenBytes) return "The Immich server rejected the API key";
        try
        {
            // A message naming a missing permission is passed on once the name is checked; anything
            // else falls through to the plain rejection.
            var body = await ReadCapped(res.Content, MaxForbiddenBytes, ct);
            if (body is null) return "The Immich server rejected the API key";
            using var doc = JsonDocument.Parse(body);
            var message = Str(doc.RootElement, "message");
            const string Prefix = "Missing required permission: ";
            if (message is not null && message.StartsWith(Prefix, StringComparison.Ordinal))
            {
                var permission = message[Prefix.Length..];
                // The name must be 1–40 ASCII letters, digits, dots or underscores before it is
                // echoed into the message.
                if (permission.Length is > 0 and <= 40 && permission.All(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_'))
                    return $"The Immich API key is missing the {permission} permission";
            }
        }
        catch (Exception e) when (e is JsonException or HttpRequestException or IOException) { }
        return "The Immich server rejected the API key";
    }

    private async Task<(byte[] Body, string? Error)> Send(
        HttpMethod method, string path, string json, long max, CancellationToken ct)
    {
        // Only printable ASCII is allowed in the header value. The FormatException catch below
        // covers any other header validation failure with the same message.
        if (key.Any(c => char.IsControl(c) || c > '~')) return (null, BadKey);
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The linked source fires on either the caller's cancellation or the timeout, and the
        // catches below use ct to tell which one happened.
        limit.CancelAfter(RequestTimeout);
        try
        {
            using var req = new HttpRequestMessage(method, new Uri(server, path));
            req.Headers.Add("x-api-key", key);
            if (json is not null) req.Content = new StringContent(json, Encoding.UTF8, "application/json");
            // ResponseHeadersRead lets the status and Content-Length be checked before any of the
            // body is pulled in.
            using var res = await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, limit.Token);
            if (res.StatusCode == HttpStatusCode.Unauthorized) return (null, "The Immich server rejected the API key");
            if (res.StatusCode == HttpStatusCode.Forbidden) return (null, await Forbidden(res, limit.Token));
            if (res.StatusCode is HttpStatusCode.BadRequest or HttpStatusCode.NotFound) return (null, "Immich couldn't find that");
            if (!res.IsSuccessStatusCode) return (null, $"The Immich server answered {(int)res.StatusCode}");
            if (res.Content.Headers.ContentLength > max) return (null, "The Immich answer is too large");
            var body = await ReadCapped(res.Content, max, limit.Token);
            return body is not null ? (body, null) : (null, "The Immich answer is too large");
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (OperationCanceledException) { return (null, TimedOut); }
        catch (FormatException) { return (null, BadKey); }
        catch (Exception e) when (e is HttpRequestException or IOException or InvalidOperationException)
        {
            return (null, Unreachable);
        }
    }

    // Content-Length under the cap is trusted as an announcement, not a promise: whatever arrives stops
    // at the cap, so a body that lies about its length (or chunks without one) can't grow the response.
    private static async Task<byte[]> ReadCapped(HttpContent content, long max, CancellationToken ct)
    {
        await using var stream = await content.ReadAsStreamAsync(ct);
        using var ms = new MemoryStream();
        // Reading max + 1 bytes is enough to detect overflow. For the 4096-byte cap this is a
        // 4097-byte buffer, while large caps use 80 KiB.
        var buffer = new byte[(int)Math.Min(80 * 1024, max + 1)];
        int n;
        while ((n = await stream.ReadAsync(buffer, ct)) > 0)
        {
            // Returns null as soon as the running total would pass max, discarding what was read
            // so far.
            if (ms.Length + n > max) return null;
            ms.Write(buffer, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// Ticks holds the UTC ticks of the asset's updatedAt, or 0 when it is missing or unparsable.
    /// </summary>
    internal sealed record Asset(string Id, long Ticks);
}
