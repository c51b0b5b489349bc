/*
 * Registers the console's HTTP API as minimal-API routes, each bound to stores and monitors from
 * dependency injection and answering with JSON, a file or a status code. Routes that change
 * settings (wallpaper save or delete, clearing a shortcut picture) compare the X-Config-Version
 * header with ConfigStore and commit inside an IconCommit scope. They then call Touch and return
 * the new VersionText, which the page sends with its next change. Media and audio commands call
 * StateSignal.Poke after acting. The read routes mostly reshape a monitor snapshot into JSON.
 */
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZenreNo.Agent;

public partial class Program
{
    /// <summary>
    /// Sent with a 409 whenever the client's X-Config-Version no longer matches ConfigStore.
    /// </summary>
    private const string SettingsChangedElsewhere =
        "The settings were changed in another tab or window after this one loaded them. Reload the page to see them; the changes made here were not saved.";

    // The console's API for the wallpaper, devices, media, audio, status feeds, processes, apps and shortcuts.
    public static void Map(WebApplication app)
    {
        // The version is checked twice: once before reading the body, so a stale page is turned
        // away without an upload, and again inside the IconCommit scope, so a change committed
        // while the body was read is still caught.
        app.MapPost("/api/wallpaper", async (HttpRequest req, ConfigStore cfg, WallpaperStore wallpaper) =>
        {
            var configVersion = req.Headers["X-Config-Version"].ToString();
            if (cfg.VersionConflict(configVersion))
                return Results.Json(new { error = SettingsChangedElsewhere }, statusCode: 409);
            var data = await WallpaperStore.ReadBounded(req.Body);
            using var _ = IconCommit.EnterScope();
            if (cfg.VersionConflict(configVersion))
                return Results.Json(new { error = SettingsChangedElsewhere }, statusCode: 409);
            // If Save fails but the revision moved anyway, the stored wallpaper did change, so the
            // config is touched and the new version is sent with the 409; an unchanged revision
            // means a plain 400.
            var priorRevision = wallpaper.Revision();
            var error = wallpaper.Save(data);
            if (error != null)
            {
                if (wallpaper.Revision() != priorRevision)
                {
                    cfg.Touch();
                    return Results.Json(new { error, version = cfg.VersionText }, statusCode: 409);
                }
                return Results.BadRequest(new { error });
            }
            cfg.Touch();
            return Results.Ok(new { version = cfg.VersionText });
        });
        app.MapDelete("/api/wallpaper", WallpaperDelete);

        // Remote-control targets. `lastSeen` is how the console tells a device that's just been
        // set up apart from one that's actually asking for work.
        app.MapGet("/api/devices", (ConfigStore cfg) =>
        {
            // Ids are the union of devices the registry has seen and phones in the config, so a
            // configured phone that never checked in still appears with null live fields, and a
            // seen but unconfigured one with null name and pages.
            var phones = cfg.Get().Phones;
            var seen = PhoneRegistry.All().ToDictionary(p => p.Id);
            var ids = seen.Keys.Union(phones.Select(p => p.Id));
            return Results.Json(ids
                .Select(id =>
                {
                    // On a miss, s stays null, which nulls every live field and skips the WebView
                    // diagnosis.
                    seen.TryGetValue(id, out var s);
                    var phone = phones.FirstOrDefault(p => p.Id == id);
                    return new
                    {
                        id,
                        model = s?.Model,
                        lastSeen = s?.LastSeen,
                        via = s?.Via,
                        webView = s?.WebView,
                        viewport = s?.Viewport,
                        webviewProblem = s == null ? null : WebViewDoctor.Diagnose(s.WebView, s.Model),
                        name = phone?.Name,
                        pages = phone?.Pages
                    };
                })
                .OrderByDescending(p => p.lastSeen ?? 0));
        });

        // Album art of the current media session, and the session itself.
        app.MapGet("/api/media", (MediaMonitor media) =>
        {
            // Gives a 404 when the current session has no art.
            var a = media.Art();
            return a == null ? Results.NotFound() : Results.File(a.Bytes, a.Mime);
        });
        app.MapGet("/api/media/now", (MediaMonitor media, ControlDeck deck) =>
            Results.Json(new { media = deck.EffectiveMedia(media.Snapshot()) }));

        // Transport and volume commands from the console's Control panel.
        app.MapPost("/api/media/now", MediaCommand);

        // Volume and mute.
        app.MapGet("/api/audio/now", AudioCommand);

        // Provider quota windows.
        app.MapGet("/api/quotas", (QuotaMonitor q) =>
            Results.Json(new { providers = q.Snapshot(), overview = q.Overview() }));

        app.MapGet("/api/llama-swap/now", LlamaSwapNow);

        // What the user has in flight right now.
        app.MapGet("/api/sessions", (SessionMonitor s, GitHubMonitor gh, ConfigStore cfg) =>
            Results.Json(WorkFeed.Build(s, gh, cfg.Get().WorkBuddy, WorkBuddyHook.InstalledCached())));

        // Same-origin passthrough for widget feeds: a widget running on the device POSTs here
        // instead of fetching the URL itself.
        app.MapPost("/api/phone/fetch", async (string url, CancellationToken ct) =>
            await WidgetFeedProxy.FetchAsync(url, ct));

        app.MapGet("/api/processes", ProcessList);
        app.MapGet("/api/processes/{name}/icon", ProcessIcon);
        app.MapGet("/api/processes/{name}", ProcessDetail);

        app.MapGet("/api/apps", AppList);
        app.MapGet("/api/apps/{id}/icon", AppIcon);
        app.MapPost("/api/apps/{id}/open", OpenApp);

        app.MapPost("/api/processes/{name}/kill", KillProcess);

        // Shortcuts: fire one, serve its picture, manage uploaded pictures.
        app.MapPost("/api/phone/{id}/shortcut", (string id, bool? hold, string? value,
            ConfigStore cfg, PushStore push, AudioControl audio, ILogger<Program> log)
                => Program.RunShortcutForPhone(cfg.Get(), id, log, push, audio, hold ?? false, value));
        app.MapGet("/api/shortcuts/{id}/picture", ShortcutPicture);
        app.MapPost("/api/shortcuts/{id}/picture", async (string id, HttpRequest req, ConfigStore cfg,
            ShortcutIconUploads icons) =>
            await UploadShortcutIconAsync(id, req.Headers["X-Config-Version"],
                req.Body, req.ContentType, cfg, icons));
        app.MapDelete("/api/shortcuts/{id}/picture", ClearShortcutPicture);
    }

    private static T RequiredService<T>(IServiceProvider provider)
        where T : class, IHostedService
        => provider.GetRequiredService<T>();

    private static async Task<IResult> MediaCommand(string action, long? ms, MediaMonitor media, ControlDeck deck, CancellationToken ct)
    {
        // The radio handler runs first; if it returns a result, that result is final and
        // media.Control is never called. Otherwise next and prev count as global commands, and
        // playpause counts only when the snapshot is not playing. Example: paused plus playpause
        // means globalCommand is true, so a successful move stops every radio.
        var (ok, after) = await deck.RunWithMediaFocusAsync(async token =>
        {
            var snapshot = media.Snapshot();
            var delegated = await deck.TryControlRadioMediaCoreAsync(action, snapshot, token);
            if (delegated != null)
                return (delegated.Value, deck.EffectiveMedia(media.Snapshot()));
            var globalCommand = action is "next" or "prev";
            if (action == "playpause")
                globalCommand = snapshot is not { Playing: true };
            var moved = await media.Control(action, ms);
            if (moved && globalCommand) deck.StopAllRadios(null, true);
            // Hand back the session the device actually moved to, so the page can render
            // this response directly instead of refetching.
            return (moved, deck.EffectiveMedia(media.Snapshot()));
        }, ct);
        // Poked whether or not the command succeeded.
        StateSignal.Poke();
        return ok ? Results.Json(new { ok = true, media = after }) : Results.BadRequest();
    }

    private static IResult AudioCommand(int? level, string? op, AudioControl audio)
    {
        // op wins over level; level is used only when op is missing or unknown. Example:
        // op=up&level=30 calls Step(5) and ignores 30. Neither one gives a 400.
        var moved = op switch
        {
            "mute" => audio.ToggleMute(),
            "up" => audio.Step(5),
            "down" => audio.Step(-5),
            _ when level is { } v => audio.SetVolume(v),
            _ => false
        };
        // Poked and answered with the current state only when the control reports a change.
        if (moved) StateSignal.Poke();
        return moved ? Results.Json(audio.Current()) : Results.BadRequest();
    }

    private static IResult LlamaSwapNow(LlamaSwapMonitor m)
    {
        // A null snapshot is reported as disconnected; configured then tells the page whether an
        // address is set at all.
        var (snapshot, inflight) = m.ReadForPhone();
        if (snapshot is null)
            return Results.Json(new { connected = false, configured = m.HasAddress, error = (string?)null });
        var inflightView = LlamaSwapMonitor.InflightView(inflight);
        return Results.Json(new
        {
            connected = snapshot.Connected, error = snapshot.Error,
            version = snapshot.Version, loadedModels = snapshot.LoadedModels,
            genTps = snapshot.GenTps, todayRequests = snapshot.TodayRequests,
            todayInputTokens = snapshot.TodayInputTokens,
            todayOutputTokens = snapshot.TodayOutputTokens,
            lastRequestAt = snapshot.LastRequestAt,
            inflight = inflight.Count,
            inflightRequests = inflightView
        });
    }

    /// <summary>
    /// top defaults to 40 and is clamped to 1..200, so top=500 gives 200 and top=0 gives 1. total
    /// and groupCount are taken from the full snapshot, not from the truncated list.
    /// </summary>
    private static IResult ProcessList(ProcessMonitor procs, int? top)
    {
        var groups = procs.Snapshot();
        return Results.Json(new
        {
            total = groups.Sum(g => g.Count),
            groupCount = groups.Count,
            groups = groups.Take(Math.Clamp(top ?? 40, 1, 200))
        });
    }

    private static IResult ProcessIcon(string name, ProcessMonitor procs) =>
        procs.Icon(name) is { } png ? Results.File(png, "image/png") : Results.NotFound();

    private static IResult ProcessDetail(string name, ProcessMonitor procs) =>
        Results.Json(procs.Detail(name));

    /// <summary>
    /// canOpen needs both platform support and apps.OpenAllowed(); OpenAllowed is not called when
    /// Supported is false.
    /// </summary>
    private static IResult AppList(AppCatalog apps) =>
        Results.Json(new
    {
        supported = AppCatalog.Supported,
        canOpen = AppCatalog.Supported && apps.OpenAllowed(),
        apps = apps.List().Select(a => new { id = a.Id, name = a.Name })
    });

    private static async Task<IResult> AppIcon(string id, AppCatalog apps, HttpResponse res, CancellationToken ct)
    {
        var png = await apps.IconAsync(id, ct);
        if (png == null) return Results.NotFound();
        // A real icon never changes under one id; let the browser keep it a day.
        res.Headers.CacheControl = "private, max-age=86400";
        return Results.File(png, "image/png");
    }

    /// <summary>
    /// Open returns an error text on failure and null on success.
    /// </summary>
    private static IResult OpenApp(string id, AppCatalog apps, CancellationToken ct) =>
        apps.Open(id, ct) is { } err ? Results.BadRequest(new { error = err })
                                     : Results.Ok(new { ok = true });

    /// <summary>
    /// With killing disabled in the settings, the route answers 403 with a KillResult carrying zero
    /// counts and the reason.
    /// </summary>
    private static IResult KillProcess(string name, int? pid, ProcessMonitor procs, ConfigStore cfg)
    {
        if (!cfg.Get().AllowKill())
            return Results.Json(new KillResult(0, 0, "Terminating processes is disabled in the settings"),
                statusCode: 403);
        // A pid takes precedence over the name; a null name becomes an empty string.
        var result = pid is { } one ? procs.KillPid(one) : procs.Kill(name ?? "");
        // Nothing killed gives a 409 that still carries the result body.
        return result.Killed > 0 ? Results.Json(result) : Results.Json(result, statusCode: 409);
    }

    private static IResult ShortcutPicture(string id, bool? upload, ConfigStore cfg, ShortcutIconUploads icons, HttpResponse res)
    {
        // A 404 comes back both for an unknown shortcut id and for a shortcut without a picture;
        // the upload flag is passed on to the picture lookup.
        var shortcut = cfg.Get().Shortcuts.FirstOrDefault(s => s.Id == id);
        if (shortcut == null) return Results.NotFound();
        if (ShortcutIcons.Picture(shortcut, icons, upload ?? false) is not (var bytes, var mime))
            return Results.NotFound();
        // A picture is served sandboxed and without content sniffing.
        res.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'; sandbox";
        res.Headers["X-Content-Type-Options"] = "nosniff";
        return Results.File(bytes, mime);
    }

    private static IResult ClearShortcutPicture(string id, HttpRequest req, ConfigStore cfg, ShortcutIconUploads icons)
    {
        // The scope is entered before the existence and version checks, so the checks, the removal
        // and the Touch all happen inside it.
        using var _ = IconCommit.EnterScope();
        if (!cfg.Get().Shortcuts.Any(s => s.Id == id)) return Results.NotFound();
        if (cfg.VersionConflict(req.Headers["X-Config-Version"]))
            return Results.Json(new { error = SettingsChangedElsewhere }, statusCode: 409);
        // Touch runs after the removal so the client gets a version that includes the cleared
        // picture.
        icons.Remove(id);
        cfg.Touch();
        return Results.Ok(new { version = cfg.VersionText });
    }

    private static IResult WallpaperDelete(HttpRequest req, ConfigStore cfg, WallpaperStore wallpaper)
    {
        // Same conflict check as the upload, inside the IconCommit scope.
        using var _ = IconCommit.EnterScope();
        if (cfg.VersionConflict(req.Headers["X-Config-Version"]))
            return Results.Json(new { error = SettingsChangedElsewhere }, statusCode: 409);
        var error = wallpaper.Remove();
        // Touch runs even when Remove returns an error, and the 409 then carries the new version
        // alongside the error.
        cfg.Touch();
        return error == null
            ? Results.Ok(new { version = cfg.VersionText })
            : Results.Json(new { error, version = cfg.VersionText }, statusCode: 409);
    }
}
