using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>
/// Resolves the real pasteboard once, on first use. A failed resolution is logged and not
/// retried inside this process; without a pasteboard every member reports an empty,
/// unshared state.
/// </summary>
internal sealed class LazyPasteboard(Func<ITextPasteboard> create, ILogger<LazyPasteboard> log)
    : ITextPasteboard
{
    private readonly object _gate = new();
    private ITextPasteboard? _inner;
    private bool _failed;

    private ITextPasteboard? Inner()
    {
        // The lock is held while create runs, so concurrent first callers wait and create runs
        // once. The member calls themselves run after the lock is released.
        lock (_gate)
        {
            if (_inner is null && !_failed)
            {
                try { _inner = create(); }
                catch (Exception e)
                {
                    // Permanent: later calls get null without trying again.
                    _failed = true;
                    // Only the exception type is logged, not its message.
                    log.LogWarning("the clipboard bridge cannot reach the pasteboard: {Error}", e.GetType().Name);
                }
            }
            return _inner;
        }
    }

    /// <summary>
    /// Without a pasteboard these read as zero, false or null.
    /// </summary>
    public long ChangeCount => Inner()?.ChangeCount ?? 0;
    public string? ReadShareableText() => Inner()?.ReadShareableText();
    public bool CanShare(long changeCount) => Inner()?.CanShare(changeCount) ?? false;
    public bool LastReadRefused => Inner()?.LastReadRefused ?? false;
    public bool AccessDenied => Inner()?.AccessDenied ?? false;
    public long? WriteText(string text) => Inner()?.WriteText(text);
}
