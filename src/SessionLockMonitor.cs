namespace ZenreNo.Agent;

/// <summary>
/// Lets the phones' screens follow the computer's lock (Display.FollowComputerLock, macOS): while the setting is on,
/// the lock state is checked every two seconds and AdbReverse brings the phones in line when it changes; when the
/// setting is turned off, the phones are handed back. Other systems have nothing to follow, and the loop ends.
/// </summary>
public sealed class SessionLockMonitor(AdbReverse adb, ConfigStore config, ILogger<SessionLockMonitor> log) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (!OperatingSystem.IsMacOS()) return;
        var following = false;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                var follow = config.Get().Display.FollowComputerLock;
                if (follow) await adb.SyncSessionAsync(ct);
                else if (following) await adb.ResetSessionAsync(ct);
                following = follow;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception ex) { log.LogDebug("session lock: {Msg}", ex.Message); }
            await Task.Delay(2000, ct);
        }
    }
}
