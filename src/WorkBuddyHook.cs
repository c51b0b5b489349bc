namespace ZenreNo.Agent;

/// <summary>
/// Permission requests from WorkBuddy arrive at /api/hooks/workbuddy/permission; the hook is
/// installed in ~/.workbuddy/settings.json.
/// </summary>
public static class WorkBuddyHook
{
    public const string Endpoint = "/api/hooks/workbuddy/permission";

    /// <summary>
    /// Phone approvals for WorkBuddy are on, and a sessions card asks for them.
    /// </summary>
    internal static bool Allowed(AgentConfig cfg)
    {
        // Both must hold. A widget whose workBuddyApprovals flag is missing or not true does not
        // count.
        return cfg.WorkBuddy.PhoneApprovals &&
               cfg.Widgets(true).Any(w => w.Type == "sessions" && w.Bool("workBuddyApprovals") == true);
    }

    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static readonly string SettingsPath = Path.Combine(Home, ".workbuddy", "settings.json");

    public static bool Installed() => ClaudeHook.Installed(SettingsPath, Endpoint);

    // Polled by the UI, so the answer is kept for CacheMs.
    private static readonly Lock CacheLock = new();
    /// <summary>
    /// long.MinValue means "never read", so the first call and the first call after ForgetCached
    /// always read the settings file.
    /// </summary>
    private static long _cachedAt = long.MinValue;
    private static bool _cachedInstalled;
    internal const long CacheMs = 5000;

    /// <summary>Cached <see cref="Installed"/>.</summary>
    public static bool InstalledCached() => InstalledCached(Environment.TickCount64, Installed);

    internal static bool InstalledCached(long nowMs, Func<bool> read)
    {
        using var _ = CacheLock.EnterScope();
        // TickCount64 only moves forward. For 5000 ms the last answer stands, even if the file
        // changed in the meantime.
        if (_cachedAt != long.MinValue && nowMs - _cachedAt < CacheMs)
        {
            return _cachedInstalled;
        }

        _cachedInstalled = read();
        _cachedAt = nowMs;
        return _cachedInstalled;
    }

    /// <summary>Invalidate the cache after an install/uninstall so the next UI poll sees the new state.</summary>
    internal static void ForgetCached()
    {
        using var _ = CacheLock.EnterScope();
        _cachedAt = long.MinValue;
    }

    public static string? Configure(bool install, int port, int timeoutSec)
    {
        string? result = ClaudeHook.Configure(install, port, timeoutSec, SettingsPath, Endpoint);
        // The cache is forgotten whether or not Configure reported a fault.
        ForgetCached();
        return result;
    }
}
