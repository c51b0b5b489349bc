namespace ZenreNo.Agent;

/// <summary>
/// Makes the phones' screens follow the computer's lock: asleep while it is locked, awake on the
/// panel once it is unlocked. Each phone is told only when the lock state differs from what it
/// was last given, unless forced; a phone whose change failed is tried again on the next call.
/// </summary>
public sealed class ScreenSynchronizer
{
    private readonly Func<bool?> _isLocked;
    private readonly Func<string, bool, CancellationToken, Task> _apply;
    private readonly Dictionary<string, bool> _applied = new();
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>A null from <paramref name="isLocked"/> means the lock state cannot be told, and nothing is changed.</summary>
    public ScreenSynchronizer(Func<bool?> isLocked, Func<string, bool, CancellationToken, Task> apply)
    {
        _isLocked = isLocked;
        _apply = apply;
    }

    /// <summary>True when at least one phone was changed.</summary>
    public async Task<bool> ReconcileAsync(IReadOnlyList<string> devices, CancellationToken ct, bool force = false)
    {
        if (_isLocked() is not bool locked) return false;
        await _gate.WaitAsync(ct);
        try
        {
            // A phone that left is given the state afresh when it comes back.
            foreach (var gone in _applied.Keys.Except(devices).ToList()) _applied.Remove(gone);
            var changed = false;
            foreach (var d in devices)
            {
                if (!force && _applied.TryGetValue(d, out var was) && was == locked) continue;
                // Forgotten first, so a failed change is retried rather than taken as done.
                _applied.Remove(d);
                await _apply(d, locked, ct);
                _applied[d] = locked;
                changed = true;
            }
            return changed;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Forgets what every phone was given, so the next reconcile tells them all again.</summary>
    public async Task ResetAsync(CancellationToken ct)
    {
        await _gate.WaitAsync(ct);
        try { _applied.Clear(); }
        finally { _gate.Release(); }
    }
}
