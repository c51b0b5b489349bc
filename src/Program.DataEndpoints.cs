/*
 * Maps the HTTP routes that serve widget data (media, Steam, Slack, batteries, spectrum,
 * wallpaper, command output) and that receive permission hooks from coding agents, and implements
 * most of their handlers. Each handler takes its services and route or query values as parameters,
 * asks one service for a snapshot or an action, and turns the result into JSON, a file, an empty
 * text body, a 400 or a 404. The agent hook handlers share one path: parse the body as JSON, clone
 * the root so it outlives the parsed document, pass it to that agent's handler, and reply with
 * empty text when parsing fails or the handler returns null. Handlers whose output must not be
 * reused, or may be reused, set Cache-Control themselves.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ZenreNo.Agent;

public partial class Program
{
    /// <summary>
    /// Registers every route once on the app; lambda parameters of service types are resolved per
    /// request, and the remaining simple parameters come from the route template or the query
    /// string.
    /// </summary>
    private static void MapDataEndpoints(WebApplication app)
    {
        app.MapGet("/nowplaying", SteamNowPlaying);
        app.MapGet("/steam/avatar/{id}", SteamAvatar);
        app.MapGet("/slack/status", SlackStatus);
        app.MapGet("/slack/scopes", SlackScopes);
        app.MapGet("/steam/library", SteamLibraryView);
        app.MapGet("/steam/launch-pickables", SteamLaunchPickables);
        app.MapGet("/steam/cover/{id}", SteamCover);
        app.MapGet("/steam/launch/{id}", SteamLaunch);

        app.MapGet("/lyrics", LyricsFor);
        app.MapGet("/battery", BatteriesGet);
        app.MapPost("/rule/test", TestRule);

        // Charge — report battery level + charging state, toggle the charger
        app.MapPost("/charge", PhoneBattery);
        app.MapGet("/charge", ChargeStatus);
        app.MapPost("/charge/{action}", TestCharge);
        // This literal route and "/charge/{action}" both match POST /charge/pause, but ASP.NET
        // Core routing prefers the literal segment, so pause requests reach PauseRules and never
        // TestCharge.
        app.MapPost("/charge/pause", PauseRules);

        app.MapGet("/hook/states", State);
        app.MapPost("/api/claude/hook", ClaudePermission);
        app.MapPost("/api/claude/stop", ClaudeStop);
        app.MapPost("/api/claude/clear-stop-hook", ClaudeContinued);
        app.MapGet("/api/claude/installed", (ConfigStore cfg) =>
        {
            // Reports installed when at least one target is installed, while "path" is always
            // ClaudeHook.SettingsPath whatever the targets say.
            var targets = ClaudeHook.AllTargets(cfg.Get().Claude);
            return Results.Json(new
            {
                installed = targets.Any(t => t.Installed),
                path = ClaudeHook.SettingsPath,
                paths = targets,
            });
        });
        app.MapGet("/api/conversation/{id}", (string id, ConfigStore cfg, SessionMonitor sessions) =>
        {
            // ConversationHome sets foreignMachine through its out parameter.
            var cwdHome = sessions.ConversationHome(id, out var foreignMachine);
            var (grepped, live) = sessions.ConversationSource(id);
            // A live source also marks the conversation as foreign, which decides whether the
            // grepped sessions are passed on below.
            foreignMachine |= live is not null;
            var shareLocal = cfg.Get().Claude.ShareConversation;
            // When the conversation is not foreign, an empty session array is passed instead of
            // the grepped sessions.
            var view = ClaudeTranscript.ForPhone(shareLocal,
                foreignMachine ? grepped : Array.Empty<AgentSession>(), id, cwdHome, live);
            return Results.Json(view);
        });
        app.MapPost("/api/codex/hook", CodexPermission);
        app.MapGet("/api/codex/installed", () => Results.Json(new { installed = CodexHook.Installed(), path = CodexHook.HooksPath }));
        app.MapPost("/api/cursor/hook", CursorPermission);
        app.MapGet("/api/cursor/status", (ConfigStore cfg) => Results.Json(CursorHook.Status(cfg.Get().Cursor.WatchWsl)));
        app.MapPost("/api/workbuddy/hook", WorkBuddyPermission);
        app.MapGet("/api/workbuddy/installed", () => Results.Json(new { installed = WorkBuddyHook.Installed(), path = WorkBuddyHook.SettingsPath }));
        app.MapPost("/api/pi/hook", PiPermission);
        app.MapGet("/hooks/pi/installed", () =>
        {
            var targets = PiHook.Targets();
            // The reported path is the first installed target's, or else the first target's, so
            // Targets() must return at least one entry when none is installed.
            return Results.Json(new { installed = targets.Any(t => t.Installed), path = (targets.FirstOrDefault(t => t.Installed) ?? targets[0]).Path, paths = targets });
        });
        // Sends the store's own clock value next to the snapshot.
        app.MapGet("/agent/approvals", (ApprovalStore a) => Results.Json(new { items = a.Snapshot(), now = a.AgentNow() }));
        app.MapPost("/api/approvals/{id}/{decision}", (string id, string decision, string value, ApprovalStore a) =>
            a.Decide(id, decision, value) ? Results.Ok() : Results.NotFound());

        app.MapGet("/spectrum", (SpectrumAnalyzer spectrum) =>
        {
            // Want() is called before the frame is read, and the frame is sent only when it
            // reports capturing; otherwise "b" is null.
            bool capturing = spectrum.Want();
            return Results.Json(new { shown = capturing, active = spectrum.Active, fps = SpectrumAnalyzer.Fps,
                b = capturing ? spectrum.Frame() : null });
        });

        app.MapGet("/command", CommandOutput);

        app.MapGet("/wallpaper.png", (WallpaperStore wallpaper, HttpResponse res, string? v) =>
        {
            // The positional pattern fails on a null result, so a missing wallpaper gives 404.
            if (wallpaper.Read() is not var (bytes, type)) return Results.NotFound();
            // Long-lived immutable caching is allowed only when the query "v" equals the current
            // content revision written in invariant culture, e.g. ?v=42 with revision 42; a
            // missing or stale v gets no-store, so an outdated image is never kept.
            res.Headers.CacheControl = v == WallpaperStore.ContentRevision(bytes).ToString(System.Globalization.CultureInfo.InvariantCulture) ? "private, max-age=31536000, immutable" : "no-store";
            res.Headers.XContentTypeOptions = "nosniff";
            return Results.File(bytes, type);
        });
    }

    private static IResult SteamNowPlaying(SteamMonitor steam, ConfigStore cfg)
    {
        var c = cfg.Get();
        // Builds three flags from the configured widgets: any "steam" widget, any "steam" widget
        // whose "offline" is true (null counts as false), and any "steam-activity" widget.
        var requested = c.Widgets(true).ToArray();
        bool friends = requested.Any(w => w.Type == "steam");
        bool off = requested.Any(w => w.Type == "steam" && w.Bool("offline") == true);
        bool act = requested.Any(w => w.Type == "steam-activity");
        return Results.Json(new { enabled = c.Steam.Enabled, snapshot = steam.Snapshot(friends, off, act) });
    }

    private static async Task<IResult> SteamAvatar(string id, SteamMonitor steam, CancellationToken ct)
    {
        var avatar = await steam.AvatarAsync(id, ct);
        // A null avatar fails the pattern and yields 404.
        if (avatar is not var (body, type)) return Results.NotFound();
        return Results.File(body, type);
    }

    private static IResult SlackStatus(SlackMonitor slack, ConfigStore cfg, HttpResponse res)
    {
        res.Headers.CacheControl = "no-store";
        var c = cfg.Get();
        // SlackMonitor.TextWanted(c) is computed from the current config on each request and
        // passed into the snapshot.
        return Results.Json(new { enabled = c.Slack.Enabled, snapshot = slack.Snapshot(SlackMonitor.TextWanted(c)) });
    }

    private static IResult SlackScopes(SlackMonitor slack, HttpResponse res)
    {
        res.Headers.CacheControl = "no-store";
        return Results.Json(new { extraScopes = slack.ExtraScopes() });
    }

    private static IResult SteamLibraryView(SteamLibrary library, OtherGames others)
    {
        var view = library.View();
        return Results.Json(new { view.Enabled, view.Found,
            view.Error, view.Running,
            view.Games, Others = others.List() });
    }

    private static IResult SteamLaunchPickables(SteamLibrary library, OtherGames others) =>
        Results.Json(library.Installed().Concat(others.List().Select(g => new SteamPick(g.Id, g.Name))));

    private static IResult SteamCover(string id, SteamLibrary library, OtherGames others, HttpResponse res)
    {
        string? file;
        // Ids with the "x:" prefix belong to OtherGames; a null id fails the check and falls
        // through to the library lookup.
        if (id?.StartsWith("x:", StringComparison.Ordinal) == true)
        {
            var art = others.Cover(id);
            if (art is not var (artBytes, artType)) return Results.NotFound();
            // PNG art may be cached for 300 seconds and any other type for 86400 seconds.
            res.Headers.CacheControl = artType == "image/png" ? "private, max-age=300" : "private, max-age=86400";
            return Results.File(artBytes, artType);
        }
        else if ((file = library.CoverPath(id)) == null) return Results.NotFound();
        byte[] bytes;
        // Any read failure, such as the file vanishing after CoverPath returned it, becomes 404
        // rather than an error.
        try { bytes = File.ReadAllBytes(file); }
        catch { return Results.NotFound(); }
        // Files over 4 MiB (4,194,304 bytes) give 404; the check runs after the whole file has
        // been read.
        if (bytes.Length > 4 * 1024 * 1024) return Results.NotFound();
        res.Headers.CacheControl = "private, max-age=86400";
        // The content type comes only from the extension, so every non-.png file is served as
        // image/jpeg.
        return Results.File(bytes, file.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? "image/png" : "image/jpeg");
    }

    private static IResult SteamLaunch(string id, string? widget, HttpRequest req, SteamLibrary library, OtherGames others)
    {
        // Launches route by the same "x:" prefix as covers; a missing device header becomes an
        // empty string.
        var err = id?.StartsWith("x:", StringComparison.Ordinal) == true ? others.Launch(req.Headers["X-ZenreNo-Device"].ToString(), widget, id) :
            library.Launch(req.Headers["X-ZenreNo-Device"].ToString(), widget, id);
        // A null result means success; otherwise its Error and Code are returned with 400.
        return err == null ? Results.Ok(new { ok = true }) : Results.BadRequest(new { error = err.Error, code = err.Code });
    }

    private static async Task<IResult> LyricsFor(string? widget, HttpRequest req, MediaMonitor media, ControlDeck deck, LyricsService lyrics, CancellationToken ct)
    {
        var t = deck.EffectiveMedia(media.Snapshot());
        // Media from the app named "Internet Radio" is treated as nothing playing, so ForAsync
        // gets null.
        if (t?.App == "Internet Radio") t = null;
        var result = await lyrics.ForAsync(t, req.Headers["X-ZenreNo-Device"].ToString(), widget, ct);
        return Results.Json(result);
    }

    private static IResult BatteriesGet(BatteryMonitor b) =>
        Results.Json(new { devices = b.Snapshot() });

    private static IResult TestRule(RuleConfig rule, RuleEngine rules)
    {
        // Run one action on demand; the night screen is refused here.
        if (!RuleConfig.Actions.Contains(rule.Then)) return Results.BadRequest(new { error = "unknown action" });
        if (rule.Then == "night") return Results.BadRequest(new { error = "the night screen requires an active rule" });
        // A blank rule id is replaced with "test" before the rule is run.
        if (string.IsNullOrWhiteSpace(rule.Id)) rule.Id = "test";
        rules.Test(rule);
        return Results.Ok(new { ok = true });
    }

    private static IResult PhoneBattery(HttpRequest request, int level, bool plugged, double? temp, string? source, string? usb, int? viewWidth, int? viewHeight)
    {
        // Level, plug state and the optional readings are passed to the static ChargeGuard, while
        // the viewport is stored against the device id from the request header.
        ChargeGuard.Report(level, plugged, temp, source, usb);
        PhoneRegistry.SetViewport(request.Headers["X-ZenreNo-Device"].ToString(), viewWidth, viewHeight);
        return Results.Ok();
    }

    private static IResult ChargeStatus(ChargeGuard guard) =>
        Results.Json(guard.Status());

    private static async Task<IResult> TestCharge(string action, ChargeGuard guard, ConfigStore cfg)
    {
        // Only "on" and "off" reach Switch; any other value gets 400 before the charger is
        // touched.
        if (action is not ("on" or "off")) return Results.BadRequest(new { error = "unknown action" });
        var err = await guard.Switch(cfg.Get().Charge, action);
        // A non-null result from Switch is an error message and becomes 400.
        return err != null ? Results.BadRequest(new { error = err }) : Results.Ok(new { ok = true });
    }

    private static IResult PauseRules(int? minutes, RuleEngine rules)
    {
        // Without a "minutes" value, rules pause for 60 minutes.
        rules.Pause(minutes ?? 60);
        return Results.Ok(new { pausedUntil = rules.PausedUntil() });
    }

    private static IResult State(long? ev, HttpContext ctx) =>
        Results.Json(Status(ctx.RequestServices, ev, !RequestGate.IsIosApp(ctx.Request.Headers)));

    private static async Task<IResult> ClaudePermission(HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions)
    {
        JsonElement payload;
        try
        {
            // Parsing stops if the client aborts the request.
            using var json = await JsonDocument.ParseAsync(req.Body, cancellationToken: req.HttpContext.RequestAborted);
            // Clone copies the root out of the document, which is disposed when the using scope
            // ends.
            payload = json.RootElement.Clone();
        }
        catch (JsonException) { return Results.Text("", null, null); }
        var output = await ClaudeHook.HandleAsync(payload, cfg, approvals, sessions, req.HttpContext.RequestAborted);
        // A null hook result also gives the empty text reply instead of JSON.
        return output is null ? Results.Text("", null, null) : Results.Json(output);
    }

    private static async Task<IResult> ClaudeStop(HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions)
    {
        JsonElement payload;
        try
        {
            using var json = await JsonDocument.ParseAsync(req.Body, cancellationToken: req.HttpContext.RequestAborted);
            payload = json.RootElement.Clone();
        }
        catch (JsonException) { return Results.Text("", null, null); }
        var output = await ClaudeHook.HandleStopAsync(payload, cfg, approvals, sessions, req.HttpContext.RequestAborted);
        return output is null ? Results.Text("", null, null) : Results.Json(output);
    }

    private static async Task<IResult> ClaudeContinued(HttpRequest req, ApprovalStore approvals)
    {
        try
        {
            using var payload = await JsonDocument.ParseAsync(req.Body, cancellationToken: req.HttpContext.RequestAborted);
            // The root is used inside the using scope, so no clone is needed, and the reply is
            // empty text whatever Continued does.
            ClaudeHook.Continued(payload.RootElement, approvals);
        }
        catch (JsonException) { }
        return Results.Text("", null, null);
    }

    private static async Task<IResult> CodexPermission(HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions)
    {
        JsonElement payload;
        try
        {
            using var json = await JsonDocument.ParseAsync(req.Body, cancellationToken: req.HttpContext.RequestAborted);
            payload = json.RootElement.Clone();
        }
        catch (JsonException) { return Results.Text("", null, null); }
        var output = await CodexHook.HandleAsync(payload, cfg, approvals, sessions, req.HttpContext.RequestAborted);
        return output is null ? Results.Text("", null, null) : Results.Json(output);
    }

    private static async Task<IResult> CursorPermission(HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions)
    {
        JsonElement payload;
        try
        {
            using var json = await JsonDocument.ParseAsync(req.Body, cancellationToken: req.HttpContext.RequestAborted);
            payload = json.RootElement.Clone();
        }
        catch (JsonException) { return Results.Text("", null, null); }
        var output = await CursorHook.HandleAsync(payload, cfg, approvals, sessions, req.HttpContext.RequestAborted);
        return output is null ? Results.Text("", null, null) : Results.Json(output);
    }

    private static async Task<IResult> WorkBuddyPermission(HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions)
    {
        JsonElement payload;
        try
        {
            using var json = await JsonDocument.ParseAsync(req.Body, cancellationToken: req.HttpContext.RequestAborted);
            payload = json.RootElement.Clone();
        }
        catch (JsonException) { return Results.Text("", null, null); }
        // WorkBuddy payloads are handled by ClaudeHook through its WorkBuddy entry point, not by
        // WorkBuddyHook.
        var output = await ClaudeHook.HandleWorkBuddyAsync(payload, cfg, approvals, sessions, req.HttpContext.RequestAborted);
        return output is null ? Results.Text("", null, null) : Results.Json(output);
    }

    private static async Task<IResult> PiPermission(HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions)
    {
        JsonElement payload;
        try { using var json = await JsonDocument.ParseAsync(req.Body, cancellationToken: req.HttpContext.RequestAborted); payload = json.RootElement.Clone(); }
        catch (JsonException) { return Results.Text("", null, null); }
        var output = await PiHook.HandleAsync(payload, cfg, approvals, sessions, req.HttpContext.RequestAborted);
        return output is null ? Results.Text("", null, null) : Results.Json(output);
    }

    private static IResult CommandOutput(string? page, string? widget, bool? force, CommandRunner runner)
    {
        // A missing "force" value counts as false.
        var r = runner.Get(page, widget, force == true);
        // A null result from the runner gives 404.
        return r == null ? Results.NotFound() : Results.Json(r);
    }
}
