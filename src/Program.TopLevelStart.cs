/*
 * Reads an optional config path from the command line, then builds and runs a web host. Logging is
 * single-line console and HTTP JSON is camelCase. Most services are singletons; several are also
 * registered as hosted services that resolve that same singleton, so the host starts the instance
 * that other services receive.
 */
using System.Text.Json;
using ZenreNo.Agent;

// Takes the argument after the first "--config"; for ["--config", "a.json"] this is "a.json", and
// it is null when the flag is missing or comes last.
string? configFlagValue = args.SkipWhile(a => a != "--config").Skip(1).FirstOrDefault();
ConfigStore.Init(configFlagValue);

var builder = WebApplication.CreateBuilder(args);
// Removes the default providers so that only the simple console logger remains.
builder.Logging.ClearProviders();
// AddSimpleConsole (Microsoft.Extensions.Logging.Console): one line per entry with a time-of-day stamp.
builder.Logging.AddSimpleConsole(o => { o.SingleLine = true; o.TimestampFormat = "HH:mm:ss "; });
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase);
builder.Services.AddSingleton<BatteryMonitor>();
builder.Services.AddSingleton<IosUsbBridge>();
// Resolving the existing singleton keeps a single IosUsbBridge; AddHostedService<IosUsbBridge>()
// would construct a second one.
builder.Services.AddHostedService(sp => sp.GetRequiredService<IosUsbBridge>());
builder.Services.AddSingleton<ControlDeck>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<ControlDeck>());
// With no flag, falls back to AppPaths.ConfigPath; a relative path is resolved against the current
// directory.
builder.Services.AddSingleton(new ConfigStore(Path.GetFullPath(configFlagValue ?? AppPaths.ConfigPath)));
builder.Services.AddSingleton<BridgeStream>();
// LazyPasteboard receives a factory delegate instead of an already built MacPasteboard.
builder.Services.AddSingleton<ITextPasteboard>(sp => new LazyPasteboard(() => new MacPasteboard(null), sp.GetRequiredService<ILogger<LazyPasteboard>>()));
builder.Services.AddSingleton<ClipboardBridge>(sp => new ClipboardBridge(sp.GetRequiredService<ITextPasteboard>(), sp.GetRequiredService<ConfigStore>(), sp.GetRequiredService<BridgeStream>(), sp.GetRequiredService<ILogger<ClipboardBridge>>()));
builder.Services.AddHostedService(sp => sp.GetRequiredService<ClipboardBridge>());
// ClipboardBridge is passed via GetService (nullable), so NotificationBridge still constructs without it.
builder.Services.AddSingleton<IMacNotifier, DotnetMacNotifier>();
// The clock delegate returns Unix milliseconds, so the bridge can be given another time source.
builder.Services.AddSingleton<NotificationBridge>(sp => new NotificationBridge(
    sp.GetRequiredService<IMacNotifier>(),
    sp.GetRequiredService<ConfigStore>(),
    sp.GetService<ClipboardBridge>(),
    () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
    sp.GetRequiredService<ILogger<NotificationBridge>>(),
    null));
builder.Services.AddHostedService(sp => sp.GetRequiredService<NotificationBridge>());
builder.Services.AddSingleton<GameCovers>();
builder.Services.AddSingleton<LyricsService>();
builder.Services.AddSingleton<HostFailure>();
builder.Services.AddHostedService(sp => sp.GetRequiredService<HostFailure>());
builder.Services.AddSingleton<RuleEngine>();
builder.Services.AddSingleton<SpectrumAnalyzer>();
builder.Services.AddSingleton<LlamaSwapMonitor>();
// Singletons that are not hosted are only created when something first resolves them.
builder.Services.AddSingleton<ChargeGuard>();

var app = builder.Build();
// Blocks until the host shuts down.
app.Run();

public partial class Program { }
