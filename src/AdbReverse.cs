/*
 * Runs a background loop, roughly every four seconds, that lists phones through the adb tool and
 * keeps each phone in use set up. For each such phone it adds a reverse rule from the phone's port
 * to this agent's port, reads the panel app's key, applies or later restores the stay-awake
 * setting, and opens the panel the first time the phone is seen. Rounds, shutdown cleanup and
 * sleep requests share one semaphore. Per-phone memory sits in sets and dictionaries keyed by
 * serial, and is pruned when a phone leaves or its transport id changes. At stop the phones are
 * written to a handoff file and the rules are removed within a time budget; the next start reads
 * the file so those phones are not woken again. A watchdog restarts a silent local adb server
 * unless an install or a session end is in progress.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// Keeps adb reverse in place for every connected phone. This is what makes USB
/// work: the phone reaches this agent at localhost instead of the computer's
/// Wi-Fi address, and unlike Wi-Fi that cannot go stale. Also wakes the panel the
/// moment a phone is plugged in, so you never have to open it on the phone.
public sealed partial class AdbReverse : BackgroundService
{
    ConfigStore _config;
    private ILogger<AdbReverse> _log;
    private AgentEndpoint? _endpoint;
    private UsbLink? _usb;
    private Microsoft.Extensions.Hosting.IHostApplicationLifetime? _lifetime;
    public const string PanelActivity = "net.zennotec.zenreno.deskpanel/.MainActivity";
    const string HomeAlias = "net.zennotec.zenreno.deskpanel/.HomeAlias";
    /// <summary>
    /// Serials whose home activity was already set; entries are only ever added, so this happens
    /// once per phone per process.
    /// </summary>
    private readonly HashSet<string> _homeSet = new();
    /// <summary>
    /// Entries of the form "serial:7" mark phones where stay_on_while_plugged_in was set to 7;
    /// SetDevices drops them for absent phones and RestoreStayOn clears them.
    /// </summary>
    readonly HashSet<string> _awakeSet = new();
    /// <summary>
    /// Phones already treated as arrivals; LightIfNew acts only when adding a serial here succeeds.
    /// </summary>
    readonly HashSet<string> _seen = new();
    /// <summary>
    /// Replaced as a whole array each round, so readers on other threads always get a complete
    /// snapshot.
    /// </summary>
    private volatile string[] _missingApp = Array.Empty<string>();
    /// <summary>
    /// The phone-side end of the rule stays fixed; only the computer-side end follows TargetRule.
    /// </summary>
    private const string Rule = "tcp:8765";
    /// <summary>
    /// Environment.TickCount64 of the last app and key check per serial, read by KeyAskedRecently.
    /// </summary>
    private readonly Dictionary<string, long> _keyTriedAt = new();
    /// <summary>
    /// Phones whose app showed no key provider; the first addition logs the warning, later rounds
    /// stay silent.
    /// </summary>
    private readonly HashSet<string> _oldApp = new();
    /// <summary>
    /// Phones known to carry the rule on their current connection, whether it was found or set.
    /// </summary>
    private readonly HashSet<string> _reverseSet = new();
    /// <summary>
    /// API level per serial, read once per connection.
    /// </summary>
    private readonly Dictionary<string, int> _sdk = new();
    private readonly Dictionary<string, string> _transport = new();
    /// <summary>
    /// Phones on which this agent added the rule, with the API level at that moment, or -1 when
    /// unknown.
    /// </summary>
    private readonly Dictionary<string, int> _setHere = new();
    /// <summary>
    /// Serials whose reverse command is in flight; they count as owned so a rule that may have been
    /// added is still removed.
    /// </summary>
    private readonly HashSet<string> _pending = new();
    private readonly string _originalsPath;
    private Dictionary<string, string>? _originals;
    /// <summary>
    /// Check interval for the app while it is missing or too old; KeyRefreshMs is the slower
    /// interval used once it is present.
    /// </summary>
    internal const long KeyRetryMs = 30_000;
    internal const long KeyRefreshMs = 120_000;
    /// <summary>
    /// Last line written by Report, so an unchanged state is not logged again.
    /// </summary>
    private string _lastState = "";
    private volatile string[] _devices = Array.Empty<string>();
    private volatile string[] _all = Array.Empty<string>();
    private string? _lastProblem;

    /// <summary>
    /// A session-end mark stays in force for this long, measured on Clock.
    /// </summary>
    internal const long EndingWindowMs = 60_000;
    /// <summary>
    /// Tick of the last MarkSessionEnding; 0 means no mark. It is static, so it covers every
    /// instance.
    /// </summary>
    static long _endingSince;

    private volatile bool _stopping;
    /// <summary>
    /// Linked to the host token so that stop can cancel a running round.
    /// </summary>
    private volatile CancellationTokenSource? _rounds;
    /// <summary>
    /// Lets only one of a round, the stop cleanup or a sleep request talk to adb at a time.
    /// </summary>
    private readonly SemaphoreSlim _round = new(1, 1);
    private volatile Task? _cleanup;
    /// <summary>
    /// Judges whether the adb server has been silent long enough to restart; Answered resets it.
    /// </summary>
    private readonly AdbWatchdog _watchdog = new(EndingWindowMs, 300_000);
    /// <summary>
    /// _remoteLogged keeps the remote-server warning to one line; _restarted makes the next answer
    /// log a recovery line.
    /// </summary>
    private bool _remoteLogged, _restarted;

    /// <summary>
    /// Serials not to wake again until _quietUntil, which uses the Environment.TickCount64 clock.
    /// </summary>
    private readonly HashSet<string> _quiet = new();
    private long _quietUntil;
    internal const long QuietAfterRestartMs = 120_000;

    /// App installs onto a phone that are running. A count rather than a flag,
    /// so overlapping installs are all waited out.
    private int _installs;
    /// <summary>
    /// Set while a restart is being held back for an install, so the notice is logged once per
    /// hold.
    /// </summary>
    private bool _heldForInstall;

    private ScreenSynchronizer? _screenSync;
    /// <summary>
    /// Keeps the standby-with-no-phone notice to one line per process.
    /// </summary>
    private bool _standbyNoSerialLogged;

    public AdbReverse(ConfigStore cfg, ILogger<AdbReverse> log, AgentEndpoint? endpoint = null, UsbLink? usb = null,
        Microsoft.Extensions.Hosting.IHostApplicationLifetime? lifetime = null)
    {
        _config = cfg;
        _log = log;
        _endpoint = endpoint;
        _usb = usb;
        _lifetime = lifetime;
        // The originals sit in the data folder, while the handoff file lives beside the config
        // file.
        _originalsPath = Path.Combine(_config.DataDir, "standby-originals.json");
    }

    public string[] MissingApp => _missingApp;

    /// <summary>
    /// Prefers the USB link's port, then the endpoint's port, then 8765; for example, with no USB
    /// link and an endpoint on 9000 this gives "tcp:9000".
    /// </summary>
    private string TargetRule => $"tcp:{_usb?.Port ?? _endpoint?.Port ?? 8765}";

    /// <summary>
    /// Loaded from disk on first use and then kept in memory.
    /// </summary>
    private Dictionary<string, string> Originals => _originals ??= LoadOriginals();

    public bool Connected => _devices.Length > 0;

    /// <summary>
    /// Recomputed on each read from the last charge report and whether a phone is attached.
    /// </summary>
    public string? UsbProblem => UsbDoctor.Diagnose(
        ChargeGuard.LastReport, Connected,
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    public string Devices => string.Join(", ", _devices);

    /// The phones this agent is attached to right now.
    public string[] DeviceList => _devices;

    /// Every phone adb can see, in any state.
    public string[] AllDevices => _all;

    public event Action? StateChanged;

    /// <summary>
    /// True for up to EndingWindowMs after MarkSessionEnding; marked at tick 1000, it reads true
    /// until tick 61000 and false after that.
    /// </summary>
    internal static bool SessionEnding
    {
        get
        {
            var since = Interlocked.Read(ref _endingSince);
            return since != 0 && Clock() - since < EndingWindowMs;
        }
    }

    /// <summary>
    /// Math.Max keeps the stored value nonzero, because 0 means "not ending".
    /// </summary>
    internal static void MarkSessionEnding() => Interlocked.Exchange(ref _endingSince, Math.Max(1, Clock()));

    internal static void ResetSessionEnding() => Interlocked.Exchange(ref _endingSince, 0);

    /// <summary>
    /// The token source is disposed when this method returns, which is why the other methods catch
    /// ObjectDisposedException when they touch _rounds.
    /// </summary>
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        using var rounds = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _rounds = rounds;
        // Cleanup runs on ApplicationStopping, before hosted services are stopped, so the rule
        // comes off while this agent's port is still open.
        _lifetime?.ApplicationStopping.Register(RemoveBeforeThePortCloses);
        // Read before the first round, so phones noted at the last stop are quiet from the start.
        TakeHandoff(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        while (!ct.IsCancellationRequested && !_stopping)
        {
            // While the session ends, every adb call would throw in RunAdb, so the loop only
            // waits.
            if (SessionEnding)
            {
                await Task.Delay(TimeSpan.FromSeconds(4), ct);
                continue;
            }
            try
            {
                await _round.WaitAsync(ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            try
            {
                // _stopping is checked again because stop may have been requested while this loop
                // waited for the semaphore.
                if (!_stopping) await Ensure(rounds.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                // Other failures are reported and the loop carries on with the next round.
                Report("adb error: " + ex.Message);
            }
            finally
            {
                _round.Release();
            }
            // The pause comes after the release, which gives sleep and stop a chance to take the
            // semaphore between rounds.
            await Task.Delay(TimeSpan.FromSeconds(4), ct);
        }
    }

    /// <summary>
    /// Cancels the running round and waits up to RoundStopWait for it to yield; if it does not
    /// yield, cleanup is skipped here. The removal task is stored in _cleanup so that StopAsync
    /// waits on it instead of starting a second one.
    /// </summary>
    private void RemoveBeforeThePortCloses()
    {
        _stopping = true;
        // The cancel task is discarded; the source may already be disposed if ExecuteAsync has
        // returned.
        try { _ = _rounds?.CancelAsync(); } catch (ObjectDisposedException) { }
        if (!_round.Wait(RoundStopWait)) return;
        try
        {
            _cleanup = Task.Run(() => RemoveOwnRulesAsync(CancellationToken.None));
            // Waits one second past the removal's own budget; the AggregateException catch keeps a
            // failed task from breaking shutdown.
            _cleanup.Wait(StopBudget + TimeSpan.FromSeconds(1));
        }
        catch (AggregateException)
        {
        }
        finally
        {
            _round.Release();
        }
    }

    internal TimeSpan StopBudget { get; init; } = TimeSpan.FromSeconds(3);
    internal TimeSpan RoundStopWait { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>
    /// With no lifetime hook the cleanup never started, so the rules are removed here under the
    /// host's token.
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        _stopping = true;
        await base.StopAsync(cancellationToken);
        if (_cleanup is { } cleanup)
        {
            try { await cleanup.WaitAsync(cancellationToken); }
            catch (OperationCanceledException) { }
        }
        else
        {
            await RemoveOwnRulesAsync(cancellationToken);
        }
    }

    /// One round: list the phones, keep this agent's reverse rule, the phone's key and standby in
    /// place on every phone in use, and open the panel on one that just arrived.
    private async Task Ensure(CancellationToken ct)
    {
        var cfg = _config.Get();
        var adb = FindAdb(cfg.AdbPath);
        // Without adb every list is emptied, so Connected turns false.
        if (adb is null)
        {
            _all = Array.Empty<string>();
            SetDevices(Array.Empty<string>());
            Report("adb not found: USB is off");
            return;
        }
        string listing;
        try
        {
            listing = await Adb(adb, ["devices"], ct);
            // Any answer, even one listing no phones, resets the watchdog.
            _watchdog.Answered();
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or Win32Exception)
        {
            Report("adb does not answer: " + ex.Message);
            // RestartDue turns true only once the watchdog reports silence and no install is
            // running.
            if (RestartDue(Clock())) await RestartAdbServerAsync(adb, ct);
            return;
        }
        if (_restarted)
        {
            _restarted = false;
            _log.LogInformation("adb server answers again");
        }
        // "serial<TAB>state" after the header line; only "device" is usable.
        var rows = listing.Split('\n').Skip(1)
            .Select(l => l.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
            .Where(p => p.Length >= 2).ToList();
        _all = rows.Select(p => p[0]).ToArray();
        var attached = rows.Where(p => p[1] == "device" && cfg.UsesUsbDevice(p[0])).Select(p => p[0]).ToArray();

        // Phones that were already there before a restart are not woken again.
        if (_quiet.Count > 0)
        {
            // Inside the quiet window, quiet phones that are present count as already seen, so
            // LightIfNew leaves them alone; once the window passes the set is cleared.
            if (Environment.TickCount64 < _quietUntil) foreach (var q in _quiet.Intersect(attached)) _seen.Add(q);
            else _quiet.Clear();
        }
        // A new transport id is a phone plugged in again: the reverse went with the old one.
        var transports = await Transports(adb, ct);
        foreach (var d in attached)
        {
            // For example, a transport going from "3" to "5" forgets the rule and the arrival, so
            // the rule is added again and the panel reopens.
            if (transports.TryGetValue(d, out var id) && _transport.TryGetValue(d, out var was) && was != id)
            {
                ForgetRule(d);
                _seen.Remove(d);
            }
            if (transports.TryGetValue(d, out id)) _transport[d] = id;
        }
        // A phone that left loses its arrival mark, its key check time and its USB key.
        foreach (var gone in _seen.Except(attached).ToList())
        {
            _seen.Remove(gone);
            _keyTriedAt.Remove(gone);
            _usb?.Forget(gone);
        }

        if (cfg.Display.Standby != "off" && string.IsNullOrEmpty(cfg.DeviceSerial) && !_standbyNoSerialLogged)
        {
            _standbyNoSerialLogged = true;
            _log.LogInformation("standby is on, but no phone is chosen under Phone to use: it applies to none");
        }

        var missing = new List<string>();
        // Errors from one phone are reported and the rest are still handled; a cancellation passes
        // through.
        foreach (var d in attached)
        {
            try
            {
                await EnsurePhone(adb, d, cfg, missing, ct);
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or Win32Exception)
            {
                Report($"{d}: {ex.Message}");
            }
        }
        // Set only after the loop, so EnsurePhone reads the previous round's list while the loop
        // runs.
        _missingApp = missing.ToArray();
        SetDevices(attached);

        // A phone this agent set a rule on that is no longer in use gets its rule back.
        foreach (var d in _setHere.Keys.Intersect(_all).Where(d => !cfg.UsesUsbDevice(d)).ToList())
            if (await RemoveOwnedRuleAsync(adb, d, RememberedRule(d), ct)) ForgetRule(d);
        // Gives the stay-awake value back to attached phones whose standby has been switched off.
        foreach (var d in attached.Where(OwesRestore).ToList()) await RestoreStayOn(adb, d, ct);

        if (cfg.Display.FollowComputerLock && OperatingSystem.IsMacOS() && attached.Length > 0)
            await SyncSessionAsync(ct);

        var problem = UsbProblem;
        // Warns only when the problem changes to a new non-null text; a cleared problem is not
        // logged.
        if (problem != _lastProblem && problem is not null) _log.LogWarning("{Problem}", problem);
        _lastProblem = problem;
        Report(attached.Length == 0 ? "no phone over USB" : "adb reverse in place for " + string.Join(", ", attached));
    }

    private async Task EnsurePhone(string adb, string d, AgentConfig cfg, List<string> missing, CancellationToken ct)
    {
        // anyExit lets a failed getprop return text that does not parse, and the read is tried
        // again next round.
        if (!_sdk.ContainsKey(d)
            && int.TryParse((await Adb(adb, ["-s", d, "shell", "getprop", "ro.build.version.sdk"], ct, true)).Trim(), out var api))
            _sdk[d] = api;
        // Memory answers only when RememberedRule returns a value; otherwise the phone is asked
        // with reverse --list.
        var has = RememberedRule(d) ?? HasOwnRule(await Adb(adb, ["-s", d, "reverse", "--list"], ct, true));
        if (!has)
        {
            // Marked before the call so that a stop during it still counts this phone as owning
            // the rule.
            _pending.Add(d);
            try
            {
                await Adb(adb, ["-s", d, "reverse", Rule, TargetRule], ct);
                _setHere[d] = _sdk.GetValueOrDefault(d, -1);
                _log.LogInformation("{Device}: adb reverse {Rule} -> {Target}", d, Rule, TargetRule);
            }
            finally
            {
                _pending.Remove(d);
            }
        }
        _reverseSet.Add(d);

        // The app is looked for on the key's schedule, not every round.
        if (!KeyAskedRecently(d, _oldApp.Contains(d) || _missingApp.Contains(d) ? KeyRetryMs : KeyRefreshMs))
        {
            var path = await Adb(adb, ["-s", d, "shell", "pm", "path", "net.zennotec.zenreno.deskpanel"], ct, true);
            // With no "package:" line the time is noted and the phone is listed as missing; the
            // return skips the home, standby and wake steps.
            if (!path.Contains("package:", StringComparison.Ordinal))
            {
                _keyTriedAt[d] = Environment.TickCount64;
                missing.Add(d);
                return;
            }
            await ReadKeyAsync(adb, d, ct);
        }
        else if (_missingApp.Contains(d)) missing.Add(d);

        if (cfg.Display.HomeScreen && _homeSet.Add(d))
            await Adb(adb, ["-s", d, "shell", "cmd", "package", "set-home-activity", HomeAlias], ct, true);

        // Standby keeps the screen on while plugged in (AC, USB and wireless: 7); the phone's own
        // value is noted first so it can be given back.
        if (StandbyOn(d) && !_awakeSet.Contains(d + ":7") && await RememberStayOn(adb, d, ct))
        {
            await Adb(adb, ["-s", d, "shell", "settings", "put", "global", "stay_on_while_plugged_in", "7"], ct);
            _awakeSet.Add(d + ":7");
        }

        await LightIfNew(d, adb, "phone connected", ct);
    }

    /// At stop: notes the phones for the next start, then takes this agent's rule off each of
    /// them within StopBudget, so the phone's port does not point at a closed one.
    private async Task RemoveOwnRulesAsync(CancellationToken ct)
    {
        // Runs at stop; without adb nothing is written or removed.
        var adb = FindAdb(_config.Get().AdbPath);
        if (adb is null) return;
        WriteHandoff(_devices);
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(StopBudget);
        // The union also reaches phones that carry this agent's rule but are no longer attached.
        foreach (var d in _devices.Union(_setHere.Keys).ToList())
        {
            if (budget.IsCancellationRequested) return;
            if (await RemoveOwnedRuleAsync(adb, d, RememberedRule(d), budget.Token)) ForgetRule(d);
        }
    }

    /// What is remembered about this agent's rule on a phone; none past API 23.
    private bool? RememberedRule(string device)
    {
        // For example, API 22 lets memory answer, while API 30 gives null so the list is read.
        // When the SDK entry has been pruned, the level noted in _setHere is used; -1 or unknown
        // counts as 23 or lower.
        var api = _sdk.GetValueOrDefault(device) > 0 ? _sdk[device] : _setHere.GetValueOrDefault(device, -1);
        return api is <= 23 ? _reverseSet.Contains(device) || _setHere.ContainsKey(device) || _pending.Contains(device) : null;
    }

    /// Erase what is remembered about a phone's reverse.
    private void ForgetRule(string device) { _reverseSet.Remove(device); _setHere.Remove(device); _pending.Remove(device); }

    /// <summary>
    /// Returns true only when a rule was actually removed. Failures are logged and return false, so
    /// memory is kept and a later call tries again.
    /// </summary>
    private async Task<bool> RemoveOwnedRuleAsync(string adb, string device, bool? remembered, CancellationToken ct)
    {
        try
        {
            var owned = remembered ?? HasOwnRule(await Adb(adb, ["-s", device, "reverse", "--list"], ct));
            if (!owned) return false;
            await Adb(adb, ["-s", device, "reverse", "--remove", Rule], ct);
            _log.LogInformation("{Device}: adb reverse removed", device);
            return true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or Win32Exception)
        {
            _log.LogInformation("{Device}: could not remove adb reverse ({Message})", device, ex.Message);
            return false;
        }
    }

    /// Where the phones at stop time are written for the next start, in the
    /// agent's own settings folder, the same one as config.json.
    internal string HandoffPath => Path.Combine(
        Path.GetDirectoryName(_config.Path) ?? AppPaths.ConfigDir, "usb-handoff.json");

    /// <summary>
    /// Stores an absolute wall-clock deadline, QuietAfterRestartMs from now, which TakeHandoff
    /// turns back into ticks.
    /// </summary>
    void WriteHandoff(string[] serials)
    {
        try
        {
            var until = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() + QuietAfterRestartMs;
            AppPaths.WriteAllTextPrivate(HandoffPath, System.Text.Json.JsonSerializer.Serialize(
                new Handoff(until, serials)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogInformation("could not note the phones for the next start ({Message})", ex.Message);
        }
    }

    /// <summary>
    /// For example, a deadline 90 000 ms ahead makes the noted phones quiet for 90 s on the tick
    /// clock.
    /// </summary>
    internal void TakeHandoff(long nowUnixMs)
    {
        Handoff? h;
        try
        {
            if (!File.Exists(HandoffPath)) return;
            h = System.Text.Json.JsonSerializer.Deserialize<Handoff>(File.ReadAllText(HandoffPath));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            h = null;
        }
        // Read exactly once, whatever happens next: the next start must not
        // inherit yesterday's quiet period.
        try { File.Delete(HandoffPath); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { /* gone is fine */ }

        // A deadline already past, or more than QuietAfterRestartMs ahead, is ignored, as is an
        // empty list.
        if (h?.Serials is null || h.Until - nowUnixMs is <= 0 or > QuietAfterRestartMs || h.Serials.Length == 0) return;
        _quiet.UnionWith(h.Serials.Where(x => !string.IsNullOrEmpty(x)));
        _quietUntil = Environment.TickCount64 + (h.Until - nowUnixMs);
    }

    /// <summary>
    /// Only a local server is restarted. The process is looked up first, and install and session
    /// end are checked after that lookup because it awaits.
    /// </summary>
    internal async Task RestartAdbServerAsync(string adb, CancellationToken ct)
    {
        if (AdbServerPort() is not int port)
        {
            if (!_remoteLogged)
                _log.LogWarning("adb server has not answered for a minute; it is not a local one "
                    + "(ADB_SERVER_SOCKET or ANDROID_ADB_SERVER_ADDRESS is set), so the agent doesn't restart it");
            _remoteLogged = true;
            return;
        }
        var pid = await FindServerPid(port, ct);
        if (CalledOffForInstall()) return;
        if (SessionEnding)
        {
            _log.LogInformation("the session is ending: the adb server restart is called off");
            return;
        }
        if (pid is null)
            _log.LogWarning("adb server has not answered for a minute, and its process on port {Port} could not be found: "
                + "only asking it to stop (adb kill-server)", port);
        else
            _log.LogWarning("adb server has not answered for a minute: restarting it (process {Pid})", pid);

        // Everything adb listed and every phone with a rule goes quiet, and remembered rules are
        // cleared so the next rounds ask the phones again.
        _quietUntil = Environment.TickCount64 + QuietAfterRestartMs;
        _quiet.Clear();
        _quiet.UnionWith(_all);
        _quiet.UnionWith(_setHere.Keys);
        _reverseSet.Clear();
        _transport.Clear();
        _setHere.Clear();
        _pending.Clear();
        _restarted = true;
        try
        {
            // kill-server is tried first; the process is ended directly only when its id was
            // found.
            await ToolProcess.RunAsync(new ProcessStartInfo(adb) { ArgumentList = { "kill-server" } }, TimeSpan.FromSeconds(3), ct);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or Win32Exception)
        {
        }
        // Checked again because an install may have begun during kill-server.
        if (pid is not int id || CalledOffForInstall()) return;
        try
        {
            using var process = Process.GetProcessById(id);
            // The name check avoids ending an unrelated process that now holds the same id.
            if (!process.HasExited && process.ProcessName.Equals("adb", StringComparison.OrdinalIgnoreCase))
                process.Kill();
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
        {
            _log.LogInformation("could not end the adb server ({Message})", ex.Message);
        }
    }

    private bool CalledOffForInstall()
    {
        if (!InstallRunning) return false;
        _log.LogInformation("an app install started: the adb server restart is called off");
        return true;
    }

    /// <summary>
    /// Returns null when ADB_SERVER_SOCKET is set or the address is not loopback. NumberStyles.None
    /// accepts digits only, so " 5037" or "+5037" falls back to 5037, as does any value outside 1
    /// to 65535.
    /// </summary>
    internal static int? AdbServerPort()
    {
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("ADB_SERVER_SOCKET"))) return null;
        var address = Environment.GetEnvironmentVariable("ANDROID_ADB_SERVER_ADDRESS");
        if (address is { Length: > 0 } && address.Trim() is not ("localhost" or "127.0.0.1" or "::1" or "[::1]")) return null;
        return int.TryParse(Environment.GetEnvironmentVariable("ANDROID_ADB_SERVER_PORT"), NumberStyles.None,
            CultureInfo.InvariantCulture, out var port) && port is > 0 and < 65536 ? port : 5037;
    }

    public bool InstallRunning => Volatile.Read(ref _installs) > 0;

    /// <summary>
    /// Each call raises the count; disposing the returned scope lowers it once.
    /// </summary>
    internal IDisposable Installing()
    {
        Interlocked.Increment(ref _installs);
        return new InstallScope(this);
    }

    /// <summary>
    /// During an install the watchdog is reset, so silence is counted only from the end of the
    /// install.
    /// </summary>
    internal bool RestartDue(long now)
    {
        if (InstallRunning)
        {
            if (!_heldForInstall)
                _log.LogInformation("adb server does not answer, but an app install is "
                    + "running: not restarting it meanwhile");
            _heldForInstall = true;
            _watchdog.Answered();
            return false;
        }
        _heldForInstall = false;
        return _watchdog.Silent(now);
    }

    /// <summary>
    /// On Windows netstat is used. Elsewhere lsof comes first, and on Linux ss is used when lsof is
    /// absent, fails or prints no id. Tool errors give null.
    /// </summary>
    private static async Task<int?> AdbServerPidAsync(int port, CancellationToken ct)
    {
        try
        {
            if (OperatingSystem.IsWindows())
            {
                var netstat = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "netstat.exe"))
                {
                    ArgumentList = { "-ano", "-p", "TCP" },
                    WorkingDirectory = AppPaths.NeutralCwd,
                };
                var result = await ToolProcess.RunAsync(netstat, TimeSpan.FromSeconds(5), ct);
                return ListenerFromNetstat(result.Output, port);
            }
            var lsof = FirstExisting("/usr/sbin/lsof", "/usr/bin/lsof", "/sbin/lsof", "/bin/lsof");
            if (lsof is not null)
            {
                // -t makes lsof print only process ids; the first line is taken.
                var psi = new ProcessStartInfo(lsof) { ArgumentList = { "-nP", $"-iTCP:{port}", "-sTCP:LISTEN", "-t" } };
                try
                {
                    var output = (await ToolProcess.RunAsync(psi, TimeSpan.FromSeconds(5), ct)).Output;
                    if (int.TryParse(output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim(), out var pid))
                        return pid;
                }
                catch (Exception ex) when (ex is IOException or TimeoutException or Win32Exception)
                {
                }
            }
            if (OperatingSystem.IsLinux())
            {
                var ss = FirstExisting("/usr/bin/ss", "/bin/ss", "/usr/sbin/ss", "/sbin/ss");
                if (ss is not null)
                {
                    // -H drops the header, -l lists listeners, -t limits to TCP, -n keeps numbers
                    // and -p adds the process; the filter keeps the given local port.
                    var psi = new ProcessStartInfo(ss) { ArgumentList = { "-Hltnp", "sport", "=", $":{port}" } };
                    var result = await ToolProcess.RunAsync(psi, TimeSpan.FromSeconds(5), ct);
                    return ListenerFromSs(result.Output);
                }
            }
            return null;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or Win32Exception)
        {
            return null;
        }
    }

    private static string? FirstExisting(params string[] paths) => paths.FirstOrDefault(File.Exists);

    /// <summary>
    /// For example, "users:((\"adb\",pid=4321,fd=6))" gives 4321; pid 0 or a missing pid gives
    /// null.
    /// </summary>
    internal static int? ListenerFromSs(string output)
    {
        var match = Regex.Match(output, @"\bpid=(\d+)");
        return match.Success && int.TryParse(match.Groups[1].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var pid) && pid > 0
            ? pid
            : null;
    }

    internal static int? ListenerFromNetstat(string output, int port)
    {
        foreach (var line in output.Split('\n'))
        {
            var p = line.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries);
            if (p.Length >= 5 && p[0] == "TCP" && p[1].EndsWith(":" + port, StringComparison.Ordinal)
                && p[2] is "0.0.0.0:0" or "[::]:0"
                && int.TryParse(p[^1], out var pid) && pid > 0)
                return pid;
        }
        return null;
    }

    /// <summary>
    /// Runs outside the round semaphore and without cancellation; an adb failure on one phone
    /// throws and leaves the phones after it untouched.
    /// </summary>
    public async Task OpenPanelAsync()
    {
        var adb = FindAdb(_config.Get().AdbPath);
        if (adb is null) return;
        foreach (var d in _devices)
        {
            await Adb(adb, ["-s", d, "shell", "input", "keyevent", "KEYCODE_WAKEUP"], CancellationToken.None);
            await Adb(adb, ["-s", d, "shell", "am", "start", "-n", PanelActivity], CancellationToken.None);
        }
    }

    /// <summary>
    /// Built once, on first use, even when several threads reach it together.
    /// </summary>
    private ScreenSynchronizer ScreenSync => LazyInitializer.EnsureInitialized(ref _screenSync,
        () => new ScreenSynchronizer(MacSessionLock.IsLocked, ApplyScreenAsync));

    public Task<bool> SyncSessionAsync(CancellationToken ct, bool force = false) =>
        ScreenSync.ReconcileAsync(_devices, ct, force);

    public Task ResetSessionAsync(CancellationToken ct) => ScreenSync.ResetAsync(ct);

    /// <summary>
    /// Wakes the phone, passes the lock screen only when WakeOnUnlock is set and a lock shows, then
    /// starts the panel. The agentWake extra is added only under standby with WakeOnUnlock. A
    /// dismiss failure other than this token's cancellation is logged, and the panel is still
    /// started.
    /// </summary>
    private async Task LightPanel(string device, string adb, string why, CancellationToken ct)
    {
        var standby = StandbyOn(device);
        await Adb(adb, ["-s", device, "shell", "input", "keyevent", "KEYCODE_WAKEUP"], ct);
        if (_config.Get().Display.WakeOnUnlock && await KeyguardShowingAsync(adb, device, ct))
        {
            try
            {
                await Adb(adb, ["-s", device, "shell", "wm", "dismiss-keyguard"], ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or Win32Exception)
            {
                _log.LogInformation("{Device}: the lock screen could not be stepped over ({Why})", device, ex.Message);
            }
        }
        var args = new List<string> { "-s", device, "shell", "am", "start", "-n", PanelActivity };
        if (standby && _config.Get().Display.WakeOnUnlock)
            args.AddRange(["--ez", "agentWake", "true"]);
        await Adb(adb, args, ct);
        _log.LogInformation("{Device}: {Why}, panel opened", device, why);
    }

    private async Task LightIfNew(string device, string adb, string why, CancellationToken ct)
    {
        // The mark is set even when standby or open-on-connect is off, so a phone first seen then
        // is not lit later until it leaves or its transport changes.
        if (!_seen.Add(device)) return;
        if (!StandbyOn(device) || !_config.Get().Display.OpenOnConnect) return;
        try
        {
            if (_config.Get().Display.FollowComputerLock && OperatingSystem.IsMacOS())
            {
                await SyncSessionAsync(ct, true);
                return;
            }
            await LightPanel(device, adb, why, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Unmarking on failure lets the next round try the phone again.
            _seen.Remove(device);
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "{Device}: failed to wake phone ({Why})", device, why);
            _seen.Remove(device);
        }
    }

    private bool StandbyOn(string device)
    {
        var settings = _config.Get();
        // True only for the one phone chosen as DeviceSerial, and only while it is in use and
        // standby is not "off".
        return settings.Display.Standby != "off" && settings.DeviceSerial == device && settings.UsesUsbDevice(device);
    }

    /// <summary>
    /// Called by the screen synchronizer; with no adb it throws instead of returning quietly.
    /// </summary>
    private async Task ApplyScreenAsync(string device, bool locked, CancellationToken ct)
    {
        var adb = FindAdb(_config.Get().AdbPath) ?? throw new IOException("ADB is not available");
        if (locked)
        {
            await Adb(adb, ["-s", device, "shell", "input", "keyevent", "KEYCODE_SLEEP"], ct);
        }
        else
        {
            await Adb(adb, ["-s", device, "shell", "input", "keyevent", "KEYCODE_WAKEUP"], ct);
            await Adb(adb, ["-s", device, "shell", "wm", "dismiss-keyguard"], ct);
            await Adb(adb, ["-s", device, "shell", "am", "start", "-n", PanelActivity], ct);
        }
        _log.LogInformation("{Device}: phone screen {State}", device, locked ? "asleep" : "awake");
    }

    public async Task SleepPhonesAsync(CancellationToken ct = default)
    {
        var adb = FindAdb(_config.Get().AdbPath);
        if (adb is null) return;
        // Waits up to SleepRoundWait for a round to finish, but goes on even without the semaphore
        // and releases it only if it was held.
        var held = await _round.WaitAsync(SleepRoundWait, ct);
        try
        {
            CancellationToken rounds;
            try
            {
                // Reading the token of a disposed source throws, which means the loop has ended,
                // so there is nothing to do.
                rounds = _rounds?.Token ?? CancellationToken.None;
            }
            catch (ObjectDisposedException)
            {
                return;
            }
            // Linked to the round source, so a stop cancels the sleep calls too.
            using var calls = CancellationTokenSource.CreateLinkedTokenSource(ct, rounds);
            foreach (var d in _devices)
            {
                if (_stopping) return;
                try
                {
                    await Adb(adb, ["-s", d, "shell", "input", "keyevent", "KEYCODE_SLEEP"], calls.Token);
                    _log.LogInformation("{Device}: phone screen asleep (lock shortcut)", d);
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch (Exception ex)
                {
                    _log.LogWarning(ex, "{Device}: failed to sleep phone screen", d);
                }
            }
        }
        finally
        {
            if (held) _round.Release();
        }
    }

    internal TimeSpan SleepRoundWait { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>
    /// A missing file gives an empty map; an unreadable one is logged and also gives an empty map.
    /// </summary>
    private Dictionary<string, string> LoadOriginals()
    {
        if (!File.Exists(_originalsPath)) return new Dictionary<string, string>();
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(_originalsPath))
                ?? new Dictionary<string, string>();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            _log.LogWarning("could not read standby-originals.json ({Message}); the phone's own stay_on_while_plugged_in "
                + "value is lost and the next standby round records whatever it holds now", ex.Message);
            return new Dictionary<string, string>();
        }
    }

    private bool SaveOriginals()
    {
        try
        {
            AppPaths.WriteAllTextPrivate(_originalsPath, System.Text.Json.JsonSerializer.Serialize(Originals));
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log.LogWarning("could not save standby-originals.json ({Message})", ex.Message);
            return false;
        }
    }

    /// <summary>
    /// An existing entry returns true without reading, so the first value survives later rounds
    /// that see 7. "null" means the setting was never set and is kept as such. If saving fails, the
    /// entry is dropped so that memory matches the file.
    /// </summary>
    private async Task<bool> RememberStayOn(string adb, string d, CancellationToken ct)
    {
        if (Originals.ContainsKey(d)) return true;
        var value = (await Adb(adb, ["-s", d, "shell", "settings", "get", "global", "stay_on_while_plugged_in"], ct, true)).Trim();
        if (value != "null" && !int.TryParse(value, out _))
        {
            _log.LogWarning("{Device}: could not read stay_on_while_plugged_in ({Value}); leaving it alone", d, value);
            return false;
        }
        Originals[d] = value;
        if (SaveOriginals()) return true;
        Originals.Remove(d);
        return false;
    }

    /// <summary>
    /// The awake markers are cleared before the call, so standby can set 7 again later. A stored
    /// "null" deletes the setting. On an adb failure the entry is kept and retried next round.
    /// </summary>
    private async Task RestoreStayOn(string adb, string d, CancellationToken ct)
    {
        if (!Originals.TryGetValue(d, out var value)) return;
        _awakeSet.RemoveWhere(k => k.StartsWith(d + ":", StringComparison.Ordinal));
        try
        {
            string[] args = value == "null"
                ? ["-s", d, "shell", "settings", "delete", "global", "stay_on_while_plugged_in"]
                : ["-s", d, "shell", "settings", "put", "global", "stay_on_while_plugged_in", value];
            await Adb(adb, args, ct);
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
            return;
        }
        Originals.Remove(d);
        SaveOriginals();
        _log.LogInformation("{Device}: stay_on_while_plugged_in restored", d);
    }

    /// <summary>
    /// Finds the key provider in the package dump, reads the key, and sends the link's pin to the
    /// phone. Without a provider the key is forgotten and the phone is marked as old; a version
    /// read then fills UpdateService.AppVersion only if it is still unset.
    /// </summary>
    private async Task ReadKeyAsync(string adb, string d, CancellationToken ct)
    {
        if (_usb is null) return;
        _keyTriedAt[d] = Environment.TickCount64;
        var dump = await Adb(adb, ["-s", d, "shell", "dumpsys", "package", "net.zennotec.zenreno.deskpanel"], ct, true);
        var key = UsbLink.OwnsKeyProvider(dump)
            ? UsbLink.ParseKey(await Adb(adb,
                ["-s", d, "shell", "content", "query", "--uri", "content://net.zennotec.zenreno.deskpanel.usb/key"], ct, true))
            : null;
        if (key is not null)
        {
            await Adb(adb, ["-s", d, "shell", "content", "insert", "--uri", "content://net.zennotec.zenreno.deskpanel.usb/pin",
                "--bind", "fp:s:" + _usb.Pin], ct, true);
            _usb.SetKey(d, key);
            _oldApp.Remove(d);
            return;
        }
        _usb.Forget(d);
        if (!_oldApp.Add(d)) return;
        _log.LogWarning("{Device}: the ZenreNo app on the phone is too old for this agent's USB connection; "
            + "update it from the settings page", d);
        var version = UsbLink.ParseVersionName(dump);
        if (version is not null && UpdateService.AppVersion is null)
            UpdateService.AppVersion = version;
    }

    /// <summary>
    /// For example, a check at tick 10 000 read at tick 35 000 with a 30 000 window gives 25 000
    /// &lt; 30 000, so it is recent.
    /// </summary>
    private bool KeyAskedRecently(string d, long window) =>
        _keyTriedAt.TryGetValue(d, out var at) && Environment.TickCount64 - at < window;

    /// <summary>
    /// A cancellation of this token is rethrown; any other failure counts as no lock screen.
    /// </summary>
    private async Task<bool> KeyguardShowingAsync(string adb, string d, CancellationToken ct)
    {
        try
        {
            return KeyguardShowing(await Adb(adb, ["-s", d, "shell", "dumpsys", "window"], ct, true));
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or OperationCanceledException or Win32Exception)
        {
            _log.LogInformation("{Device}: could not read the lock screen state ({Why}); not unlocking", d, ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Any one of the three markers counts as showing.
    /// </summary>
    internal static bool KeyguardShowing(string dumpsysWindow) =>
        dumpsysWindow.Contains("mShowingLockscreen=true", StringComparison.Ordinal)
        || dumpsysWindow.Contains("isKeyguardShowing=true", StringComparison.Ordinal)
        || dumpsysWindow.Split('\n').Any(line => line.Trim() == "showing=true");

    /// <summary>
    /// Matches on the second-to-last field only, whatever the target: a line ending in "tcp:8765
    /// tcp:9000" matches.
    /// </summary>
    internal static bool HasAnyRule(string list) => list.Split('\n')
        .Select(l => l.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        .Any(p => p.Length >= 2 && p[^2] == Rule);

    /// <summary>
    /// Also requires the last field to equal TargetRule, so a rule that points at another port is
    /// not this agent's.
    /// </summary>
    private bool HasOwnRule(string list) => list.Split('\n')
        .Select(l => l.Split(new[] { ' ', '\t', '\r' }, StringSplitOptions.RemoveEmptyEntries))
        .Any(p => p.Length >= 2 && p[^2] == Rule && p[^1] == TargetRule);

    /// <summary>
    /// Prunes per-phone memory to the given list, but keeps the SDK entries of phones with a call
    /// in flight. StateChanged fires only when the ordered serial list changes.
    /// </summary>
    private void SetDevices(string[] devices)
    {
        _awakeSet.RemoveWhere(k => !devices.Any(d => k.StartsWith(d + ":")));
        _reverseSet.IntersectWith(devices);
        foreach (var d in _sdk.Keys.Except(devices).Where(d => !_pending.Contains(d)).ToList())
            _sdk.Remove(d);
        foreach (var d in _transport.Keys.Except(devices).ToList())
            _transport.Remove(d);
        var changed = string.Join(",", devices) != string.Join(",", _devices);
        _devices = devices;
        if (changed) StateChanged?.Invoke();
    }

    private void Report(string state)
    {
        if (state == _lastState) return;
        _lastState = state;
        _log.LogInformation("{State}", state);
    }

    /// <summary>
    /// Uses a configured path that exists, then PATH entries, then common SDK and package folders,
    /// returning the first file found; on Windows the PATH entries are trimmed of quotes.
    /// </summary>
    public static string? FindAdb(string? configured)
    {
        if (!string.IsNullOrEmpty(configured) && File.Exists(configured)) return configured;
        var candidates = new List<string>();
        if (!OperatingSystem.IsWindows())
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':', StringSplitOptions.RemoveEmptyEntries))
                candidates.Add(Path.Combine(dir, "adb"));
            candidates.AddRange(
            [
                Path.Combine(home, "Android", "Sdk", "platform-tools", "adb"),
                Path.Combine(home, "Library", "Android", "sdk", "platform-tools", "adb"),
                "/opt/homebrew/bin/adb",
                "/usr/local/bin/adb",
                "/usr/bin/adb",
                "/usr/lib/android-sdk/platform-tools/adb",
            ]);
            return candidates.FirstOrDefault(File.Exists);
        }
        foreach (var dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            candidates.Add(Path.Combine(dir.Trim().Trim('"'), "adb.exe"));
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        candidates.Add(Path.Combine(local, "Android", "Sdk", "platform-tools", "adb.exe"));
        var winget = Path.Combine(local, "Microsoft", "WinGet", "Packages");
        if (Directory.Exists(winget))
            candidates.AddRange(Directory.GetDirectories(winget, "Google.PlatformTools*")
                .Select(d => Path.Combine(d, "platform-tools", "adb.exe")));
        return candidates.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// A token such as "transport_id:5" maps the line's first field to "5"; lines without one are
    /// skipped, and errors give an empty map.
    /// </summary>
    private static async Task<Dictionary<string, string>> Transports(string adb, CancellationToken ct)
    {
        var map = new Dictionary<string, string>();
        try
        {
            var output = await Adb(adb, ["devices", "-l"], ct);
            foreach (var line in output.Split('\n').Skip(1))
            {
                var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length <= 1) continue;
                var id = parts.FirstOrDefault(x => x.StartsWith("transport_id:", StringComparison.Ordinal));
                if (id is not null) map[parts[0]] = id.Substring("transport_id:".Length);
            }
        }
        catch (Exception ex) when (ex is IOException or TimeoutException)
        {
        }
        return map;
    }

    /// <summary>
    /// Passes the arguments as one raw string, unlike the list overload, which adds each argument
    /// separately.
    /// </summary>
    internal static Task<string> Adb(string adb, string args, CancellationToken ct, bool anyExit = false) =>
        RunAdb(new ProcessStartInfo(adb, args), ct, anyExit);

    internal static Task<string> Adb(string adb, IEnumerable<string> args, CancellationToken ct, bool anyExit = false)
    {
        var psi = new ProcessStartInfo(adb);
        foreach (var arg in args) psi.ArgumentList.Add(arg);
        return RunAdb(psi, ct, anyExit);
    }

    /// <summary>
    /// Refuses to start while the session ends. Each call is limited to 8 s, and a nonzero exit
    /// throws unless anyExit is set, in which case the output is returned anyway.
    /// </summary>
    private static async Task<string> RunAdb(ProcessStartInfo psi, CancellationToken ct, bool anyExit)
    {
        if (SessionEnding) throw new OperationCanceledException("the session is ending");
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        psi.WorkingDirectory = AppPaths.NeutralCwd;
        var result = await ToolProcess.RunAsync(psi, TimeSpan.FromSeconds(8), ct);
        if (result.ExitCode != 0 && !anyExit)
            throw new IOException($"ADB exited with code {result.ExitCode}");
        return result.Output;
    }

    /// <summary>
    /// Settable so that the time source and the server process lookup can be replaced.
    /// </summary>
    internal static Func<long> Clock { get; set; } = () => Environment.TickCount64;
    internal static Func<int, CancellationToken, Task<int?>> FindServerPid { get; set; } = AdbServerPidAsync;

    /// <summary>
    /// A saved original is owed back once standby no longer applies to that phone.
    /// </summary>
    private bool OwesRestore(string d) => Originals.ContainsKey(d) && !StandbyOn(d);

    private sealed record Handoff(long Until, string[] Serials);

    /// <summary>
    /// The Exchange makes a second Dispose a no-op, so the install count drops only once per scope.
    /// </summary>
    private sealed class InstallScope(AdbReverse owner) : IDisposable
    {
        int _done;
        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) Interlocked.Decrement(ref owner._installs);
        }
    }
}
