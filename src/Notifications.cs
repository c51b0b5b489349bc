using System.Diagnostics;
using System.IO;
using System.Net.Http.Json;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>Shows notifications through a small app bundle built from the embedded
/// Swift source. Built on <see cref="ToolProcess"/>, so no caller ever assembles a
/// command line.</summary>
internal sealed class MacAppNotifier : IMacNotifier, IWarmable, IDisposable
{
    /// <summary>How often to retry the authorisation prompt when it was left
    /// unanswered: ten minutes. The retry starts only when the next notification
    /// arrives or the agent is restarted.</summary>
    private const long RecheckEveryMs = 10L * 60 * 1000;
    /// <summary>How often a denial is re-read when phone requests have stopped
    /// coming. Granting it in System Settings would otherwise go unnoticed.</summary>
    private const long RecheckDeniedEveryMs = 60L * 1000;
    private static readonly TimeSpan PostTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// This covers only the swiftc call. The icon steps and signing have their own shorter limits.
    /// </summary>
    private static readonly TimeSpan BuildTimeout = TimeSpan.FromSeconds(240);
    /// <summary>Covers the system authorisation prompt, which stays up until it is
    /// answered. The first notification waits for this.</summary>
    private static readonly TimeSpan AuthorizeTimeout = TimeSpan.FromSeconds(180);

    internal delegate Task<(int ExitCode, string Output)> Run(
        string file, IReadOnlyList<string> args, string? stdin, TimeSpan timeout, CancellationToken ct);

    private const int MaxConsecutiveFailures = 3;

    private readonly string _dir;
    private readonly Run _run;
    private readonly Func<string?> _swiftc;
    private readonly Func<(string Source, byte[] Icon)?> _inputs;
    private readonly Func<long> _clock;
    private readonly ILogger _log;
    private int _started;
    private int _failures;
    /// <summary>
    /// This is read by posting threads and written by the background prepare task.
    /// </summary>
    private volatile NotifierState _state;
    /// <summary>
    /// Tick count in milliseconds from _clock, not wall time.
    /// </summary>
    private long _deniedAt;
    private readonly CancellationTokenSource _stop = new();

    public NotifierState State => _state;

    /// <summary>
    /// Cancelling ends a running PrepareAsync. StartPreparing swallows that cancellation.
    /// </summary>
    public void Dispose() { _stop.Cancel(); _stop.Dispose(); }

    public void Warm() { if (_state == NotifierState.NotStarted) StartPreparing(); }

    internal MacAppNotifier(string dir, Run run, Func<string?> swiftc,
        Func<(string Source, byte[] Icon)?> inputs, Func<long> clock, ILogger log)
    {
        _dir = dir;
        _run = run;
        _swiftc = swiftc;
        _inputs = inputs;
        _clock = clock;
        _log = log;
    }

    internal string ExecutablePath => Path.Combine(_dir, "ZenreNo.app", "Contents", "MacOS", "ZenreNoNotifier");

    public static MacAppNotifier Create(string dir, ILogger log) =>
        new(dir, RunTool, FindSwiftc, EmbeddedInputs, () => Environment.TickCount64, log);

    public async Task<bool> PostAsync(
        string title, string subtitle, string body, byte[]? iconPng,
        string? replaceId, CancellationToken ct)
    {
        switch (_state)
        {
            // This returns false while the bundle is built and authorised, so the caller's
            // fallback shows this notification.
            case NotifierState.NotStarted:
                StartPreparing();
                return false;
            case NotifierState.Undecided:
                if (_clock() - _deniedAt < RecheckEveryMs) break;
                // This is stamped before starting, so calls during the prompt fall into the window
                // and return false instead of queuing more prepares.
                _deniedAt = _clock();
                StartPreparing();
                return false;
            case NotifierState.Ready:
                return await ShowAsync(title, subtitle, body, iconPng, replaceId, ct);
            case NotifierState.NotAllowed:
                // Turning the permission on afterwards is otherwise never noticed:
                // the notifier would keep answering "denied" until restarted. Ask
                // again quietly, so the first notification after granting it works.
                if (_clock() - _deniedAt < RecheckDeniedEveryMs) break;
                _deniedAt = _clock();
                var status = await RunModeAsync("--status", TimeSpan.FromSeconds(10), ct);
                // Any other result, including -1 from a failed run, keeps NotAllowed and waits
                // another minute from the stamp above.
                if (status == 0)
                {
                    SetState(NotifierState.Ready, null);
                    return await ShowAsync(title, subtitle, body, iconPng, replaceId, ct);
                }
                break;
        }
        return false;
    }

    private async Task<bool> ShowAsync(
        string title, string subtitle, string body, byte[]? iconPng,
        string? replaceId, CancellationToken ct)
    {
        try
        {
            // The request travels as JSON on stdin, never on the command line.
            var (exit, _) = await _run(ExecutablePath, Array.Empty<string>(),
                NotifierBundle.RequestJson(title, subtitle, body, iconPng, replaceId),
                PostTimeout, ct);
            if (exit == 0) { _failures = 0; return true; }
            // Exit 3 and 5 are answers, not failures, so they clear the count. Only consecutive
            // unexplained exits or exceptions move toward Unavailable.
            if (exit == 3) { _failures = 0; _deniedAt = _clock(); SetState(NotifierState.NotAllowed, null); return false; }
            if (exit == 5) { _failures = 0; _deniedAt = _clock(); SetState(NotifierState.Undecided, "macOS has not been told yet whether ZenreNo may show notifications"); return false; }
            // Unavailable has no case in PostAsync and Warm acts only on NotStarted, so once
            // reached it holds for the life of this instance.
            if (++_failures >= MaxConsecutiveFailures)
                SetState(NotifierState.Unavailable, "the ZenreNo notifier stopped answering; falling back to osascript");
            return false;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            _log.LogWarning("the ZenreNo notifier did not run: {Error}", ex.GetType().Name);
            if (++_failures >= MaxConsecutiveFailures)
                SetState(NotifierState.Unavailable, "the ZenreNo notifier failed repeatedly; falling back to osascript");
            return false;
        }
    }

    private async Task<int> RunModeAsync(string mode, TimeSpan timeout, CancellationToken ct)
    {
        try
        {
            if (mode != "--authorize")
                return (await _run(ExecutablePath, new[] { mode }, null, timeout, ct)).ExitCode;

            // The authorisation prompt has to come from the bundle itself, so it is
            // launched through open and writes its answer to a file read here.
            var result = Path.Combine(_dir, "authorize.result");
            // A stale answer from an earlier prompt would otherwise be read as this one's. A
            // missing or unreadable file gives -1, which PrepareAsync treats as Undecided.
            File.Delete(result);
            await _run("/usr/bin/open",
                new[] { "-W", "-n", "-a", Path.Combine(_dir, "ZenreNo.app"), "--args", "--authorize", "--result", result },
                null, timeout, ct);
            // open -W waits for the app to quit and -n starts a fresh instance, so the file is
            // complete when read.
            return File.Exists(result) && int.TryParse(File.ReadAllText(result).Trim(), out var answer)
                ? answer : -1;
        }
        catch (OperationCanceledException) { throw; }
        catch { return -1; }
    }

    private void StartPreparing()
    {
        // The finally in the task resets the flag, so a later Undecided retry can start a new
        // prepare once this one ends.
        if (Interlocked.Exchange(ref _started, 1) != 0) return;   // one build at a time
        _ = Task.Run(async () =>
        {
            try { await PrepareAsync(_stop.Token); }
            catch (OperationCanceledException) { }
            finally { Interlocked.Exchange(ref _started, 0); }
        });
    }

    internal async Task PrepareAsync(CancellationToken ct)
    {
        SetState(NotifierState.Preparing);
        try
        {
            var inputs = _inputs();
            // This is null when either resource is absent or the icon holds no PNG.
            if (inputs is null) { SetState(NotifierState.Unavailable, "its files are missing"); return; }
            var version = NotifierBundle.Version(inputs.Value.Source, inputs.Value.Icon);

            // The mode only applies when the folder is newly made. An existing folder keeps
            // whatever it had, hence the check that follows.
            if (OperatingSystem.IsWindows()) Directory.CreateDirectory(_dir);
            else Directory.CreateDirectory(_dir,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            // A folder other people can write into gives them other people's
            // notifications.
            if (!NotifierBundle.DirectoryIsSafe(_dir)) { SetState(NotifierState.Unavailable, "its folder can be written by other users"); return; }

            var versionFile = Path.Combine(_dir, "version");
            // All three must hold. A missing Info.plist or executable forces a rebuild even when
            // the version matches.
            var current = File.Exists(ExecutablePath) &&
                          File.Exists(Path.Combine(_dir, "ZenreNo.app", "Contents", "Info.plist")) &&
                          File.Exists(versionFile) && File.ReadAllText(versionFile).Trim() == version;
            if (!current)
            {
                if (_swiftc() is null)
                { SetState(NotifierState.Unavailable, "Xcode or the command line tools are not installed"); return; }
                if (!await BuildAsync(inputs.Value.Source, inputs.Value.Icon, version, ct))
                { SetState(NotifierState.Unavailable, "it could not be built"); return; }
            }

            var status = await RunModeAsync("--authorize", AuthorizeTimeout, ct);
            // Both retry windows count from this moment, whatever the answer was. For example, a
            // denial at tick 100000 allows the next --status check from 160000.
            _deniedAt = _clock();
            if (status == 0) SetState(NotifierState.Ready);
            else if (status == 3) SetState(NotifierState.NotAllowed, "notifications are not allowed for ZenreNo in System Settings › Notifications");
            else SetState(NotifierState.Undecided, "the permission question was not answered");
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { SetState(NotifierState.Unavailable, ex.GetType().Name); }
    }

    /// <summary>Builds the bundle in a folder of its own and moves it into place at
    /// the end, so a build that fails leaves the previous one untouched.</summary>
    internal async Task<bool> BuildAsync(string source, byte[] icon, string version, CancellationToken ct)
    {
        var stage = Path.Combine(_dir, "build");
        var app = Path.Combine(_dir, "ZenreNo.app");
        // The version file goes first and is written back only after the move. A build cut off
        // anywhere in between leaves no matching version, so the next PrepareAsync rebuilds.
        File.Delete(Path.Combine(_dir, "version"));
        // Leftovers from a failed earlier build are cleared here, since a failing build returns
        // without removing them.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);

        var staged = Path.Combine(stage, "ZenreNo.app");
        var stagedExe = Path.Combine(staged, "Contents", "MacOS", "ZenreNoNotifier");
        Directory.CreateDirectory(Path.GetDirectoryName(stagedExe)!);
        Directory.CreateDirectory(Path.Combine(staged, "Contents", "Resources"));

        // iconutil wants the icon at every size of the iconset. sips is on every
        // Mac, so nothing here pulls in imagemagick or python.
        var big = Path.Combine(stage, "icon.png");
        await File.WriteAllBytesAsync(big, icon, ct);
        await File.WriteAllTextAsync(Path.Combine(stage, "main.swift"), source, ct);
        var iconset = Path.Combine(stage, "ZenreNo.iconset");
        Directory.CreateDirectory(iconset);
        foreach (var (name, px) in NotifierBundle.IconsetSizes)
        {
            // Both the height and width are the same px, so every iconset entry is square.
            var (sips, _) = await _run("/usr/bin/sips",
                new[] { "-z", px.ToString(), px.ToString(), big, "--out", Path.Combine(iconset, name) },
                null, TimeSpan.FromSeconds(20), ct);
            if (sips != 0) return false;
        }
        var (icnsResult, _) = await _run("/usr/bin/iconutil",
            new[] { "-c", "icns", iconset, "-o", Path.Combine(staged, "Contents", "Resources", "ZenreNo.icns") },
            null, TimeSpan.FromSeconds(20), ct);
        if (icnsResult != 0) return false;

        var (swift, _) = await _run("/usr/bin/xcrun",
            new[] { "--sdk", "macosx", "swiftc", "-O", Path.Combine(stage, "main.swift"), "-o", stagedExe },
            null, BuildTimeout, ct);
        if (swift != 0) return false;

        await File.WriteAllTextAsync(Path.Combine(staged, "Contents", "Info.plist"),
            NotifierBundle.InfoPlist(version), ct);
        // An ad-hoc signature over the whole bundle, including everything inside it.
        var (sign, _) = await _run("/usr/bin/codesign",
            new[] { "--force", "--deep", "-s", "-", staged }, null, TimeSpan.FromSeconds(30), ct);
        if (sign != 0) return false;

        // The old bundle is removed only after signing succeeded, so any earlier failure keeps it
        // in place.
        if (Directory.Exists(app)) Directory.Delete(app, true);
        Directory.Move(staged, app);
        await File.WriteAllTextAsync(Path.Combine(_dir, "version"), version, ct);
        Directory.Delete(stage, true);
        return true;
    }

    private void SetState(NotifierState state, string? why = null)
    {
        // Repeating a state logs nothing, so a long run of identical outcomes stays quiet.
        if (_state == state) return;
        _state = state;
        if (state == NotifierState.Ready)
            _log.LogInformation("phone notifications now show the ZenreNo icon and the phone app's icon");
        else if (why is not null)
            _log.LogInformation(
                "phone notifications use the plain macOS notification (ZenreNo icon not available: {Why})", why);
    }

    /// <summary>Xcode or the command line tools. Without one, notifications stay on
    /// osascript for good.</summary>
    internal static string? FindSwiftc() => NotifierBundle.FindSwiftc(
        () => Sh.Run("/usr/bin/xcode-select", "-p")?.Trim(), File.Exists);

    /// <summary>The Swift source and the icon ride in the agent's own assembly, so
    /// nothing has to be installed next to it.</summary>
    internal static (string Source, byte[] Icon)? EmbeddedInputs()
    {
        var asm = Assembly.GetExecutingAssembly();
        using var script = asm.GetManifestResourceStream("notifier.swift");
        using var ico = asm.GetManifestResourceStream("zenreno.ico");
        if (script is null || ico is null) return null;
        using var reader = new StreamReader(script);
        using var ms = new MemoryStream();
        ico.CopyTo(ms);
        var png = NotifierBundle.LargestPng(ms.ToArray());
        return png is null ? null : (reader.ReadToEnd(), png);
    }

    private static async Task<(int ExitCode, string Output)> RunTool(
        string file, IReadOnlyList<string> args, string? stdin, TimeSpan timeout, CancellationToken ct)
    {
        var psi = new ProcessStartInfo(file);
        // ArgumentList passes each argument as-is, so paths with spaces need no quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        var r = await ToolProcess.RunAsync(psi, timeout, ct, stdin);
        // stdout and stderr are joined into one text.
        return (r.ExitCode, r.Output + r.Error);
    }
}

/// <summary>Prefers the notifier and falls back to the plain notification when it
/// did not show the notification or failed.</summary>
internal sealed class FallbackNotifier : IMacNotifier, IWarmable, IDisposable
{
    private readonly IMacNotifier _primary;
    private readonly IMacNotifier _fallback;

    public FallbackNotifier(IMacNotifier primary, IMacNotifier fallback)
    { _primary = primary; _fallback = fallback; }

    public void Warm() => (_primary as IWarmable)?.Warm();

    public void Dispose()
    {
        (_primary as IDisposable)?.Dispose();
        (_fallback as IDisposable)?.Dispose();
    }

    public async Task<bool> PostAsync(
        string title, string subtitle, string body, byte[]? iconPng, string? replaceId, CancellationToken ct)
    {
        try
        {
            if (await _primary.PostAsync(title, subtitle, body, iconPng, replaceId, ct)) return true;
        }
        catch (OperationCanceledException) { throw; }
        catch { /* fall through to the plain notification */ }
        // A false from the primary includes the states where it is still preparing, undecided or
        // denied.
        return await _fallback.PostAsync(title, subtitle, body, iconPng, replaceId, ct);
    }
}
