namespace ZenreNo.Agent;

/// <summary>
/// A power action (sleep, restart, shut down) runs only when confirmed: arming it hands out a
/// token, and the action goes ahead only with that token for the same action, within
/// <see cref="WindowMs"/>, and only once.
/// </summary>
internal sealed class PowerConfirmations(Func<long> now)
{
    internal const long WindowMs = 10_000;

    private readonly Lock _gate = new();
    private readonly Dictionary<string, (string Id, long At)> _armed = new(StringComparer.Ordinal);

    /// Arms the action and returns its token.
    public string Arm(string id)
    {
        using var _ = _gate.EnterScope();
        var at = now();
        // Lapsed tokens are dropped here, so the table stays small.
        foreach (var (token, armed) in _armed.ToArray())
            if (at - armed.At > WindowMs) _armed.Remove(token);
        var issued = Guid.NewGuid().ToString("N");
        _armed[issued] = (id, at);
        return issued;
    }

    /// Whether the token confirms this action now; a token is used up by any attempt.
    public bool Consume(string token, string id)
    {
        using var _ = _gate.EnterScope();
        return _armed.Remove(token, out var armed) && armed.Id == id && now() - armed.At is >= 0 and <= WindowMs;
    }
}
