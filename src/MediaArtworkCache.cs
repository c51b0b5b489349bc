/*
 * Caches the album art for the current media track and decides when a caller-supplied reader may
 * run again. UpdateAsync takes the track and revision under the lock, resets its state when either
 * one changes, and returns early while a read is in flight or throttled. Otherwise it marks a read
 * as running and awaits the reader outside the lock. A generation counter, bumped on each track
 * change and by Clear, lets a late result be recognised and dropped. Id rises only when the stored
 * bytes or MIME type actually change.
 */
namespace ZenreNo.Agent;

// Keeps the last album art that belonged to the current track. Reads are throttled:
// once a second while a track is new, every 30 seconds after that, and with a growing
// back-off after repeated failures.
internal sealed class MediaArtworkCache
{
    /// <summary>
    /// A first failure adds no wait; from the second on the delay doubles: 2 failures give 1000 ms,
    /// 3 give 2000 ms, and 7 or more give 32000 ms, which is capped to 30000.
    /// </summary>
    private static long Retry(int failures) =>
        failures >= 2 ? Math.Min(30000, 1000L << Math.Min(failures - 2, 5)) : 0;
    private readonly Lock _gate = new();
    private readonly Func<long> _clock;
    private string? _track;
    private long _revision;
    private long _generation;
    private long _started;
    private long _lastRead;
    private long _failedAt;
    private bool _reading;
    private bool _hasRead;
    private int _failures;
    private AlbumArt? _current;
    private int _id;

    public AlbumArt? Current { get { lock (_gate) return _current; } }
    public int Id { get { lock (_gate) return _id; } }

    public MediaArtworkCache(Func<long>? clock = null)
    {
        _clock = clock ?? (() => Environment.TickCount64);
    }

    public async Task UpdateAsync(string track, long revision,
        Func<CancellationToken, Task<AlbumArt?>> read, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        long generation, sampleTime;
        lock (_gate)
        {
            long now = _clock();
            if (_track != track || _revision != revision)
            {
                // Keep artwork while Windows names the track before loading its metadata.
                // Clear it before reading a track whose art may equal the current bytes.
                if (_track != track) _current = null;
                _track = track;
                _revision = revision;
                _generation++;
                _started = now;
                _hasRead = false;
                _reading = false;
                _failures = 0;
            }
            long interval = now - _started <= 8000 ? 1000 : 30000;
            if (read is null || _reading ||
                (_hasRead && now - _lastRead < interval) ||
                (_failures > 0 && now - _failedAt < Retry(_failures)))
                return;
            generation = _generation;
            sampleTime = now;
            _reading = true;
        }

        try
        {
            AlbumArt? art = await read(ct);
            ct.ThrowIfCancellationRequested();
            lock (_gate)
            {
                // The track changed or Clear ran while the reader was awaited, so this result
                // belongs to an older track and is ignored.
                if (generation != _generation)
                    return;
                // A null result or empty bytes count as a failure and feed the Retry back-off.
                if (art is null || art.Bytes is not { Length: > 0 })
                {
                    Failed(generation, sampleTime);
                    return;
                }

                _hasRead = true;
                _lastRead = sampleTime;
                _failures = 0;
                // Identical bytes with the same MIME type keep the existing object and Id, so
                // consumers see no change.
                if (_current is null || _current.Mime != art.Mime ||
                    !_current.Bytes.AsSpan().SequenceEqual(art.Bytes))
                {
                    _current = art;
                    _id++;
                }
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // Cancellation is excluded by the filter, so it never adds to the failure count.
            lock (_gate) Failed(generation, sampleTime);
            throw;
        }
        finally
        {
            lock (_gate)
            {
                // Only the generation that started this read clears the flag, because a newer read
                // may already be running after a reset.
                if (generation == _generation)
                    _reading = false;
            }
        }
    }

    private void Failed(long generation, long sampleTime)
    {
        if (generation != _generation) return;
        _failures++;
        _failedAt = sampleTime;
    }

    public void Clear()
    {
        lock (_gate)
        {
            _generation++;
            _track = null;
            _current = null;
            _reading = false;
            _hasRead = false;
            _failures = 0;
        }
    }
}
