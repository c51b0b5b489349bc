namespace ZenreNo.Agent;

/// <summary>
/// Fetches a feed for a widget running on the phone, so the widget reads it from the agent's
/// own origin instead of the web (which a page in the phone's WebView may not reach). Only http
/// and https URLs are fetched; a successful answer keeps the source's content type, up to
/// <see cref="MaxBytes"/>.
/// </summary>
public static class WidgetFeedProxy
{
    internal const int MaxBytes = 4 * 1024 * 1024;
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    static WidgetFeedProxy() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenreNo/" + AppPaths.Version);

    public static async Task<IResult> FetchAsync(string url, CancellationToken ct)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
            return Results.BadRequest(new { error = "an http or https URL is needed" });
        try
        {
            using var response = await Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct);
            if (!response.IsSuccessStatusCode)
                return Results.Json(new { error = $"the feed answered {(int)response.StatusCode}" }, statusCode: 502);
            if (response.Content.Headers.ContentLength > MaxBytes)
                return Results.Json(new { error = "the feed is too large" }, statusCode: 502);
            await using var body = await response.Content.ReadAsStreamAsync(ct);
            using var copy = new MemoryStream();
            var buffer = new byte[81920];
            for (int read; (read = await body.ReadAsync(buffer, ct)) > 0;)
            {
                if (copy.Length + read > MaxBytes) return Results.Json(new { error = "the feed is too large" }, statusCode: 502);
                copy.Write(buffer, 0, read);
            }
            var type = response.Content.Headers.ContentType?.ToString() ?? "application/octet-stream";
            return Results.Bytes(copy.ToArray(), type);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return Results.Json(new { error = "the feed did not answer in time" }, statusCode: 504);
        }
        catch (HttpRequestException e)
        {
            return Results.Json(new { error = "the feed could not be fetched: " + e.Message }, statusCode: 502);
        }
    }
}
