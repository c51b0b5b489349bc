namespace ZenreNo.Agent;

/// <summary>
/// Push-to-talk: a lease opens a microphone while the phone's button is held and keeps it open
/// while the phone renews it. When the last lease on a microphone ends, or lapses unrenewed, the
/// microphone goes back to the mute state it had at rest. Lease tokens are 32 hex digits.
/// </summary>
internal sealed class MicrophoneLeases(Func<string, bool?> muted, Func<string, bool, bool> setMuted, Func<long> now)
{
    /// A lease not renewed within this many milliseconds lapses.
    internal const long LeaseMs = 5000;

    private sealed record Lease(string Mic, long Until);

    private readonly Lock _gate = new();
    private readonly Dictionary<string, Lease> _leases = new(StringComparer.Ordinal);
    /// Each leased microphone's mute state at rest.
    private readonly Dictionary<string, bool> _rest = new(StringComparer.Ordinal);

    /// Opens the microphone and returns the lease, or null for an unknown microphone or one that
    /// could not be opened.
    public string? Begin(string id)
    {
        using var _ = _gate.EnterScope();
        if (!_rest.ContainsKey(id))
        {
            if (muted(id) is not { } current) return null;
            if (current && !setMuted(id, false)) return null;
            _rest[id] = current;
        }
        var lease = Guid.NewGuid().ToString("N");
        _leases[lease] = new Lease(id, now() + LeaseMs);
        return lease;
    }

    /// Keeps a live lease open for another LeaseMs.
    public bool Renew(string lease)
    {
        using var _ = _gate.EnterScope();
        if (!_leases.TryGetValue(lease, out var held) || held.Until < now()) return false;
        _leases[lease] = held with { Until = now() + LeaseMs };
        return true;
    }

    /// Ends a lease; the microphone goes back to rest when no other lease holds it.
    public bool End(string lease)
    {
        using var _ = _gate.EnterScope();
        if (!_leases.Remove(lease, out var held)) return false;
        return Release(held.Mic);
    }

    /// Ends the leases that lapsed, or every lease when all is set (the agent is stopping).
    public void Sweep(bool all)
    {
        using var _ = _gate.EnterScope();
        var at = now();
        foreach (var (lease, held) in _leases.ToArray())
            if (all || held.Until < at)
            {
                _leases.Remove(lease);
                Release(held.Mic);
            }
    }

    /// Drops every lease, puts each leased microphone back to rest, and answers each one's mute
    /// state at rest.
    public IReadOnlyDictionary<string, bool> AbandonAll()
    {
        using var _ = _gate.EnterScope();
        var atRest = new Dictionary<string, bool>(_rest, StringComparer.Ordinal);
        _leases.Clear();
        foreach (var (mic, rest) in atRest)
        {
            if (rest) setMuted(mic, true);
            _rest.Remove(mic);
        }
        return atRest;
    }

    /// The microphone was opened for good, so ending its leases leaves it open.
    public void Reopened(string id)
    {
        using var _ = _gate.EnterScope();
        if (_rest.ContainsKey(id)) _rest[id] = false;
    }

    // Callers hold _gate.
    private bool Release(string mic)
    {
        if (_leases.Values.Any(l => l.Mic == mic) || !_rest.Remove(mic, out var rest)) return true;
        return !rest || setMuted(mic, true);
    }
}
