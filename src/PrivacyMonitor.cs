using System.Diagnostics;

namespace ZenreNo.Agent;

public sealed record PrivacySnapshot(bool? Mic, bool? Camera, IReadOnlyList<string> MicApps, IReadOnlyList<string> CameraApps);

/// In-process microphone / camera usage, with the owning app where the
/// platform allows. Linux reads /proc; macOS has its own probe.
/// Polled every two seconds.
public sealed class PrivacyMonitor : BackgroundService
{
    private ILogger<PrivacyMonitor> _log;
    private ConfigStore? _config;

    public PrivacySnapshot? Snapshot() => _snap;

    public PrivacyMonitor(ILogger<PrivacyMonitor> log, ConfigStore? config = null)
    {
        _log = log;
        _config = config;
    }

    /// <summary>
    /// Volatile so callers of Snapshot on other threads see the latest reference; each poll builds
    /// a new record rather than changing the old one.
    /// </summary>
    private volatile PrivacySnapshot? _snap;

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        string? lastLog = null;
        while (!ct.IsCancellationRequested) {
            try {
                // With no config store, both devices are watched.
                var (mic, camera) = _config is null ? (true, true) : Wanted(_config.Get());
                if (!mic && !camera) {
                    _snap = null;
                    // Clearing this means that when watching resumes, its first state is not
                    // logged.
                    lastLog = null;
                    await Task.Delay(2000, ct);
                    continue;
                }
                var (micApps, camApps) = Read(mic, camera);
                _snap = new PrivacySnapshot(micApps.Count > 0, camApps.Count > 0, micApps, camApps);
                var state = "mic: " + (micApps.Count > 0 ? string.Join(", ", micApps) : "off")
                          + ", camera: " + (camApps.Count > 0 ? string.Join(", ", camApps) : "off");
                if (state != lastLog)
                {
                    // The first state seen is only recorded; only later changes are logged.
                    if (lastLog is not null) _log.LogInformation("{State}", state);
                    lastLog = state;
                }
            } catch (Exception e) {
                // A failed poll is logged at debug level and the loop carries on with the next
                // poll.
                _log.LogDebug("privacy: {Msg}", e.Message);
            }
            await Task.Delay(2000, ct);
        }
    }

    /// What the reading itself costs, judged from the device's own widgets
    /// and rules rather than guessed. Camera scans every pid's fd table, the
    /// expensive one, so whoever wants it alone answers without it.
    internal static (bool Mic, bool Camera) Wanted(AgentConfig cfg)
    {
        var mic = false;
        var cam = false;
        foreach (var w in cfg.Widgets(true)) {
            if (w.Type is not ("onair" or "meeting-status")) continue;
            var s = w.Str("source");
            // A missing or empty source counts as "both".
            var src = s is { Length: > 0 } ? s : "both";
            mic |= src is "both" or "mic";
            cam |= src is "both" or "camera";
        }
        foreach (var r in cfg.Rules) {
            if (!r.Enabled) continue;
            mic |= r.When == "mic-in-use";
            cam |= r.When == "camera-in-use";
        }
        return (mic, cam);
    }

    private static (List<string> Mic, List<string> Camera) Read(bool wantMic, bool wantCamera)
    {
        // Only off macOS are the wanted flags honoured; the macOS probe always reports both
        // devices.
        if (!OperatingSystem.IsMacOS())
            return (wantMic ? LinuxMic() : [], wantCamera ? LinuxCamera() : []);
        return MacPrivacyProbe.Read();
    }

    /// The process behind a device session, for naming what holds the mic.
    /// A usable display name wins; otherwise the pid is resolved.
    internal static string SessionName(int pid, string? displayName)
    {
        // Display names starting with '@' are passed over in favour of the pid.
        if (!string.IsNullOrWhiteSpace(displayName) && !displayName.StartsWith('@'))
            return displayName.Trim();
        // Pid 0 maps to "Windows"; an unresolvable pid gives "an app".
        return pid == 0 ? "Windows" : ProcessName(pid) ?? "an app";
    }

    /// <summary>
    /// Blank names are dropped, and case-insensitive duplicates keep their first spelling.
    /// </summary>
    internal static List<string> Distinct(IEnumerable<string> apps) =>
        apps.Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    /// Plain name with the .exe dressed off, so it reads as a label.
    internal static string? ProcessName(int pid)
    {
        try { using var p = Process.GetProcessById(pid); return p.ProcessName; }
        catch { return null; }
    }

    /// Mic via /proc/asound: an open PCM capture stream means someone is using
    /// the microphone, and `owner_pid` names whoever opened it. The pid is
    /// resolved through /proc/<pid>/comm to the program's real name.
    private static List<string> LinuxMic()
    {
        var names = new List<string>();
        if (!Directory.Exists("/proc/asound")) return names;
        foreach (var p in Directory.EnumerateFiles("/proc/asound", "status", SearchOption.AllDirectories)) {
            // Keeps only substream status files under a capture PCM directory, such as
            // pcm0c/sub0/status.
            if (!p.Contains("c/sub")) continue;
            var status = Sh.ReadFile(p);
            if (status is null || !status.Contains("state: RUNNING")) continue;
            // The owner_pid line is split on ':', so "owner_pid : 1234" yields "1234".
            var owner = status.Split('\n')
                              .FirstOrDefault(l => l.StartsWith("owner_pid"))?
                              .Split(':').LastOrDefault()?.Trim();
            // Falls back to "microphone" when there is no owner line or comm is empty or
            // unreadable.
            names.Add(owner is not null ? Sh.ReadFile($"/proc/{owner}/comm")?.Trim() is { Length: > 0 } n ? n : "microphone" : "microphone");
        }
        return names.Distinct().ToList();
    }

    /// Camera via /proc/<pid>/fd: every process holding /dev/video* open is
    /// using it.
    private static List<string> LinuxCamera()
    {
        var names = new List<string>();
        // With no /dev/video* nodes, the whole /proc scan is skipped.
        if (!Directory.EnumerateFiles("/dev", "video*").Any()) return names;
        foreach (var dir in Directory.EnumerateDirectories("/proc"))
        {
            var pid = Path.GetFileName(dir);
            // Only numeric directories are pids, and fd tables that can't be listed are skipped.
            if (!pid.All(char.IsDigit) || !Sh.CanList(Path.Combine(dir, "fd"))) continue;
            try {
                foreach (var fd in Directory.EnumerateFiles(Path.Combine(dir, "fd"))) {
                    // Resolving fd → name means following the symlink the kernel
                    // built for the fd.
                    if (new FileInfo(fd).LinkTarget?.StartsWith("/dev/video") == true) {
                        // Uses the pid when comm can't be read; the break counts each process
                        // once.
                        names.Add(Sh.ReadFile(Path.Combine(dir, "comm"))?.Trim() ?? pid);
                        break;
                    }
                }
            } catch { /* process gone mid-scan */ }
        }
        return names.Distinct().ToList();
    }
}
