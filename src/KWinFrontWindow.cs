using System.Diagnostics;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>The front window on KDE Plasma under Wayland, where xdotool sees nothing.
/// A small KWin script, loaded over D-Bus (gdbus, or qdbus on KDE), reports the class
/// of each window that becomes active by calling a D-Bus method carrying it; a
/// dbus-monitor watching for that call hands the class to <see cref="Current"/>.</summary>
internal sealed partial class KWinFrontWindow : IDisposable
{
    private const string Plugin = "zenreno-front-window";
    private const string Interface = "net.zenreno.FrontWindow";

    /// <summary>KWin 6 names the signal windowActivated, KWin 5 clientActivated. The
    /// call goes to KWin itself on a path it does not serve: only the monitor cares.</summary>
    private const string Script = """
        function report(w) {
            callDBus("org.kde.KWin", "/ZenreNoFrontWindow", "net.zenreno.FrontWindow", "Active",
                w ? String(w.resourceClass) : "");
        }
        if (workspace.windowActivated) { workspace.windowActivated.connect(report); report(workspace.activeWindow); }
        else { workspace.clientActivated.connect(report); report(workspace.activeClient); }
        """;

    private readonly Process _monitor;
    private readonly string _scriptPath;
    private volatile string? _current;
    private bool _awaitingArg;

    private KWinFrontWindow(Process monitor, string scriptPath)
    {
        _monitor = monitor;
        _scriptPath = scriptPath;
        _monitor.OutputDataReceived += (_, e) => OnLine(e.Data);
        _monitor.BeginOutputReadLine();
    }

    /// <summary>Null when KWin is not on the session bus or the tools are missing.</summary>
    public static KWinFrontWindow? TryCreate()
    {
        var monitorTool = Sh.Which("dbus-monitor");
        if (monitorTool is null || Call("isScriptLoaded", Plugin) is null) return null;
        var scriptPath = Path.Combine(Path.GetTempPath(), $"zenreno-kwin-front-{Sh.Uid}.js");
        Process? monitor = null;
        try
        {
            File.WriteAllText(scriptPath, Script);
            var psi = new ProcessStartInfo(monitorTool)
            {
                RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false, CreateNoWindow = true,
            };
            psi.ArgumentList.Add("--session");
            psi.ArgumentList.Add($"type='method_call',interface='{Interface}',member='Active'");
            monitor = Process.Start(psi);
            if (monitor is null) return null;
            JobObject.Track(monitor);
            var front = new KWinFrontWindow(monitor, scriptPath);
            // A copy left by an earlier run would keep reporting beside the new one.
            Call("unloadScript", Plugin);
            if (Call("loadScript", scriptPath, Plugin) is null || Call("start") is null)
            {
                front.Dispose();
                return null;
            }
            return front;
        }
        catch
        {
            try { monitor?.Kill(); } catch { /* already gone */ }
            return null;
        }
    }

    /// <summary>The resource class of the active window; null before the first report
    /// or once the monitor has stopped.</summary>
    public string? Current() => _monitor.HasExited ? null : _current;

    public void Dispose()
    {
        Call("unloadScript", Plugin);
        try { if (!_monitor.HasExited) _monitor.Kill(); } catch { /* already gone */ }
        _monitor.Dispose();
        try { File.Delete(_scriptPath); } catch { /* left in temp */ }
    }

    /// <summary>dbus-monitor prints the call's header line, then its string argument
    /// on the next line.</summary>
    private void OnLine(string? line)
    {
        if (line is null) return;
        if (line.StartsWith("method call", StringComparison.Ordinal))
        {
            _awaitingArg = line.Contains("member=Active", StringComparison.Ordinal);
            return;
        }
        if (_awaitingArg && ArgLine().Match(line) is { Success: true } m)
        {
            _current = m.Groups[1].Value;
            _awaitingArg = false;
        }
    }

    /// <summary>One method of KWin's scripting object; its output, or null when the
    /// call failed or no D-Bus tool is installed.</summary>
    private static string? Call(string method, params string[] args)
    {
        if (Sh.Which("gdbus") is not null)
            return Sh.Run("gdbus", ["call", "--session", "--dest", "org.kde.KWin", "--object-path", "/Scripting",
                "--method", "org.kde.kwin.Scripting." + method, .. args]);
        var qdbus = Sh.Which("qdbus6") is not null ? "qdbus6" : "qdbus";
        return Sh.Run(qdbus, ["org.kde.KWin", "/Scripting", "org.kde.kwin.Scripting." + method, .. args]);
    }

    [GeneratedRegex("""^\s+string "(.*)"$""")]
    private static partial Regex ArgLine();
}
