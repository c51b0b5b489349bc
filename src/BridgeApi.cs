/*
 * Exposes the HTTP endpoints through which a phone pushes clipboard text and notifications to this
 * machine and follows a server-sent event stream of what is sent back. The clipboard and
 * notification POST handlers check access through RequestGate, then whether the bridge service
 * exists (501), then the feature switch (403). They then read a size-capped JSON body, check
 * access again, and hand the parsed value to ClipboardBridge or NotificationBridge, turning the
 * result enum into a status code. The stream handler replays queued events after a Last-Event-ID,
 * then loops writing new events and pings, woken by BridgeStream.Emitted. It checks the switch and
 * access on every frame and from a timer.
 */
using System.Buffers;
using System.Globalization;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ZenreNo.Agent;

/// <summary>
/// The phone bridge's endpoints, the body extraction, and the two SSE frames.
/// </summary>
internal static class BridgeApi
{
    /// <summary>
    /// Caps in bytes: 524288 for clipboard bodies and 65536 for notification bodies. ReadJson tests
    /// both the declared Content-Length and the bytes actually read against them.
    /// </summary>
    public const int MaxRequestBytes = 512 * 1024, MaxNotificationBytes = 64 * 1024;
    /// <summary>
    /// ReadJson returns this as its error and BodyError compares against it to choose 413 over 400,
    /// so both sides must keep using this constant.
    /// </summary>
    public const string RequestTooLarge = "request too large";
    /// <summary>
    /// An SSE comment line: clients ignore lines that start with a colon, so it keeps the
    /// connection alive without firing an event.
    /// </summary>
    public const string PingFrame = ": ping\n\n";
    /// <summary>
    /// Period of the watch timer in StreamAsync, which bounds how long a switch-off or lost access
    /// goes unnoticed while the loop is waiting.
    /// </summary>
    const int SwitchCheckMs = 500;
    /// <summary>
    /// The loop wakes at least once a second and pings once this has elapsed, so pings are about 15
    /// to 16 seconds apart.
    /// </summary>
    const int PingMs = 15000;

    public static void Map(IEndpointRouteBuilder app, RequestGate gate)
    {
        // Services are resolved with GetService so an unregistered bridge arrives as null and is
        // answered with 501. Access is passed as a closure so it can be checked again after the
        // body is read.
        app.MapPost("/api/bridge/clipboard",
            (HttpContext ctx, ConfigStore cfg) => PostClipboardAsync(
                ctx, ctx.RequestServices.GetService<ClipboardBridge>(), cfg, () => Authorized(gate, ctx)));
        // The notification switch is read from NotificationBridge.Enabled, so the ConfigStore
        // parameter is discarded.
        app.MapPost("/api/bridge/notification",
            (HttpContext ctx, ConfigStore _) => PostNotificationAsync(
                ctx, ctx.RequestServices.GetService<NotificationBridge>(), () => Authorized(gate, ctx)));
        // Builds a fixed notification stamped with the current Unix time in milliseconds, which
        // also gives each test its own key.
        app.MapPost("/api/bridge/notification/test", (HttpContext ctx) =>
            PostTestNotification(
                ctx.RequestServices.GetService<NotificationBridge>(),
                DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        app.MapGet("/api/bridge/stream",
            async (HttpContext ctx, ConfigStore cfg, BridgeStream bridge, IHostApplicationLifetime life) =>
            {
                // The request values are captured once, so Allowed can be rerun from the watch
                // timer and the loop without reading HttpContext again.
                var port = ctx.Connection.LocalPort;
                var https = ctx.Request.IsHttps;
                var method = ctx.Request.Method;
                var path = ctx.Request.Path;
                var origin = ctx.Request.Headers.Origin.ToString();
                var key = ctx.Request.Headers.Authorization.ToString();
                bool Allowed() => gate.PhoneAllowed(port, https, method, path, origin, key);
                // Check order matches the clipboard POST: access 403, unsupported 501, then switch
                // off 403.
                if (!Allowed())
                    return Results.Json(new { error = "not allowed here" }, statusCode: 403);
                // Whether the stream is available follows ClipboardBridge registration, and
                // StreamAllowed reads the clipboard switch.
                if (ctx.RequestServices.GetService<ClipboardBridge>() is null)
                    return Results.Json(new { error = "not supported on this system" }, statusCode: 501);
                if (!StreamAllowed(cfg))
                    return Results.Json(new { error = "off" }, statusCode: 403);
                // Awaited so the response stays open for the whole stream. Results.Empty
                // afterwards adds nothing, since headers and frames have already gone out.
                await StreamAsync(ctx, cfg, bridge, Allowed, life.ApplicationStopping);
                return Results.Empty;
            });
    }

    public static async Task<IResult> PostNotificationAsync(HttpContext ctx, NotificationBridge? bridge, Func<bool> authorized)
    {
        if (!authorized()) return Results.Json(new { error = "not allowed here" }, statusCode: 403);
        // NotificationGate yields a result only when the request must stop, and the pattern binds
        // it.
        if (NotificationGate(bridge) is { } off) return off;
        var (notification, error) = await ReadNotificationBody(ctx.Request);
        if (error is not null) return BodyError(error);
        // Checked again because access may have been withdrawn while the body was uploading.
        if (!authorized()) return Results.Json(new { error = "not allowed here" }, statusCode: 403);
        return PostNotification(bridge, notification, DeviceId(ctx.Request.Headers["X-ZenreNo-Device"]));
    }

    static bool Authorized(RequestGate gate, HttpContext ctx) =>
        gate.PhoneAllowed(ctx.Connection.LocalPort, ctx.Request.IsHttps,
            ctx.Request.Method, ctx.Request.Path,
            ctx.Request.Headers.Origin.ToString(), ctx.Request.Headers.Authorization.ToString());

    public static async Task<IResult> PostClipboardAsync(
        HttpContext ctx, ClipboardBridge? bridge, ConfigStore cfg, Func<bool> authorized)
    {
        if (!authorized()) return Results.Json(new { error = "not allowed here" }, statusCode: 403);
        if (bridge is null) return Results.Json(new { error = "not supported on this system" }, statusCode: 501);
        // The switch is read fresh from the config store on each request.
        if (!cfg.Get().Bridge.Clipboard) return Results.Json(new { error = "off" }, statusCode: 403);
        var (text, error) = await ReadClipboardBody(ctx.Request);
        if (error is not null) return BodyError(error);
        if (!authorized()) return Results.Json(new { error = "not allowed here" }, statusCode: 403);
        // A missing or malformed device header becomes null and does not reject the write.
        return PostClipboard(bridge, text, DeviceId(ctx.Request.Headers["X-ZenreNo-Device"]));
    }

    public static IResult PostClipboard(ClipboardBridge? bridge, string? text, string? deviceId)
    {
        if (bridge is null)
            return Results.Json(new { error = "not supported on this system" }, statusCode: 501);
        // Covers a missing or non-string "text" and a non-object root, all of which
        // ReadClipboardBody turns into null.
        if (string.IsNullOrEmpty(text))
            return Results.Json(new { error = "give a text" }, statusCode: 400);
        // Any result other than the three named, including failure, becomes 500.
        return bridge.ReceiveFromPhone(text, deviceId) switch
        {
            ClipboardResult.Stored => Results.Ok(new { ok = true }),
            ClipboardResult.Off => Results.Json(new { error = "off" }, statusCode: 403),
            ClipboardResult.TooLarge => Results.Json(new { error = "too large" }, statusCode: 413),
            _ => Results.Json(new { error = "could not write the clipboard" }, statusCode: 500),
        };
    }

    /// <summary>
    /// Reads at most max+1 bytes so the extra byte separates a body exactly at the cap from one
    /// over it. Example: with no Content-Length and max 65536, room is 65537, and if all 65537
    /// bytes arrive then n &gt; max and the body is refused.
    /// </summary>
    static async Task<(T? Value, string? Error)> ReadJson<T>(HttpRequest req, int max, Func<JsonElement, T?> extract)
    {
        // A declared length over the cap is refused before any byte is read.
        if (req.ContentLength > max) return (default, RequestTooLarge);
        // With Content-Length 100, room is 101 and reading stops at end of body (r == 0) with n =
        // 100.
        var room = (int)(req.ContentLength ?? max) + 1;
        // Rent may hand back a larger array, and only the first room bytes are used. The finally
        // returns it cleared on every path.
        var buf = ArrayPool<byte>.Shared.Rent(room);
        try
        {
            var n = 0;
            while (n < room)
            {
                // RequestAborted cancels the read, and the cancellation is not caught here but
                // passes to the caller.
                var r = await req.Body.ReadAsync(buf.AsMemory(n, room - n), req.HttpContext.RequestAborted);
                if (r == 0) break;
                n += r;
            }
            if (n > max) return (default, RequestTooLarge);
            // Malformed JSON is reported as invalid JSON. An InvalidOperationException raised
            // while extract reads values is reported as invalid text.
            try
            {
                // Only the n bytes read are parsed, not the rest of the rented array.
                using var doc = JsonDocument.Parse(buf.AsMemory(0, n));
                return (extract(doc.RootElement), null);
            }
            catch (JsonException) { return (default, "invalid JSON"); }
            catch (InvalidOperationException) { return (default, "invalid text"); }
        }
        finally { ArrayPool<byte>.Shared.Return(buf, true); }
    }

    /// <summary>
    /// The root must be an object with a string "text"; anything else yields null, which
    /// PostClipboard answers with 400.
    /// </summary>
    public static Task<(string? Text, string? Error)> ReadClipboardBody(HttpRequest req) =>
        ReadJson<string>(req, MaxRequestBytes, root =>
            root.ValueKind == JsonValueKind.Object &&
            root.TryGetProperty("text", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null);

    public static Task<(PhoneNotification? Notification, string? Error)> ReadNotificationBody(HttpRequest req) =>
        ReadJson<PhoneNotification>(req, MaxNotificationBytes, root =>
        {
            string? Str(string name) =>
                root.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

            // Checked before any Str call, since TryGetProperty on a non-object root throws.
            if (root.ValueKind != JsonValueKind.Object) return null;
            var key = Str("key");
            var title = Str("title") ?? "";
            var text = Str("text") ?? "";
            // A key is required plus a non-empty title or text; otherwise null, which
            // PostNotification answers with 400.
            if (string.IsNullOrEmpty(key) || (title.Length == 0 && text.Length == 0)) return null;
            // The time must be a JSON integer that fits Int64, else 0. For example, 1.5 fails
            // TryGetInt64 and gives 0.
            var time = root.TryGetProperty("time", out var tv) && tv.ValueKind == JsonValueKind.Number && tv.TryGetInt64(out var ms)
                ? ms
                : 0;
            // The category is kept only at 1 to 32 characters. A 40-character category or an empty
            // one becomes "message".
            var category = Str("category") is { Length: > 0 and <= 32 } c ? c : "message";
            // The key is cut to its first 128 characters, and app and package default to empty.
            return new PhoneNotification(
                key.Length > 128 ? key[..128] : key,
                Str("app") ?? "", Str("package") ?? "", title, text, category, time,
                NotificationIcon.TryDecode(Str("icon")));
        });

    public static IResult PostNotification(NotificationBridge? bridge, PhoneNotification? notification, string? deviceId)
    {
        if (bridge is null) return Results.Json(new { error = "not supported on this system" }, statusCode: 501);
        if (notification is null) return Results.Json(new { error = "give a key and a title or a text" }, statusCode: 400);
        // Duplicate answers the same as Queued, so a phone resending a key still gets ok.
        return bridge.Receive(notification, deviceId) switch
        {
            NotifyResult.Off => Results.Json(new { error = "off" }, statusCode: 403),
            NotifyResult.Queued or NotifyResult.Duplicate => Results.Ok(new { ok = true }),
            _ => Results.Json(new { error = "could not show the notification" }, statusCode: 500),
        };
    }

    /// <summary>Same order as the clipboard: unsupported 501, then off 403.</summary>
    public static IResult? NotificationGate(NotificationBridge? bridge)
    {
        if (bridge is null) return Results.Json(new { error = "not supported on this system" }, statusCode: 501);
        return bridge.Enabled ? null : Results.Json(new { error = "off" }, statusCode: 403);
    }

    public static IResult PostTestNotification(NotificationBridge? bridge, long now)
    {
        if (bridge is null) return Results.Json(new { error = "not supported on this system" }, statusCode: 501);
        // The message tells the user what to do. PostNotification then passes the device id "test"
        // to Receive.
        if (!bridge.Enabled) return Results.Json(new { error = "Show phone notifications is off: turn it on and save first" }, statusCode: 403);
        return PostNotification(bridge, new PhoneNotification(
            $"test-{now}", "ZenreNo", "net.zennotec.zenreno", "ZenreNo test",
            "If you can read this, the phone bridge works on this computer.", "message", now, null), "test");
    }

    /// <summary>
    /// Only RequestTooLarge maps to 413, and every other body error to 400.
    /// </summary>
    public static IResult BodyError(string error) => Results.Json(
        new { error }, statusCode: error == RequestTooLarge ? 413 : 400);

    /// <summary>The phones label their writes with an id: up to 32 ASCII
    /// letters or digits may stand for a device. Anything else is ignored,
    /// never rejected.</summary>
    public static string? DeviceId(string? header) =>
        string.IsNullOrWhiteSpace(header) || header.Length > 32 || !header.All(char.IsAsciiLetterOrDigit) ? null : header;

    /// <summary>The standard resume header, when there is one and it is one
    /// that was ours: the companion echoes back what it was last sent, and the
    /// agent answers with what came after it.</summary>
    public static long? LastEventId(Microsoft.Extensions.Primitives.StringValues header) =>
        header.Count == 1 && header[0] is { Length: > 0 and <= 19 } v && long.TryParse(v, NumberStyles.None, CultureInfo.InvariantCulture, out var seq)
            ? seq
            : null;

    /// <summary>Someone may hold the connection open from before the switch, so
    /// the gate is asked again on every frame.</summary>
    public static bool StreamAllowed(ConfigStore config) => config.Get().Bridge.Clipboard;

    /// <summary>
    /// Serves what the companion is sent as it is sent. Stops at the switch,
    /// at access going away, at the connection closing, or when the host
    /// stops.
    /// </summary>
    public static async Task StreamAsync(
        HttpContext ctx, ConfigStore cfg, BridgeStream bridge, Func<bool> authorized, CancellationToken stopping)
    {
        // Cancels on client disconnect, host shutdown, or the watch timer below.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, stopping);
        var ct = cts.Token;
        // Switch off or access lost: ends the connection, and cuts the wait
        // between frames off.
        using var watch = new System.Threading.Timer(_ =>
        {
            // Exceptions are swallowed because a throwing timer callback would bring the process
            // down, and a callback still running as the stream ends may meet the disposed source.
            try { if (!StreamAllowed(cfg) || !authorized()) cts.Cancel(); }
            catch (Exception) { }
        }, null, SwitchCheckMs, SwitchCheckMs);
        // A stream without a device id is not refused over it.
        var device = DeviceId(ctx.Request.Headers["X-ZenreNo-Device"]);
        // Set before the first write, which sends the headers.
        ctx.Response.ContentType = "text/event-stream";
        ctx.Response.Headers["X-Accel-Buffering"] = "no"; // a proxy in front buffers
        // Starts at zero; each emit adds one, so the wait below ends early. Extra counts only
        // cause passes that find nothing new.
        using var wake = new SemaphoreSlim(0);
        void OnEmit()
        {
            // An emit racing the end of the stream may find the semaphore already disposed.
            try { wake.Release(); }
            catch (ObjectDisposedException) { }
        }
        bridge.Emitted += OnEmit;
        try
        {
            // Subscribe before reading the queue, so an item arriving between
            // the two is not skipped.
            var (seq, replay) = bridge.Resume(LastEventId(ctx.Request.Headers["Last-Event-ID"]), device);
            // TickCount64 is monotonic, so clock changes do not shift the ping schedule.
            var nextPing = Environment.TickCount64 + PingMs;
            // The first ping sends headers at once, so the client sees the stream open even with
            // nothing queued.
            await ctx.Response.WriteAsync(PingFrame, ct);
            // What the companion missed, as far as it still is queued.
            foreach (var e in replay)
            {
                if (!StreamAllowed(cfg) || !authorized()) return;
                // An item may have left the queue since Resume; it is then skipped, not sent.
                if (bridge.StillQueued(e.Seq)) await ctx.Response.WriteAsync(EventFrame(e), ct);
            }
            await ctx.Response.Body.FlushAsync(ct);
            while (!ct.IsCancellationRequested && StreamAllowed(cfg) && authorized())
            {
                foreach (var e in bridge.Since(seq, device))
                {
                    if (!StreamAllowed(cfg) || !authorized()) return;
                    if (bridge.StillQueued(e.Seq)) await ctx.Response.WriteAsync(EventFrame(e), ct);
                    // The sequence advances even past skipped items, so they are not fetched
                    // again.
                    seq = e.Seq;
                }
                if (Environment.TickCount64 >= nextPing) { await ctx.Response.WriteAsync(PingFrame, ct); nextPing = Environment.TickCount64 + PingMs; }
                await ctx.Response.Body.FlushAsync(ct);
                // Waits up to one second or until an emit. Cancellation throws
                // OperationCanceledException, which the catch below turns into a quiet end.
                await wake.WaitAsync(TimeSpan.FromSeconds(1), ct);
            }
        }
        catch (OperationCanceledException) { }
        catch (IOException) { } // the browser closed its side
        finally { bridge.Emitted -= OnEmit; }
    }

    /// <summary>
    /// Created once and shared, since JsonSerializerOptions caches metadata per instance.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    /// <summary>An event frame. Nothing but the sequence number and the text
    /// goes out as data, so a future field never reaches the phone for
    /// free.</summary>
    public static string EventFrame(BridgeEvent e) =>
        $"id: {e.Seq.ToString(CultureInfo.InvariantCulture)}\n" +
        $"event: {e.Name}\n" +
        $"data: {JsonSerializer.Serialize(new { seq = e.Seq, text = e.Text }, Web)}\n\n";
}
