using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// Keeps the phone's battery inside its comfort band by switching a charger that
/// can actually cut the power. Switched either through a Shortcut on this device
/// or through a Home Assistant switch, per ChargeConfig.Method. It only switches
/// a supply it was configured to have.
public sealed class ChargeGuard : BackgroundService
{
    readonly ConfigStore config;
    readonly HomeAssistant ha;
    readonly PushStore push;
    readonly AudioControl audio;
    readonly ILogger<ChargeGuard> log;
    const long RetryMs = 600_000;
    const long SilentMs = 600_000;
    private sealed record HaTarget(string Entity, string Url, string Token);

    // The state switch only remembers that a command was submitted. OFF owners are
    // saved separately until power is successfully switched back on, so the app
    // cannot lose track of a supply it cut. Recovery uses the owner's URL, with the
    // current token when the URL is unchanged and the owner's token otherwise.

    // the latest report from the on-device Shortcut; cached so a dashboard load
    // can show the battery even when the app is closed
    static PhoneBatteryReport _report;
    string _last;
    long _lastAt;
    string _error;
    /// <summary>
    /// Serializes Check and Switch so _offHa, _last and _lastAt change under one owner.
    /// </summary>
    readonly SemaphoreSlim _switchGate = new(1, 1);
    private HaTarget _offHa;

    /// <summary>
    /// Only a may be null.
    /// </summary>
    private static bool SameSupply(HaTarget a, HaTarget b)
        => a is not null && a.Entity == b.Entity && a.Url == b.Url;

    /// <summary>
    /// Example: owner (sw, U, t1) and current (sw, U, t2) give (sw, U, t2). If the current URL is
    /// U2 or its token is null, the owner is used unchanged.
    /// </summary>
    private static HaTarget RecoveryTarget(HaTarget owner, HaTarget current)
        => owner.Url == current.Url && current.Token is { } token
            ? owner with { Token = token }
            : owner;

    private static HaTarget Target(AgentConfig cfg)
        => new(cfg.Charge.Entity, cfg.HomeAssistant.Url, cfg.HomeAssistant.Token);

    private static bool SameSupplySettings(ChargeConfig requested,
                                           string requestedUrl,
                                           AgentConfig current)
        => requested.Method == current.Charge.Method
           && requested.Entity == current.Charge.Entity
           && requested.OnShortcut == current.Charge.OnShortcut
           && requested.OffShortcut == current.Charge.OffShortcut
           && (requested.Method == ChargeConfig.MethodShortcuts
               || requestedUrl == current.HomeAssistant.Url);

    public ChargeGuard(ConfigStore config, HomeAssistant ha, PushStore push,
                       AudioControl audio, ILogger<ChargeGuard> log)
    { this.config = config; this.ha = ha; this.push = push; this.audio = audio; this.log = log; }

    /// <summary>
    /// Called by POST /api/battery, fire-and-forget from the Shortcut.
    /// source tells where the level came from; null from an older binary
    /// that predates the field.
    /// usb is the port type reported with it, if any.
    /// Both are trimmed and lower-cased; blank values are stored as null.
    /// </summary>
    public static void Report(int level, bool plugged, double? temp,
                              string? source = null, string? usb = null)
        => _report = new PhoneBatteryReport(Math.Clamp(level, 0, 100), plugged, temp,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            string.IsNullOrWhiteSpace(source) ? null : source.Trim().ToLowerInvariant(),
            string.IsNullOrWhiteSpace(usb) ? null : usb.Trim().ToLowerInvariant());

    public static PhoneBatteryReport? LastReport => _report;

    /// <summary>
    /// A _lastAt of 0 means nothing has been switched yet.
    /// </summary>
    public object Status() => new {
        report = _report, lastSwitch = _last,
        lastSwitchAt = _lastAt == 0 ? (long?)null : _lastAt, error = _error };

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        await Task.Delay(5000, ct);
        while (!ct.IsCancellationRequested)
        {
            // One failed check is logged and the loop keeps running. Cancellation ends it through
            // Task.Delay.
            try { await Check(); }
            catch (Exception e) { log.LogWarning("charge guard: {Msg}", e.Message); }
            await Task.Delay(30_000, ct);
        }
    }

    /// Which way to flip the charger now, if at all. Pure so it can be tested.
    public static string? Decide(ChargeConfig c, PhoneBatteryReport? r, long now, string? last, long lastAt)
    {
        // A report older than ten minutes is treated as gone: the phone has been off,
        // dead, or the agent restarted, so there is no battery state to act on.
        if (r is null || now - r.At is var age && (age < 0 || age > SilentMs))
            // Never strand the phone on an unknown supply. The OFF owner is kept
            // separately and can still be recovered without a phone report.
            return last == "off" ? "on" : null;

        // Retry at most every ten minutes even on our own action: a Shortcut that
        // errored, or a HA switch that ignored us, should not be hammered.
        bool due = now - lastAt > RetryMs;
        // Hysteresis, for example Min 40 and Max 80: power goes off at 80% or more only while
        // plugged, and back on at 40% or less only while unplugged.
        if (r.Level >= c.Max && r.Plugged && (last != "off" || due)) return "off";
        if (r.Level <= c.Min && !r.Plugged && (last != "on" || due)) return "on";
        return null;
    }

    async Task Check()
    {
        await _switchGate.WaitAsync();
        try
        {
        var cfg = config.Get(); var c = cfg.Charge;
        var target = Target(cfg);
        var owner = _offHa;
        // Disable/method/supply changes must wait for a known-good ON. If HA was
        // unreachable or its token changed, recovery keeps the owner's URL and can
        // use the owner's token; the plan is forgotten only after it succeeds.
        if (owner is not null
            && (!c.Enabled || c.Method == ChargeConfig.MethodShortcuts
                || !SameSupply(owner, target)
                || (owner.Token is not null && target.Token is null)))
        {
            // Recovery always goes through Home Assistant, even when the current method is
            // Shortcuts, because only an HA switch can be an OFF owner. Success clears _offHa
            // inside SwitchCore.
            var recovery = await SwitchCore(new ChargeConfig { Method = ChargeConfig.MethodHa },
                ChargeConfig.ActionOn, RecoveryTarget(owner, target));
            // After a successful recovery, the "on" it recorded belongs to the old supply.
            // Clearing _last and _lastAt (zero makes the retry gate due at once) lets the new
            // supply be decided from scratch.
            if (recovery is null && (c.Method == ChargeConfig.MethodShortcuts || !SameSupply(owner, target)))
            {
                _last = null;
                _lastAt = 0;
            }
            // This tick ends whether or not recovery succeeded, so a failed recovery is tried
            // again on the next tick, 30 s later.
            return;
        }
        // Disabled while we had turned it off: put power back, or the phone
        // would sit on the charger forever.
        if (!c.Enabled) { if (_last == ChargeConfig.ActionOff) await SwitchCore(c, ChargeConfig.ActionOn, target); return; }
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // A submitted OFF on this supply counts as the last action even if the
        // switch reported a failure, so the ordinary retry gate applies to it.
        var comparisonLast = SameSupply(_offHa, target)
            ? ChargeConfig.ActionOff
            : _last;
        if (Decide(c, _report, now, comparisonLast, _lastAt) is { } action)
            await SwitchCore(c, action, target);
        }
        finally { _switchGate.Release(); }
    }

    /// Manual switch, from the dashboard toggle: one way, no decisions.
    public async Task<string?> Switch(ChargeConfig c, string action)
    {
        // The URL is read before waiting for the gate, so a config saved while waiting is caught
        // by the comparison below.
        var switchUrl = config.Get().HomeAssistant.Url;
        await _switchGate.WaitAsync();
        try
        {
        var switchCfg = config.Get();
        if (!SameSupplySettings(c, switchUrl, switchCfg))
            return "the power settings changed; test the new supply again";
        // Switches with the stored settings rather than the caller's copy.
        c = switchCfg.Charge;   // cannot revive defaults saved concurrently
        var target = Target(switchCfg);
        // A manual OFF on a different supply first turns the old owner back on. Otherwise the OFF
        // below would overwrite _offHa and lose track of the supply still cut. If that recovery
        // fails, its error is returned and nothing else is switched.
        if (action == ChargeConfig.ActionOff && _offHa is { } owner
            && (c.Method == ChargeConfig.MethodShortcuts || !SameSupply(owner, target))
            && await SwitchCore(new ChargeConfig { Method = ChargeConfig.MethodHa },
                ChargeConfig.ActionOn, RecoveryTarget(owner, target)) is { } error)
            return error;
        return await SwitchCore(c, action, target);
        }
        finally { _switchGate.Release(); }
    }

    async Task<string?> SwitchCore(ChargeConfig c, string action, HaTarget target)
    {
        string? error;
        bool submitted = false;
        if (c.Method == ChargeConfig.MethodShortcuts)
        {
            var id = action == ChargeConfig.ActionOn ? c.OnShortcut : c.OffShortcut;
            var cfg = config.Get();
            // This counts as submitted only when the id names a configured shortcut.
            submitted = cfg.Shortcuts.Any(s => s.Id == id);
            error = string.IsNullOrWhiteSpace(id)
                ? "no shortcut set for power " + action
                : Shortcuts.Run(cfg, id, log, push, audio, false, null);
        }
        else if (string.IsNullOrWhiteSpace(target.Entity))
        {
            error = "no Home Assistant switch set";
        }
        else
        {
            // With no current token, this falls back to the token saved with the OFF owner of the
            // same supply.
            var recovery = action == ChargeConfig.ActionOn && SameSupply(_offHa, target)
                ? _offHa : null;
            var result = await ha.SwitchAsync(target.Entity, action == ChargeConfig.ActionOn,
                new HomeAssistantConfig {
                    Url = target.Url,
                    Token = target.Token ?? recovery?.Token,
                });
            error = result.Error;
            submitted = result.Submitted;
            // The owner is recorded once the command was submitted, even if HA reported an error,
            // since the power may already be cut.
            if (action == ChargeConfig.ActionOff && result.Submitted)
                _offHa = target;
            if (action == ChargeConfig.ActionOn && error is null && SameSupply(_offHa, target))
                _offHa = null; // recovered; A/B/A may enter OFF afresh
        }
        // _lastAt advances on failures too, so a failed attempt also waits out RetryMs before
        // Decide repeats it.
        if (error is null || (action == ChargeConfig.ActionOff && submitted))
            _last = action;
        _lastAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        _error = error;
        if (error is null) log.LogInformation(
            "charge guard: power {Action} (phone at {Level}%)", action, _report?.Level);
        else log.LogWarning("charge guard: power {Action} failed: {Error}", action, error);
        return error;
    }
}
