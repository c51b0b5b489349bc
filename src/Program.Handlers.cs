/*
 * Supplies the request handlers and service-registration factories for the web host. Each handler
 * takes its arguments and injected agent services, forwards the work to one of them, and maps the
 * outcome onto an ASP.NET Core IResult. The services include the control deck, the media and OBS
 * controllers, the radio directory, the update service and the config store. Factories resolve
 * their dependencies from the IServiceProvider, and some defer lookups into delegates so they run
 * later rather than at construction. Handlers that change configuration through NoteEdit or
 * DiscordFavorites hold Program.IconCommit's scope while applying, then turn the returned
 * 200/404/409 status into the matching HTTP response. Queue-start actions for the Spotify and Plex
 * controllers run under the deck's media focus, and radios are stopped only after playback starts
 * successfully.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;

public partial class Program {
    [System.Serializable]
    private sealed partial class Handlers {
        /// <summary>
        /// Returns the NotificationBridge already registered in the container; GetRequiredService
        /// throws InvalidOperationException when none is registered, so callers never receive null.
        /// </summary>
        internal ZenreNo.Agent.NotificationBridge ResolveNotificationBridge(System.IServiceProvider sp) {
            return Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ZenreNo.Agent.NotificationBridge>(sp);
        }
        /// <summary>
        /// Builds GameCovers from its logger plus the literal arguments shown, leaving three
        /// optional constructor arguments null.
        /// </summary>
        internal ZenreNo.Agent.GameCovers CreateGameCovers(System.IServiceProvider sp) {
            return new ZenreNo.Agent.GameCovers(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ZenreNo.Agent.GameCovers>>(sp), null, null, null, 1500, new System.Func<bool>(() => {
                // The predicate resolves ConfigStore and calls Get() each time it runs instead of
                // capturing one snapshot, so WantedBy always judges the configuration current at
                // that moment.
                return ZenreNo.Agent.GameCovers.WantedBy(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ZenreNo.Agent.ConfigStore>(sp).Get());
            } ));
        }
        internal ZenreNo.Agent.LyricsService CreateLyricsService(System.IServiceProvider sp) {
            // Hands LyricsService the ConfigStore itself rather than a configuration snapshot, and
            // leaves the last two constructor arguments null.
            return new ZenreNo.Agent.LyricsService(Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ZenreNo.Agent.ConfigStore>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ZenreNo.Agent.LyricsService>>(sp), null, null);
        }
        internal ZenreNo.Agent.HostFailure CreateHostFailure(System.IServiceProvider sp) {
            // The hosted-service list is passed as a delegate, so GetServices is evaluated only
            // when HostFailure invokes it rather than while this factory runs.
            return new ZenreNo.Agent.HostFailure(() => Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetServices<Microsoft.Extensions.Hosting.IHostedService>(sp), Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<Microsoft.Extensions.Logging.ILogger<ZenreNo.Agent.HostFailure>>(sp));
        }
        internal ZenreNo.Agent.HostFailure ResolveHostFailure(System.IServiceProvider sp) {
            // Resolves HostFailure through the container instead of constructing another, so every
            // caller gets whatever instance its registration's lifetime provides.
            return Microsoft.Extensions.DependencyInjection.ServiceProviderServiceExtensions.GetRequiredService<ZenreNo.Agent.HostFailure>(sp);
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CallAsync(string kind, string id, string op, int? value, bool? muted, string lease, ZenreNo.Agent.ControlDeck deck, System.Threading.CancellationToken ct) {
            // Every control parameter, including a null value or muted, reaches ControlDeck.Act
            // unchanged; whatever Act returns is serialized as JSON with status 200.
            var r = await deck.Act(kind, id, op, value, muted, lease, ct);
            return Microsoft.AspNetCore.Http.Results.Json(r);
        }
        internal async System.Threading.Tasks.Task ListenAsync(Microsoft.AspNetCore.Http.HttpRequest req, Microsoft.AspNetCore.Http.HttpResponse response, string widget, ZenreNo.Agent.ControlDeck deck, System.Threading.CancellationToken ct) {
            // The handler writes straight to the response and finishes only when deck.Listen
            // returns or ct is cancelled. A request without the device header yields
            // StringValues.ToString() of no values, which is an empty string, not null.
            await deck.Listen(req.Headers["X-ZenreNo-Device"].ToString(), widget, response, ct);
        }
        internal Microsoft.AspNetCore.Http.IResult Profile(ZenreNo.Agent.ControlDeck deck) {
            // Serializes the deck's captured profile as JSON with status 200.
            return Microsoft.AspNetCore.Http.Results.Json(deck.CaptureProfile());
        }
        internal Microsoft.AspNetCore.Http.IResult TaskOutput(string id, ZenreNo.Agent.ControlDeck deck) {
            // Writes the deck's output for the given task id verbatim with the text/plain content
            // type.
            return Microsoft.AspNetCore.Http.Results.Text(deck.TaskOutput(id), "text/plain");
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RadioLogoAsync(string id, ZenreNo.Agent.ControlDeck deck, Microsoft.AspNetCore.Http.HttpContext ctx, System.Threading.CancellationToken ct) {
            // A blank or whitespace-only id is answered with 404 without consulting the deck, and
            // so is a logo lookup that returns null.
            if (string.IsNullOrWhiteSpace(id)) return Microsoft.AspNetCore.Http.Results.NotFound();
            var logo = await deck.RadioLogoAsync(id, ct);
            if (logo == null) return Microsoft.AspNetCore.Http.Results.NotFound();
            // The fallback placeholder must not be cached.
            ctx.Response.Headers.CacheControl = logo.Value.IsFallback ? "no-store" : "public, max-age=3600";
            // The logo is untrusted station content: sniffing or a document load may never execute it.
            ctx.Response.Headers.XContentTypeOptions = "nosniff";
            // Under this policy only inline styles are allowed; every other resource type falls
            // back to 'none'.
            ctx.Response.Headers["Content-Security-Policy"] = "default-src 'none'; style-src 'unsafe-inline'";
            // The body is sent with the MIME type stored on the logo itself, not one derived from
            // the id.
            return Microsoft.AspNetCore.Http.Results.Bytes(logo.Value.Bytes, logo.Value.Mime);
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SpotifySnapshotAsync(ZenreNo.Agent.SpotifyControl spotify, System.Threading.CancellationToken ct) {
            var snap = await spotify.Snapshot(ct);
            return Microsoft.AspNetCore.Http.Results.Json(snap);
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SpotifyActAsync(string action, string id, ZenreNo.Agent.SpotifyControl spotify, ZenreNo.Agent.ControlDeck deck, System.Threading.CancellationToken ct) {
            // Only "play-queued" and "playlist" run inside RunWithMediaFocusAsync, using the token
            // it supplies; every other action calls Act directly with the request token and leaves
            // radios alone.
            var r = action == "play-queued" || action == "playlist"
                ? await deck.RunWithMediaFocusAsync(async token => {
                    // StopAllRadios runs only after Act reports Ok, so a failed start keeps any
                    // radio that was playing.
                    var result = await spotify.Act(action, id, token); if (result.Ok) deck.StopAllRadios(null, true); return result;
                }, ct)
                : await spotify.Act(action, id, ct);
            return Microsoft.AspNetCore.Http.Results.Json(r);
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> PlexSnapshotAsync(ZenreNo.Agent.PlexControl plex, System.Threading.CancellationToken ct) {
            var snap = await plex.Snapshot(ct);
            return Microsoft.AspNetCore.Http.Results.Json(snap);
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> PlexActAsync(string action, string id, ZenreNo.Agent.PlexControl plex, ZenreNo.Agent.ControlDeck deck, System.Threading.CancellationToken ct) {
            // Same split as SpotifyActAsync: the two queue-start actions take media focus and stop
            // radios only on success, while all other actions go straight to PlexControl.Act.
            var r = action == "play-queued" || action == "playlist"
                ? await deck.RunWithMediaFocusAsync(async token => {
                    var result = await plex.Act(action, id, token); if (result.Ok) deck.StopAllRadios(null, true); return result;
                }, ct)
                : await plex.Act(action, id, ct);
            return Microsoft.AspNetCore.Http.Results.Json(r);
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> PlexCheckAsync(ZenreNo.Agent.PlexControl plex, System.Threading.CancellationToken ct) {
            // Pass-through: the result of PlexControl.Check is returned as JSON with status 200.
            var r = await plex.Check(ct);
            return Microsoft.AspNetCore.Http.Results.Json(r);
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> PlexPlaylistsAsync(ZenreNo.Agent.PlexControl plex, System.Threading.CancellationToken ct) {
            // Returns the playlist collection as JSON exactly as PlexControl.Playlists produced
            // it.
            var list = await plex.Playlists(ct);
            return Microsoft.AspNetCore.Http.Results.Json(list);
        }
        internal Microsoft.AspNetCore.Http.IResult SpotifyOauthStart(ZenreNo.Agent.SpotifyControl spotify) {
            try {
                // Both Begin() and the RedirectUri read happen inside the try, so an
                // InvalidOperationException from either becomes a 400 carrying its message; any
                // other exception type propagates.
                return Microsoft.AspNetCore.Http.Results.Json(
                    new { url = spotify.Begin(), redirectUri = spotify.RedirectUri });
            } catch (InvalidOperationException ex) {
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = ex.Message });
            }
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SpotifyDisconnectAsync(ZenreNo.Agent.SpotifyControl spotify, System.Threading.CancellationToken ct) {
            // Returns an empty 200 once Disconnect completes; an exception from Disconnect
            // propagates to the host.
            await spotify.Disconnect(ct);
            return Microsoft.AspNetCore.Http.Results.Ok();
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> SpotifyCallbackAsync(string state, string code, ZenreNo.Agent.SpotifyControl spotify, System.Threading.CancellationToken ct) {
            try {
                // The short-circuiting && means Complete is never called when state or code is
                // missing, which produces the same "expired or refused" 400 as Complete returning
                // false.
                bool ok = state is not null && code is not null && await spotify.Complete(state, code, ct);
                return ok ? Microsoft.AspNetCore.Http.Results.Text("Spotify connected. Return to ZenreNo settings; this tab can be closed.", "text/plain")
                    : Microsoft.AspNetCore.Http.Results.BadRequest("Spotify sign-in expired or was refused. Start again from desktop settings.");
            } catch {
                // The bare catch also swallows cancellation and answers with fixed text, so no
                // exception detail is shown in the browser tab that followed the redirect.
                return Microsoft.AspNetCore.Http.Results.BadRequest("Spotify sign-in failed. Start again from desktop settings.");
            }
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ObsSnapshotAsync(ZenreNo.Agent.ObsMonitor obs, System.Threading.CancellationToken ct) {
            // Returns the OBS deck snapshot as JSON with status 200.
            var snap = await obs.DeckSnapshot(ct);
            return Microsoft.AspNetCore.Http.Results.Json(snap);
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ObsActAsync(string action, string id, int? value, bool? enabled, ZenreNo.Agent.ObsMonitor obs, System.Threading.CancellationToken ct) {
            // value and enabled are optional query inputs and are forwarded unchanged, null
            // included, to DeckAct, which decides which ones the action uses.
            var r = await obs.DeckAct(action, id, value, enabled, ct);
            return Microsoft.AspNetCore.Http.Results.Json(r);
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RadioCountriesAsync(System.Threading.CancellationToken ct) {
            try {
                // Cancellation from the caller's own token is rethrown so the host can abort the
                // request. Any other exception, including an OperationCanceledException raised
                // while ct is not cancelled, becomes a 502. Its message is shown only for
                // RadioDirectoryUnavailableException; every other failure gets a fixed text.
                var countries = await ZenreNo.Agent.RadioBrowserDirectory.GetCountriesAsync(ct);
                return Microsoft.AspNetCore.Http.Results.Json(new { countries });
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) {
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false,
                    error = ex is ZenreNo.Agent.RadioDirectoryUnavailableException ? ex.Message : "Radio directory is temporarily unavailable." }, statusCode: 502);
            }
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RadioStationsAsync(string country, int? limit, System.Threading.CancellationToken ct) {
            try {
                // A missing country becomes the empty string and a missing limit becomes 40, so a
                // request with neither asks the directory for ("", 40). Error handling matches
                // RadioCountriesAsync.
                var stations = await ZenreNo.Agent.RadioBrowserDirectory.GetStationsByCountryAsync(country ?? "", limit ?? 40, ct);
                return Microsoft.AspNetCore.Http.Results.Json(new { stations });
            } catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception ex) {
                return Microsoft.AspNetCore.Http.Results.Json(new { ok = false,
                    error = ex is ZenreNo.Agent.RadioDirectoryUnavailableException ? ex.Message : "Radio directory is temporarily unavailable." }, statusCode: 502);
            }
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RadioCheckAsync(Microsoft.AspNetCore.Http.HttpRequest req, System.Threading.CancellationToken ct) {
            // Web defaults give camelCase names and case-insensitive property matching. A JSON
            // null body, or one without stations, is checked as an empty array. Failures of
            // ReadFromJsonAsync itself, such as malformed JSON or a non-JSON content type, are not
            // caught here.
            var body = await req.ReadFromJsonAsync<ZenreNo.Agent.RadioCheckRequest>(new JsonSerializerOptions(JsonSerializerDefaults.Web), ct);
            var checks = await ZenreNo.Agent.RadioBrowserDirectory.CheckStreamsAsync(body?.Stations ?? System.Array.Empty<ZenreNo.Agent.RadioCheckItem>(), ct);
            return Microsoft.AspNetCore.Http.Results.Json(new { results = checks });
        }
        internal Microsoft.AspNetCore.Http.IResult LocalMacs() {
            // Wraps the local MAC list under a "macs" property.
            return Microsoft.AspNetCore.Http.Results.Json(
                new { macs = ZenreNo.Agent.WakeOnLan.LocalMacs() });
        }
        internal Microsoft.AspNetCore.Http.IResult CancelPairing(long attempt, ZenreNo.Agent.PairingCodes codes) {
            // The outcome of Cancel is not inspected, so the answer is 200 whether or not the
            // attempt number was known.
            codes.Cancel(attempt);
            return Microsoft.AspNetCore.Http.Results.Ok();
        }
        internal Microsoft.AspNetCore.Http.IResult PairingClaims(ZenreNo.Agent.PairingCodes codes) {
            // Exposes the current claims under a "claims" property.
            return Microsoft.AspNetCore.Http.Results.Json(new { claims = codes.Claims });
        }
        internal Microsoft.AspNetCore.Http.IResult GetUpdateStatus(ZenreNo.Agent.UpdateService upd, ZenreNo.Agent.ConfigStore cfg, Microsoft.AspNetCore.Http.HttpRequest req) {
            // Status receives true unless RequestGate.IsIosApp recognizes the request headers.
            // "auto" is read from the current configuration and "installed" from the static
            // CanUpdateAgent flag.
            return Microsoft.AspNetCore.Http.Results.Json(new {
                status = upd.Status(!ZenreNo.Agent.RequestGate.IsIosApp(req.Headers)), auto = cfg.Get().Updates.Auto,
                installed = ZenreNo.Agent.UpdateService.CanUpdateAgent });
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> InstallAppAsync(ZenreNo.Agent.UpdateService upd) {
            var err = await upd.InstallAppAsync();
            // A null error string means success and yields 200 with {ok:true}; any non-null string
            // is returned as a 400 error.
            return err is null ? Microsoft.AspNetCore.Http.Results.Ok(new { ok = true })
                               : Microsoft.AspNetCore.Http.Results.BadRequest(new { error = err });
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> CheckUpdateAsync(ZenreNo.Agent.UpdateService upd) {
            await upd.CheckAsync();
            // Unlike GetUpdateStatus, this always passes true to Status, whatever client sent the
            // request.
            return Microsoft.AspNetCore.Http.Results.Json(upd.Status(true));
        }
        internal Microsoft.AspNetCore.Http.IResult ApplyUpdate(ZenreNo.Agent.UpdateService upd) {
            // The apply runs detached and is not awaited, so the 202 only confirms that it
            // started. Because default is passed as the token, aborting this request cannot cancel
            // it.
            _ = Task.Run(() => upd.ApplyAsync(default, false));
            return Microsoft.AspNetCore.Http.Results.Accepted();
        }
        internal Microsoft.AspNetCore.Http.IResult Restart(Microsoft.Extensions.Hosting.IHostApplicationLifetime life) {
            // The flag is set before StopApplication, so anything that reads AppRestart.Requested
            // during the shutdown that follows already sees true.
            ZenreNo.Agent.AppRestart.Requested = true;
            life.StopApplication();
            return Microsoft.AspNetCore.Http.Results.Ok();
        }
        internal Microsoft.AspNetCore.Http.IResult SettingsPage() {
            // The whole page is read into a string, so the stream and reader can be disposed by
            // the using declarations before the result is written.
            using var stream = ZenreNo.Agent.AppPaths.Resource("settings.html");
            using var reader = new StreamReader(stream);
            return Microsoft.AspNetCore.Http.Results.Content(reader.ReadToEnd(), "text/html; charset=utf-8");
        }
        internal Microsoft.AspNetCore.Http.IResult PanelFile(string file, Microsoft.AspNetCore.Http.HttpRequest req) {
            // An empty file on a path without a trailing slash gets a temporary,
            // non-method-preserving redirect that keeps the query, for example "/panel?x=1" to
            // "/panel/?x=1". Relative links in the served page then resolve under /panel/.
            if (string.IsNullOrEmpty(file) && !req.Path.Value.EndsWith('/')) return Microsoft.AspNetCore.Http.Results.Redirect("/panel/" + req.QueryString, false, false);
            file = string.IsNullOrEmpty(file) ? "index.html" : file;
            // Accepts one segment of letters, digits, '_', '.' and '-', optionally after a single
            // "widgets/" prefix. "app.js" and "widgets/clock.js" pass, but "widgets/a/b.js" and
            // anything containing ".." (even "a..b") get 404.
            if (!System.Text.RegularExpressions.Regex.IsMatch(file, "^(widgets/)?[A-Za-z0-9_.-]+$") || file.Contains(".."))
                return Microsoft.AspNetCore.Http.Results.NotFound();
            // Only .html, .js and .css get text types; any other extension, or none, is served as
            // application/octet-stream.
            string mime = System.IO.Path.GetExtension(file) switch { ".html" => "text/html; charset=utf-8",
                ".js" => "text/javascript; charset=utf-8", ".css" => "text/css; charset=utf-8", _ => "application/octet-stream" };
            // The stream is not disposed here because Results.Stream writes it after this method
            // has returned; a null resource becomes 404.
            var stream = ZenreNo.Agent.AppPaths.Resource("www/" + file);
            return stream == null ? Microsoft.AspNetCore.Http.Results.NotFound()
                                  : Microsoft.AspNetCore.Http.Results.Stream(stream, mime);
        }
        internal Microsoft.AspNetCore.Http.IResult Favicon() {
            // Same null-to-404 handling as PanelFile, with a fixed icon content type.
            var stream = ZenreNo.Agent.AppPaths.Resource("zenreno.ico");
            return stream == null ? Microsoft.AspNetCore.Http.Results.NotFound()
                                  : Microsoft.AspNetCore.Http.Results.Stream(stream, "image/x-icon");
        }
        internal Microsoft.AspNetCore.Http.IResult EditNote(string pageId, string widgetId, string text, string version, ZenreNo.Agent.ConfigStore cfg) {
            long v;
            // A missing or non-numeric version, such as "abc", becomes a null expected version
            // instead of an error, and NoteEdit.Apply decides how to treat it.
            long? expectedVersion = long.TryParse(version, out v) ? v : (long?)null;
            ZenreNo.Agent.NoteEdit.Result r;
            // The scope is disposed as soon as Apply returns, before the status is mapped to a
            // response.
            using (Program.IconCommit.EnterScope())
                r = ZenreNo.Agent.NoteEdit.Apply(cfg, pageId, widgetId, text, expectedVersion);
            // 200 returns the new version, 404 and 409 keep their codes with the error, and any
            // other status becomes 400.
            switch (r.Status) {
            case 200: return Microsoft.AspNetCore.Http.Results.Ok(new { version = r.Version });
            case 404: return Microsoft.AspNetCore.Http.Results.NotFound(new { error = r.Error });
            case 409: return Microsoft.AspNetCore.Http.Results.Json(new { error = r.Error }, statusCode: 409);
            default:  return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = r.Error });
            }
        }
        internal Microsoft.AspNetCore.Http.IResult ToggleDiscordFavorite(string pageId, string widgetId, string kind, string id, bool? on, string version, ZenreNo.Agent.ConfigStore cfg, ZenreNo.Agent.DiscordMonitor dc) {
            // Unlike EditNote, the version is mandatory here: a missing or non-numeric value gets
            // 400 before the configuration is touched.
            if (!long.TryParse(version, out long v)) return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "version is missing" });
            ZenreNo.Agent.DiscordFavorites.Result r;
            using (Program.IconCommit.EnterScope())
                r = ZenreNo.Agent.DiscordFavorites.Apply(cfg, pageId, widgetId, kind, id, on ?? true, dc.Knows, v);
            switch (r.Status) {
            case 200: return Microsoft.AspNetCore.Http.Results.Ok(new { version = r.Version });
            case 404: return Microsoft.AspNetCore.Http.Results.NotFound(new { error = r.Error });
            case 409: return Microsoft.AspNetCore.Http.Results.Json(new { error = r.Error }, statusCode: 409);
            default:  return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = r.Error });
            }
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> RunShortcutAsync(Microsoft.AspNetCore.Http.HttpRequest req, ZenreNo.Agent.ConfigStore cfg, ZenreNo.Agent.PushStore push, ZenreNo.Agent.AudioControl audio, Microsoft.Extensions.Logging.ILogger<Program> log) {
            // The content type must begin with "application/json"; "application/json;
            // charset=utf-8" passes, while a missing header compares null with true and gets 415.
            if (req.ContentType?.StartsWith("application/json") != true)
                return Microsoft.AspNetCore.Http.Results.StatusCode(415);
            var sc = await req.ReadFromJsonAsync<ZenreNo.Agent.Shortcut>(new JsonSerializerOptions(JsonSerializerDefaults.Web));
            // A JSON null body or a blank Cmd is rejected before Execute runs.
            if (sc == null || string.IsNullOrWhiteSpace(sc.Cmd))
                return Microsoft.AspNetCore.Http.Results.BadRequest(new { error = "command is empty" });
            // Execute gets a configuration snapshot taken now, along with the literal 0 and the
            // push and audio services. A null return means success and yields 200, while any
            // message becomes a 400 error.
            var err = ZenreNo.Agent.Shortcuts.Execute(sc, log, cfg.Get(), 0, push, audio);
            return err == null ? Microsoft.AspNetCore.Http.Results.Ok()
                               : Microsoft.AspNetCore.Http.Results.BadRequest(new { error = err });
        }
        internal Microsoft.AspNetCore.Http.IResult StockQuotes(ZenreNo.Agent.StockService stocks, ZenreNo.Agent.ConfigStore cfg) {
            // Quotes are served only while the configuration from Widgets(true) contains at least
            // one "stocks" widget; otherwise the endpoint answers 404.
            if (!cfg.Get().Widgets(true).Any(w => w.Type == "stocks")) return Microsoft.AspNetCore.Http.Results.NotFound();
            // Tuple element "at" is renamed "updated" in the JSON; a non-null error is sent
            // together with whatever quotes exist.
            var (quotes, at, error) = stocks.Snapshot();
            return Microsoft.AspNetCore.Http.Results.Json(new { quotes, updated = at, error });
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> StockMinutesAsync(ZenreNo.Agent.StockService stocks, ZenreNo.Agent.ConfigStore cfg, string code) {
            // Requires a "stocks" widget whose mode is "chart", and a missing code becomes the
            // empty string.
            if (!cfg.Get().Widgets(true).Any(w => w.Type == "stocks" && w.Str("mode") == "chart")) return Microsoft.AspNetCore.Http.Results.NotFound();
            var (minutes, close, date, at, error) = await stocks.MinutesAsync(code ?? "");
            // Null minutes yield 404 with the service's error or "no data". Otherwise the points
            // are returned with prevClose and date, and error may still be non-null.
            return minutes == null ? Microsoft.AspNetCore.Http.Results.Json(new { error = error ?? "no data" }, statusCode: 404)
                                   : Microsoft.AspNetCore.Http.Results.Json(new { points = minutes, prevClose = close, date, updated = at, error });
        }
        internal async System.Threading.Tasks.Task<Microsoft.AspNetCore.Http.IResult> ForumPostsAsync(ZenreNo.Agent.ConfigStore cfg, string code, int? count) {
            // A "guba" widget matches only when its trimmed code equals the requested code
            // exactly; the requested code is not trimmed. A widget with no code setting is
            // compared as "002317", so only a request for "002317" finds it.
            if (code == null || !cfg.Get().Widgets(true).Any(w => w.Type == "guba" && (w.Str("code") ?? "002317").Trim() == code)) return Microsoft.AspNetCore.Http.Results.NotFound();
            // A missing count defaults to 10, and a null posts result maps to 404 just as in
            // StockMinutesAsync.
            var (posts, at, error) = await ZenreNo.Agent.GubaFeed.LatestAsync(code, count ?? 10);
            return posts == null ? Microsoft.AspNetCore.Http.Results.Json(new { error = error ?? "no data" }, statusCode: 404)
                                 : Microsoft.AspNetCore.Http.Results.Json(new { posts, updated = at, error });
        }
        internal Microsoft.AspNetCore.Http.IResult MicStatus(ZenreNo.Agent.PhoneMic mic) {
            // Wraps the microphone snapshot under a "mic" property.
            return Microsoft.AspNetCore.Http.Results.Json(new { mic = mic.Snapshot() });
        }
    }
}
