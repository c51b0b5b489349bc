/*
 * Runs the agent process from command line to exit. A few flags are answered without starting
 * anything. Otherwise it takes a named mutex so only one instance runs, loads the config and picks
 * certificates and ports, registers the shared services and background workers, and builds the web
 * host. It then holds off while the loopback port is taken, wires middleware and endpoints, and
 * runs the host. The mutex stays held until the host stops. Afterwards it may start a successor
 * and sets the exit code. Endpoints capture state fixed at startup (Port, usb, lanCfg, lanCert,
 * activeLanPort), while most settings are re-read from the config store per request.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Http;
using ZenreNo.Agent;

public partial class Program
{
    /// <summary>
    /// Order matters throughout: the mutex is taken before the config is touched, services must be
    /// registered before Build, and middleware added with app.Use runs in the order it is added
    /// relative to the explicit UseRouting below.
    /// </summary>
    private static void Run(string[] args)
    {
        // The endpoint's Port is the plain-HTTP loopback port; the gate, the /agent/api rewrite,
        // the hook installers and the Steam-key rule on /api/settings all compare against it.
        var endpoint = AgentEndpoint.FromArgs(args);
        var Port = endpoint.Port;
        var localOrigins = new[] { $"http://127.0.0.1:{Port}", $"http://localhost:{Port}" };
        // --print-install-dir: launchers and the uninstaller ask where the agent root is; nothing
        // else runs. --write-ignored-usb records a device to ignore before that.
        if (args.Contains("--print-install-dir"))
        {
            // The device to ignore must be the argument right after the flag. For args
            // ["--print-install-dir", "--write-ignored-usb"], writeAt is 1 and 1 + 1 >= 2, so the
            // process exits with code 1 and prints nothing.
            var writeAt = Array.IndexOf(args, "--write-ignored-usb");
            if (writeAt >= 0)
            {
                if (writeAt + 1 >= args.Length || !AppPaths.TryWriteIgnoredUsb(args[writeAt + 1])) { Environment.ExitCode = 1; return; }
            }
            // Printed only after a requested write has succeeded. This branch takes no mutex, so
            // it works while an agent instance is running.
            Console.WriteLine(AppPaths.InstallDir);
            return;
        }

        // Created without ownership. Instances that resolve the same MutexName exclude each other
        // through the WaitOne below.
        var mutex = new Mutex(false, endpoint.MutexName);
        // --restart waits for the previous instance to release the mutex, but not forever.
        var wait = args.Contains("--restart") ? 15_000 : 0;
        // With a wait of 0, WaitOne returns at once, so a second plain launch gives up
        // immediately.
        bool gotMutex;
        try { gotMutex = mutex.WaitOne(wait); }
        // A previous instance that left the mutex while this one was starting is fine: we own it now.
        catch (AbandonedMutexException) { gotMutex = true; }
        // Ownership is false only when another instance still holds the mutex after the wait.
        if (!gotMutex)
        {
            // Shell execution opens the address with the system's default handler. Any failure is
            // swallowed because this process exits next either way.
            try { Process.Start(new ProcessStartInfo($"http://127.0.0.1:{Port}/") { UseShellExecute = true }); }
            catch { }
            return; // already open (or --restart could not take it in time): focus its window
        }

        // The default config file is created only when no explicit path is given; an explicit
        // --config file is not created here.
        if (!args.Contains("--config")) AppPaths.EnsureConfig();
        // Takes the argument after "--config", else the default path. For ["--config", "a.json"]
        // this is a.json resolved against the current directory; a trailing "--config" with
        // nothing after it yields null and falls back to AppPaths.ConfigPath.
        var configPath = Path.GetFullPath(args.SkipWhile(a => a != "--config").Skip(1).FirstOrDefault() ?? AppPaths.ConfigPath);
        // GetDirectoryName returns null only for a root path. configDir also holds the
        // certificate, uploaded icons, wallpaper and notifier files.
        var configDir = Path.GetDirectoryName(configPath) ?? AppPaths.ConfigDir;
        // Runs before the store opens the file, on the resolved path rather than the default one.
        AppPaths.RestrictConfig(configPath);
        var configStore = new ConfigStore(configPath);
        configStore.PersistGenerated();
        // Startup snapshot of the Wi-Fi settings. The listeners and the pairing endpoints use it
        // for the whole run, so later edits only take effect after a restart, which /api/lan
        // reports.
        var lanCfg = configStore.Get().Lan;
        // A Wi-Fi port that would collide with the loopback one is refused, same as a taken one: the
        // agent still starts on every other interface.
        var lanPortProblem = lanCfg.Enabled && lanCfg.Port != Port ? Lan.PortProblem(lanCfg.Port) : null;
        // One certificate, loaded once: the USB port and the Wi-Fi port present the same fingerprint.
        var lanCert = lanCfg.Enabled && lanCfg.Port != Port && lanPortProblem == null ? Lan.Certificate(configDir) : null;
        // Null whenever the Wi-Fi listener is not opened: disabled, same port as the loopback one,
        // or a port problem. The gate and the USB bridge receive it.
        var activeLanPort = lanCert is null ? (int?)null : lanCfg.Port;
        // When Wi-Fi is off the certificate is still loaded, because the USB port always speaks
        // HTTPS.
        var usbCert = lanCert ?? Lan.Certificate(configDir);
        // The USB port is picked once at startup from the free loopback ports, and the certificate
        // fingerprint travels with it so the phone can check what it connects to.
        var usb = new UsbLink(UsbLink.FreeLoopbackPort(), Lan.Fingerprint(usbCert));

        // Args go to the host's own configuration as well.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            // Content next to the exe - correct both for `dotnet run` and for the installed agent.
            ContentRootPath = AppContext.BaseDirectory
        });
        // 16 KB, not ASP.NET's 8 KB default request line.
        builder.WebHost.ConfigureKestrel(k =>
        {
            // 16 * 1024 = 16384 bytes.
            k.Limits.MaxRequestLineSize = 16 * 1024;
            // Plain HTTP, bound to loopback only: this is the port the local settings page and
            // hooks use.
            k.Listen(System.Net.IPAddress.Loopback, Port);
            // The phone's USB port: HTTPS with the agent's certificate.
            k.Listen(System.Net.IPAddress.Loopback, usb.Port, l => l.UseHttps(usbCert));
            // Phone over Wi-Fi: one port on every interface, HTTPS with the agent's certificate.
            if (lanCert is not null) k.Listen(System.Net.IPAddress.Any, lanCfg.Port, l => l.UseHttps(lanCert));
        });
        // Default providers are removed first, so only the file logger and the single-line console
        // logger below receive output.
        builder.Logging.ClearProviders();
        // Framework categories starting with "Microsoft" log only warnings and above.
        builder.Logging.AddFilter("Microsoft", LogLevel.Warning);
        builder.Logging.AddProvider(new FileLoggerProvider());
        builder.Logging.AddSimpleConsole(o => { o.TimestampFormat = "HH:mm:ss "; o.SingleLine = true; });
        // Applies to JSON results from minimal endpoints. /api/settings writes its own text with
        // ConfigStore.WriteOpts and is not affected.
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
        // The store, endpoint and USB link are existing objects registered as singletons, so
        // injected handlers and the closures in this method share the same instances.
        builder.Services.AddSingleton(configStore);
        builder.Services.AddSingleton(endpoint);
        builder.Services.AddSingleton(usb);
        builder.Services.AddSingleton<AudioControl>();
        builder.Services.AddSingleton<AppCatalog>();
        builder.Services.AddSingleton(_ => new ShortcutIconUploads(Path.Combine(configDir, "icons")));
        builder.Services.AddSingleton(_ => new WallpaperStore(configDir));
        builder.Services.AddSingleton<PairingCodes>();
        // A factory is needed to pass activeLanPort, a plain nullable int the container cannot
        // supply.
        builder.Services.AddSingleton(sp => new IosUsbBridge(
            sp.GetRequiredService<ConfigStore>(), activeLanPort,
            sp.GetRequiredService<Microsoft.Extensions.Logging.ILogger<IosUsbBridge>>()));
        // The hosted service is resolved from the singleton registration, so the background loop
        // and anything injected with IosUsbBridge are one object. ControlDeck and ClipboardBridge
        // follow the same pattern.
        builder.Services.AddHostedService(sp => sp.GetRequiredService<IosUsbBridge>());
        builder.Services.AddSingleton<SpotifyControl>();
        builder.Services.AddSingleton<PlexControl>();
        builder.Services.AddSingleton<ControlDeck>();
        builder.Services.AddHostedService(sp => sp.GetRequiredService<ControlDeck>());
        builder.Services.AddSingleton<PushStore>();
        builder.Services.AddSingleton<StockService>();
        builder.Services.AddSingleton<BridgeStream>(); // the /api/bridge/stream fan-out
        // These registrations exist only on macOS; elsewhere anything asking for them must cope
        // with their absence.
        if (OperatingSystem.IsMacOS())
        {
            // The logger is built from the factory rather than injected as a typed logger.
            builder.Services.AddSingleton<ITextPasteboard>(sp => new NativePasteboard(
                sp.GetRequiredService<ILoggerFactory>().CreateLogger<NativePasteboard>()));
            // The clipboard bridge takes the pasteboard, config and bridge stream as explicit
            // arguments.
            builder.Services.AddSingleton(sp => new ClipboardBridge(sp.GetRequiredService<ITextPasteboard>(),
                sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<BridgeStream>(), sp.GetRequiredService<ILogger<ClipboardBridge>>()));
            builder.Services.AddHostedService(sp => sp.GetRequiredService<ClipboardBridge>());
            // The notifier combines an app-based notifier stored under configDir/notifier with a
            // script-based one.
            builder.Services.AddSingleton<IMacNotifier>(sp => new FallbackNotifier(
                MacAppNotifier.Create(Path.Combine(configDir, "notifier"),
                    sp.GetRequiredService<ILoggerFactory>().CreateLogger("ZenreNo.Agent.MacAppNotifier")),
                new OsaScriptNotifier()));
            // GetService lets the notification bridge be built even if no clipboard bridge is
            // registered. The clock is passed as a function returning Unix milliseconds.
            builder.Services.AddSingleton(sp => new NotificationBridge(sp.GetRequiredService<IMacNotifier>(),
                sp.GetRequiredService<ConfigStore>(), sp.GetService<ClipboardBridge>(),
                () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), sp.GetRequiredService<ILogger<NotificationBridge>>()));
            builder.Services.AddHostedService(ConsoleEndpoints.ResolveNotificationBridge);
        }
        // Registered on Linux only.
        if (OperatingSystem.IsLinux())
            builder.Services.AddHostedService<SessionEnvironment>();
        builder.Services.AddSingleton<CommandRunner>();
        builder.Services.AddSingleton<ApprovalStore>();
        builder.Services.AddSingleton<HomeAssistant>();
        builder.Services.AddSingleton<AppConsole>();
        builder.Services.AddSingleton<Dictation>();
        builder.Services.AddSingleton<SpectrumAnalyzer>();
        // Workers registered through AddPoller are resolved by type further down, for example
        // AdbReverse, PhoneMic and HostFailure consumers.
        AddPoller<SystemMonitor>(builder.Services);
        AddPoller<MediaMonitor>(builder.Services);
        AddPoller<QuotaMonitor>(builder.Services);
        AddPoller<LlamaSwapMonitor>(builder.Services);
        AddPoller<ProcessMonitor>(builder.Services);
        AddPoller<SessionMonitor>(builder.Services);
        AddPoller<OpenCodeApprovals>(builder.Services);
        AddPoller<FeedMonitor>(builder.Services);
        builder.Services.AddSingleton<PhotoFrame>();
        builder.Services.AddSingleton<CameraFeeds>();
        AddPoller<GitHubMonitor>(builder.Services);
        AddPoller<PingMonitor>(builder.Services);
        AddPoller<AdbReverse>(builder.Services);
        AddPoller<SessionLockMonitor>(builder.Services);
        AddPoller<UpdateService>(builder.Services);
        AddPoller<PrivacyMonitor>(builder.Services);
        AddPoller<CalendarMonitor>(builder.Services);
        AddPoller<DockerMonitor>(builder.Services);
        AddPoller<ObsMonitor>(builder.Services);
        AddPoller<DiscordMonitor>(builder.Services);
        AddPoller<SteamMonitor>(builder.Services);
        AddPoller<SlackMonitor>(builder.Services);
        AddPoller<MqttConnection>(builder.Services);
        builder.Services.AddSingleton<SteamLibrary>();
        // Registered through factory methods, which take the service provider and build the
        // instance.
        builder.Services.AddSingleton(ConsoleEndpoints.CreateGameCovers);
        builder.Services.AddSingleton<OtherGames>();
        builder.Services.AddSingleton(ConsoleEndpoints.CreateLyricsService);
        AddPoller<BatteryMonitor>(builder.Services);
        AddPoller<RuleEngine>(builder.Services);
        AddPoller<ChargeGuard>(builder.Services);
        AddPoller<PhoneMic>(builder.Services);
        builder.Services.AddHostedService<Tray>();
        // HostFailure is a singleton read back after the host stops to pick the exit code, while
        // its hosted counterpart runs during the host's lifetime.
        builder.Services.AddSingleton(ConsoleEndpoints.CreateHostFailure);
        builder.Services.AddHostedService(ConsoleEndpoints.ResolveHostFailure);

        // After Build the container is fixed. Registrations must all come before this line.
        var app = builder.Build();

        // Checked after Build but before Run, because Kestrel only binds when the host starts.
        var portProblem = Lan.PortProblem(Port, System.Net.IPAddress.Loopback);
        if (portProblem is "in-use" or "reserved")
        {
            // Looks up which program listens on the port, if any can be named.
            var offender = ListeningPorts.ProgramOn(System.Net.IPAddress.Loopback, Port);
            // "reserved" with no named program is treated as a system reservation; "reserved" with
            // a program found uses the in-use message.
            var excluded = portProblem == "reserved" && offender == null;
            if (excluded) app.Logger.LogCritical("ZenreNo can't start: port {Port} is reserved by the system{Hint}",
                Port, OperatingSystem.IsWindows() ? "; `netsh interface ipv4 show excludedportrange protocol=tcp` lists the ports Windows reserves, and restarting the computer usually frees it" : "");
            else app.Logger.LogCritical(
                "ZenreNo can't start: port {Port} is used by {Program}. Close that program and start ZenreNo again",
                Port, offender ?? "another program");
            // Also shown in the tray, since a user starting the agent without a console would not
            // see the log.
            Tray.ShowPortProblem(configStore, Port, offender, excluded);
            // Under a supervisor, wait for the port instead of exiting into its restart throttle;
            // otherwise exit.
            if (!Lan.RunsUnderSupervisor()) return;
            // Rechecks every 5 seconds and then continues startup with the same built host.
            while (Lan.PortProblem(Port, System.Net.IPAddress.Loopback) is "in-use" or "reserved")
                Thread.Sleep(5_000);
            app.Logger.LogInformation("port {Port} is free again: starting", Port);
        }

        // Static hook resolved once the container exists.
        PhoneDevices.Mic = app.Services.GetRequiredService<PhoneMic>();
        // "lock the screen when shortcuts are used": each shortcut also puts the phones to sleep.
        var adbReverse = app.Services.GetRequiredService<AdbReverse>();
        // The config is handed in on each call, so toggling LockPhoneWithShortcut takes effect
        // without a restart. The sleep runs on the thread pool and its result is discarded, so the
        // shortcut does not wait for the phones.
        Shortcuts.OnLocked = cfgNow =>
        {
            if (cfgNow.Display.LockPhoneWithShortcut) _ = Task.Run(() => adbReverse.SleepPhonesAsync());
        };
        // Deck routes the ControlDeck type maps itself.
        ControlDeck.MapState(app);
        ControlDeck.MapLevels(app);
        // Route, query and injected parameters are bound by name; value is required, the nullable
        // ones are optional.
        app.MapPost("/api/controls/command/{kind}", (string kind, string value, string? name, int? id, bool? active, string? token, ControlDeck deck, CancellationToken connection)
            => ConsoleEndpoints.CallAsync(kind, value, name, id, active, token, deck, connection));
        // Long-lived listen connection; the connection token ends it when the client goes away.
        app.MapGet("/api/controls/listen", (HttpRequest req, HttpResponse res, string k, ControlDeck deck, CancellationToken connection) => ConsoleEndpoints.ListenAsync(req, res, k, deck, connection));
        app.MapPost("/api/controls/capture", (ControlDeck deck) => ConsoleEndpoints.Profile(deck));
        app.MapGet("/api/controls/task-output/{id}", (string id, ControlDeck deck) => ConsoleEndpoints.TaskOutput(id, deck));
        app.MapGet("/api/controls/radio-logo", (string url, ControlDeck deck, HttpContext ctx, CancellationToken connection)
            => ConsoleEndpoints.RadioLogoAsync(url, deck, ctx, connection));
        // Spotify controls: playback state and /action/{play|pause|next|previous}.
        app.MapGet("/api/controls/spotify/state", (SpotifyControl spotify, CancellationToken connection) => ConsoleEndpoints.SpotifySnapshotAsync(spotify, connection));
        app.MapPost("/api/controls/spotify/action/{action}", (string action, string? uri, SpotifyControl spotify, ControlDeck deck, CancellationToken connection)
            => ConsoleEndpoints.SpotifyActAsync(action, uri, spotify, deck, connection));
        app.MapGet("/api/controls/plex/state", (PlexControl plex, CancellationToken connection) => ConsoleEndpoints.PlexSnapshotAsync(plex, connection));
        app.MapPost("/api/controls/plex/action/{action}", (string action, string? medium, PlexControl plex, ControlDeck deck, CancellationToken connection)
            => ConsoleEndpoints.PlexActAsync(action, medium, plex, deck, connection));
        app.MapGet("/api/controls/plex/check", (PlexControl plex, CancellationToken connection) => ConsoleEndpoints.PlexCheckAsync(plex, connection));
        app.MapGet("/api/controls/plex/playlists", (PlexControl plex, CancellationToken connection) => ConsoleEndpoints.PlexPlaylistsAsync(plex, connection));
        // Connect, disconnect and callback form the account link flow. The callback passes state
        // and code to SpotifyCallbackAsync in that order, the reverse of the handler's own
        // parameters.
        app.MapGet("/api/controls/spotify/connect", (SpotifyControl spotify) => ConsoleEndpoints.SpotifyOauthStart(spotify));
        app.MapPost("/api/controls/spotify/disconnect", (SpotifyControl spotify, CancellationToken connection) => ConsoleEndpoints.SpotifyDisconnectAsync(spotify, connection));
        app.MapGet("/api/controls/spotify/callback", (string? code, string? state, SpotifyControl spotify, CancellationToken connection)
            => ConsoleEndpoints.SpotifyCallbackAsync(state, code, spotify, connection));
        // OBS state and actions; the action carries an optional scene, index and virtual-camera
        // flag.
        app.MapGet("/api/controls/obs", (ObsMonitor obs, CancellationToken connection) => ConsoleEndpoints.ObsSnapshotAsync(obs, connection));
        app.MapPost("/api/controls/obs/{action}", (string action, string? scene, int? index, bool? virtualCam, ObsMonitor obs, CancellationToken connection)
            => ConsoleEndpoints.ObsActAsync(action, scene, index, virtualCam, obs, connection));
        // Radio directory lookups take no injected service, only the query and the connection
        // token.
        app.MapGet("/api/controls/radio-directory/countries", (CancellationToken connection) => ConsoleEndpoints.RadioCountriesAsync(connection));
        app.MapGet("/api/controls/radio-directory/stations", (string? query, int? limit, CancellationToken connection) => ConsoleEndpoints.RadioStationsAsync(query, limit, connection));
        app.MapPost("/api/controls/radio-directory/check", (HttpRequest req, CancellationToken connection) => ConsoleEndpoints.RadioCheckAsync(req, connection));

        // The local port also serves the API under /agent/api.
        app.Use((ctx, next) =>
        {
            // Rewrites only on the loopback port, before endpoint matching because it comes ahead
            // of UseRouting. For "/agent/api/media", rest is "/media" and the path becomes
            // "/api/media". The same path on the USB or Wi-Fi port is left alone.
            if (ctx.Connection.LocalPort == Port && ctx.Request.Path.StartsWithSegments("/agent/api", out var rest))
                ctx.Request.Path = "/api" + rest;
            return next(ctx);
        });
        // Latency per route for /api requests; the long-lived streams are excluded.
        var timings = new RequestTimings(200, 64);
        app.Use(async (ctx, next) =>
        {
            // StartsWithSegments matches "/api/stream" and paths below it but not "/api/streamer";
            // the bridge stream is excluded by exact match only.
            if (!ctx.Request.Path.StartsWithSegments("/api") || ctx.Request.Path.StartsWithSegments("/api/stream") || ctx.Request.Path == "/api/bridge/stream")
            {
                await next(ctx);
                return;
            }
            // Taken before routing runs, so the time includes routing, the gate and the handler.
            var started = Stopwatch.GetTimestamp();
            try
            {
                // Routing and the endpoint run inside next, so the endpoint is known once it
                // returns.
                await next(ctx);
            }
            finally
            {
                // In finally, so requests that throw are timed as well.
                var ms = (long)Stopwatch.GetElapsedTime(started).TotalMilliseconds;
                // Requests with no route pattern return null and are not recorded.
                var route = RequestTimings.RouteOf(ctx.GetEndpoint(), ctx.Request.Method);
                if (route != null)
                {
                    timings.Add(route, ms);
                    // Only non-GET requests at or above SlowMs are logged; slow GETs count in the
                    // summary but are not logged.
                    if (ms >= RequestTimings.SlowMs && ctx.Request.Method != "GET")
                        app.Logger.LogInformation("slow request: {Route} took {Ms} ms", route, ms);
                }
            }
        });
        app.MapGet("/api/latency", () => Results.Json(timings.Summary()));
        // The Spotify callback passes the gate only while its state is pending.
        var gate = new RequestGate(Port, localOrigins, usb, activeLanPort, configStore,
            ctx => ctx.Request.Method == "GET" && ctx.Request.Path == "/api/controls/spotify/callback"
                && app.Services.GetRequiredService<SpotifyControl>().HasPendingState((string?)ctx.Request.Query["state"]),
            app.Logger);
        // WebSockets must be enabled before the trackpad endpoint below can accept upgrades.
        app.UseWebSockets();
        app.UseRouting();
        // Added after UseRouting, so the gate sees the chosen endpoint and can reject a request
        // before any handler runs.
        app.Use(gate.InvokeAsync);
        app.Map("/api/trackpad", TrackpadHandler.HandleEndpoint);
        // Pairing details for the phone on the USB port: the Wi-Fi port, token and fingerprint.
        app.MapGet("/api/pair", (HttpRequest req, ConfigStore cfg) =>
        {
            // Served only on the USB port, and only when the gate's phone check accepts the origin
            // and authorization. Everything else gets 403.
            var connection = req.HttpContext.Connection;
            if (connection.LocalPort != usb.Port || !gate.PhoneAllowed(connection.LocalPort, req.IsHttps, req.Method, req.Path, req.Headers.Origin.ToString(), (string?)req.Headers.Authorization))
                return Results.StatusCode(403);
            var lan = cfg.Get().Lan;
            // Needs both the current Enabled setting and a listener opened at startup. The port is
            // the startup one actually in use, while the token comes from the current config.
            if (!lan.Enabled || lanCert == null)
                return Results.Json(new { enabled = false, pc = Environment.MachineName });
            return Results.Json(new
            {
                enabled = true,
                pc = Environment.MachineName,
                port = lanCfg.Port,
                token = lan.Token,
                fingerprint = Lan.Fingerprint(lanCert),
                hosts = Lan.Addresses(),
                macs = WakeOnLan.LocalMacs()
            });
        });
        app.MapGet("/api/wake/macs", () => ConsoleEndpoints.LocalMacs());
        app.MapPost("/api/pair/start", (ConfigStore cfg, PairingCodes codes) =>
        {
            // Same condition as /api/pair; configured tells the page whether Wi-Fi is only waiting
            // for a restart or is switched off.
            if (!cfg.Get().Lan.Enabled || lanCert == null)
                return Results.Json(new { enabled = false, configured = cfg.Get().Lan.Enabled });
            // A new code with its expiry, in Unix milliseconds, and an attempt number that
            // /api/pair/cancel takes back.
            var (code, expiresAt, attempt) = codes.Start(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            var hosts = Lan.Addresses();
            var fingerprint = Lan.Fingerprint(lanCert);
            // The link bundles the machine name, certificate fingerprint, Wi-Fi port, addresses
            // and code, and is also drawn as an SVG QR code.
            var link = PairingCodes.Link(Environment.MachineName, fingerprint, lanCfg.Port, hosts, code);
            // Download address of the phone app for this agent version, shown with its own QR
            // code.
            var appUrl = $"https://downloads.example/zenreno/releases/download/v{AppPaths.Version}/ZenreNo-{AppPaths.Version}.apk";
            return Results.Json(new
            {
                enabled = true,
                pc = Environment.MachineName,
                hosts,
                port = lanCfg.Port,
                expiresAt,
                claims = codes.Claims,
                attempt,
                check = PairingCodes.Check(fingerprint),
                link,
                qr = PairingCodes.Svg(link),
                app = appUrl,
                appQr = PairingCodes.Svg(appUrl)
            });
        });
        app.MapPost("/api/pair/cancel", (long attempt, PairingCodes codes) => ConsoleEndpoints.CancelPairing(attempt, codes));
        app.MapGet("/api/pair/status", (PairingCodes codes) => ConsoleEndpoints.PairingClaims(codes));
        // The claim uses the startup certificate and port, so it matches what the Wi-Fi listener
        // presents.
        app.MapPost("/api/pair/claim", (HttpRequest req, ConfigStore cfg, PairingCodes codes)
            => ClaimPairingAsync(req, cfg, codes, lanCert, lanCfg.Port, app.Logger));
        // Wi-Fi state: what is configured, what is running, and whether a restart would change it.
        app.MapGet("/api/lan", (ConfigStore cfg) =>
        {
            var current = cfg.Get().Lan;
            // With a port problem, only an enabled config naming a different port would change
            // anything: started on reserved 9000 and still set to 9000 gives false, set to 9001
            // gives true. Otherwise a restart is needed when Enabled differs from whether the
            // listener runs, or the listener runs on a port other than the configured one: running
            // on 9000 and now disabled gives true.
            var restartNeeded = lanPortProblem != null
                ? current.Enabled && current.Port != lanCfg.Port
                : current.Enabled != (lanCert != null) || (lanCert != null && current.Port != lanCfg.Port);
            return Results.Json(new
            {
                configured = current.Enabled,
                active = lanCert != null,
                port = lanCfg.Port,
                restartNeeded,
                portProblem = lanPortProblem,
                hosts = Lan.Addresses(),
                fingerprint = lanCert == null ? null : Lan.Fingerprint(lanCert)
            });
        });
        app.MapGet("/api/update", (UpdateService updates, ConfigStore cfg, HttpRequest req) => ConsoleEndpoints.GetUpdateStatus(updates, cfg, req));
        app.MapPost("/api/phone/install", (UpdateService updates) => ConsoleEndpoints.InstallAppAsync(updates));
        app.MapPost("/api/update/check", (UpdateService updates) => ConsoleEndpoints.CheckUpdateAsync(updates));
        app.MapPost("/api/update/apply", (UpdateService updates) => ConsoleEndpoints.ApplyUpdate(updates));
        app.MapPost("/api/restart", (IHostApplicationLifetime life) => ConsoleEndpoints.Restart(life));
        app.MapGet("/", () => ConsoleEndpoints.SettingsPage());
        app.MapGet("/panel/{*file}", (string? file, HttpRequest req) => ConsoleEndpoints.PanelFile(file, req));
        app.MapGet("/favicon.ico", () => ConsoleEndpoints.Favicon());
        // Settings as stored; secrets are redacted, the Steam key only for the panel's own page.
        app.MapGet("/api/settings", (HttpRequest req, ConfigStore cfg, HttpResponse res) =>
        {
            var config = cfg.Get();
            // The stored config is serialized with the store's own options, so the names match the
            // file rather than the camelCase result options.
            var node = JsonSerializer.SerializeToNode(config, ConfigStore.WriteOpts)!.AsObject();
            // True only on the loopback port for a same-origin CORS fetch with an empty
            // destination, which is how the settings page's own script calls this endpoint.
            var panelPage = req.HttpContext.Connection.LocalPort == Port
                && req.Headers["Sec-Fetch-Site"] == "same-origin"
                && req.Headers["Sec-Fetch-Mode"] == "cors"
                && req.Headers["Sec-Fetch-Dest"] == "empty";
            // Requests on the loopback port that are not the panel's fetch lose the Steam key.
            if (req.HttpContext.Connection.LocalPort == Port && !panelPage && node["steam"] is JsonObject steamNode)
                steamNode.Remove("apiKey");
            // Secrets of the other sections are redacted for every caller.
            MqttConfig.Redact(node);
            SlackConfig.Redact(node);
            // The page sends this version back in X-Config-Version on PUT, so a save based on an
            // older load can be refused.
            res.Headers["X-Config-Version"] = cfg.Version.ToString();
            return Results.Text(node.ToJsonString(ConfigStore.WriteOpts), "application/json; charset=utf-8");
        });
        app.MapPut("/api/settings", async (HttpRequest req, ConfigStore cfg, ControlDeck deck, PhotoFrame photos, CameraFeeds cameras, ShortcutIconUploads icons, ILogger<Program> log, CancellationToken ct) =>
        {
            // StartsWith accepts "application/json; charset=utf-8"; any other or missing type gets
            // 415.
            if (req.ContentType?.StartsWith("application/json") != true) return Results.StatusCode(415);
            using var reader = new StreamReader(req.Body);
            // A missing or non-numeric header leaves expected null, which is passed on to Save
            // unchanged.
            long? expected = long.TryParse(req.Headers["X-Config-Version"], out var version) ? version : null;
            var json = await reader.ReadToEndAsync();
            // Both checks run on the raw text, before deserialization, so they apply even when it
            // fails.
            if (LanPortCollidesWithLocal(json, Port))
                return Results.BadRequest(new { error = $"Wi-Fi port cannot be the same as the local port ({Port})" });
            if (LanKeysShared(json))
                return Results.BadRequest(new { error = "The Wi-Fi key and the webhook key must be different: make a new key for one of them" });
            AgentConfig? proposed = null;
            // Invalid JSON leaves proposed null. The steps that need a parsed config then see
            // null, and Save still receives the raw text.
            try { proposed = JsonSerializer.Deserialize<AgentConfig>(json, ConfigStore.ReadOpts); }
            catch (JsonException) { }
            // Secrets the settings page never received are kept from the stored config.
            if (ConfigStore.PreserveSteamApiKey(proposed, cfg.Get().Steam.ApiKey))
                json = JsonSerializer.Serialize(proposed, ConfigStore.WriteOpts);
            if (MqttConfig.KeepPassword(proposed, cfg.Get().Mqtt))
                json = JsonSerializer.Serialize(proposed, ConfigStore.WriteOpts);
            if (SlackConfig.KeepToken(proposed, cfg.Get().Slack))
                json = JsonSerializer.Serialize(proposed, ConfigStore.WriteOpts);
            var steam = proposed?.Steam;
            if (steam != null)
            {
                // Blank ids become null; others are trimmed before the length check.
                steam.SteamId = string.IsNullOrWhiteSpace(steam.SteamId) ? null : steam.SteamId.Trim();
                // Anything but a 17-digit id is a profile URL or name, resolved through the Web API.
                if (steam.SteamId is { } steamId && (steamId.Length != 17 || !steamId.All(char.IsAsciiDigit)))
                {
                    // Resolution needs Steam enabled and a Steam widget wanted by the proposed
                    // config, and then an API key; each missing piece gives its own 400.
                    if (!steam.Enabled || !SteamMonitor.WidgetWanted(proposed))
                        return Results.BadRequest(new { error = "Add a Steam widget to an enabled page and enable Steam before saving a profile URL" });
                    if (string.IsNullOrWhiteSpace(steam.ApiKey))
                        return Results.BadRequest(new { error = "Enter your Steam Web API key before saving a profile URL" });
                    try
                    {
                        // On success the resolved id replaces the input, and the text is
                        // serialized again so the id is stored.
                        steam.SteamId = await SteamMonitor.ResolveAccountId(steamId, steam.ApiKey, ct);
                        json = JsonSerializer.Serialize(proposed, ConfigStore.WriteOpts);
                    }
                    catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
                    catch (Exception ex)
                    {
                        return Results.BadRequest(new { error = SteamMonitor.Redact(SteamMonitor.UserError(ex), steam.ApiKey) });
                    }
                }
            }
            string? error;
            long revision;
            // Holding IconCommit keeps this save from interleaving with other code that locks the
            // same object.
            lock (IconCommit)
            {
                error = cfg.Save(json, expected, out revision);
            }
            // This exact message from Save means a version mismatch and maps to 409; any other
            // error is a 400.
            if (error == "The settings were changed in another tab or window after this one loaded them. Reload the page to see them; the changes made here were not saved.")
                return Results.Json(new { error }, statusCode: 409);
            if (error != null) return Results.BadRequest(new { error });
            // Runs only after a successful save, so each component reacts to the stored config.
            deck.StopDisabledControls();
            photos.SettingsSaved();
            cameras.SettingsSaved();
            deck.ReconcileRadios(true);
            // The cleanup gets a function reading the current shortcut ids, so only uploads of
            // shortcuts still present are kept.
            icons.Cleanup(() => cfg.Get().Shortcuts.Select(s => s.Id));
            // Cleared so icon presence is looked up again after the save.
            ShortcutIcons.ClearHasIconCache();
            log.LogInformation("settings saved");
            // Invariant culture keeps the digits plain whatever the machine's locale.
            return Results.Ok(new { version = revision.ToString(System.Globalization.CultureInfo.InvariantCulture) });
        });
        // Note and Discord favourite edits take the page's version string.
        app.MapPost("/api/widget/{pageId}/{widgetId}/note", (string pageId, string widgetId, string text, string? version, ConfigStore cfg)
            => ConsoleEndpoints.EditNote(pageId, widgetId, text, version, cfg));
        app.MapPost("/api/widget/{pageId}/{widgetId}/discord-favorite", (string pageId, string widgetId, string kind, string id, bool? on, string? version, ConfigStore cfg, DiscordMonitor discord)
            => ConsoleEndpoints.ToggleDiscordFavorite(pageId, widgetId, kind, id, on, version, cfg, discord));
        // Runs a shortcut from the settings page with the push store and audio control it may
        // need.
        app.MapPost("/api/shortcuts/test", (HttpRequest req, ConfigStore cfg, PushStore push,
                AudioControl audio, ILogger<Program> log)
            => ConsoleEndpoints.RunShortcutAsync(req, cfg, push, audio, log));
        // Diagnostics: paths, versions and the phone connection, never secrets.
        app.MapGet("/api/info", (AdbReverse adb, ConfigStore cfg, SystemMonitor monitor) => Results.Json(new
        {
            version = AppPaths.Version,
            os = AppPaths.Os,
            sensors = new { lhm = monitor.LhmStatus },
            configPath = cfg.Path,
            logPath = AppPaths.LogPath,
            adb = AdbReverse.FindAdb(cfg.Get().AdbPath),
            connected = adb.Connected || ApprovalStore.PhoneConnected,
            via = adb.Connected ? "USB" : ApprovalStore.PhoneConnected ? "Wi-Fi" : null,
            devices = adb.AllDevices,
            appMissing = adb.MissingApp,
            usbProblem = adb.UsbProblem,
            webviewProblem = WebViewDoctor.DiagnoseRecent(PhoneRegistry.All(), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()),
            bridgeRefused = app.Services.GetService<ClipboardBridge>()?.Refused ?? false
        }));
        // Stock quotes, per-minute series and forum posts all take the current config.
        app.MapGet("/api/stocks", (StockService stocks, ConfigStore cfg) => ConsoleEndpoints.StockQuotes(stocks, cfg));
        app.MapGet("/api/stocks/minutes", (StockService stocks, ConfigStore cfg, string symbol) => ConsoleEndpoints.StockMinutesAsync(stocks, cfg, symbol));
        app.MapGet("/api/guba", (ConfigStore cfg, string symbol, int? page) => ConsoleEndpoints.ForumPostsAsync(cfg, symbol, page));
        app.MapGet("/api/phone-mic", (PhoneMic mic) => ConsoleEndpoints.MicStatus(mic));
        // Phone microphone, phone panel and the catalog of layouts.
        app.MapPost("/api/phone-mic/mute", (bool? muted, PhoneMic mic) => MicMute(muted, mic));
        app.MapPost("/api/phone-mic/setup", (ConfigStore cfg, CancellationToken ct) => MicSetup(cfg, ct));
        app.MapPost("/api/phone/open", (AdbReverse adb) => OpenPhonePanel(adb));
        app.MapGet("/api/catalog", () => LayoutJson());
        // Push store keys: POST and PUT on the same key both set it, with an optional ttl.
        app.MapGet("/api/push", (PushStore push) => PushList(push));
        app.MapGet("/api/push/{key}", (string key, PushStore push) => PushGet(key, push));
        app.MapMethods("/api/push/{key}", new[] { "POST", "PUT" }, (string key, int? ttl, HttpRequest req, PushStore push) => PushSet(key, ttl, req, push));
        app.MapDelete("/api/push/{key}", (string key, PushStore push) => PushRemove(key, push));
        app.MapDelete("/api/push", (PushStore push) => PushClear(push));
        // Notifications, page switches and refreshes all go through the push store.
        app.MapPost("/api/notify", (HttpRequest req, PushStore push) => Notify(req, push));
        app.MapPost("/api/goto/{page}", (string page, int? screen, PushStore push) => GotoPage(page, screen, push));
        app.MapPost("/api/goto/next", (PushStore push) => GotoNext(push));
        app.MapPost("/api/goto/prev", (PushStore push) => GotoPrev(push));
        app.MapPost("/api/refresh", (bool? once, PushStore push) => Refresh(once, push));
        // Read-only views of calendar, feeds, photos and camera frames.
        app.MapGet("/api/calendar", (CalendarMonitor calendar) => CalendarGet(calendar));
        app.MapGet("/api/feeds", (FeedMonitor feeds) => FeedsGet(feeds));
        app.MapGet("/api/photos", (PhotoFrame photos) => PhotosList(photos));
        app.MapGet("/api/photos/{id}", (string id, PhotoFrame photos, HttpResponse res, CancellationToken ct) => PhotoGet(id, photos, res, ct));
        app.MapGet("/api/camera", (string id, string? mode, HttpRequest req, HttpResponse res, CameraFeeds cameras) => CameraFrame(id, mode, req, res, cameras));
        app.MapPost("/api/feeds/open", (string path, FeedMonitor feeds) => FeedOpen(path, feeds));
        // Container listing and actions by id.
        app.MapGet("/api/docker", (DockerMonitor docker, CancellationToken ct) => DockerGet(docker, ct));
        app.MapPost("/api/docker/{id}/{action}", (string id, string action, DockerMonitor docker) => DockerAct(id, action, docker));
        // Home Assistant states, toggles, entities and dashboards; the test posts a settings
        // object bound from the request body.
        app.MapGet("/api/ha/states", (string? prefix, HomeAssistant ha) => HaStates(prefix, ha));
        app.MapPost("/api/ha/toggle/{id}", (string id, HomeAssistant ha) => HaToggle(id, ha));
        app.MapGet("/api/network/adapters", (ConfigStore cfg) => NetAdapters(cfg));
        app.MapGet("/api/ha/entities", (HomeAssistant ha) => HaEntities(ha));
        app.MapGet("/api/ha/dashboards", (HomeAssistant ha) => HaDashboards(ha));
        app.MapPost("/api/ha/test", (HomeAssistantConfig settings) => HaTest(settings));
        // MQTT status, actions and a connection test with the posted settings.
        app.MapGet("/api/mqtt/status", (MqttConnection mqtt) => MqttStatusGet(mqtt));
        app.MapPost("/api/mqtt/action/{id}", (string id, string? widget, string? value, HttpRequest req, ConfigStore cfg, PushStore push, MqttConnection mqtt, CancellationToken ct)
            => MqttAct(id, widget, value, req, cfg, push, mqtt, ct));
        app.MapPost("/api/mqtt/test", (MqttConfig settings, ConfigStore cfg, CancellationToken ct) => MqttTest(settings, cfg, ct));
        app.MapPost("/api/immich/albums", (ImmichAlbumsRequest request, PhotoFrame photos, CancellationToken ct) => ImmichAlbums(request, photos, ct));
        // Dictation and app-console endpoints take the widget id and the request.
        app.MapPost("/api/dictate", (string? widget, string? text, HttpRequest req, Dictation dictation, CancellationToken ct) => Dictate(widget, text, req, dictation, ct));
        app.MapGet("/api/console", (string? widget, HttpRequest req, AppConsole console) => ConsoleState(widget, req, console));
        app.MapPost("/api/console/{profile}/{slot}", (string profile, string slot, string? widget, int? times, HttpRequest req, AppConsole console, CancellationToken ct)
            => ConsoleAct(profile, slot, widget, times, req, console, ct));
        // Two OBS surfaces: these and the /api/controls/obs routes above.
        app.MapGet("/api/obs", (ObsMonitor obs, ConfigStore cfg) => ObsGet(obs, cfg));
        app.MapPost("/api/obs/{action}", (string action, string? scene, ObsMonitor obs) => ObsAct(action, scene, obs));
        app.MapPost("/api/obs-test", (ObsConfig settings) => ObsTest(settings));
        // Discord reads and actions; the image route takes kind, id and hash from the query.
        app.MapGet("/api/discord", (DiscordMonitor discord, ConfigStore cfg) => DiscordGet(discord, cfg));
        app.MapGet("/api/discord/share", (bool? apps, DiscordMonitor discord) => DiscordShare(apps, discord));
        app.MapPost("/api/discord/share/{action}", (string action, int? pid, DiscordMonitor discord) => DiscordShareAct(action, pid, discord));
        app.MapGet("/api/discord/chat", (string? guild, bool? picker, DiscordMonitor discord, CancellationToken ct) => DiscordChat(guild, picker, discord, ct));
        app.MapPost("/api/discord/chat/choose", (string channel, DiscordMonitor discord) => DiscordChatChoose(channel, discord));
        app.MapPost("/api/discord/chat/open", (DiscordMonitor discord) => DiscordChatOpen(discord));
        app.MapGet("/api/discord/img", (string? kind, string? id, string? hash, DiscordMonitor discord, CancellationToken ct) => DiscordImage(kind, id, hash, discord, ct));
        app.MapPost("/api/discord/{action}", (string action, string? channel, DiscordMonitor discord) => DiscordAct(action, channel, discord));
        // Steam now-playing, avatars, the library, cover images and launching.
        app.MapGet("/api/steam", (SteamMonitor steam, ConfigStore cfg) => SteamNowPlaying(steam, cfg));
        app.MapGet("/api/steam/avatar", (string id, SteamMonitor steam, CancellationToken ct) => SteamAvatar(id, steam, ct));
        app.MapGet("/api/slack", (SlackMonitor slack, ConfigStore cfg, HttpResponse res) => SlackStatus(slack, cfg, res));
        app.MapGet("/api/slack/scopes", (SlackMonitor slack, HttpResponse res) => SlackScopes(slack, res));
        app.MapGet("/api/steam/library", (SteamLibrary library, OtherGames others) => SteamLibraryView(library, others));
        app.MapGet("/api/steam/games", (SteamLibrary library, OtherGames others) => SteamLaunchPickables(library, others));
        app.MapGet("/api/steam/cover", (string id, SteamLibrary library, OtherGames others, HttpResponse res) => SteamCover(id, library, others, res));
        app.MapPost("/api/steam/launch", (string id, string? widget, HttpRequest req, SteamLibrary library, OtherGames others) => SteamLaunch(id, widget, req, library, others));
        // Lyrics use the media state, the deck and the lyrics service.
        app.MapGet("/api/lyrics", (string? widget, HttpRequest req, MediaMonitor media, ControlDeck deck, LyricsService lyrics, CancellationToken ct)
            => LyricsFor(widget, req, media, deck, lyrics, ct));
        // Battery, rule testing and charge status.
        app.MapGet("/api/batteries", (BatteryMonitor batteries) => BatteriesGet(batteries));
        app.MapPost("/api/rules/test", (RuleConfig rule, RuleEngine rules) => TestRule(rule, rules));
        // The agent↔app bridge endpoints (BridgeApi).
        BridgeApi.Map(app, gate);
        // Phone battery reports carry level and plugged state, plus optional temperature, source,
        // USB flag and view size.
        app.MapPost("/api/phone/battery", (HttpRequest req, int level, bool plugged, double? temp, string? source, string? usb, int? viewWidth, int? viewHeight)
            => PhoneBattery(req, level, plugged, temp, source, usb, viewWidth, viewHeight));
        app.MapGet("/api/charge", (ChargeGuard guard) => ChargeStatus(guard));
        // A missing state is passed on as an empty string.
        app.MapPost("/api/charge/test", (string? state, ChargeGuard guard, ConfigStore cfg) => TestCharge(state ?? "", guard, cfg));
        // POST /api/rules/pause?minutes=60: silence battery alerts for the period, 0 resumes.
        app.MapPost("/api/rules/pause", (int? minutes, RuleEngine rules) => PauseRules(minutes, rules));
        // Polling form of the state; the stream below pushes it instead.
        app.MapGet("/api/state", (long? since, HttpContext c) => State(since, c));
        // One state snapshot per push sequence and config version, shared by every stream client.
        var stateFrames = new StateFrameCache(() => Status(app.Services, null, true), new JsonSerializerOptions(JsonSerializerDefaults.Web), 100);
        var iosStateFrames = new StateFrameCache(() => Status(app.Services, null, false), new JsonSerializerOptions(JsonSerializerDefaults.Web), 100);
        // Each client's live stream: push events, the state snapshot, the work feed and spectrum
        // frames over Server-Sent Events.
        app.MapGet("/api/stream", async (HttpContext ctx, PushStore push, SessionMonitor sessions, GitHubMonitor gh, SpectrumAnalyzer spectrum, IHostApplicationLifetime life, ILogger<Program> log) =>
        {
            // The loop ends when the client disconnects or the host begins stopping, whichever
            // comes first.
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted, life.ApplicationStopping);
            var ct = linked.Token;
            // Any value of the header marks the client as the phone app for presence tracking.
            var isPhone = ctx.Request.Headers.ContainsKey("X-ZenreNo-App");
            var frames = RequestGate.IsIosApp(ctx.Request.Headers) ? iosStateFrames : stateFrames;
            // The label is chosen by the port the connection arrived on; anything not on the USB
            // or loopback port counts as Wi-Fi.
            var via = ctx.Connection.LocalPort == usb.Port ? "USB" : ctx.Connection.LocalPort == Port ? "local" : "Wi-Fi";
            log.LogInformation("live stream opened ({Who}, {Via})", isPhone ? "phone" : "other client", via);
            ctx.Response.ContentType = "text/event-stream";
            // nginx-style proxies must not buffer the live stream.
            ctx.Response.Headers["X-Accel-Buffering"] = "no";
            var opts = new JsonSerializerOptions(JsonSerializerDefaults.Web);
            // Starts with no count; the handlers release it to cut the loop's wait short.
            using var wake = new SemaphoreSlim(0);
            // Set to 1 by the first signal since the last state frame. Only that first signal
            // releases the semaphore, so a burst of signals wakes the loop once.
            int poked = 0;
            void OnEmit() { if (Interlocked.Exchange(ref poked, 1) == 0) try { wake.Release(); } catch (SemaphoreFullException) { } }
            void OnStateChanged() { if (Interlocked.Exchange(ref poked, 1) == 0) try { wake.Release(); } catch (SemaphoreFullException) { } }
            // Subscribed before the loop and removed in finally, so the static events do not keep
            // handlers of closed streams alive.
            push.Emitted += OnEmit;
            StateSignal.Changed += OnStateChanged;
            try
            {
                // Starts at the current sequence, so only events pushed after the stream opened
                // are replayed; the state frame carries the rest.
                long seq = push.Seq;
                string lastWork = "";
                long next = 0;
                long lastSpec = 0, lastState = 0;  // ms of the last spectrum frame / state we sent
                int tick = 0; // even ticks = the work feed
                while (!ct.IsCancellationRequested)
                {
                    // Sends every event after seq and advances seq to the last one sent, so an
                    // event is never sent twice on this stream.
                    foreach (var ev in push.Since(seq))
                    {
                        await Sse(ctx, "event", ev);
                        seq = ev.Seq;
                    }
                    var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // next starts at 0, so the first pass always sends a state frame.
                    bool tickDue = now >= next;
                    // A signal sends a frame only once 100 ms have passed since the last one. With
                    // lastState 1000 and a signal at 1040, the frame waits until 1100.
                    bool activity = Volatile.Read(ref poked) == 1 && now - lastState >= 100;
                    if (tickDue || activity)
                    {
                        // Cleared before the frame is built, so a change during the write signals
                        // again.
                        Volatile.Write(ref poked, 0);
                        // Phone presence is refreshed only when a state frame goes to a client
                        // that sent X-ZenreNo-App.
                        if (isPhone) Interlocked.Exchange(ref ApprovalStore.PhoneLastSeen, now);
                        // Frames are cached per push sequence and state version and shared by all
                        // clients of the same kind, so one change is serialized once.
                        await ctx.Response.WriteAsync(frames.Get(push.Seq, StateSignal.Version), ct);
                        await ctx.Response.Body.FlushAsync(ct);
                        lastState = now;
                    }
                    long waitMs;
                    if (tickDue)
                    {
                        // Ticks come once a second and the work feed is built on even ticks, so
                        // about every 2 seconds, and sent only when its JSON differs from the last
                        // one.
                        if (tick++ % 2 == 0)
                        {
                            var snapshot = WorkFeed.Build(sessions, gh, configStore.Get().WorkBuddy,
                                WorkBuddyHook.InstalledCached());
                            var json = JsonSerializer.Serialize(snapshot, opts);
                            if (json != lastWork) { lastWork = json; await Sse(ctx, "work", snapshot); }
                        }
                        // Aligns the next tick to the next whole second: now 12345 gives 13000.
                        next = ((now / 1000) + 1) * 1000;
                    }
                    // Spectrum frames while the analyzer is listening.
                    var specActive = spectrum.Active;
                    // At most one spectrum frame per 30 ms, and none while the analyzer is
                    // inactive.
                    if (specActive && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - lastSpec >= 30)
                    {
                        lastSpec = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                        var frame = spectrum.Frame();
                        if (frame != null) await Sse(ctx, "spectrum", new { b = frame });
                    }
                    // The wait is the shortest of: time to the next tick, time until the 100 ms
                    // state throttle ends if a signal is pending, and 33 ms after the last
                    // spectrum frame while it is active. At 12400 with next 13000, a pending
                    // signal and lastState 12350, the wait is 50 ms.
                    waitMs = next - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                    // A state change sends again once 100 ms have passed since the last state frame.
                    if (Volatile.Read(ref poked) == 1) waitMs = Math.Min(waitMs, lastState + 100 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    if (specActive) waitMs = Math.Min(waitMs, lastSpec + 33 - DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                    // The floor of 5 ms keeps the wait positive. A due tick or spectrum frame can
                    // leave waitMs at zero or below, and WaitAsync rejects negative timeouts other
                    // than -1.
                    await wake.WaitAsync(TimeSpan.FromMilliseconds(Math.Max(5, waitMs)), ct);
                }
            }
            catch (OperationCanceledException) { }
            catch (IOException) { } // client vanished mid-write; it reconnects
            finally
            {
                // Runs on every exit path, including disconnects and shutdown.
                push.Emitted -= OnEmit;
                StateSignal.Changed -= OnStateChanged;
                log.LogInformation("live stream closed ({Via})", via);
            }
        });
        // Claude Code hook endpoints: permission request, stop and continued.
        app.MapPost("/api/hooks/claude/permission",
            (HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions) => ClaudePermission(req, cfg, approvals, sessions));
        app.MapPost("/api/hooks/claude/stop",
            (HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions) => ClaudeStop(req, cfg, approvals, sessions));
        app.MapPost("/api/hooks/claude/continued",
            (HttpRequest req, ApprovalStore approvals) => ClaudeContinued(req, approvals));
        // GET reports the hook state, POST installs and DELETE removes it, each pointed at the
        // loopback Port; an error string from the installer becomes a 400.
        app.MapGet("/api/claude/hook", (ConfigStore cfg) => Results.Json(ClaudeHook.Check(cfg.Get().Claude)));
        app.MapPost("/api/claude/hook", (ConfigStore cfg) =>
        {
            var err = ClaudeHook.ConfigureAll(true, Port, cfg.Get().Claude);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        app.MapDelete("/api/claude/hook", (ConfigStore cfg) =>
        {
            var err = ClaudeHook.ConfigureAll(false, Port, cfg.Get().Claude);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        // Session transcripts for the phone chat (SessionTranscript.cs): ?id=<session key>.
        app.MapGet("/api/work/conversation", (string? id, ConfigStore cfg, SessionMonitor sessions) => SessionTranscript.Lookup(id, sessions, cfg));
        // Codex CLI hooks: the same held-approval loop for Codex's PermissionRequest contract.
        app.MapPost("/api/hooks/codex/permission",
            (HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions) => CodexPermission(req, cfg, approvals, sessions));
        app.MapGet("/api/codex/hook", () => Results.Json(CodexHook.Check()));
        app.MapPost("/api/codex/hook", (ConfigStore cfg) =>
        {
            // The timeout comes from the Claude section's TimeoutSec.
            var err = CodexHook.Configure(true, Port, cfg.Get().Claude.TimeoutSec);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        app.MapDelete("/api/codex/hook", (ConfigStore cfg) =>
        {
            var err = CodexHook.Configure(false, Port, cfg.Get().Claude.TimeoutSec);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        app.MapPost("/api/hooks/cursor/permission",
            (HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions) => CursorPermission(req, cfg, approvals, sessions));
        // The WSL flag from the config is reported with the install state and passed to the
        // installer.
        app.MapGet("/api/cursor/hook", (ConfigStore cfg) => Results.Json(new { installed = CursorHook.InstalledAll(), watchWsl = cfg.Get().Cursor.WatchWsl }));
        app.MapPost("/api/cursor/hook", (ConfigStore cfg) =>
        {
            var err = CursorHook.ConfigureAll(true, Port, cfg.Get().Claude.TimeoutSec, cfg.Get().Cursor.WatchWsl);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        app.MapDelete("/api/cursor/hook", (ConfigStore cfg) =>
        {
            var err = CursorHook.ConfigureAll(false, Port, cfg.Get().Claude.TimeoutSec, cfg.Get().Cursor.WatchWsl);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        app.MapPost("/api/hooks/workbuddy/permission",
            (HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions) => WorkBuddyPermission(req, cfg, approvals, sessions));
        app.MapGet("/api/workbuddy/hook", () => Results.Json(new { installed = WorkBuddyHook.Installed() }));
        app.MapPost("/api/workbuddy/hook", (ConfigStore cfg) =>
        {
            // This hook takes its timeout from its own WorkBuddy section.
            var err = WorkBuddyHook.Configure(true, Port, cfg.Get().WorkBuddy.TimeoutSec);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        app.MapDelete("/api/workbuddy/hook", (ConfigStore cfg) =>
        {
            var err = WorkBuddyHook.Configure(false, Port, cfg.Get().WorkBuddy.TimeoutSec);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        app.MapPost("/api/hooks/pi/permission",
            (HttpRequest req, ConfigStore cfg, ApprovalStore approvals, SessionMonitor sessions) => PiPermission(req, cfg, approvals, sessions));
        app.MapGet("/api/pi/hook", () => Results.Json(new { installed = PiHook.Installed() }));
        app.MapPost("/api/pi/hook", (ConfigStore cfg) =>
        {
            // Also uses the Claude section's timeout.
            var err = PiHook.ConfigureAll(true, Port, cfg.Get().Claude.TimeoutSec);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        app.MapDelete("/api/pi/hook", (ConfigStore cfg) =>
        {
            var err = PiHook.ConfigureAll(false, Port, cfg.Get().Claude.TimeoutSec);
            return err is null ? Results.Ok() : Results.BadRequest(new { error = err });
        });
        // Approval inbox for phones that were away (ApprovalStore.Recent - limits there).
        app.MapGet("/api/approvals", (ApprovalStore approvals) => Results.Json(new { items = approvals.Recent() }));
        app.MapPost("/api/approvals/{id}", (string id, string? note, string? voice, ApprovalStore approvals) =>
        {
            // A voice query value of any kind, even empty, sets the voice flag. An unknown or
            // already-resolved id gives 404.
            if (approvals.Resolve(id, note, voice != null)) return Results.Ok();
            return Results.NotFound(new { error = "No approval request with that id — it may already have timed out" });
        });
        app.MapGet("/api/spectrum", (SpectrumAnalyzer spectrum) =>
        {
            // Want is asked first; 204 when there is no frame.
            var frame = spectrum.Want() ? spectrum.Frame() : null;
            return frame == null ? Results.NoContent() : Results.Json(new { bars = frame });
        });
        // Command widget output, with force passed through to the runner.
        app.MapGet("/api/widget/{page}/{widget}", (string page, string widget, bool? force, CommandRunner runner) => CommandOutput(page, widget, force, runner));
        app.MapGet("/api/config", (ConfigStore cfg, HttpRequest req, ShortcutIconUploads icons, WallpaperStore wallpaper) =>
        {
            var config = cfg.Get();
            // Only a request on the USB port that carries this phone's credentials counts as on-device.
            var onDevice = req.HttpContext.Connection.LocalPort == usb.Port
                && usb.MatchesPhone(config.DeviceSerial, req.Headers.Authorization.ToString());
            return Results.Json(new
            {
                version = cfg.Version.ToString(),
                config = config.ToPublic(
                req.Headers["X-ZenreNo-Device"].ToString(),
                s => icons.Revision(s.Id) is { } r
                    ? ((long?)r, true)
                    : (ShortcutIcons.Revision(s), false),
                    wallpaper.Revision(), standbyForPhone: onDevice)
            });
        });
        app.MapGet("/api/wallpaper", (WallpaperStore wallpaper, HttpResponse res, string? v) =>
        {
            // 404 when no wallpaper is stored.
            var rev = wallpaper.Revision();
            if (rev == null) return Results.NotFound();
            // no-cache plus an ETag of the revision lets clients revalidate rather than
            // redownload; range requests are allowed.
            res.Headers.CacheControl = "no-cache";
            res.Headers.ETag = $"\"{rev}\"";
            return Results.File(wallpaper.FilePath!, "image/jpeg", entityTag: new Microsoft.Net.Http.Headers.EntityTagHeaderValue($"\"{rev}\""), enableRangeProcessing: true);
        });
        app.MapPost("/api/settings/wallpaper", async (HttpRequest req, ConfigStore cfg, WallpaperStore wallpaper) =>
        {
            // Without a valid header the current version is used as the expected one.
            long expected = req.Headers["X-Config-Version"] is { } header && long.TryParse(header, out var n)
                ? n : cfg.Version;
            var (code, error, revision) = await wallpaper.SetFromRequestAsync(req, cfg, expected);
            // Non-OK codes from the store become the response status, with its error text.
            return code == System.Net.HttpStatusCode.OK
                ? Results.Ok(new { revision = revision.ToString(System.Globalization.CultureInfo.InvariantCulture) })
                : Results.Json(new { error }, statusCode: (int)code);
        });
        app.MapDelete("/api/settings/wallpaper", (HttpRequest req, ConfigStore cfg, WallpaperStore wallpaper)
            => WallpaperDelete(req, cfg, wallpaper));
        // Phone list with the config version, formatted the same way as elsewhere.
        app.MapGet("/api/phones", (ConfigStore cfg) =>
            Results.Json(new { revision = cfg.Version.ToString(System.Globalization.CultureInfo.InvariantCulture), cfg.Get().Phones }));
        // 404 when there is no cover art; otherwise its bytes with their own content type.
        app.MapGet("/api/art", (MediaMonitor monitor) =>
            (monitor.Art() is not { } art)
                ? Results.NotFound()
                : Results.Bytes(art.Bytes, art.Mime, enableRangeProcessing: true));
        app.MapGet("/api/media", (MediaMonitor monitor, ControlDeck deck) =>
            Results.Json(monitor.State()));
        // Media commands take an optional position in ms; volume takes a level or an operation.
        app.MapPost("/api/media/{action}", (string action, long? ms, MediaMonitor media, ControlDeck deck, CancellationToken ct) => MediaCommand(action, ms, media, deck, ct));
        app.MapPost("/api/volume", (int? level, string? op, AudioControl audio) => AudioCommand(level, op, audio));
        app.MapGet("/api/quotas", (QuotaMonitor monitor) => Results.Json(new { quotas = monitor.Sample() }));
        app.MapGet("/api/llamaswap", (LlamaSwapMonitor monitor) => LlamaSwapNow(monitor));
        // Same work feed the stream sends on even ticks, built on demand.
        app.MapGet("/api/work", (SessionMonitor sessions, GitHubMonitor github, ConfigStore cfg)
            => Results.Json(WorkFeed.Build(sessions, github, cfg.Get().WorkBuddy, WorkBuddyHook.InstalledCached())));
        // Fetches the given url for widget feeds.
        app.MapGet("/api/proxy", (string url, CancellationToken ct) => WidgetFeedProxy.FetchAsync(url, ct));
        app.MapGet("/api/procs", (ProcessMonitor monitor, int? top) => ProcessList(monitor, top));
        app.MapGet("/api/procs/icon", (string name, ProcessMonitor monitor) => ProcessIcon(name, monitor));
        app.MapGet("/api/procs/detail", (string name, ProcessMonitor monitor) => ProcessDetail(name, monitor));
        app.MapGet("/api/apps", (AppCatalog catalog) => AppList(catalog));
        app.MapGet("/api/apps/icon", (string id, AppCatalog catalog, HttpResponse res, CancellationToken ct) => AppIcon(id, catalog, res, ct));
        app.MapPost("/api/apps/open", (string id, AppCatalog catalog, CancellationToken ct) => OpenApp(id, catalog, ct));
        // Killing accepts a name or a pid and gets the config as well.
        app.MapPost("/api/procs/kill", (string? name, int? pid, ProcessMonitor monitor, ConfigStore cfg)
            => KillProcess(name, pid, monitor, cfg));
        // A missing hold counts as false.
        app.MapPost("/api/run/{id}", (string id, bool? hold, string? value, ConfigStore cfg, PushStore push, AudioControl audio, ILogger<Program> log)
            => RunShortcutForPhone(cfg.Get(), id, log, push, audio, hold ?? false, value));
        app.MapGet("/api/shortcuts/icon", (string id, bool? upload, ConfigStore cfg, ShortcutIconUploads icons, HttpResponse res) =>
            ShortcutPicture(id, upload, cfg, icons, res));
        // The upload gets the X-Config-Version header text, the raw body and the content type,
        // empty when absent.
        app.MapPost("/api/settings/shortcut-icon", (string id, HttpRequest req, ConfigStore cfg, ShortcutIconUploads icons) => UploadShortcutIconAsync(id, req.Headers["X-Config-Version"].ToString(), req.Body, req.ContentType ?? "", cfg, icons));
        app.MapDelete("/api/settings/shortcut-icon", (string id, HttpRequest req, ConfigStore cfg, ShortcutIconUploads icons) => ClearShortcutPicture(id, req, cfg, icons));
        // Logged once the host has started and its ports are bound.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            app.Logger.LogInformation("ZenreNo agent {Version} ready on http://127.0.0.1:{Port}, phone USB port {UsbPort} (config: {Path})",
                AppPaths.Version, Port, usb.Port, configPath);
        });
        // Registered only when the Wi-Fi port failed; the Windows hint is added for reserved
        // ports.
        if (lanPortProblem != null) app.Lifetime.ApplicationStarted.Register(() => app.Logger.LogWarning(
            "Wi-Fi is off: port {LanPort} could not be opened ({Problem}). Choose another port in Settings › Wi-Fi{Hint}",
            lanCfg.Port, lanPortProblem,
            OperatingSystem.IsWindows() && lanPortProblem == "reserved" ? "; `netsh interface ipv4 show excludedportrange protocol=tcp` lists the ports Windows reserves" : ""));
        // Resolved before running, so failures recorded during the run can be read afterwards.
        var failures = app.Services.GetRequiredService<HostFailure>();
        try
        {
            // TryRun may run the host itself; when it returns false, app.Run blocks until
            // shutdown.
            if (!MenuBarHost.TryRun(app, args, endpoint, configDir))
                app.Run();
        }
        catch (Exception) when (failures.Failures.Count > 0)
        {
            // A typed startup failure is reported through the exit code below.
        }
        // Released only after the host stops, so a successor started with --restart, which waits
        // up to 15 seconds, can take it.
        mutex.ReleaseMutex();
        mutex.Dispose();

        // After an in-app update: a service manager restarts a supervised agent; otherwise start a
        // fresh instance, which waits on the mutex itself.
        var restart = false;
        // Set by an in-app update. A supervised agent only sets the restart flag for the exit
        // code, while an unsupervised one starts its successor with the same arguments.
        if (AppRestart.Requested)
        {
            // Falls back to this process's own executable when no target was given; with neither,
            // no successor starts.
            var exe = AppRestart.Executable ?? Environment.ProcessPath;
            if (exe != null)
                if (AppRestart.ServiceManaged(variable => Environment.GetEnvironmentVariable(variable),
                    Environment.ProcessId, AppRestart.ParentName))
                    restart = true;
                else Process.Start(AppRestart.StartInfo(exe, args));
        }
        // The exit code reflects both the restart request and whether any startup failure was
        // recorded.
        Environment.ExitCode = HostFailure.ExitCodeFor(restart, failures.Failures.Count > 0);
    }
}
