/*
 * Serves the panel's HTTP endpoints. Each handler takes its services as parameters, calls into
 * them and turns the outcome into an HTTP result. Many handlers map a null error string to a 200
 * `{ ok = true }` and a non-null one to a 400 or to a status code the service supplies. The
 * push-store handlers and the panel-event handlers share one PushStore: keyed values change its
 * Version, and events go out through Emit. Several handlers pass the X-ZenreNo-Device header to
 * their service so the service can tell which device is calling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using ZenreNo.Agent;

public partial class Program {
    // --- phone mic ---
    static IResult MicMute(bool? muted, PhoneMic mic) {
        // A missing query value flips the current state, and an explicit value sets it. The reply
        // reads mic.Muted after the change, so it always reports the resulting state.
        if (muted is null) mic.Toggle();
        else mic.SetMuted(muted.Value);
        return Results.Json(new { muted = mic.Muted });
    }

    static async Task<IResult> MicSetup(ConfigStore cfg, CancellationToken ct) {
        // On non-Windows hosts it returns a failed Result with a message and does no further work.
        if (!OperatingSystem.IsWindows())
            return Results.Json(new PhoneDeviceSetup.Result(false, "The phone mic needs Windows.", null));
        // The client is scoped to this request with a one-minute timeout. It is disposed when the
        // method returns, so every download must finish inside the awaited setup call.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(1) };
        // Downloads go through a lambda that captures the local client, so the setup code never
        // builds its own HttpClient.
        var result = await PhoneDeviceSetup.SetupMicAsync(cfg, PhoneDeviceSetup.PlaybackDevices,
            (url, t) => PhoneDeviceSetup.DownloadAsync(http, url, t), ct);
        return Results.Json(result);
    }

    static async Task<IResult> OpenPhonePanel(AdbReverse adb) {
        await adb.OpenPanelAsync();
        return Results.Ok();
    }

    // --- panel layout ---
    static IResult LayoutJson() =>
        Results.Text($"{{\"cols\":12,\"rows\":6,\"maxRows\":18,\"widgets\":{Catalog.WidgetsJson},\"templates\":{Catalog.TemplatesJson}}}",
            "application/json; charset=utf-8");

    // --- push store ---
    static IResult PushList(PushStore push) =>
        Results.Json(new { version = push.Version, items = push.Snapshot() });

    static IResult PushGet(string key, PushStore push) {
        var item = push.Get(key);
        // An unknown key gives a bare 404, not an error body.
        if (item is null) return Results.NotFound();
        return Results.Json(item);
    }

    static async Task<IResult> PushSet(string key, int? ttl, HttpRequest req, PushStore push) {
        // A body that can't be read returns 400 before the store is touched. Once error is null,
        // the code relies on body having a value.
        var (body, error) = await PushStore.ReadBody(req);
        if (error != null) return Results.BadRequest(new { error });
        // Set can still refuse the value, for example over the ttl. A success reply carries the
        // store Version as it stands after the write.
        error = push.Set(key, body!.Value, ttl);
        return error == null
            ? Results.Json(new { ok = true, key, version = push.Version })
            : Results.BadRequest(new { error });
    }

    /// <summary>
    /// Remove reports whether the key existed, which becomes 200 or 404.
    /// </summary>
    static IResult PushRemove(string key, PushStore push) =>
        push.Remove(key) ? Results.Ok() : Results.NotFound();

    static IResult PushClear(PushStore push) {
        push.Clear();
        return Results.Ok();
    }

    // --- panel events ---
    static async Task<IResult> Notify(HttpRequest req, PushStore push) {
        var (body, error) = await PushStore.ReadBody(req);
        if (error != null) return Results.BadRequest(new { error });
        var value = body!.Value;
        // A non-object body is wrapped as a text field. A JSON string "hi" becomes
        // `{"text":"hi"}`, and the number 5 becomes `{"text":"5"}`.
        var payload = value.ValueKind == JsonValueKind.Object
            ? value
            : JsonSerializer.SerializeToElement(new { text = value.ToString() });
        // Only objects can fail here, because a wrapped scalar always has text. An object needs at
        // least a text or a title property.
        if (!payload.TryGetProperty("text", out _) && !payload.TryGetProperty("title", out _))
            return Results.BadRequest(new { error = "give a text or a title" });
        return Results.Json(push.Emit("notify", payload));
    }

    static IResult GotoPage(string page, int? countdown, PushStore push) {
        // The countdown is bounded to 0–30 seconds: 45 becomes 30 and -3 becomes 0. A missing
        // countdown stays null and is serialized as null.
        int? clamped = countdown is int c ? Math.Clamp(c, 0, 30) : null;
        return Results.Json(push.Emit("goto", JsonSerializer.SerializeToElement(new { page, countdown = clamped })));
    }

    /// <summary>
    /// Next and previous use the same "goto" event as GotoPage, with a step field in place of a
    /// page.
    /// </summary>
    static IResult GotoNext(PushStore push) =>
        Results.Json(push.Emit("goto", JsonSerializer.SerializeToElement(new { step = "next" })));

    static IResult GotoPrev(PushStore push) =>
        Results.Json(push.Emit("goto", JsonSerializer.SerializeToElement(new { step = "prev" })));

    static IResult Refresh(bool? reload, PushStore push) {
        // Wake.Now runs before the event is emitted. Only reload=true sends "reload"; false or a
        // missing value sends "refresh". Both carry no payload.
        Wake.Now();
        return Results.Json(push.Emit(reload == true ? "reload" : "refresh", null));
    }

    // --- calendar, feeds, photos, cameras ---
    static IResult CalendarGet(CalendarMonitor cal) => Results.Json(cal.Snapshot());

    static IResult FeedsGet(FeedMonitor feeds) {
        var snapshot = feeds.Snapshot();
        // The snapshot's fields are flattened into the reply, and canOpen tells the panel whether
        // FeedOpen is allowed.
        return Results.Json(new { snapshot.Items, snapshot.Updated, snapshot.Errors, canOpen = feeds.OpenAllowed() });
    }

    static IResult PhotosList(PhotoFrame photos) {
        var (ids, error, scanning) = photos.List();
        return Results.Json(new { ids, error, scanning });
    }

    static async Task<IResult> PhotoGet(string id, PhotoFrame photos, HttpResponse res, CancellationToken ct) {
        var (bytes, type, error) = await photos.Get(id, ct);
        // A missing photo gives 404 with the service's error text. A found one may be cached
        // privately by the client for one day (86400 s).
        if (bytes == null) return Results.Json(new { error }, statusCode: 404);
        res.Headers.CacheControl = "private, max-age=86400";
        return Results.File(bytes, type);
    }

    static IResult CameraFrame(string widget, string fresh, HttpRequest req, HttpResponse res, CameraFeeds cameras) {
        // Only "true" or "1" request a fresh frame, so "True" or "yes" count as false. A missing
        // device header becomes an empty string.
        var (status, jpeg, state) = cameras.Frame(req.Headers["X-ZenreNo-Device"].ToString(), widget, fresh == "true" || fresh == "1");
        // Frames are marked no-store so a stale image is never reused, and nosniff stops the
        // browser from guessing another content type.
        res.Headers.CacheControl = "no-store";
        res.Headers["X-Content-Type-Options"] = "nosniff";
        if (status == 204) return Results.NoContent();
        if (jpeg != null) return Results.Bytes(jpeg, "image/jpeg");
        // With no frame and no 204, the state goes back as JSON under the status the service
        // chose.
        return Results.Json(new { state }, statusCode: status);
    }

    static IResult FeedOpen(string id, FeedMonitor feeds) {
        // A null error means the open went ahead, and any text is sent back as a 400.
        string? error = feeds.Open(id);
        if (error == null) return Results.Ok(new { ok = true });
        return Results.BadRequest(new { error });
    }

    // --- docker ---
    static async Task<IResult> DockerGet(DockerMonitor docker, CancellationToken ct) {
        var snapshot = await docker.SnapshotAsync(ct);
        // The control flag is sent with the snapshot so the panel knows whether DockerAct may be
        // used.
        return Results.Json(new { snapshot, control = docker.ControlAllowed() });
    }

    static async Task<IResult> DockerAct(string id, string action, DockerMonitor docker) {
        string? error = await docker.ActAsync(id, action);
        return error != null ? Results.BadRequest(new { error }) : Results.Ok(new { ok = true });
    }

    // --- home assistant ---
    static async Task<IResult> HaStates(string ids, HomeAssistant ha) {
        // A missing list becomes empty. The split trims each entry and drops blank ones, so " a,
        // ,b" asks for ["a", "b"].
        object states = await ha.StatesAsync((ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        return Results.Json(states);
    }

    static async Task<IResult> HaToggle(string id, HomeAssistant ha) {
        string? error = await ha.ToggleAsync(id);
        return error != null ? Results.BadRequest(new { error }) : Results.Ok(new { ok = true });
    }

    /// <summary>
    /// Only the adapters named in the saved ping config are passed on.
    /// </summary>
    static IResult NetAdapters(ConfigStore cfg) =>
        Results.Json(SystemMonitor.Adapters(cfg.Get().Ping.Adapters));

    static async Task<IResult> HaEntities(HomeAssistant ha) {
        object entities = await ha.ListEntitiesAsync();
        return Results.Json(entities);
    }

    static async Task<IResult> HaDashboards(HomeAssistant ha) {
        object dashboards = await ha.ListDashboardsAsync();
        return Results.Json(dashboards);
    }

    static async Task<IResult> HaTest(HomeAssistantConfig body) {
        // A missing URL or token is sent on as an empty string, so the test still runs and reports
        // its own result.
        string result = await HomeAssistant.TestAsync(body.Url ?? "", body.Token ?? "");
        return Results.Json(new { result });
    }

    // --- mqtt ---
    static IResult MqttStatusGet(MqttConnection mqtt) => Results.Json(mqtt.Status);

    static async Task<IResult> MqttAct(string id, string widget, string value, HttpRequest req, ConfigStore cfg,
            PushStore push, MqttConnection mqtt, CancellationToken ct) {
        // A null refusal means the action was published. Otherwise the refusal supplies the HTTP
        // status, the message and a code. Every request shares ValueRateGate.Shared.
        var refusal = await MqttActions.RunAsync(cfg.Get(), req.Headers["X-ZenreNo-Device"].ToString(), widget, id, value, push,
            mqtt.PublishAsync, ValueRateGate.Shared, ct);
        return refusal != null
            ? Results.Json(new { error = refusal.Error, code = refusal.Code }, statusCode: refusal.Status)
            : Results.Json(new { ok = true });
    }

    static async Task<IResult> MqttTest(MqttConfig body, ConfigStore cfg, CancellationToken ct) {
        // The settings under test are built from the submitted body together with the saved MQTT
        // config.
        var result = await MqttConnection.TestAsync(MqttConfig.ForTest(body, cfg.Get().Mqtt), ct);
        return Results.Json(result);
    }

    static async Task<IResult> ImmichAlbums(ImmichAlbumsRequest body, PhotoFrame photos, CancellationToken ct) {
        var (albums, error) = await photos.ImmichAlbums(body.Url, body.Key, ct);
        // A failure still answers 200; the panel tells the two cases apart by whether albums or
        // error is present.
        return albums == null ? Results.Json(new { error }) : Results.Json(new { albums });
    }

    // --- dictation and app console ---
    static async Task<IResult> Dictate(string widget, string text, HttpRequest req, Dictation dictation, CancellationToken ct) {
        // The device header and widget go with the text, and the service chooses the status code
        // for any error.
        var (status, error) = await dictation.TypeAsync(req.Headers["X-ZenreNo-Device"].ToString(), widget, text, ct);
        return error == null ? Results.Ok(new { ok = true }) : Results.Json(new { error }, statusCode: status);
    }

    static IResult ConsoleState(string widget, HttpRequest req, AppConsole console) {
        // The service supplies the status code as well as the state, so a refusal and a normal
        // state share this one JSON shape.
        var (status, state) = console.State(req.Headers["X-ZenreNo-Device"].ToString(), widget);
        return Results.Json(state, statusCode: status);
    }

    static async Task<IResult> ConsoleAct(string profile, string slot, string widget, int? times, HttpRequest req,
            AppConsole console, CancellationToken ct) {
        // A missing repeat count means one action.
        var (status, error) = await console.Act(req.Headers["X-ZenreNo-Device"].ToString(), widget, profile, slot, times ?? 1, ct);
        return error == null ? Results.Ok(new { ok = true }) : Results.Json(new { error }, statusCode: status);
    }

    // --- obs ---
    static IResult ObsGet(ObsMonitor obs, ConfigStore cfg) =>
        Results.Json(new {
            enabled = cfg.Get().Obs.Enabled,
            snapshot = obs.Snapshot(),
            control = cfg.Get().Widgets(true).Any(w => (w.Type == "obs" || w.Type.StartsWith("obs-")) && w.Bool("control") == true),
        });

    static async Task<IResult> ObsAct(string action, string scene, ObsMonitor obs) {
        string? error = await obs.ActAsync(action, scene);
        return error != null ? Results.BadRequest(new { error }) : Results.Ok(new { ok = true });
    }

    static async Task<IResult> ObsTest(ObsConfig body) {
        string result = await ObsMonitor.TestAsync(body.Url, body.Password);
        return Results.Json(new { result });
    }

    // --- discord ---
    static IResult DiscordGet(DiscordMonitor dc, ConfigStore cfg) =>
        Results.Json(new {
            enabled = cfg.Get().Discord.Enabled,
            snapshot = dc.Snapshot(),
            control = DiscordMonitor.ControlAllowed(cfg.Get(), null),
            share = DiscordMonitor.ShareWanted(cfg.Get()),
            shareState = DiscordMonitor.ShareStateWanted(cfg.Get()),
            joinControl = DiscordMonitor.ControlAllowed(cfg.Get(), "join"),
            widgetControl = DiscordMonitor.WidgetControl(cfg.Get()),
            chat = DiscordMonitor.ChatWanted(cfg.Get()),
            chatUnread = dc.ChatUnread(),
        });

    /// <summary>
    /// Apps are included only when apps is exactly true, and a missing value counts as false.
    /// </summary>
    static IResult DiscordShare(bool? apps, DiscordMonitor dc) =>
        Results.Json(dc.Share(apps == true));

    static async Task<IResult> DiscordShareAct(string action, int? pid, DiscordMonitor dc) {
        // A refusal carries both a message and a code, and both go back in the 400 body.
        var error = await dc.ShareActAsync(action, pid);
        return error != null
            ? Results.BadRequest(new { error = error.Error, code = error.Code })
            : Results.Ok(new { ok = true });
    }

    static async Task<IResult> DiscordChat(string guild, bool? picker, DiscordMonitor dc, CancellationToken ct) {
        // The picker is shown only when picker is exactly true.
        object chat = await dc.ChatAsync(guild, picker == true, ct);
        return Results.Json(chat);
    }

    static IResult DiscordChatChoose(string channel, DiscordMonitor dc) {
        // A null error means the channel was chosen, and any text becomes a 400.
        string? error = dc.ChatChoose(channel);
        if (error == null) return Results.Ok(new { ok = true });
        return Results.BadRequest(new { error });
    }

    static async Task<IResult> DiscordChatOpen(DiscordMonitor dc) {
        string? error = await dc.ChatOpenAsync();
        return error != null ? Results.BadRequest(new { error }) : Results.Ok(new { ok = true });
    }

    static async Task<IResult> DiscordImage(string kind, string id, string hash, DiscordMonitor dc, CancellationToken ct) {
        var image = await dc.ImageAsync(kind, id, hash, ct);
        // A null image result means nothing was found and gives a bare 404. Otherwise the tuple is
        // taken apart into bytes and content type.
        if (image is not { } found) return Results.NotFound();
        var (bytes, type) = found;
        return Results.File(bytes, type);
    }

    static async Task<IResult> DiscordAct(string action, string channel, DiscordMonitor dc) {
        // The action and channel go to the service, and any error text it returns becomes a 400.
        string? error = await dc.ActAsync(action, channel);
        return error != null ? Results.BadRequest(new { error }) : Results.Ok(new { ok = true });
    }
}
