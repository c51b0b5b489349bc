using System.Security.Cryptography;
using System.Text;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

// The Mac and the phone share one clipboard, so each machine's copies reach the other.
// The host holds the buffer, and the stream lifts it to the phone.
public sealed class ClipboardBridge : IHostedService, IDisposable
{
    /// <summary>
    /// A byte limit on UTF-8 text, 65536 bytes, applied to text from the phone and to local copies
    /// alike.
    /// </summary>
    public const int MaxBytes = 64 * 1024;

    /// <summary>
    /// With the timer re-armed after each tick, a local copy is published about two polls after it
    /// happens, roughly 800 ms.
    /// </summary>
    private const int PollMs = 400;

    private readonly ITextPasteboard _pasteboard;
    private readonly ConfigStore _config;
    private readonly BridgeStream _stream;
    private readonly ILogger<ClipboardBridge> _log;

    private Timer? _timer;

    // The first poll only records what is already there. Otherwise whatever the clipboard
    // held when the agent started would be sent to the phone as if you had just copied it.
    private bool _primed;

    // A change is read one poll after it was noticed, once the count has held still, so
    // the writer has finished by then.
    private bool _settling;

    // Once the agent has warned that the pasteboard is unreadable, it does not warn again.
    private bool _warnedRefused;
    private long _lastCount;

    /// <summary>
    /// The change count after our own write, plus a SHA-256 of the written text; the next settled
    /// read is an echo only if both match.
    /// </summary>
    private (long Count, byte[] Hash)? _lastReceived;
    /// <summary>
    /// Phone writes and polls run under this lock, so a poll never sees a write whose marker is not
    /// yet recorded.
    /// </summary>
    private readonly Lock _gate = new();
    private volatile bool _stopped;
    /// <summary>
    /// Volatile because the panel reads it through Refused without taking the lock.
    /// </summary>
    private volatile bool _refused;

    internal ClipboardBridge(
        ITextPasteboard pasteboard,
        ConfigStore config,
        BridgeStream stream,
        ILogger<ClipboardBridge> log)
    {
        _pasteboard = pasteboard;
        _config = config;
        _stream = stream;
        _log = log;
    }

    // Every call, overwrite included. A rewrite of the current clipboard has no
    // clipboard change to notice, so echo suppression must never rest on seeing one.
    public ClipboardResult ReceiveFromPhone(string text, string deviceId)
    {
        // Measured as UTF-8, because the limit is a byte limit; a string's Length counts
        // UTF-16 characters, not bytes.
        if (Encoding.UTF8.GetByteCount(text) > MaxBytes)
        {
            return ClipboardResult.TooLarge;
        }

        // The size check needs no lock, so oversize text is turned away before it waits here.
        using var guard = _gate.EnterScope();

        if (!_config.Get().Bridge.Clipboard)
        {
            return ClipboardResult.Off;
        }

        if (_pasteboard.WriteText(text) is not { } stamp)
        {
            return ClipboardResult.Failed;
        }

        // This is recorded before the lock is released, so the next poll that reads this change
        // finds the marker.
        _lastReceived = (stamp, Hash(text));

        // Per-device loopback drop happens at the stream, in one place for all producers.
        _stream.Publish("clipboard", text, deviceId);

        return ClipboardResult.Stored;
    }

    // Writes text to this Mac's clipboard without publishing it; the echo marker keeps
    // the poll from sending it on to the phone.
    public bool WriteLocalOnly(string text)
    {
        using var guard = _gate.EnterScope();

        if (_pasteboard.WriteText(text) is not { } stamp)
        {
            return false;
        }

        _lastReceived = (stamp, Hash(text));

        return true;
    }

    internal void PollOnce()
    {
        using var guard = _gate.EnterScope();

        // When the bridge is off, the clipboard is read nowhere and nothing retained is
        // kept in the stream.
        if (!_config.Get().Bridge.Clipboard)
        {
            _primed = false;
            _settling = false;
            _lastReceived = null;
            _warnedRefused = false;
            _refused = false;
            _stream.Clear();
            return;
        }

        _stream.PruneExpired();

        var count = _pasteboard.ChangeCount;

        if (!_primed)
        {
            _primed = true;
            _lastCount = count;
            _lastReceived = null;
            _settling = false;

            // The first poll reads nothing, so a refusal by macOS is checked for here.
            if (_pasteboard.AccessDenied)
            {
                WarnRefused("macOS is set to deny ZenreNo the clipboard (Privacy & Security, Paste from Other Apps)");
            }

            return;
        }

        if (count != _lastCount)
        {
            // A change to read on a later poll: the writer has finished by then. Reading
            // on this same tick they could still be writing.
            _lastCount = count;
            _settling = true;
            return;
        }

        if (!_settling)
        {
            return;
        }

        var text = _pasteboard.ReadShareableText();
        // Taken together with the text, so a refusal is judged on this same read.
        var refused = _pasteboard.LastReadRefused;

        // The count moved while reading, so the text may belong to another copy; the next
        // poll sees the change and reads again.
        if (_pasteboard.ChangeCount != count)
        {
            return;
        }

        // The count must match as well as the hash, so copying the same text again locally later
        // gets a new count and is still published.
        bool echo = text is not null
            && _lastReceived is { } last
            && last.Count == count
            && MemoryExtensions.SequenceEqual(Hash(text), last.Hash);

        // Text the phone itself just wrote is not sent back to it.
        if (text is not null)
        {
            // Oversize text stays on the Mac: neither retained nor published.
            if (Encoding.UTF8.GetByteCount(text) <= MaxBytes && !echo)
            {
                // Only a copy the pasteboard allows to be shared is published.
                if (_pasteboard.CanShare(count))
                {
                    _stream.Publish("clipboard", text, null);
                }
            }
        }

        _settling = false;
        // One settled read uses up the marker, whether or not the text was published.
        _lastReceived = null;

        if (text is not null)
        {
            // The earlier warning is not reset here, so a later refusal logs nothing until the
            // bridge is switched off.
            _refused = false;

            return;
        }

        // A failed read and an empty pasteboard look the same to a poller; a clipboard that
        // holds text and gives none to ZenreNo is the one worth a line in the log.
        if (refused)
        {
            WarnRefused("the clipboard holds text but macOS gave ZenreNo none (Privacy & Security, Paste from Other Apps may deny it)");
        }
    }

    // Logged once until the bridge is switched off; the refusal itself is always recorded.
    private void WarnRefused(string why)
    {
        _refused = true;

        if (_warnedRefused)
        {
            return;
        }

        _warnedRefused = true;
        _log.LogWarning("clipboard bridge: {Why}; nothing copied on this Mac reaches the phone", why);
    }

    // Surfaced by the panel, which says why the bridge is on and nothing moves.
    public bool Refused => _refused;

    // One poll, with failures logged rather than thrown; the timer calls it every PollMs.
    internal void Tick()
    {
        try
        {
            PollOnce();
        }
        catch (Exception ex)
        {
            // If this were not caught, it would skip re-arming the timer, and an exception
            // escaping a Timer callback ends the process.
            _log.LogWarning("clipboard poll failed: {Error}", ex.GetType().Name);
        }
    }

    private static byte[] Hash(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

    public Task StartAsync(CancellationToken ct)
    {
        // This is a one-shot timer re-armed after each tick, so a slow poll never overlaps the
        // next one.
        _timer = new Timer(_ =>
        {
            Tick();

            if (!_stopped)
            {
                try
                {
                    _timer?.Change(PollMs, Timeout.Infinite);
                }
                catch (ObjectDisposedException)
                {
                }
            }
        }, null, PollMs, Timeout.Infinite);

        return Task.CompletedTask;
    }

    public Task StopAsync(CancellationToken ct)
    {
        _stopped = true;
        _timer?.Change(Timeout.Infinite, Timeout.Infinite);

        return Task.CompletedTask;
    }

    public void Dispose()
    {
        _stopped = true;
        _timer?.Dispose();
    }
}
