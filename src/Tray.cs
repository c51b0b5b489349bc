using System.Runtime.Versioning;
using System.Web;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>Logs where the settings page is when the agent starts, and tells
/// the user about a port that can't be taken.</summary>
public sealed class Tray(
    ILogger<Tray> log,
    AgentEndpoint endpoint
) : IHostedService
{
    public Task StartAsync(CancellationToken ct)
    {
        if (UpdateService.RunningInBundle)
            log.LogInformation("settings: {Url}  (also from the phone icon in the menu bar)", endpoint.SettingsUrl);
        else
            log.LogInformation(
                "settings: {Url}  (no tray icon on this system; run ZenreNoAgent again to open the settings)",
                endpoint.SettingsUrl);
        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>What the user has to do when the port can't be taken.</summary>
    public static void ShowPortProblem(ConfigStore config, int port, string? program, bool reserved)
    {
        // reserved: the system will never release this port by itself, so
        // saying "close that program and start ZenreNo again" would send the
        // user back here with the same error.
        var what = reserved
            ? $"ZenreNo can't start: port {port} is reserved by the system."
            : $"ZenreNo can't start: port {port} is used by {program ?? "another program"}. "
            + "Close that program and start ZenreNo again.";
        // The message goes to stderr first, so it is there even when no notification can be shown.
        Console.Error.WriteLine(what);
        // On macOS it is posted through the osascript notifier. Elsewhere notify-send gets at most
        // 5000 ms.
        var task = OperatingSystem.IsMacOS()
            ? new OsaScriptNotifier(null).PostAsync("ZenreNo", "", what, null, null, CancellationToken.None)
            : OsaScriptNotifier.Run("notify-send", ["ZenreNo", what], 5000, CancellationToken.None);
        // This waits for the notification to go out before returning to the caller.
        task.GetAwaiter().GetResult();
    }
}
