using System.Linq;

namespace ZenreNo.Agent;

/// <summary>One frontend directive: a command the user gave, relayed so every screen
/// reacts the same way.</summary>
public sealed record BridgeEvent(long Seq, string Name, string Text, string Origin, long AtMs = 0);

/// <summary>Bounded replay window for frontend directives.</summary>
/// <remarks>Reconnects can arrive after a browser sleep/wake cycle, so replay data is intentionally
/// ephemeral. Old events age out by time; the RAM limit is only a small safety cap for already-fresh
/// events and does not define the outage the bridge can recover from.</remarks>
public sealed class BridgeStream
{
    /// <summary>
    /// Applied after expiry, so the buffer never holds more than 20 events, even when more than 20
    /// arrive within the replay window.
    /// </summary>
    private const int MaxEvents = 20;
    public static readonly TimeSpan ReplayWindow = TimeSpan.FromMinutes(2);
    private readonly TimeProvider _time;
    private readonly Lock _lock = new();
    private readonly LinkedList<(BridgeEvent Event, long Timestamp)> _events = new();
    private long _seq;

    public BridgeStream(TimeProvider? time = null)
    {
        _time = time ?? TimeProvider.System;
    }

    /// <summary>Newest sequence number.</summary>
    public long Seq
    {
        get { lock (_lock) return _seq; }
    }

    /// <summary>Fires after every accepted <see cref="Publish"/>, once the lock has been released, so subscribers
    /// can read the new head back through <see cref="Seq" />/<see cref="Since" /> without deadlocking.</summary>
    public event Action? Emitted;

    /// <summary>Record a directive and hand back its sequence number.</summary>
    public BridgeEvent Publish(string name, string text, string origin)
    {
        BridgeEvent evt;
        lock (_lock)
        {
            // The sequence advances before any trimming, so numbers are not reused within a
            // process, even for events evicted at once. AtMs is wall-clock time for display, while
            // expiry uses the monotonic timestamp below so clock changes cannot age events early
            // or late.
            evt = new BridgeEvent(++_seq, name, text, origin, _time.GetUtcNow().ToUnixTimeMilliseconds());
            RemoveExpired();
            _events.AddLast((evt, _time.GetTimestamp()));
            while (_events.Count > MaxEvents) _events.RemoveFirst();
        }
        Emitted?.Invoke();
        return evt;
    }

    /// <summary>Every event after <paramref name="seq"/>, excluding the ones <paramref name="forDevice"/> produced itself.</summary>
    public IReadOnlyList<BridgeEvent> Since(long seq, string forDevice)
    {
        lock (_lock)
        {
            RemoveExpired();
            // EventsAfter builds a new list, so callers can enumerate it after the lock is
            // released.
            return EventsAfter(seq, forDevice);
        }
    }

    /// <summary>What a browser that lost its connection should be sent, as one atomic decision. A missing
    /// <c>LastEventId</c>, or one above the buffer head (it came from an older agent process whose numbering
    /// has been reused since), answers with no events and only the current head, so the client re-anchors
    /// rather than drifting.</summary>
    public (long Seq, IReadOnlyList<BridgeEvent> Events) Resume(long? lastEventId, string forDevice)
    {
        lock (_lock)
        {
            RemoveExpired();
            if (lastEventId is not { } last || last > _seq) return (_seq, Array.Empty<BridgeEvent>());
            return (_seq, EventsAfter(last, forDevice));
        }
    }

    /// <summary>Whether a directive is still in the bounded replay window.</summary>
    internal bool StillQueued(long seq)
    {
        lock (_lock)
        {
            RemoveExpired();
            return _events.Any(entry => entry.Event.Seq == seq);
        }
    }

    /// <summary>Drop directives wholly outside the bounded replay window.</summary>
    internal void PruneExpired()
    {
        lock (_lock) RemoveExpired();
    }

    private IReadOnlyList<BridgeEvent> EventsAfter(long sequence, string? device) =>
        _events
            .Select(entry => entry.Event)
            .Where(e => e.Seq > sequence && (device is null || e.Origin != device))
            .ToList();

    private void RemoveExpired()
    {
        var now = _time.GetTimestamp();
        // Events are appended in timestamp order, so only the head needs checking and the loop
        // stops at the first event still inside the window. An event exactly two minutes old
        // counts as expired.
        while (_events.First is { } first && _time.GetElapsedTime(first.Value.Timestamp, now) >= ReplayWindow)
        {
            _events.RemoveFirst();
        }
    }

    /// <summary>Drop the buffer but keep counting upward, so a stream that stopped mid-exchange cannot be
    /// replayed onto the session that starts next.</summary>
    public void Clear()
    {
        lock (_lock) _events.Clear();
    }
}
