namespace ZenreNo.Agent;

/// <summary>
/// A process-wide change signal for the composed state document.
/// Subsystems whose cached state changed (media, polls, power…) bump a version
/// <b>and</b> fire <see cref="Changed"/>; subscribers are notified one by one and a
/// failing subscriber does not stop the others.
/// </summary>
public static class StateSignal
{
    private static long _version;
    public static long Version => Interlocked.Read(ref _version);

    public static event Action? Changed;

    public static void Poke()
    {
        // The version is bumped before handlers run, so a handler that reads Version sees the new
        // value.
        Interlocked.Increment(ref _version);
        // The delegate is read once, so subscribers added or removed during this round don't
        // affect it.
        var handlers = Changed;
        if (handlers == null) return;
        foreach (Action handler in handlers.GetInvocationList().Cast<Action>())
            try { handler(); } catch { /* a misbehaving subscriber must not break the pusher */ }
    }

    /// <summary>A <i>signal</i>, not exact change detection: true when title, artist, app,
    /// play state, duration, artwork or playback rate differ, or when the position moved by
    /// more than about 3 s of playback at the reported rate.</summary>
    public static bool MediaChanged(MediaSnapshot? before, MediaSnapshot? after)
    {
        // Two nulls mean no change. Exactly one null means a change.
        if (before is null || after is null) return !ReferenceEquals(before, after);
        var beforeRate = MediaTimeline.NormalizePlaybackRate(before.PlaybackRate);
        var afterRate = MediaTimeline.NormalizePlaybackRate(after.PlaybackRate);
        // Rates are compared with a small tolerance to ignore floating-point noise.
        if (before.Title != after.Title || before.Artist != after.Artist
            || before.App != after.App || before.Playing != after.Playing
            || before.DurMs != after.DurMs || before.ArtId != after.ArtId
            || Math.Abs(beforeRate - afterRate) > 0.001)
            return true;
        // Scale the position tolerance with the rate the OS reported, never below 3 s.
        var tolerance = Math.Max(3000L, (long)Math.Ceiling(3000 * afterRate));
        return Math.Abs(after.PosMs - before.PosMs) > tolerance;
    }
}
