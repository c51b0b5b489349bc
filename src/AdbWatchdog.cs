namespace ZenreNo.Agent;

/// <summary>Tells when to restart the ADB daemon after it has stopped answering our own commands for a while.</summary>
internal sealed class AdbWatchdog
{
    private readonly long _silentMs;
    private readonly long _cooldownMs;
    private long? _silentSince;
    private long? _restartedAt;

    public AdbWatchdog(long silentMs = 60_000, long cooldownMs = 300_000)
    {
        _silentMs = silentMs;
        _cooldownMs = cooldownMs;
    }

    /// <summary>ADB answered(success, timed out, whatever) -- but it WAS running, so not the problem.</summary>
    public void Answered() => _silentSince = null;

    /// <summary>True at most once per cooldown, after ADB has been not-running for the silence window.</summary>
    public bool Silent(long now)
    {
        // The first silent call starts the window: with the defaults, calls at 0 and 60000 give
        // true at 60000.
        _silentSince ??= now;
        if (now - _silentSince < _silentMs) return false;
        // While _restartedAt is null this comparison is false, so the first restart is never held
        // back.
        if (now - _restartedAt < _cooldownMs) return false;   // don't thrash on a host that cannot start it
        _restartedAt = now;
        _silentSince = null;
        return true;
    }
}
