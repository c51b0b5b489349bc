using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>Runs the menu bar icon on the calling thread while the web app runs
/// beside it.</summary>
public static class MenuBarHost
{
    /// <summary>False when there is no icon to run, and the caller runs the app
    /// itself; true once the app has ended.</summary>
    public static bool TryRun(WebApplication app, string[] args, AgentEndpoint endpoint, string configDir)
    {
        // Any failure while deciding counts as "no icon", and the caller runs the app itself.
        try
        {
            if (!MacMenuBar.Wanted(args, UpdateService.RunningInBundle, Environment.GetEnvironmentVariable)
                || !MacMenuBar.CanRun())
                return false;
        }
        catch (Exception e)
        {
            app.Logger.LogWarning("menu bar icon not available: {Msg}", e.Message);
            return false;
        }
        // The web app is started first because MacMenuBar.Run holds the calling thread until the
        // icon ends.
        var host = app.RunAsync();
        try
        {
            MacMenuBar.Run(
                MacMenuBar.Entries(
                    app.Services.GetRequiredService<AdbReverse>(),
                    app.Services.GetRequiredService<UpdateService>(),
                    app.Lifetime,
                    endpoint.SettingsUrl,
                    configDir),
                () => host.IsCompleted,
                app.Lifetime.ApplicationStopping,
                app.Lifetime.StopApplication,
                () => MacMenuBar.OpenUrl(endpoint.SettingsUrl),
                app.Logger);
        }
        catch (Exception e)
        {
            // A failing icon leaves the web app running, and the wait below still happens.
            app.Logger.LogWarning(e, "menu bar icon failed");
        }
        // True is returned only after the app has ended, so the caller must not run it again.
        host.GetAwaiter().GetResult();
        return true;
    }
}
