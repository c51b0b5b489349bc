using System.Collections.Concurrent;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>
/// Installed-app catalog for the phone launcher. macOS: .app bundles under the /Applications roots,
/// searched one level deeper inside plain folders. Linux: freedesktop .desktop launchers first, then any
/// .app bundles from Roots. One entry per id, sorted by name.
///
/// Security boundary: the id is a hash of a server-known path, opening requires the apps widget on the
/// allowed layout (checked on every open), and execution is delegated to macOS `open` or gio/kioclient.
/// </summary>
public sealed class AppCatalog(ConfigStore config, ILogger<AppCatalog> log)
{
    /// <summary>The widget type whose presence on the allowed layout unlocks AppCatalog.Open.</summary>
    public const string WidgetType = "apps";
    private const long RescanMs = 5 * 60 * 1000;               // 5 min background refresh window
    private readonly Lock _lock = new();
    /// <summary>How long a failed icon conversion stays cached before it is retried.</summary>
    internal long FailureRetryMs { get; init; } = 10_000;
    /// <summary>Test seam for icon conversion; production uses MakeIcon.</summary>
    internal Func<AppEntry, byte[]?> Converter { get; init; } = MakeIcon;
    /// <summary>macOS application roots; empty on other systems.</summary>
    internal IReadOnlyList<string> Roots { get; init; } =
        OperatingSystem.IsMacOS()
            ? [
                "/Applications",
                "/System/Applications",
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Applications"),
            ]
            : [];
    public static bool Supported => OperatingSystem.IsMacOS() || OperatingSystem.IsLinux();

    /// <summary>Installed-app catalog, name-sorted; scanned lazily and refreshed in the background when stale.</summary>
    private IReadOnlyList<AppEntry> _apps = [];
    /// <summary>id → entry pool. Read by Open, so launching works without re-scanning the disk.</summary>
    private Dictionary<string, AppEntry> _byId = new();
    /// <summary>
    /// Starts far below any tick count, so the first staleness check in List cannot overflow and
    /// reads as stale. The negative value also marks "never scanned" for the cold check.
    /// </summary>
    private long _scannedAt = long.MinValue / 2;
    private int _scanning;                                     // CAS-gated background refresh slot

    private readonly ConcurrentDictionary<string, IconEntry> _icons = new();
    private readonly ConcurrentDictionary<string, SemaphoreSlim> _iconGates = new();
    private readonly SemaphoreSlim _iconSlots = new(2);
    /// <summary>Linux desktop-launcher icon names keyed by catalog id.</summary>
    private Dictionary<string, string> _linuxIcons = new();
    private int _warming;                                      // CAS-gated icon warmup
    internal IEnumerable<string>? LinuxDirs { get; init; }     // null = UnixProc.DesktopDirs()
    internal bool WarmIcons { get; init; } = true;             // icon warmup after a scan; tests disable it

    /// <summary>An "All apps" ("apps") widget anywhere in the allowed layout unlocks Open.</summary>
    public bool OpenAllowed() => config.Get().Widgets(true).Any(w => w.Type == WidgetType);

    public IReadOnlyList<AppEntry> List() {
        bool cold;
        // Cold only before the first scan. A scan that finds nothing still sets _scannedAt, so an
        // empty catalog is refreshed in the background instead of rescanned inline on every call.
        using (_lock.EnterScope()) cold = _byId.Count == 0 && _scannedAt < 0;
        if (cold) { Rescan(); return _apps; }                  // cold start pays for one scan
        // The CAS admits one background refresh at a time. The slot is released in finally, even
        // when Rescan throws.
        if (Environment.TickCount64 - Volatile.Read(ref _scannedAt) > RescanMs
            && Interlocked.CompareExchange(ref _scanning, 1, 0) == 0)
            Task.Run(() => { try { Rescan(); } finally { Volatile.Write(ref _scanning, 0); } });
        return _apps;                                          // list requests never scan inline
    }

    /// <summary>Catalog entry by id, or null.</summary>
    public AppEntry? Find(string? id) {
        if (string.IsNullOrEmpty(id)) return null;
        // May pay for the cold scan, so an id can be found before any list request.
        List();                                                // ensure lazy-load has populated _byId
        using (_lock.EnterScope()) return _byId.GetValueOrDefault(id);
    }

    internal void Rescan() {
        var byId   = new Dictionary<string, AppEntry>(StringComparer.Ordinal);
        var linux  = new Dictionary<string, string>(StringComparer.Ordinal);
        // Linux launchers come first and bring their own icons.
        if (OperatingSystem.IsLinux() || LinuxDirs != null)
            foreach (var l in ReadLaunchers(LinuxDirs ?? LinuxRoots(),
                         Environment.GetEnvironmentVariable("XDG_CURRENT_DESKTOP"), Language())) {
                var id = IdOf(l.Path);
                // First entry per id wins. Ids are path hashes, so a collision here means the same
                // path was found twice.
                if (!byId.TryAdd(id, new AppEntry(id, l.Name, l.Path))) continue;
                // A launcher without an Icon stores null here, and LinuxIcon then produces no icon
                // for it.
                linux[id] = l.Icon!;
            }
        foreach (var root in Roots)
            foreach (var path in Bundles(root)) {
                var id = IdOf(path);
                byId.TryAdd(id, new AppEntry(id, Path.GetFileNameWithoutExtension(path), path));
            }
        // Case-insensitive ordering by display name. Names that differ only in case keep their
        // insertion order.
        var apps = byId.Values.OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase).ToList();
        // All three maps swap together under the lock, so Find and IconAsync never pair ids from
        // one scan with icons or entries from another.
        using (_lock.EnterScope()) { _apps = apps; _byId = byId; _linuxIcons = linux; _scannedAt = Environment.TickCount64; }
        // A scan that finishes while a warmup is running does not start a second one; that scan's
        // list is not warmed.
        if (Supported && WarmIcons && Interlocked.CompareExchange(ref _warming, 1, 0) == 0)
            _ = Task.Run(async () => { try { await WarmIconsAsync(apps); } finally { Volatile.Write(ref _warming, 0); } });
    }

    private async Task WarmIconsAsync(IReadOnlyList<AppEntry> apps) {
        foreach (var a in apps) {
            if (TryCached(a.Id, out _)) continue;
            // A failing icon is skipped so the rest of the list still warms; its failure stays
            // cached as null.
            try { await IconAsync(a.Id, CancellationToken.None); } catch { }
        }
    }

    private static IEnumerable<string> Bundles(string root) {
        if (!Directory.Exists(root)) yield break;
        List<string> top;
        // Directories that don't end in .app are searched one level deeper.
        try { top = [.. Directory.EnumerateDirectories(root)]; } catch { yield break; }
        foreach (var dir in top) {
            // Dot-named folders are skipped at both levels.
            if (Path.GetFileName(dir).StartsWith('.')) continue;   // hidden entries are skipped
            if (dir.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) { yield return dir; continue; }
            List<string> nested;                                   // individually guarded: one unreadable
            try { nested = [.. Directory.EnumerateDirectories(dir, "*.app").Where(d =>   // folder must not
                !Path.GetFileName(d).StartsWith('.'))]; } catch { continue; }   // cost the root's other bundles
            foreach (var app in nested) yield return app;
        }
    }

    /// <summary>Stable catalog key: the first 16 hex digits of the path's SHA-256.</summary>
    internal static string IdOf(string path) =>
        Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(path))
        )[..16];

    /// <summary>Opens an installed app. Null on success, else the reason. Refuses to act
    /// unless the kiosk's configuration actually offers the apps widget.</summary>
    public string? Open(string id, CancellationToken ct = default) {
        if (!Supported) return "Opening apps is supported on macOS and Linux only";
        // Checked on every call, so removing the widget from the layout blocks the next Open.
        if (!OpenAllowed()) return "Add an All apps widget to a page to open apps from the phone";
        var app = Find(id);
        if (app is null) return "Unknown app";
        if (OperatingSystem.IsLinux()) {   // the desktop environment does the activation
            // On Linux the entry path is a .desktop file; on macOS it is a bundle directory, hence
            // the different existence checks.
            if (!File.Exists(app.Path)) return $"{app.Name} is no longer installed";
            // gio is preferred, then kioclient, then kioclient5.
            var cmd = LinuxOpenCommand(app.Path, Sh.Which);
            if (cmd is null) return "Opening apps needs gio (GLib) or kioclient (KDE)";
            var lok = Launch(cmd, 10_000, ct);
            log.LogInformation("app {Name} opened from the phone: {Result}", app.Name, lok ? "ok" : "failed");
            return lok ? null : $"Could not open {app.Name}";
        }
        if (!Directory.Exists(app.Path)) return $"{app.Name} is no longer installed";
        var ok = Launch(["/usr/bin/open", app.Path], 10_000, ct);
        log.LogInformation("app {Name} opened from the phone: {Result}", app.Name, ok ? "ok" : "failed");
        return ok ? null : $"Could not open {app.Name}";
    }

    /// <summary>App icon as a small PNG, or null.</summary>
    public async Task<byte[]?> IconAsync(string id, CancellationToken ct) {
        if (!Supported) return null;
        var app = Find(id);
        if (app is null) return null;

        if (TryCached(id, out var png)) return png;
        // Per-id gate first, global slot second. A request waiting on an app that is already being
        // produced never holds one of the two conversion slots.
        var gate = _iconGates.GetOrAdd(id, _ => new SemaphoreSlim(1, 1));
        await gate.WaitAsync(ct);               // same app: at most one producer
        try {
            if (TryCached(id, out png)) return png;
            // At most two conversions run at once across all apps, because _iconSlots starts with
            // 2.
            await _iconSlots.WaitAsync(ct);     // converter work remains globally bounded
            try {
                byte[]? converted;
                Dictionary<string, string> icons;
                using (_lock.EnterScope()) icons = _linuxIcons;
                // The desktop icon lookup is used only with the production converter. A
                // substituted Converter is always called, even for launchers that name an icon.
                if (!icons.TryGetValue(id, out var icon) || Converter != (Func<AppEntry, byte[]?>)MakeIcon)
                    converted = Converter(app);
                else converted = LinuxIcon(icon);
                // Failures are cached as null too. For example, a failure at tick 1000 with the
                // default 10_000 ms retry is served as null until tick 11000.
                _icons[id] = new IconEntry(converted, Environment.TickCount64);
                return converted;
            } finally { _iconSlots.Release(); }
        } finally { gate.Release(); }
    }

    /// <summary>Fresh means either served output or a failed conversion inside the bounded cooldown.</summary>
    private bool TryCached(string id, out byte[]? png) {
        png = null;
        if (!_icons.TryGetValue(id, out var entry)) return false;
        // Only failed entries expire; a produced PNG is kept in memory for the life of the
        // catalog.
        if (entry.Png is null && Environment.TickCount64 - entry.At >= FailureRetryMs) return false;
        png = entry.Png;
        return true;
    }

    /// <summary>Render the app icon to a 96 px PNG: the bundle's .icns through sips, else a QuickLook
    /// thumbnail. Every tool call is bounded. Null when neither produced a file.</summary>
    private static byte[]? MakeIcon(AppEntry app) {
        var dir = Path.Combine(Path.GetTempPath(), "zenreno-app-icons");
        var key = IdOf(app.Path);
        // Unique sidecar names per call, so two producers for the same app never write the same
        // temp file.
        var tmp = Path.Combine(dir, $"{key}.{Guid.NewGuid():N}.tmp.png");
        var ql = Path.Combine(dir, $"ql-{key}-{Guid.NewGuid():N}");
        try {
            Directory.CreateDirectory(dir);
            var final = Path.Combine(dir, key + ".png");
            // The published PNG in the temp folder outlives this process and is reused without
            // converting again.
            if (File.Exists(final)) return File.ReadAllBytes(final);   // another request won the race
            var plist = Path.Combine(app.Path, "Contents", "Info.plist");
            var iconFile = File.Exists(plist)
                ? Run(3000, "/usr/bin/plutil", "-extract", "CFBundleIconFile", "raw", "-o", "-", plist)?.Trim()
                : null;
            if (!string.IsNullOrEmpty(iconFile)) {
                // CFBundleIconFile may omit the extension; "AppIcon" is looked up as
                // "AppIcon.icns".
                if (!iconFile.EndsWith(".icns", StringComparison.OrdinalIgnoreCase)) iconFile += ".icns";
                // GetFileName keeps the lookup inside Contents/Resources even when the plist value
                // carries directories.
                var icns = Path.Combine(app.Path, "Contents", "Resources", Path.GetFileName(iconFile));
                if (File.Exists(icns)
                    && Run(8000, "/usr/bin/sips", "-s", "format", "png", "--resampleWidth", "96", icns, "--out", tmp) != null
                    && File.Exists(tmp))
                    return Publish(tmp, final);
            }
            // QuickLook is the fallback for bundles without a usable .icns.
            Directory.CreateDirectory(ql);
            Run(10_000, "/usr/bin/qlmanage", "-t", "-s", "96", "-o", ql, app.Path);
            var thumb = Directory.EnumerateFiles(ql, "*.png").FirstOrDefault();
            if (thumb is not null) return Publish(thumb, final);
        } catch { } finally {
            // Per-request unique sidecars: a lost race cannot clobber another producer.
            try { File.Delete(tmp); } catch { }
            try { if (Directory.Exists(ql)) Directory.Delete(ql, true); } catch { }
        }
        return null;
    }

    /// <summary>Atomically publish a finished generation, then read the only returned bytes.</summary>
    private static byte[] Publish(string finished, string target) {
        // Overwrites any earlier final file, so the last finished conversion is the one on disk.
        File.Move(finished, target, true);
        return File.ReadAllBytes(target);
    }

    // Launch: WorkingDirectory is AppPaths.NeutralCwd so the child doesn't inherit the service's cwd.
    // Both output streams are drained in the background and the Process is disposed only once the
    // drains and this call are done; a launch that outlives the timeout or is cancelled is killed.
    internal static bool Launch(string[] command, int timeoutMs, CancellationToken ct = default) {
        Process? started = null;
        try {
            var psi = new ProcessStartInfo(command[0]) {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false, WorkingDirectory = AppPaths.NeutralCwd,
            };
            foreach (var arg in command[1..]) psi.ArgumentList.Add(arg);
            // A token cancelled before Start returns false without spawning anything.
            if (ct.IsCancellationRequested) return false;
            started = Process.Start(psi);
            if (started is null) return false;
            // After Start, the drains own disposal rather than the catch below.
            var p = started; started = null;
            var released = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            var drains = Task.WhenAll(Drain(p.StandardOutput.BaseStream), Drain(p.StandardError.BaseStream));
            // The Process is disposed only when both drains have finished and this call has
            // released it. Disposing earlier could pull it out from under WaitForExitAsync or the
            // ExitCode read.
            Task.WhenAll(drains, released.Task).ContinueWith(_ => p.Dispose(), TaskScheduler.Default);
            try {
                using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // One token covers both the caller's cancellation and the timeout. Either one ends
                // in a kill and a false result.
                linked.CancelAfter(timeoutMs);
                try {
                    p.WaitForExitAsync(linked.Token).GetAwaiter().GetResult();
                } catch (OperationCanceledException) {
                    try { p.Kill(); } catch { }
                    return false;
                }
                // A non-zero exit from open, gio or kioclient is reported as a failed launch.
                return p.ExitCode == 0;
            } finally {
                // Runs on every path after Start, including the timeout and kill path, so disposal
                // is always eventually unblocked.
                released.SetResult();
            }
        } catch {
            started?.Dispose();
            return false;
        }
    }

    /// <summary>Reads a stream to its end and discards the data; never faults.</summary>
    private static async Task Drain(Stream stream) {
        var buffer = new byte[4096];
        try {
            while (await stream.ReadAsync(buffer.AsMemory()) > 0) { }
        } catch { }
    }

    /// <summary>Runs a helper with the given arguments and returns its stdout. Null on timeout,
    /// a non-zero exit or any failure.</summary>
    private static string? Run(int timeoutMs, string exe, params string[] args) {
        try {
            var psi = new ProcessStartInfo(exe) {
                RedirectStandardOutput = true, RedirectStandardError = true,
                UseShellExecute = false,
            };
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi)!;
            var stdoutTask = p.StandardOutput.ReadToEndAsync();
            _ = p.StandardError.ReadToEndAsync();
            // Stdout and stderr are read concurrently, so a helper that fills a pipe cannot stall
            // before WaitForExit. On timeout the whole process tree is killed.
            if (!p.WaitForExit(timeoutMs)) { try { p.Kill(true); } catch { } return null; }
            return p.ExitCode == 0 ? stdoutTask.Result : null;
        } catch { return null; }
    }

    /// <summary>Every .desktop file under dirs, the first directory winning per desktop ID: a file there
    /// hides the one with the same ID below it. Runnables only.</summary>
    internal static List<Launcher> ReadLaunchers(IEnumerable<string> dirs, string? desktops, string language,
        Func<string, bool>? runnable = null) {
        // XDG_CURRENT_DESKTOP is colon-separated and ordered, e.g. "ubuntu:GNOME" gives ["ubuntu",
        // "GNOME"], and ShownOn checks in that order.
        var desktopNames = (desktops ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var result = new List<Launcher>();
        foreach (var dir in dirs) {
            List<string> files;
            // Files are sorted ordinally so the winner between same-ID files is the same on every
            // scan.
            try { files = Directory.Exists(dir) ? [.. Directory.EnumerateFiles(dir, "*.desktop", Walk).Order(StringComparer.Ordinal)] : []; }
            catch { continue; }
            foreach (var file in files) {
                // The desktop ID is the path relative to its directory with separators turned into
                // '-', e.g. "kde/foo.desktop" becomes "kde-foo.desktop". The ID is claimed before
                // parsing, so a hidden, filtered or unreadable file in an earlier directory still
                // hides a same-ID file in a later one.
                if (!seen.Add(Path.GetRelativePath(dir, file).Replace(Path.DirectorySeparatorChar, '-'))) continue;
                try { if (ReadLauncher(file, desktopNames, language, runnable) is { } l) result.Add(l); }
                catch { }
            }
        }
        return result;
    }

    /// <summary>localestring keys, most specific first; none for the POSIX "C" locale.</summary>
    internal static List<string> NameKeys(string language) {
        // Example: "de_DE.UTF-8@euro" gives de_DE@euro, de_DE, de@euro, de. The encoding is
        // dropped, and a null or empty language gives no keys.
        var plain = language ?? "";
        var at = plain.IndexOf('@');
        var modifier = at >= 0 ? plain[(at + 1)..] : "";
        var locale = (at >= 0 ? plain[..at] : plain).Split('.')[0];
        var us = locale.IndexOf('_');
        var code = us >= 0 ? locale[..us] : locale;
        var territory = us >= 0 ? locale[(us + 1)..] : "";
        var keys = new List<string>();
        if (code.Length == 0 || code is "C" or "POSIX") return keys;
        if (territory.Length > 0 && modifier.Length > 0) keys.Add($"{code}_{territory}@{modifier}");
        if (territory.Length > 0) keys.Add($"{code}_{territory}");
        if (modifier.Length > 0) keys.Add($"{code}@{modifier}");
        keys.Add(code);
        return keys;
    }

    /// <summary>A runnable application from a .desktop file: Type=Application, not NoDisplay/Hidden,
    /// surviving OnlyShowIn/NotShowIn and TryExec on the named desktops (fd.o). @param runnable
    /// Whether a TryExec program would run; the host's decides, so the reader stays pure.</summary>
    internal static Launcher? ReadLauncher(string file, IReadOnlyList<string> desktops, string language,
        Func<string, bool>? runnable = null) {
        // Files over 256 KiB are refused before any line is read.
        if (new FileInfo(file).Length > 256 * 1024) return null;            // launchers are a few hundred bytes
        var keys = NameKeys(language);
        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        string? name = null, icon = null, type = null, exec = null, onlyShowIn = null, notShowIn = null, tryExec = null;
        var hidden = false;
        var inEntry = false;
        var dbusActivatable = false;
        foreach (var raw in File.ReadLines(file)) {
            var line = raw.Trim();
            if (line.StartsWith('[')) {                                     // first group only: actions carry their own Exec
                // Leaving [Desktop Entry] ends the read. Groups before it are skipped because
                // inEntry stays false.
                if (inEntry) break;
                inEntry = line == "[Desktop Entry]";
                continue;
            }
            if (!inEntry || line.Length == 0 || line[0] == '#') continue;
            var split = line.IndexOf('=');
            if (split <= 0) continue;
            var entryKey = line[..split].TrimEnd();                         // spaces around = are legal
            var value = line[(split + 1)..].TrimStart();
            switch (entryKey) {
            // ??= keeps the first occurrence of each key. Later duplicates in the same group are
            // ignored.
            case "Name": name ??= Unescape(value); break;                   // untranslated last resort
            case "Icon": icon ??= Unescape(value); break;
            case "Type": type ??= value; break;
            case "Exec": exec ??= value; break;
            case "OnlyShowIn": onlyShowIn ??= value; break;
            case "NotShowIn": notShowIn ??= value; break;
            case "TryExec": tryExec ??= Unescape(value); break;
            // Either key set to true hides the entry, and a later false cannot undo it.
            case "NoDisplay" or "Hidden": hidden |= value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
            case "DBusActivatable": dbusActivatable = value.Equals("true", StringComparison.OrdinalIgnoreCase); break;
            default:
                if (entryKey.StartsWith("Name[", StringComparison.Ordinal) && entryKey.EndsWith(']'))
                    names.TryAdd(entryKey[5..^1], Unescape(value));         // first occurrence wins within a file
                break;
            }
        }
        if (hidden || type != "Application") return null;
        // Without Exec, bus activation is the only way the desktop environment can start the app.
        if (exec is null && !(dbusActivatable && BusName(Path.GetFileNameWithoutExtension(file)))) return null;
        if (!ShownOn(desktops, onlyShowIn, notShowIn)) return null;
        if (!string.IsNullOrWhiteSpace(tryExec) && !(runnable ?? Runnable)(tryExec)) return null;
        // Blank translations are skipped, and the untranslated Name is used only when no key
        // matches.
        var display = keys.Select(k => names.GetValueOrDefault(k)).FirstOrDefault(n => !string.IsNullOrWhiteSpace(n)) ?? name;
        if (string.IsNullOrWhiteSpace(display)) return null;
        // Printable keeps the length, e.g. "A\tB" becomes "A B". A name made only of control
        // characters turns blank and is rejected.
        var title = Printable(display);
        return string.IsNullOrWhiteSpace(title) ? null : new Launcher(file, title, string.IsNullOrWhiteSpace(icon) ? null : icon);
    }

    /// <summary>Replaces every control character in a display name with a space.</summary>
    internal static string Printable(string name) =>
        string.Create(name.Length, name, (span, n) => { for (var i = 0; i < n.Length; i++) span[i] = char.IsControl(n[i]) ? ' ' : n[i]; });

    /// <summary>A D-Bus well-known bus name: elements of [A-Za-z0-9_-] joined by '.', at least two,
    /// none starting with a digit, at most 255 characters. An ASCII class, not \w.</summary>
    internal static bool BusName(string name) =>
        name.Length <= 255 && System.Text.RegularExpressions.Regex.IsMatch(
            name, @"\A[A-Za-z_-][A-Za-z0-9_-]*(\.[A-Za-z_-][A-Za-z0-9_-]*)+\z");

    /// <summary>The first desktop named in OnlyShowIn or NotShowIn decides, ordinally; with no match
    /// the entry is shown unless it has an OnlyShowIn list.</summary>
    internal static bool ShownOn(IReadOnlyList<string> desktops, string? onlyShowIn, string? notShowIn) {
        var only = SplitList(onlyShowIn);
        var not = SplitList(notShowIn);
        foreach (var token in desktops) {
            // The first desktop that appears in either list decides. With ["ubuntu", "GNOME"],
            // NotShowIn=ubuntu hides the entry even when OnlyShowIn contains GNOME.
            if (only.Contains(token, StringComparer.Ordinal)) return true;
            if (not.Contains(token, StringComparer.Ordinal)) return false;
        }
        // An OnlyShowIn key that is present but matches nothing, or has an empty value, hides the
        // entry. This includes the case where no desktop is named.
        return onlyShowIn is null;
    }

    internal static string[] SplitList(string? v) =>
        (v ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>Reverses the .desktop value escape syntax: only \s \n \t \r \\ survive; anything else keeps its backslash.</summary>
    internal static string Unescape(string value) {
        if (!value.Contains('\\')) return value;
        var sb = new StringBuilder(value.Length);
        for (var i = 0; i < value.Length; i++) {
            // A trailing lone backslash is kept as is.
            if (value[i] != '\\' || i + 1 == value.Length) { sb.Append(value[i]); continue; }
            var c = value[++i];
            sb.Append(c switch {
                's' => " ", 'n' => "\n", 't' => "\t", 'r' => "\r", '\\' => "\\",
                _ => @"\" + c,
            });
        }
        return sb.ToString();
    }

    /// <summary>Would the service start this TryExec program? Absolute paths must be executable, bare names
    /// are searched on PATH (fd.o TryExec). PATH is the service's own.</summary>
    internal static bool Runnable(string program) => Runnable(program, Environment.GetEnvironmentVariable("PATH"));

    internal static bool Runnable(string program, string? path) {
        if (OperatingSystem.IsWindows()) return true;                      // no exec bits to check on Windows
        if (Path.IsPathRooted(program)) return Executable(program);
        // Relative paths with a directory part are refused; only bare names are searched on PATH.
        if (program.Contains('/')) return false;                           // relative paths are rejected
        // With PATH unset, /bin and /usr/bin are searched. An empty PATH searches nothing, and
        // relative PATH entries are ignored.
        return (path ?? "/bin:/usr/bin").Split(':', StringSplitOptions.RemoveEmptyEntries)
            .Any(dir => Path.IsPathRooted(dir) && Executable(Path.Combine(dir, program)));
    }

    private static bool Executable(string file) {
        // Any of the three execute bits counts, whoever owns the file.
        try { return !OperatingSystem.IsWindows() && File.Exists(file)
            && (File.GetUnixFileMode(file) & (UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute)) != 0; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The directories searched for .desktop launchers.</summary>
    private static IEnumerable<string> LinuxRoots() =>
        UnixProc.DesktopDirs();

    private static byte[]? LinuxIcon(string? icon) => icon is null ? null : UnixProc.IconNamed(icon);

    /// <summary>(launcher, args…) that ask the desktop environment to start this launcher: gio (GLib),
    /// else kioclient or kioclient5 (KDE). Null when none is installed.</summary>
    internal static string[]? LinuxOpenCommand(string launcher, Func<string, string?> which) =>
        which("gio") is { } gio ? [gio, "launch", launcher]
            : which("kioclient") is { } kio ? [kio, "exec", launcher]
            : which("kioclient5") is { } kio5 ? [kio5, "exec", launcher]
            : null;

    /// <summary>Launchers are walked up to four levels deep, skipping inaccessible entries.</summary>
    private static readonly EnumerationOptions Walk = new() {
        RecurseSubdirectories = true, MaxRecursionDepth = 4, IgnoreInaccessible = true, AttributesToSkip = FileAttributes.None,
    };

    /// <summary>The session language: LC_ALL, LC_MESSAGES, LANG, then the current UI culture.</summary>
    private static string Language() =>
        Environment.GetEnvironmentVariable("LC_ALL") is { Length: > 0 } all ? all
            : Environment.GetEnvironmentVariable("LC_MESSAGES") is { Length: > 0 } messages ? messages
            : Environment.GetEnvironmentVariable("LANG") ?? System.Globalization.CultureInfo.CurrentUICulture.Name.Replace('-', '_');

    // A desktop launcher read from a .desktop file.
    internal sealed record Launcher(string Path, string Name, string? Icon);

    /// <summary>Cached icon bytes (null for a failed conversion) and when they were produced.</summary>
    private sealed record IconEntry(byte[]? Png, long At);
}
