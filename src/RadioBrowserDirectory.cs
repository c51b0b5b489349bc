using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenreNo.Agent;

/// <summary>The body of /api/controls/radio-directory/check: the saved stations to look up.</summary>
public sealed class RadioCheckRequest
{
    public RadioCheckItem[]? Stations { get; set; }
}

/// <summary>One saved station: its directory id (a station UUID) and the stream it plays.</summary>
public sealed class RadioCheckItem
{
    public string? Id { get; set; }
    public string? Url { get; set; }
}

/// <summary>What the directory says of one saved station. Ok is null when the directory could
/// not be asked, so the station is neither confirmed nor condemned.</summary>
public sealed record RadioCheckResult(string Id, bool? Ok, string? Url);

/// <summary>The directory could not answer; the message is safe to show.</summary>
public sealed class RadioDirectoryUnavailableException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// The radio-browser.info station directory: countries, the stations of one country, and a check of
/// saved stations against the directory's own stream checks.
/// </summary>
public static class RadioBrowserDirectory
{
    /// <summary>Mirrors of the same directory; the next is asked when one fails.</summary>
    private static readonly string[] Hosts = ["https://de1.api.radio-browser.info", "https://fi1.api.radio-browser.info", "https://at1.api.radio-browser.info"];
    private const string Unavailable = "Radio directory is temporarily unavailable.";
    private const int MaxCheck = 100;

    /// <summary>The HTTP seam: tests put a client over their own handler here.</summary>
    internal static HttpClient Http { get; set; } = NewHttp();

    private static HttpClient NewHttp()
    {
        var http = new HttpClient(new SocketsHttpHandler { AllowAutoRedirect = false, PooledConnectionLifetime = TimeSpan.FromMinutes(5) })
        {
            Timeout = TimeSpan.FromSeconds(10),
            MaxResponseContentBufferSize = 4 * 1024 * 1024,
        };
        // The directory asks its clients to name themselves.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenreNo/1.0");
        return http;
    }

    private static async Task<JsonArray> Ask(string pathAndQuery, Func<HttpContent>? form, CancellationToken ct)
    {
        Exception? last = null;
        foreach (var host in Hosts)
        {
            try
            {
                using var request = new HttpRequestMessage(form is null ? HttpMethod.Get : HttpMethod.Post, host + pathAndQuery) { Content = form?.Invoke() };
                using var response = await Http.SendAsync(request, ct);
                if (!response.IsSuccessStatusCode) { last = new HttpRequestException($"HTTP {(int)response.StatusCode}"); continue; }
                return await response.Content.ReadFromJsonAsync<JsonNode>(ct) as JsonArray
                    ?? throw new RadioDirectoryUnavailableException("Radio directory sent an answer that could not be read.");
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) when (ex is HttpRequestException or IOException or OperationCanceledException) { last = ex; }
            catch (JsonException ex) { throw new RadioDirectoryUnavailableException("Radio directory sent an answer that could not be read.", ex); }
        }
        throw new RadioDirectoryUnavailableException(Unavailable, last);
    }

    private static string? Text(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<string>(out var s) && s.Trim().Length > 0 ? s.Trim() : null;
    private static int Number(JsonNode? node) =>
        node is JsonValue v && v.TryGetValue<int>(out var n) ? n : 0;

    // Only plain web streams are offered; anything else (a file: or javascript: address) is dropped.
    private static string? WebUrl(string? value) =>
        Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" ? value : null;

    private static bool IsUuid(string? id) => Guid.TryParseExact(id, "D", out _);

    /// <summary>Countries with at least one station, by name, each with its two-letter code.</summary>
    public static async Task<List<JsonObject>> GetCountriesAsync(CancellationToken ct)
    {
        var list = new List<JsonObject>();
        foreach (var node in await Ask("/json/countries?hidebroken=true", null, ct))
        {
            var code = Text(node?["iso_3166_1"])?.ToUpperInvariant();
            var name = Text(node?["name"]);
            var count = Number(node?["stationcount"]);
            if (code is not { Length: 2 } || !code.All(char.IsAsciiLetterUpper) || name is null || count <= 0) continue;
            // The directory may list one code under several spellings; the first is kept.
            if (list.Any(c => (string?)c["code"] == code)) continue;
            list.Add(new JsonObject { ["code"] = code, ["name"] = name, ["stations"] = count });
        }
        return [.. list.OrderBy(c => (string?)c["name"], StringComparer.OrdinalIgnoreCase)];
    }

    /// <summary>The most listened stations of one country (a two-letter code); limit is held to 1..100.</summary>
    public static async Task<List<JsonObject>> GetStationsByCountryAsync(string country, int limit, CancellationToken ct)
    {
        var code = country.Trim().ToUpperInvariant();
        // An unknown code asks nothing: the directory would answer with every station.
        if (code.Length != 2 || !code.All(char.IsAsciiLetterUpper)) return [];
        limit = Math.Clamp(limit, 1, 100);
        var list = new List<JsonObject>();
        foreach (var node in await Ask($"/json/stations/search?countrycode={code}&hidebroken=true&order=clickcount&reverse=true&limit={limit}", null, ct))
        {
            var id = Text(node?["stationuuid"]);
            var name = Text(node?["name"]);
            var url = WebUrl(Text(node?["url_resolved"])) ?? WebUrl(Text(node?["url"]));
            if (!IsUuid(id) || name is null || url is null) continue;
            list.Add(new JsonObject
            {
                ["id"] = id,
                ["name"] = name,
                ["url"] = url,
                ["favicon"] = WebUrl(Text(node?["favicon"])),
                ["codec"] = Text(node?["codec"]),
                ["bitrate"] = Number(node?["bitrate"]),
                ["country"] = code,
            });
        }
        return list;
    }

    /// <summary>
    /// Looks the saved stations up by id in one request. A station is ok when the directory still
    /// lists it and its last stream check passed; its current stream address comes back with it.
    /// Stations without a directory id, or past the first 100, are not asked about.
    /// </summary>
    public static async Task<List<RadioCheckResult>> CheckStreamsAsync(IEnumerable<RadioCheckItem> stations, CancellationToken ct)
    {
        var items = stations.Where(s => s is not null).Take(MaxCheck).ToList();
        var ids = items.Select(s => s.Id?.Trim().ToLowerInvariant()).Where(IsUuid).Distinct().ToList();
        var found = new Dictionary<string, JsonNode?>(StringComparer.OrdinalIgnoreCase);
        var asked = true;
        if (ids.Count > 0)
        {
            try
            {
                // A form of its own for each mirror asked: the request disposes the one it sends.
                foreach (var node in await Ask("/json/stations/byuuid", () => new FormUrlEncodedContent([new("uuids", string.Join(',', ids))]), ct))
                    if (Text(node?["stationuuid"]) is { } id) found[id] = node;
            }
            catch (RadioDirectoryUnavailableException) { asked = false; }
        }
        return [.. items.Select(s =>
        {
            var id = s.Id?.Trim() ?? "";
            if (!IsUuid(id) || !asked) return new RadioCheckResult(id, null, s.Url);
            if (!found.TryGetValue(id, out var node)) return new RadioCheckResult(id, false, s.Url);
            var url = WebUrl(Text(node?["url_resolved"])) ?? WebUrl(Text(node?["url"])) ?? s.Url;
            return new RadioCheckResult(id, Number(node?["lastcheckok"]) == 1, url);
        })];
    }
}
