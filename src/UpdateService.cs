/*
 * Checks the configured GitHub repository's latest release on a timer and applies it in two parts.
 * The phone APK goes over adb to each USB phone the settings use. The agent either gets a zip
 * moved file by file over the install folder or, inside a macOS bundle, a bundle copied out of a
 * disk image, signature-checked and swapped in. Every check and apply path shares one semaphore
 * and the cached release, state text and error string that Status reports. Downloads are matched
 * against the release's SHA256SUMS listing and fall back from the browser URL to the API URL and a
 * gh token. After an agent update the service flags a restart and stops the host.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>Updates from GitHub releases: the desktop agent (zip applied in place, or the macOS
/// bundle swapped from the release disk image, followed by a restart) and the phone app on the
/// connected phones.</summary>
public sealed partial class UpdateService(ConfigStore cfg, AdbReverse adb, IHostApplicationLifetime life, ILogger<UpdateService> log) : BackgroundService
{
    /// <summary>True when the agent runs as a single-file build (no assembly location).</summary>
    internal static bool SingleFile =>
        string.IsNullOrEmpty(typeof(UpdateService).Assembly.Location);

    /// <summary>
    /// Init-only so a caller can point downloads elsewhere; DownloadAsync caches here and
    /// UpdateAgentAsync extracts here, while the weekly cleanup at start reads the static Downloads
    /// path.
    /// </summary>
    internal string DownloadsDir { get; init; } = Downloads;

    /// <summary>Whether the running program was launched from <see cref="InstallDir"/>; a copy
    /// run from anywhere else must not update itself.</summary>
    public static bool RunningInstalled => SameFolder(AppContext.BaseDirectory, InstallDir);

    /// <summary>The ZenreNo.app folder when the agent runs inside a macOS bundle, else null.
    /// Pure, so the tests pass strings.</summary>
    internal static string? BundleDir(string baseDirectory)
    {
        // Resolved follows symlinks and drops a trailing slash, so ".../X.app/Contents/MacOS/"
        // still ends with the suffix checked next.
        var macos = Resolved(baseDirectory);                    // .../ZenreNo.app/Contents/MacOS
        // Ordinal, case-sensitive match on forward slashes: only the exact Contents/MacOS layout
        // counts, and a Windows path never matches, so null comes back there.
        if (!macos.EndsWith("/Contents/MacOS", StringComparison.Ordinal)) return null;
        // Two GetDirectoryName calls climb out of MacOS and then Contents, e.g.
        // "/Applications/X.app/Contents/MacOS" becomes "/Applications/X.app".
        var bundle = Path.GetDirectoryName(Path.GetDirectoryName(macos));   // .../ZenreNo.app
        // The outer folder must end in ".app" in any case, so "/opt/x/Contents/MacOS" gives null
        // even though the suffix matched.
        return bundle is not null && bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? bundle : null;
    }

    /// <summary>
    /// Evaluated on every read; the macOS test comes first, so BundleDir and its realpath call
    /// never run on other systems.
    /// </summary>
    public static bool RunningInBundle =>
        OperatingSystem.IsMacOS() && BundleDir(AppContext.BaseDirectory) is not null;

    /// <summary>The agent can update itself (zip over the install dir, or the bundle swap).</summary>
    public static bool CanUpdateAgent => RunningInstalled || RunningInBundle;

    /// <summary>Same directory, compared with symlinks resolved (case-insensitively on
    /// Windows).</summary>
    internal static bool SameFolder(string a, string b) =>
        string.Equals(Resolved(a), Resolved(b), OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    /// <summary>Resolve symlinks so /var/folders/... and /private/var/folders/... agree.
    /// Falls back to the plain normalised path where the libc entry point is unavailable or
    /// the path cannot be resolved.</summary>
    private static string Resolved(string folder)
    {
        // GetFullPath makes a relative folder absolute, and trimming separators makes "C:\a\" and
        // "C:\a" compare equal.
        var full = Path.GetFullPath(folder).TrimEnd('\\', '/');
        // Windows gets no link resolution; SameFolder compares case-insensitively there instead.
        if (OperatingSystem.IsWindows()) return full;
        IntPtr p;
        // Passing IntPtr.Zero makes libc allocate the result; only the load and entry-point
        // failures are caught, so a platform where "libc" cannot be bound falls back to the plain
        // path.
        try { p = realpath(full, IntPtr.Zero); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        { return full; }
        // A null pointer means realpath failed, for example on a folder that does not exist, so
        // the normalised path is compared as it stands.
        if (p == IntPtr.Zero) return full;
        // The finally frees the libc buffer after its text has been copied into a managed string,
        // on every path including a null conversion.
        try { return (Marshal.PtrToStringUTF8(p) ?? full).TrimEnd('/'); }
        finally { free(p); }
    }

    /// <summary>realpath(3) / free(3) with resolved=NULL, which libc allocates and the
    /// caller frees.</summary>
    [DllImport("libc")]
    private static extern IntPtr realpath(string path, IntPtr resolved);

    /// <summary>
    /// Pairs with realpath: the buffer it allocated is handed back to the same libc.
    /// </summary>
    [DllImport("libc")]
    private static extern void free(IntPtr ptr);

    /// <summary>
    /// The zip update writes every extracted file under this folder, and RunningInstalled compares
    /// the launch folder against it.
    /// </summary>
    private static readonly string InstallDir = AppPaths.InstallDir;
    /// <summary>
    /// The zip package must carry this file at its root, and on Unix it is the one given execute
    /// permission after the move.
    /// </summary>
    private static readonly string ExeName = OperatingSystem.IsWindows()
        ? "ZenreNoAgent.exe" : "ZenreNoAgent";
    /// <summary>
    /// The default for DownloadsDir and the folder CleanupOldFiles prunes of entries older than a
    /// week.
    /// </summary>
    private static readonly string Downloads = Path.Combine(AppPaths.LocalDir, "updates");

    /// <summary>
    /// A request that exceeds the timeout ends in a TaskCanceledException, which Transient counts
    /// as retryable while the caller's token is not cancelled.
    /// </summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(5) };
    /// <summary>The HTTP seam: GitHub's API and downloads go through this handler (tests).</summary>
    internal HttpMessageHandler Handler { init => _http = new HttpClient(value) { Timeout = TimeSpan.FromMinutes(5) }; }
    /// <summary>
    /// One permit: CheckAsync waits for it, while ApplyAsync and InstallAppAsync take it with a
    /// zero timeout and return when it is held, so a check and an install never overlap.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Null until the first successful check; a failed check leaves the previous release in place.
    /// </summary>
    private Release? _latest;
    /// <summary>
    /// Unix milliseconds of the last successful check, reported through Status.
    /// </summary>
    private long? _lastCheck;
    /// <summary>
    /// Free text shown in Status; "restarting" is final, since ApplyAsync returns early on it and
    /// its finally does not reset it.
    /// </summary>
    private string _state = "idle";
    /// <summary>
    /// Cleared by a successful check and by an apply round that tried something with no failure and
    /// no pending phone retry; ExecuteAsync reads its prefix to pick the re-check interval.
    /// </summary>
    private string? _error;
    /// <summary>Phones whose update must be tried again because it was not confirmed.</summary>
    private volatile string[] _phoneRetry = [];
    /// <summary>What <see cref="_phoneRetry"/> was recorded against: a new release resets it.</summary>
    private volatile string? _phoneRetryFor;
    /// <summary>The phone-app version confirmed on the phones, or null when none has been
    /// confirmed since this process started.</summary>
    public static volatile string? AppVersion;
    /// <summary>
    /// Keys are "version|serial|reason"; the byte value is unused and entries are only ever added.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _skipLogged = new();
    /// <summary>The staging folder for the new bundle and the parking folder for the displaced
    /// one, next to the installed app. Both start with a dot so they are not shown as
    /// applications.</summary>
    private const string BundleStaging = ".ZenreNo-update.app";
    /// <summary>
    /// SwapBundle parks the installed bundle here; CleanupBundleLeftovers removes both this and the
    /// staging folder at the next start.
    /// </summary>
    private const string BundleOld = ".ZenreNo-old.app";
    /// <summary>The version the bundle update last failed on, so the automatic update does not
    /// repeat a failure that is not a network hiccup against the same release.</summary>
    private volatile string? _bundleFailedVersion;
    /// <summary>Asset API URLs by browser download URL, for the download fallback.</summary>
    private readonly Dictionary<string, string> _apiUrls = [];

    /// <summary>Whether a retry for the latest release is still pending on a phone in use.</summary>
    private bool PhoneRetryPending
    {
        // True only when the retry list was recorded for the release now cached and at least one
        // listed serial is still a phone the settings use over USB; a newer release or a phone
        // switched off in settings makes it false.
        get
        {
            var latest = _latest?.Version;
            return latest is not null && _phoneRetryFor == latest
                && _phoneRetry.Any(cfg.Get().UsesUsbDevice);
        }
    }

    /// <summary>
    /// AgentUpdate needs a newer release that carries the asset this install form uses, the disk
    /// image in a bundle and the zip otherwise. AppUpdate needs an APK and either an older
    /// confirmed phone version or a pending retry; with AppVersion null and no retry nothing is
    /// offered. Example: latest "1.4.0" and AppVersion "1.3.2" make Newer true, so AppUpdate is
    /// true when the APK exists.
    /// </summary>
    public UpdateStatus Status(bool includeAndroid = true)
    {
        var latest = _latest?.Version;
        // Passing false hides both the phone version and the phone update, not only the version.
        var app = includeAndroid ? AppVersion : null;
        return new UpdateStatus(AppPaths.Version, app, latest, _latest?.Url,
            latest is not null && Newer(latest, AppPaths.Version)
                && (RunningInBundle ? _latest!.AgentDmg : _latest!.AgentZip) is not null,
            includeAndroid && latest is not null && _latest!.Apk is not null
                && (app is not null && Newer(latest, app) || PhoneRetryPending),
            _lastCheck, _state, _error);
    }

    /// <summary>
    /// Runs until the host's token is cancelled; the cancelled Task.Delay throws and ends the loop.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        // GitHub's API answers 403 to requests without a User-Agent.
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("ZenreNo/" + AppPaths.Version);
        // Applies to every request; DownloadToAsync replaces it per request when it fetches raw
        // bytes through an API URL.
        _http.DefaultRequestHeaders.Accept.ParseAdd("application/vnd.github+json");
        // Runs before the first check, when the files renamed aside by the last zip update belong
        // to a process that has already exited.
        CleanupOldFiles();
        // BundleDir cannot be null here because RunningInBundle has just found it.
        if (RunningInBundle) CleanupBundleLeftovers(BundleDir(AppContext.BaseDirectory)!);
        // Only an installed single-file build drops the framework-dependent files; any other build
        // leaves them.
        if (RunningInstalled) RemoveFrameworkDependentLeftovers(InstallDir, SingleFile);
        // Let the agent settle before the first GitHub call, then re-check every six hours
        // (fifteen minutes after a failed check).
        await Task.Delay(TimeSpan.FromSeconds(20), ct);
        // MinValue makes the first pass check right after the initial delay.
        var nextCheck = DateTime.MinValue;
        while (!ct.IsCancellationRequested)
        {
            if (DateTime.UtcNow >= nextCheck)
            {
                await CheckAsync(ct);
                // CheckCoreAsync prefixes its failures with "Update check failed", so a failed
                // check is repeated after 15 minutes; success, or an error left by an apply, waits
                // six hours.
                nextCheck = DateTime.UtcNow + (_error?.StartsWith("Update check failed") == true
                    ? TimeSpan.FromMinutes(15) : TimeSpan.FromHours(6));
            }
            // The settings are read on every pass, so switching automatic updates on or off takes
            // effect within a minute; ApplyAsync returns at once when nothing is newer.
            if (cfg.Get().Updates.Auto) await ApplyAsync(ct, automatic: true);
            await Task.Delay(TimeSpan.FromMinutes(1), ct);
        }
    }

    /// <summary>
    /// Waits rather than tries for the gate, so a manual check queues behind a running install
    /// instead of being dropped.
    /// </summary>
    public async Task CheckAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try { await CheckCoreAsync(ct); }
        finally { _gate.Release(); }
    }

    /// <summary>
    /// The caller must hold the gate; InstallAppAsync calls this directly because it already holds
    /// it, and taking the one-permit semaphore again would block forever.
    /// </summary>
    private async Task CheckCoreAsync(CancellationToken ct)
    {
        _state = "checking";
        try
        {
            var repo = cfg.Get().Updates.Repo;
            // ApiStringAsync may retry with a gh token; non-JSON text or a missing "assets"
            // property throws and is turned into the error below.
            using var doc = JsonDocument.Parse(await ApiStringAsync(
                $"https://api.github.com/repos/{repo}/releases/latest", ct));
            var root = doc.RootElement;
            // Remember each asset's API URL so the download can fall back to it.
            foreach (var asset in root.GetProperty("assets").EnumerateArray())
            {
                // Only assets with both a browser URL and an API URL are recorded; entries from
                // earlier checks stay, keyed by browser URL.
                var dl = asset.GetProperty("browser_download_url").GetString();
                if (dl is not null && asset.TryGetProperty("url", out var u) &&
                    u.GetString() is { } api)
                    _apiUrls[dl] = api;
            }
            // Assigned only after the whole document parsed, so a malformed release leaves the
            // previous one in place.
            _latest = SelectAssets(root, AppPaths.Rid);
            _lastCheck = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            _error = null;
            _state = "idle";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // ExecuteAsync depends on this exact prefix to choose the shorter retry interval.
            _error = "Update check failed: " + ex.Message;
            _state = "idle";
        }
    }

    /// <summary>
    /// The phone app goes first because an agent update ends by stopping the host, so anything
    /// after it would race the shutdown.
    /// </summary>
    public async Task ApplyAsync(CancellationToken ct = default, bool automatic = false)
    {
        // Status is read before the gate is taken, so the common nothing-newer case returns
        // without touching the semaphore.
        var s = Status();
        if (!s.AppUpdate && !s.AgentUpdate) return;
        // A round skipped here because another operation holds the gate is simply tried again by
        // the next automatic pass.
        if (!await _gate.WaitAsync(0, ct)) return;       // a check or install is already running
        try
        {
            // After a successful agent update the process is stopping, so no further work starts.
            if (_state == "restarting") return;
            var attempted = false;
            var failed = false;
            // UpdatePhoneAsync returns a message when there was nothing it could update and throws
            // on real failures; both count as failed here.
            if (s.AppUpdate && adb.Connected)
            {
                attempted = true;
                try
                {
                    var phoneProblem = await UpdatePhoneAsync(ct);
                    if (phoneProblem is not null)
                    {
                        failed = true;
                        _error = phoneProblem;
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    // One failing phone path does not stop the agent update that follows in the
                    // same round.
                    failed = true;
                    _error = ex.Message;
                    log.LogWarning("phone update failed: {Msg}", ex.Message);
                }
            }
            else if (s.AppUpdate && !automatic && !PhoneRetryPending)
            {
                // Only a manual apply reports a missing phone, using adb's own USB problem text
                // when it has one; automatic rounds stay quiet, and a pending retry keeps its
                // earlier error.
                failed = true;
                _error = "The phone app was not updated. " + (adb.UsbProblem ??
                    "Connect the phone over USB with USB debugging on, then try again.");
                log.LogWarning("{Msg}", _error);
            }
            // A release whose bundle update already failed is not retried automatically.
            if (s.AgentUpdate && CanUpdateAgent
                && !(automatic && RunningInBundle
                    && _bundleFailedVersion is { } failedOn && failedOn == _latest?.Version))
            {
                // A copy run from outside the install folder is never updated; an automatic round
                // skips a bundle version that failed for a non-transient reason, while a manual
                // apply still tries it.
                attempted = true;
                if (RunningInBundle) await UpdateBundleAsync(ct);
                else await UpdateAgentAsync(ct);
            }
            // A phone still awaiting a retry keeps the error shown.
            if (attempted && !failed && !PhoneRetryPending) _error = null;
        }
        catch (Exception ex)
        {
            // Agent update failures land here; phone failures were already caught above and do not
            // reach this handler.
            _error = ex.Message;
            log.LogWarning("update failed: {Msg}", ex.Message);
        }
        finally
        {
            // "restarting" is kept so Status shows it and later ApplyAsync calls stop at the early
            // return.
            if (_state != "restarting") _state = "idle";
            _gate.Release();
        }
    }

    /// <summary>Install the published release's phone APK on the connected phones that do not
    /// have it.</summary>
    public async Task<string?> InstallAppAsync(CancellationToken ct = default)
    {
        // Targets are computed before taking the gate, so the "nothing missing" answer comes back
        // even while an update runs.
        var targets = adb.MissingApp.Where(cfg.Get().UsesUsbDevice).ToArray();
        if (targets.Length == 0) return "no connected phone is missing the app";
        if (!await _gate.WaitAsync(0, ct)) return "an update is already running";
        try
        {
            _state = "installing the phone app";
            // CheckCoreAsync runs directly because the gate is already held, and the state is set
            // again because the check leaves it "idle".
            if (_latest is null) { await CheckCoreAsync(ct); _state = "installing the phone app"; }
            // Also covers a check that failed and left _latest null.
            if (_latest?.Apk is null) return "could not find the phone app in the GitHub releases";
            // Same local file name as UpdatePhoneAsync uses, so a verified download by either is
            // reused by the other.
            var apk = await VerifiedDownloadAsync(_latest.Apk, "ZenreNo-" + _latest.Version + ".apk", ct);
            var adbExe = AdbReverse.FindAdb(cfg.Get().AdbPath)
                ?? throw new InvalidOperationException("adb not found");
            var failed = new List<string>();
            var attempted = false;
            foreach (var serial in targets)
            {
                try
                {
                    // Checked per phone because the settings can change while earlier phones' adb
                    // calls are running.
                    if (!cfg.Get().UsesUsbDevice(serial)) continue;
                    attempted = true;
                    // The install is aimed at the user on the screen with --user; when that user
                    // cannot be told the phone is reported rather than guessed at.
                    var user = await ForegroundUserAsync(adbExe, serial, ct);
                    if (user is null)
                    {
                        failed.Add($"installing on {serial} failed: " +
                            "adb did not say which Android user is on the screen");
                        continue;
                    }
                    // Only a definite "installed for this user" skips the phone; false or an
                    // undecided dump goes on to install.
                    if (AppInstalledFor(await InstalledDumpAsync(adbExe, serial, ct), user.Value) == true)
                    {
                        log.LogInformation("phone app is already installed on {Serial} for Android user {User}",
                            serial, user.Value);
                        continue;
                    }
                    // replace is false, so there is no -r and adb refuses rather than replaces a
                    // package that is already present.
                    var output = await InstallAsync(adbExe, serial, apk, false, user.Value, ct);
                    // adb prints "Success" after a completed install; otherwise the last output
                    // line is kept as the reason.
                    if (!output.Contains("Success"))
                    {
                        failed.Add($"installing on {serial} failed: " + (output.Trim().Split('\n').LastOrDefault() ?? ""));
                        continue;
                    }
                    log.LogInformation("phone app {Version} installed on {Serial}",
                        _latest.Version, serial);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    failed.Add($"installing on {serial} failed: {ex.Message}");
                }
            }
            // Null when at least one phone was tried without a failure; the "missing" message
            // again when every target was dropped by the per-phone settings check. Example: two
            // phones, one refusing, gives "installing on <serial> failed: <last line>".
            return failed.Count > 0 ? string.Join("; ", failed)
                : attempted ? null
                : "no connected phone is missing the app";
        }
        catch (Exception ex) { return ex.Message; }
        finally { _state = "idle"; _gate.Release(); }
    }

    /// <summary>
    /// Requires _latest with an APK, which ApplyAsync ensures through Status. Returns null or a
    /// message when no phone has the app, throws with a list of failed phones, and records the
    /// retry list either way.
    /// </summary>
    private async Task<string?> UpdatePhoneAsync(CancellationToken ct)
    {
        _state = "updating phone app";
        // True when the confirmed version is not older than the release; then only phones owed a
        // retry are targeted. Example: AppVersion "2.0.0" and latest "2.0.0" give true.
        var appCurrent = AppVersion is not null && !Newer(_latest!.Version, AppVersion);
        var apk = await VerifiedDownloadAsync(_latest!.Apk!, "ZenreNo-" + _latest.Version + ".apk", ct);
        var adbExe = AdbReverse.FindAdb(cfg.Get().AdbPath) ?? throw new InvalidOperationException("adb not found");
        // adb.Devices joins the bridged serials with ", ", so splitting on that separator gives
        // them back; an empty string gives no phones.
        var bridged = adb.Devices.Split(", ", StringSplitOptions.RemoveEmptyEntries);
        // A retry list recorded against an older release is ignored.
        var retry = _phoneRetryFor == _latest.Version ? _phoneRetry : [];
        var targets = PhoneTargets(bridged, appCurrent, retry);
        // A device that is seen but left out is logged once, rather than silently leaving the
        // phone on the previous version with nothing in the log saying why.
        foreach (var s in adb.AllDevices.Except(bridged).Where(
                     d => !cfg.Get().IgnoredDeviceSerials.Contains(d, StringComparer.Ordinal)))
            SkipOnce(s, "Settings › Phone connection › Phone to use names another phone");
        // Holds phones that gave a decisive answer or threw; phones skipped for an unknown user
        // are left out, so they return to the retry list below.
        var attempted = new HashSet<string>();
        var updated = 0;
        var withoutApp = new List<string>();
        var failed = new List<(string Serial, string Reason)>();
        foreach (var serial in targets)
        {
            if (!cfg.Get().UsesUsbDevice(serial)) continue;
            try
            {
                var user = await ForegroundUserAsync(adbExe, serial, ct);
                // dumpsys is skipped when the user is unknown, since its result would be ignored.
                var dump = user is null ? "" : await InstalledDumpAsync(adbExe, serial, ct);
                // The setting may have changed while the adb calls above were waiting.
                if (!cfg.Get().UsesUsbDevice(serial)) continue;
                // Null when either the user or the install state could not be told.
                var appInstalled = user is null ? null : AppInstalledFor(dump, user.Value);
                if (appInstalled is null)
                {
                    SkipOnce(serial, "adb did not say which Android user is on the screen "
                        + "or which app version it has; it is tried again later");
                    continue;
                }
                attempted.Add(serial);
                if (appInstalled == false)
                {
                    // A versionName in the dump but no install for this user means the app lives
                    // only in another user or profile.
                    if (AppInstalledOn(dump) == true)
                    {
                        withoutApp.Add(serial);
                        SkipOnce(serial, $"the ZenreNo app is installed only in another "
                            + $"Android user or profile, not for user {user}; it is left alone");
                        continue;
                    }
                    // An update never installs an app that is not there.
                    withoutApp.Add(serial);
                    SkipOnce(serial, "the ZenreNo app is not installed there, and an update "
                        + "never installs it (Settings › General › Install the phone app does)");
                    continue;
                }
                // A phone already at or past the release counts as updated, so AppVersion is
                // confirmed below without reinstalling.
                if (AppCurrentOn(dump, _latest.Version))
                {
                    updated++;
                    log.LogInformation("phone app on {Serial} is already {Version}", serial, _latest.Version);
                    continue;
                }
                // -r replaces the installed package for the user on the screen; user is known here
                // because an unknown user was skipped above.
                var output = await InstallAsync(adbExe, serial, apk,
                    replace: true, user: user!.Value, ct);
                if (!output.Contains("Success"))
                {
                    failed.Add((serial, output.Trim().Split('\n').LastOrDefault() ?? ""));
                    continue;
                }
                // Counted before the panel is opened, so a failure to open it never marks the
                // phone as failed.
                updated++;
                log.LogInformation("phone app on {Serial} updated to {Version}", serial, _latest.Version);
                try
                {
                    // Best effort: starts the panel activity so the phone shows the new version.
                    await Run(adbExe, ["-s", serial, "shell", "am", "start",
                        "-n", "net.zennotec.zenreno.deskpanel/.MainActivity"], ct);
                }
                catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
                {
                    log.LogInformation("{Serial}: could not open the panel after the update ({Msg})", serial, ex.Message);
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // One phone down must not hide — or block — the others.
                attempted.Add(serial);
                // Recorded as attempted so the failure, not an unknown state, puts it back on the
                // retry list.
                failed.Add((serial, ex.Message));
            }
        }
        // Example: retry [], targets [A, B], A updated and B skipped for an unknown user gives
        // attempted [A], so the new list is [B]; a later round that updates B gives [].
        _phoneRetry = NextPhoneRetry(retry, [.. attempted],
            [.. failed.Select(f => f.Serial), .. targets.Except(attempted)]);
        // Tagged with this release so a newer release discards the list.
        _phoneRetryFor = _latest.Version;
        // Thrown after the retry list is stored, so failed phones are tried again by the next
        // automatic round.
        if (failed.Count > 0) throw new InvalidOperationException($"phone update failed on " +
            string.Join("; ", failed.Select(f => f.Serial + ": " + f.Reason)));
        // Set even when other phones were skipped; the value is process-wide and static.
        if (updated > 0) AppVersion = _latest.Version;
        // The message appears only when no phone was updated and some lacked the app; ApplyAsync
        // treats it as a failure.
        return updated == 0 && withoutApp.Count > 0
            ? $"The phone app was not updated: {string.Join(", ", withoutApp)} "
            + $"{(withoutApp.Count == 1 ? "does" : "do")} not have it. "
            + "An update only replaces an installed app; Settings › General › "
            + "Install the phone app installs it."
            : null;
    }

    /// <summary>Record a device that exists but is left out of the phone update. Re-reported
    /// only when the release or the reason changes, so a phone that cannot be updated does not
    /// fill the log with the same line every minute.</summary>
    private void SkipOnce(string serial, string why)
    {
        // TryAdd returns false for a key already present, so only the first report per release,
        // phone and reason is logged.
        if (_skipLogged.TryAdd($"{_latest?.Version}|{serial}|{why}", 0))
            log.LogInformation("phone app on {Serial} not updated: {Why}", serial, why);
    }

    /// <summary>Download the new bundle, verify its signature and signer, and swap it in. A
    /// non-transient failure (bad signature, unwritable folder, corrupt package) is remembered
    /// per version so the automatic update does not repeat it.</summary>
    private async Task UpdateBundleAsync(CancellationToken ct)
    {
        // Network failures and cancellations leave the version unrecorded so the next minute
        // retries; anything else marks this release as failed for automatic rounds.
        try { await UpdateBundleCoreAsync(ct); }
        catch (Exception ex) when (ex is not OperationCanceledException && !Transient(ex, ct))
        {
            _bundleFailedVersion = _latest?.Version;
            throw;
        }
    }

    private async Task UpdateBundleCoreAsync(CancellationToken ct)
    {
        _state = "updating agent";
        // Not null because ApplyAsync only comes here when RunningInBundle is true.
        var app = BundleDir(AppContext.BaseDirectory)!;
        var parent = Path.GetDirectoryName(app)!;
        var staging = Path.Combine(parent, BundleStaging);
        // Clears what an aborted attempt left behind, since the disk-image copy writes into this
        // folder.
        if (Directory.Exists(staging)) Directory.Delete(staging, true);   // a previous aborted attempt
        // Fail before downloading a package into a folder the swap cannot write to.
        try { Directory.CreateDirectory(staging); Directory.Delete(staging); }
        catch (Exception e) when (
            e is UnauthorizedAccessException
            || e is IOException)
        {
            // The create-and-delete probe stands in for the swap, which needs to create and rename
            // folders in the parent; failing here avoids a large download that could never be
            // installed.
            throw new InvalidOperationException(parent + " is not writable, so ZenreNo.app "
                + "cannot update itself there; move it to ~/Applications or install the "
                + "new version by hand");
        }
        // requireSums is set, so a bundle release without a checksum listing is refused outright.
        var dmg = await VerifiedDownloadAsync(_latest!.AgentDmg!,
            $"ZenreNo-{_latest.Version}-{AppPaths.Rid}.dmg", ct, requireSums: true);
        try
        {
            await ExtractAppAsync(dmg, staging, ct);
            // Refuse anything that is not a properly signed bundle before the swap.
            var verify = new ProcessStartInfo("/usr/bin/codesign");
            // --deep also checks nested code and --strict applies the stricter format checks; any
            // non-zero exit refuses the bundle.
            foreach (var a in new[] { "--verify", "--deep", "--strict", staging }) verify.ArgumentList.Add(a);
            var v = await ToolProcess.RunAsync(verify, TimeSpan.FromMinutes(1), ct);
            if (v.ExitCode != 0) throw new InvalidOperationException(
                "the new ZenreNo.app's signature does not verify; the update was not installed: "
                + (v.Output + v.Error).Trim());
            // Same identity as the installed bundle: its designated requirement names the signer.
            var requirement = await DesignatedRequirementAsync(app, ct);
            // An ad-hoc requirement pins one exact code hash, which a new build never matches, so
            // the identity check is skipped with a warning instead of always failing.
            if (!CodeHashOnly(requirement))
            {
                var matches = new ProcessStartInfo("/usr/bin/codesign");
                // Checks the staged bundle against the running bundle's designated requirement, so
                // a bundle signed by another identity is refused.
                foreach (var a in new[] { "--verify", "-R=" + requirement, staging })
                    matches.ArgumentList.Add(a);
                var m = await ToolProcess.RunAsync(matches, TimeSpan.FromMinutes(1), ct);
                if (m.ExitCode != 0) throw new InvalidOperationException(
                    "the new ZenreNo.app is not signed by the same identity as the running "
                    + "one; the update was not installed: " + (m.Output + m.Error).Trim());
            }
            else log.LogWarning("the running ZenreNo.app is signed ad hoc (its requirement is only a "
                + "code hash), so the update's signing identity cannot be checked against it");
            // Recorded before the swap, while the path still names the running executable.
            AppRestart.Executable = Environment.ProcessPath;
            SwapBundle(app, staging);
        }
        catch
        {
            // Any failure before or during the swap removes the staged copy; a delete error is
            // swallowed so the original exception is what propagates.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
            throw;
        }
        log.LogInformation("agent updated to {Version}, restarting", _latest.Version);
        // State, restart flag, then host stop, in that order, so Status shows "restarting" before
        // the host begins shutting down.
        _state = "restarting";
        AppRestart.Requested = true;
        life.StopApplication();
    }

    /// <summary>The designated requirement the bundle at <paramref name="path"/> is signed
    /// with, read with codesign.</summary>
    internal static async Task<string> DesignatedRequirementAsync(string path, CancellationToken ct)
    {
        // "-d -r-" prints the requirements; both output streams are searched because the line may
        // appear on either.
        var info = new ProcessStartInfo("/usr/bin/codesign");
        foreach (var a in new[] { "-d", "-r-", path }) info.ArgumentList.Add(a);
        var r = await ToolProcess.RunAsync(info, TimeSpan.FromMinutes(1), ct);
        // A non-zero exit or output without a designated line throws, so the update stops rather
        // than skipping the signer check.
        string? requirement = r.ExitCode == 0 ? ParseDesignatedRequirement(r.Output + "\n" + r.Error) : null;
        return requirement ?? throw new InvalidOperationException(
            "could not read the running ZenreNo.app's signing requirement, so the update's "
            + "signer cannot be checked and it was not installed: " + (r.Output + r.Error).Trim());
    }

    internal static string? ParseDesignatedRequirement(string codesignOutput)
    {
        // Example: the line "designated => identifier \"x\" and anchor apple generic" returns
        // "identifier \"x\" and anchor apple generic"; the first such line wins.
        foreach (var line in codesignOutput.Split('\n'))
            if (line.StartsWith("designated => ", StringComparison.Ordinal))
                return line["designated => ".Length..].Trim();
        return null;
    }

    /// <summary>True when the requirement pins the code rather than a signing identity — what an
    /// ad-hoc build is signed with.</summary>
    internal static bool CodeHashOnly(string requirement)
    {
        // A blank requirement throws instead of counting as ad hoc, so it can never quietly skip
        // the identity check.
        if (string.IsNullOrWhiteSpace(requirement))
            throw new InvalidOperationException(
                "the running ZenreNo.app has an empty signing requirement, so the update's "
                + "signer cannot be checked and it was not installed");
        // Example: cdhash H"abc123" matches; a requirement with any other clause, such as an
        // identifier, does not.
        return Regex.IsMatch(requirement.Trim(), "^cdhash H\"[0-9a-fA-F]+\"$");
    }

    /// <summary>Copy ZenreNo.app out of a disk image with /usr/bin/ditto. The image is
    /// attached read-only at a temporary mount point and detached again on every path.</summary>
    internal static async Task ExtractAppAsync(string dmg, string destination, CancellationToken ct)
    {
        // A fresh folder per call, so concurrent or leftover mounts never collide.
        var mount = Path.Combine(Path.GetTempPath(), "zenreno-dmg-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(mount);
        try
        {
            var attach = new ProcessStartInfo("/usr/bin/hdiutil");
            // -nobrowse keeps the volume out of the Finder and -readonly prevents writes; the
            // image's own checksum check is skipped because the file was already matched against
            // the release listing.
            foreach (var a in new[] { "attach", dmg, "-nobrowse", "-readonly", "-noverify", "-mountpoint", mount })
                attach.ArgumentList.Add(a);
            var r = await ToolProcess.RunAsync(attach, TimeSpan.FromMinutes(2), ct);
            // Up to three more attempts, two seconds apart, and only while the output says the
            // resource is temporarily unavailable; any other failure stops at once.
            for (var retry = 0; retry < 3 && r.ExitCode != 0
                                && (r.Output + r.Error).Contains("temporarily unavailable", StringComparison.OrdinalIgnoreCase);
                 retry++)
            {
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
                r = await ToolProcess.RunAsync(attach, TimeSpan.FromMinutes(2), ct);
            }
            if (r.ExitCode != 0) throw new InvalidOperationException(
                "could not open the disk image: " + (r.Output + r.Error).Trim());
            try
            {
                // The image must hold the bundle at its root under this exact name.
                var source = Path.Combine(mount, "ZenreNo.app");
                if (!Directory.Exists(source))
                    throw new InvalidOperationException("the disk image has no ZenreNo.app");
                var copy = new ProcessStartInfo("/usr/bin/ditto");
                // ditto writes the bundle into destination, the staging folder the caller owns.
                foreach (var a in new[] { source, destination}) copy.ArgumentList.Add(a);
                var c = await ToolProcess.RunAsync(copy, TimeSpan.FromMinutes(2), ct);
                if (c.ExitCode != 0) throw new InvalidOperationException(
                    "could not copy ZenreNo.app out of the disk image: " + (c.Output + c.Error).Trim());
            }
            finally
            {
                // Best-effort on every path: a detach failure must not mask the outcome above.
                var detach = new ProcessStartInfo("/usr/bin/hdiutil");
                foreach (var a in new[] { "detach", mount, "-force" }) detach.ArgumentList.Add(a);
                // Uses CancellationToken.None so the detach still runs when the update was
                // cancelled; its errors are swallowed.
                try { await ToolProcess.RunAsync(detach, TimeSpan.FromMinutes(1), CancellationToken.None); }
                catch { }
            }
        }
        finally
        {
            // Non-recursive delete: it only removes an empty mount point, and a volume still
            // attached makes it fail quietly.
            try { Directory.Delete(mount); } catch { }
        }
    }

    /// <summary>Swap the extracted bundle in for the installed one: the installed folder moves
    /// aside, the staging folder takes its place, and the old folder is removed. When the
    /// staging folder cannot be moved in, the installed folder is put back.</summary>
    internal static void SwapBundle(string app, string staging)
    {
        var old = Path.Combine(Path.GetDirectoryName(app)!, BundleOld);
        // A parked bundle from an earlier attempt is removed first, since Directory.Move fails
        // when the destination exists.
        if (Directory.Exists(old)) Directory.Delete(old, true);
        // Between this move and the next the installed path briefly holds no bundle.
        Directory.Move(app, old);
        try { Directory.Move(staging, app); }
        catch
        {
            // Puts the installed bundle back so a failed move-in leaves the app as it was.
            Directory.Move(old, app);
            throw;
        }
        // A leftover is removed at the next start.
        try { Directory.Delete(old, true); }
        catch { }
    }

    /// <summary>Remove staging and parking folders a previous bundle update left next to the
    /// app.</summary>
    private static void CleanupBundleLeftovers(string app)
    {
        // Each folder is removed on its own, and errors are swallowed so a stuck one never blocks
        // startup.
        var parent = Path.GetDirectoryName(app)!;
        foreach (var dir in new[] { BundleStaging, BundleOld })
            try { var p = Path.Combine(parent, dir); if (Directory.Exists(p)) Directory.Delete(p, true); } catch { }
    }

    /// <summary>
    /// Unlike the bundle, the zip is accepted without a checksum listing, as VerifiedDownloadAsync
    /// is called without requireSums.
    /// </summary>
    private async Task UpdateAgentAsync(CancellationToken ct)
    {
        _state = "updating agent";
        var zip = await VerifiedDownloadAsync(_latest!.AgentZip!, "ZenreNoAgent-" + _latest.Version + ".zip", ct);
        var extracted = Path.Combine(DownloadsDir, "agent-" + _latest.Version);
        // ExtractToDirectory throws on files that already exist, so an earlier extraction of the
        // same version is removed first.
        if (Directory.Exists(extracted)) Directory.Delete(extracted, true);
        ZipFile.ExtractToDirectory(zip, extracted);
        // Checked before any file moves, so a package without the executable leaves the
        // installation untouched.
        if (!File.Exists(Path.Combine(extracted, ExeName)))
            throw new InvalidOperationException("the agent package has no " + ExeName);
        // Existing files are moved aside as *.old (a running image can be renamed but not
        // overwritten); the leftovers are removed at the next start.
        foreach (var file in Directory.EnumerateFiles(extracted, "*", SearchOption.AllDirectories))
        {
            // The relative path keeps subfolders, e.g. extracted/runtimes/x/lib.so goes to the
            // same relative place under the install folder.
            var rel = Path.GetRelativePath(extracted, file);
            var target = Path.Combine(InstallDir, rel);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            if (File.Exists(target))
            {
                // A previous .old is deleted first because File.Move without overwrite throws when
                // the destination exists.
                var aside = target + ".old";
                if (File.Exists(aside)) File.Delete(aside);
                File.Move(target, aside);
            }
            // Moves rather than copies, so the extracted folder ends up empty of files.
            File.Move(file, target);
        }
        // Sets mode 0755 on the executable so the restarted process can run it whatever mode the
        // archive carried.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(Path.Combine(InstallDir, ExeName),
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        log.LogInformation("agent updated to {Version}, restarting", _latest.Version);
        _state = "restarting";
        AppRestart.Requested = true;
        life.StopApplication();
    }

    /// <summary>Download a release asset into <see cref="DownloadsDir"/>, reusing a copy that
    /// is already there. When the browser download URL fails, the asset's GitHub API URL is
    /// tried, then the same with the gh CLI's token.</summary>
    private async Task<string> DownloadAsync(string url, string name, CancellationToken ct)
    {
        // Returns a file that already exists without checking it; VerifiedDownloadAsync deletes
        // copies that fail its hash check so they are fetched again.
        Directory.CreateDirectory(DownloadsDir);
        var path = Path.Combine(DownloadsDir, name);
        if (File.Exists(path)) return path;
        // Bytes go to a .part file first, so an interrupted download never appears under the final
        // name.
        var tmp = path + ".part";
        // The fallback needs both a transient error and an API URL recorded by a check; otherwise
        // the first failure propagates.
        try { await DownloadToAsync(url, null, tmp, ct); }
        catch (Exception ex) when (Transient(ex, ct) && _apiUrls.TryGetValue(url, out var api))
        {
            log.LogInformation("download of {Name} failed ({Msg}); trying the GitHub API", name, ex.Message);
            try { await DownloadToAsync(api, "application/octet-stream", tmp, ct); }
            catch (Exception ex2) when (Transient(ex2, ct))
            {
                // The bare throw in this nested catch rethrows the second failure, not the first,
                // when gh has no token.
                var token = await GhTokenAsync(ct);
                if (token is null) throw;
                await DownloadToAsync(api, "application/octet-stream", tmp, ct, token);
            }
        }
        // overwrite replaces a file that appeared under the final name while the download ran.
        File.Move(tmp, path, overwrite: true);
        return path;
    }

    /// <summary>GET a small GitHub API document. Transient failures are retried with the gh
    /// CLI's token.</summary>
    private async Task<string> ApiStringAsync(string url, CancellationToken ct)
    {
        // The first try sends no token; only a transient failure leads to the gh token.
        try { return await _http.GetStringAsync(url, ct); }
        catch (Exception ex) when (Transient(ex, ct))
        {
            var token = await GhTokenAsync(ct);
            if (token is null) throw;
            log.LogInformation("GitHub API without a token failed ({Msg}); retrying with the gh CLI's token", ex.Message);
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            // The token is only attached for https requests to api.github.com; any other URL is
            // retried without it.
            if (IsGitHubApi(url)) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var res = await _http.SendAsync(req, ct);
            res.EnsureSuccessStatusCode();
            return await res.Content.ReadAsStringAsync(ct);
        }
    }

    /// <summary>Failures where a different route to the same bytes may still work: network
    /// errors and timeouts, but not our own cancellation.</summary>
    public static bool Transient(Exception ex, CancellationToken ct)
        => ex is HttpRequestException ||
           ex is TaskCanceledException && !ct.IsCancellationRequested;

    public static bool IsGitHubApi(string url) =>
        System.Uri.TryCreate(url, UriKind.Absolute, out var u)
        && u.Scheme == Uri.UriSchemeHttps
        && u.Host.Equals("api.github.com", StringComparison.OrdinalIgnoreCase);

    /// <summary>GitHub token from the gh CLI, or null when gh is absent/logged out.</summary>
    private static async Task<string?> GhTokenAsync(CancellationToken ct)
    {
        // A 10-second cap is linked to the caller's token; cancelling the caller propagates, while
        // any other error, including the cap, gives null.
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            cts.CancelAfter(TimeSpan.FromSeconds(10));
            var t = (await GitHubMonitor.Gh(["auth", "token"], cts.Token)).Trim();
            // Output containing a space is read as a message rather than a token and gives null.
            return t.Length > 0 && !t.Contains(' ') ? t : null;
        }
        catch (Exception) when (!ct.IsCancellationRequested) { return null; }
    }

    /// <summary>
    /// ResponseHeadersRead streams the body straight to the file instead of buffering it, and
    /// File.Create truncates a .part left by an earlier attempt.
    /// </summary>
    private async Task DownloadToAsync(string url, string? accept, string file, CancellationToken ct,
        string? token = null)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        // Replaces the default GitHub JSON Accept header; the API asset URL answers with raw bytes
        // only for this media type.
        if (accept is not null) { req.Headers.Accept.Clear(); req.Headers.Accept.ParseAdd(accept); }
        if (token is not null && IsGitHubApi(url))
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        using var res = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        await using var src = await res.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(file);
        await src.CopyToAsync(dst, ct);
    }

    /// <summary>Remove the *.old files the agent swap leaves behind, and downloads older than
    /// a week.</summary>
    private static void CleanupOldFiles()
    {
        // The outer catch keeps a failure to list either folder from stopping the service at
        // startup.
        try
        {
            if (Directory.Exists(InstallDir)) foreach (var f in Directory.EnumerateFiles(
                InstallDir, "*.old", SearchOption.AllDirectories))
                try { File.Delete(f); } catch { }
            // Age is by last write time, so any entry untouched for seven days goes, whether a
            // file or an extracted folder.
            if (Directory.Exists(Downloads))
                foreach (var f in Directory.EnumerateFileSystemEntries(Downloads)
                    .Where(f => File.GetLastWriteTimeUtc(f) < DateTime.UtcNow.AddDays(-7)))
                    try { if (Directory.Exists(f)) Directory.Delete(f, true); else File.Delete(f); } catch { }
        }
        catch { }
    }

    /// <summary>Files of a framework-dependent installation, removed once the installation
    /// runs as a single-file build.</summary>
    internal static readonly string[] FrameworkDependentFiles = [
        "ZenreNoAgent.dll", "ZenreNoAgent.deps.json", "ZenreNoAgent.runtimeconfig.json",
        "NAudio.dll", "NAudio.Core.dll", "NAudio.Midi.dll", "NAudio.Wasapi.dll", "NAudio.WinMM.dll",
        "WinRT.Runtime.dll", "Microsoft.Windows.SDK.NET.dll", "System.Numerics.Tensors.dll"];

    /// <summary>
    /// A framework-dependent build still needs these files, so nothing is deleted unless singleFile
    /// is true.
    /// </summary>
    internal static void RemoveFrameworkDependentLeftovers(string dir, bool singleFile)
    {
        if (!singleFile || !Directory.Exists(dir)) return;
        foreach (var name in FrameworkDependentFiles)
            try { File.Delete(Path.Combine(dir, name)); } catch { }
    }

    /// <summary>
    /// Only the current version loses its suffix; a candidate with a suffix fails to parse and
    /// counts as not newer. Example: Newer("0.9.2", "0.9.1-dotnet.1") is true, Newer("0.9.1",
    /// "0.9.1-dotnet.1") is false.
    /// </summary>
    private static bool Newer(string candidate, string current)
    {
        // Drop a prerelease/build suffix ("0.9.1-dotnet.1") so it compares on its base.
        return Version.TryParse(candidate, out var c)
            && Version.TryParse(current.Split('-')[0], out var cur)
            && c > cur;
    }

    /// <summary>Run a tool and return its output and error text together.</summary>
    private static async Task<string> Run(string file, string[] args, CancellationToken ct,
        TimeSpan? timeout = null)
    {
        var info = new ProcessStartInfo(file);
        foreach (var a in args) info.ArgumentList.Add(a);
        // Three minutes unless the caller passes a shorter timeout, as the dumpsys and user
        // queries do.
        var r = await ToolProcess.RunAsync(info, timeout ?? TimeSpan.FromMinutes(3), ct);
        return r.Output + r.Error;
    }

    /// <summary>Pick the ZenreNo-*.apk, the ZenreNoAgent-*-&lt;rid&gt;.zip, the
    /// SHA256SUMS-*.txt and the ZenreNo-*-&lt;rid&gt;.dmg bundle out of a GitHub release
    /// document. Pure so the tests pass strings.</summary>
    internal static Release SelectAssets(JsonElement release, string rid)
    {
        // For each asset kind the last matching name wins when a release has several.
        string? apk = null, agent = null, sums = null, dmg = null;
        foreach (var a in release.GetProperty("assets").EnumerateArray())
        {
            var name = a.GetProperty("name").GetString() ?? "";
            var url = a.GetProperty("browser_download_url").GetString();
            if (name.StartsWith("ZenreNo-", StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith(".apk", StringComparison.OrdinalIgnoreCase)) apk = url;
            // Example with rid "osx-arm64": a zip must end in "-osx-arm64.zip", so a zip built for
            // another runtime is ignored.
            if (name.StartsWith("ZenreNoAgent-", StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith("-" + rid + ".zip", StringComparison.OrdinalIgnoreCase)) agent = url;
            if (name.StartsWith("ZenreNo-", StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith("-" + rid + ".dmg", StringComparison.OrdinalIgnoreCase)) dmg = url;
            if (name.StartsWith("SHA256SUMS-", StringComparison.OrdinalIgnoreCase) &&
                name.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) sums = url;
        }
        // A leading v is dropped, so tag "v1.2.0" becomes version "1.2.0" for Newer and the local
        // file names.
        var tag = release.GetProperty("tag_name").GetString() ?? "";
        return new Release(tag.TrimStart('v', 'V'), release.GetProperty("html_url").GetString()!, apk, agent, sums, dmg);
    }

    /// <summary>
    /// AgentDmg defaults to null, so callers that never deal with disk images can leave it out.
    /// </summary>
    internal sealed record Release(string Version, string Url, string? Apk, string? AgentZip, string? Sums, string? AgentDmg = null);

    /// <summary>Install the APK with adb (-r replaces), retrying without streaming when the
    /// streamed install failed without a decisive answer.</summary>
    private async Task<string> InstallAsync(string adbExe, string serial, string apk,
        bool replace, int user, CancellationToken ct)
    {
        // The user number is formatted with the invariant culture so adb always receives plain
        // digits.
        var baseArgs = replace
            ? new[] { "-s", serial, "install", "-r", "--user", user.ToString(System.Globalization.CultureInfo.InvariantCulture) }
            : new[] { "-s", serial, "install", "--user", user.ToString(System.Globalization.CultureInfo.InvariantCulture) };
        // The handle from adb.Installing() is held for both install attempts and disposed on
        // return.
        using var _ = adb.Installing();
        var output = await Run(adbExe, [.. baseArgs, apk], ct);
        // A decisive answer, whether Success or an INSTALL_ refusal, is returned as is; only
        // unclear output earns the second try.
        if (!RetryWithoutStreaming(output)) return output;
        log.LogInformation("{Serial}: the streamed install failed ({Why}); trying again without streaming",
            serial, output.Trim().Split('\n').LastOrDefault());
        // The second try adds --no-streaming, so the APK is sent in full before the install
        // starts.
        return await Run(adbExe, [.. baseArgs, "--no-streaming", apk], ct);
    }

    /// <summary>`dumpsys package` for the phone app, or empty when adb could not be read.</summary>
    private static async Task<string> InstalledDumpAsync(string adbExe, string serial, CancellationToken ct)
    {
        try
        {
            return await Run(adbExe, ["-s", serial, "shell", "dumpsys", "package",
                "net.zennotec.zenreno.deskpanel"], ct, TimeSpan.FromSeconds(20));
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            // An empty string makes AppInstalledOn return null, so the phone counts as undecided
            // rather than missing the app.
            return "";
        }
    }

    /// <summary>Ask the device which Android user is on the screen. Null means it could not
    /// be told — never guess.</summary>
    private static async Task<int?> ForegroundUserAsync(string adbExe, string serial, CancellationToken ct)
    {
        try
        {
            // Ten seconds is enough for a one-line answer; a timeout or other failure gives null.
            var output = await Run(adbExe, ["-s", serial, "shell", "am", "get-current-user"], ct,
                TimeSpan.FromSeconds(10));
            return ForegroundUser(output);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return null;
        }
    }

    /// <summary>Output of `am get-current-user`. Null when the user cannot be classified.</summary>
    internal static int? ForegroundUser(string output)
    {
        // The first line of 1 to 9 ASCII digits is the user; nine digits keep int.Parse inside the
        // int range. Example: "10\n" gives 10.
        foreach (var line in output.Split('\n'))
        {
            var t = line.Trim();
            if (t.Length > 0 && t.Length <= 9 && t.All(char.IsAsciiDigit))
                return int.Parse(t, System.Globalization.CultureInfo.InvariantCulture);
        }
        // Old images without the command only know user 0.
        if (output.Contains("Unknown command", StringComparison.Ordinal)
            || output.Contains("usage: am", StringComparison.Ordinal)) return 0;
        // Anything else, such as an error message, gives null so callers skip the phone instead of
        // guessing.
        return null;
    }

    /// <summary>Per-user app presence from one `dumpsys package` read. dumpsys prints each
    /// Android user's installed flag ("User 0: installed=true ..."); with no per-user rows at
    /// all, the app counts as installed.</summary>
    internal static bool? AppInstalledFor(string dumpsys, int user)
    {
        // When the dump does not show an installed version the answer is AppInstalledOn's false or
        // null; per-user rows are only read once a version is present.
        if (AppInstalledOn(dumpsys) != true) return AppInstalledOn(dumpsys);
        // Each "User N:" row is read up to its installed flag on the same line.
        var users = Regex.Matches(dumpsys,
            @"(?m)^\s*User (\d+):.*?\binstalled=(true|false)");
        if (users.Count == 0) return true;
        // Example: rows "User 0: installed=false" and "User 10: installed=true" give true for user
        // 10 and false for user 0.
        return users.Any(m => m.Groups[1].Value == user.ToString(System.Globalization.CultureInfo.InvariantCulture)
            && m.Groups[2].Value == "true");
    }

    /// <summary>True when `adb install` said nothing decisive. Refusals contain INSTALL_* and
    /// must NOT retry.</summary>
    internal static bool RetryWithoutStreaming(string output) =>
        !output.Contains("Success", StringComparison.Ordinal)
        && !output.Contains("INSTALL_FAILED_", StringComparison.Ordinal)
        && !output.Contains("INSTALL_PARSE_FAILED_", StringComparison.Ordinal);

    /// <summary>True when `dumpsys package` shows a version of the phone app, false when it
    /// says the package does not exist, null when it said neither.</summary>
    internal static bool? AppInstalledOn(string dumpsys)
    {
        // Any non-blank versionName counts as installed, in whatever user.
        if (Regex.IsMatch(dumpsys, @"versionName=\S")) return true;
        return dumpsys.Contains("Unable to find package", StringComparison.Ordinal) ? false : null;
    }

    /// <summary>True when the version `dumpsys package` shows is at least
    /// <paramref name="latest"/>.</summary>
    internal static bool AppCurrentOn(string dumpsys, string latest)
    {
        // The first versionName in the dump is used and its suffix dropped; "2.1.0-beta" compares
        // as 2.1.0, so it is current for latest "2.1.0".
        var m = Regex.Match(dumpsys, @"versionName=(\S+)");
        return m.Success && Version.TryParse(latest, out var want)
            && Version.TryParse(m.Groups[1].Value.Split('-')[0], out var have)
            && have >= want;
    }

    /// <summary>The phones this round updates: every bridged one, or, when the app is already
    /// current, only the bridged ones still owed a retry.</summary>
    internal static string[] PhoneTargets(string[] bridged, bool appCurrent, string[] retry) =>
        appCurrent ? bridged.Intersect(retry).ToArray() : bridged;

    /// <summary>The phones still to retry: earlier entries not attempted now, plus those that
    /// failed.</summary>
    internal static string[] NextPhoneRetry(string[] retry, string[] attempted, string[] failed) =>
        retry.Except(attempted).Union(failed).ToArray();

    /// <summary>The file name at the end of a download URL.</summary>
    internal static string AssetName(string url)
    {
        // Only the last path segment is used, with escapes undone; ".../download/v1/a%20b.zip"
        // gives "a b.zip".
        var segments = new Uri(url).Segments;
        return Uri.UnescapeDataString(segments[^1]);
    }

    /// <summary>The lower-case SHA-256 a sha256sum-style listing gives for
    /// <paramref name="fileName"/>, or null when it is not listed.</summary>
    internal static string? ExpectedSha256(string sums, string fileName)
    {
        // Each line must be 64 hex digits, a space, then the name, optionally after a binary-mode
        // star. Example: "<64 hex>  file.zip" has a space at index 64, and the rest trims to
        // "file.zip". Shorter lines are skipped.
        foreach (var raw in sums.Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            if (line.Length < 66 || line[64] != ' ') continue;
            var hash = line[..64];
            if (!hash.All(char.IsAsciiHexDigit)) continue;
            if (line[65..].TrimStart('*', ' ') == fileName) return hash.ToLowerInvariant();
        }
        return null;
    }

    internal static bool HashMatches(string file, string expectedHex)
    {
        using var stream = File.OpenRead(file);
        // Both sides compare in lower case, so an upper-case listing still matches.
        return Convert.ToHexStringLower(SHA256.HashData(stream)) == expectedHex.ToLowerInvariant();
    }

    /// <summary>Download a release asset and check it against the release's SHA256SUMS file.
    /// Without a sums file the asset is refused when <paramref name="requireSums"/> is set and
    /// otherwise installed unchecked. A stale sums file or a mismatching asset is downloaded
    /// once more before giving up.</summary>
    private async Task<string> VerifiedDownloadAsync(string url, string localName, CancellationToken ct,
        bool requireSums = false)
    {
        // Taken once, so a check finishing meanwhile cannot change which release is verified.
        var release = _latest!;
        if (release.Sums is null && requireSums)
            throw new InvalidOperationException($"release {release.Version} has no SHA256SUMS file, "
                + $"so {localName} cannot be checked and the update was not installed");
        if (release.Sums is null)
        {
            log.LogWarning("release {Version} has no SHA256SUMS file; {Name} is installed without a checksum check",
                release.Version, localName);
            return await DownloadAsync(url, localName, ct);
        }
        var asset = AssetName(url);
        var sumsName = AssetName(release.Sums);
        string? expected = null;
        // A cached sums file from an earlier download may not list this asset; it is deleted and
        // fetched once more before giving up.
        for (var attempt = 0; attempt < 2 && expected is null; attempt++)
        {
            var sumsPath = await DownloadAsync(release.Sums, sumsName, ct);
            expected = ExpectedSha256(await File.ReadAllTextAsync(sumsPath, ct), asset);
            if (expected is null) File.Delete(sumsPath);
        }
        if (expected is null)
            throw new InvalidOperationException(asset + " is not listed in " + sumsName + "; the update was not installed");
        // A mismatching copy is deleted so the second DownloadAsync fetches fresh bytes instead of
        // returning the cached file.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var path = await DownloadAsync(url, localName, ct);
            if (HashMatches(path, expected)) return path;
            File.Delete(path);
            log.LogWarning("{Name} does not match the release checksum; downloading it again", asset);
        }
        throw new InvalidOperationException(asset + " does not match the release checksum; the update was not installed");
    }
}
