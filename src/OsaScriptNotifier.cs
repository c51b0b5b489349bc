using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>The plain macOS notification: osascript's "display notification", which
/// shows under Script Editor's name and icon. The texts travel as arguments of the
/// script's run handler, never inside the script itself, so no quoting is needed.</summary>
internal sealed class OsaScriptNotifier(ILogger? log = null) : IMacNotifier
{
    private static readonly string[] Script =
    [
        "-e", "on run argv",
        "-e", "display notification (item 3 of argv) with title (item 1 of argv) subtitle (item 2 of argv)",
        "-e", "end run",
    ];

    /// <summary>The icon and replace id have no place in a plain notification and are
    /// left out.</summary>
    public async Task<bool> PostAsync(string title, string? subtitle, string? body, byte[]? iconPng,
        string? replaceId, CancellationToken ct)
    {
        var shown = await Run("osascript", [.. Script, title, subtitle ?? "", body ?? ""], 10_000, ct);
        if (!shown) log?.LogWarning("osascript could not show the notification");
        return shown;
    }

    /// <summary>Runs a notification tool (osascript here, notify-send on Linux) and
    /// tells whether it exited with 0 within the time. A missing tool, a failure or
    /// a timeout all give false; only cancellation is thrown.</summary>
    public static async Task<bool> Run(string tool, IReadOnlyList<string> args, int timeoutMs, CancellationToken ct)
    {
        var path = ToolProcess.Find(tool);
        if (path is null) return false;
        var psi = new ProcessStartInfo(path);
        foreach (var a in args) psi.ArgumentList.Add(a);
        try
        {
            var r = await ToolProcess.RunAsync(psi, TimeSpan.FromMilliseconds(timeoutMs), ct);
            return r.ExitCode == 0;
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }
}
