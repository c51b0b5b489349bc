namespace ZenreNo.Agent;

/// <summary>
/// AgeMs reads SampledAt as a Stopwatch timestamp, so it must come from that clock.
/// </summary>
public sealed record MediaSnapshot(string App, string Title, string Artist, string Album,
    bool Playing, long PosMs, long DurMs, int ArtId, bool CanSeek,
    double PlaybackRate = 1.0)
{
    /// <summary>Monotonic capture time. Not part of PC↔phone JSON.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public long SampledAt { get; init; }

    /// <summary>Milliseconds since SampledAt; 0 when it was never set.</summary>
    public long AgeMs => SampledAt == 0 ? 0
        : Math.Max(0, (long)System.Diagnostics.Stopwatch.GetElapsedTime(SampledAt).TotalMilliseconds);
}

/// <summary>
/// Pure timeline math; never sample Windows or call wall clocks from inside this type.
/// </summary>
public static class MediaTimeline
{
    /// <summary>
    /// Null, zero, negative, NaN and infinite rates all give 1.0.
    /// </summary>
    public static double NormalizePlaybackRate(double? rate) =>
        rate is > 0 and var r && double.IsFinite(r) ? r : 1.0;

    public static long AdvancePositionMs(long positionMs, double elapsedMs, bool playing,
        double? playbackRate, long durationMs)
    {
        // Example: 10000 ms, playing, 2000 ms elapsed at rate 1.5 gives 13000.
        double advanced = positionMs;
        if (playing && double.IsFinite(elapsedMs) && elapsedMs > 0)
            advanced += elapsedMs * NormalizePlaybackRate(playbackRate);
        if (double.IsNaN(advanced) || advanced <= 0)
            return 0;
        // A duration of 0 or less means unknown, so there is no upper clamp.
        if (durationMs > 0 && advanced >= durationMs)
            return durationMs;
        // Guards the cast, which would overflow at or above long.MaxValue.
        return advanced >= long.MaxValue ? long.MaxValue : (long)Math.Round(advanced);
    }
}

/// <summary>
/// Record equality compares Bytes by reference, so the cache compares contents itself.
/// </summary>
public sealed record AlbumArt(byte[] Bytes, string Mime);

// CanControl says whether the volume and mute can be controlled at all.
public sealed record AudioSnapshot(int Volume, bool Muted, bool CanControl = true);
