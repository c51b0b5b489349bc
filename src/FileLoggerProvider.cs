using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

// Writes every logger's output to one file, appended to until it grows past 2 MiB and then
// started over at the next run.
public sealed class FileLoggerProvider : ILoggerProvider {
    public static readonly string LogPath = AppPaths.LogPath;

    public FileLoggerProvider() : this(LogPath) { }

    internal FileLoggerProvider(string logPath) {
        Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
        // The file is appended to while it is missing or at most 2 MiB, and truncated once it is
        // larger.
        var append = new FileInfo(logPath) is {Exists: false} or {Length: <= 2 * 1024 * 1024};
        _writer = new(new FileStream(logPath,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write, FileShare.ReadWrite)) {AutoFlush = true};
    }

    private readonly Lock _lock = new();
    private readonly HashSet<string> _traced = [];   // exception type plus first stack frame, per full trace written
    private bool _disposed;
    private readonly StreamWriter _writer;

    // Full stack traces written per run before only summaries remain.
    private const int MaxTraced = 64;

    public ILogger CreateLogger(string category) => new FileLogger(this, category);

    public void Dispose() {
        lock (_lock) {
            if (_disposed) return;
            _disposed = true;
            _writer.Dispose();
        }
    }

    private void Write(string line) {
        lock (_lock)
            if (!_disposed) _writer.WriteLine(line);
    }

    // Below Error an exception is one summary line; from Error up, the full trace is written once
    // per distinct exception type and top frame, up to MaxTraced.
    internal string Describe(LogLevel level, Exception ex) {
        var summary = ex.GetType().Name + ": " + ex.Message;
        if (level < LogLevel.Error) return summary;
        // An exception that was never thrown has no stack trace, so all such exceptions of one
        // type share a key.
        var frame = ex.GetType().FullName + " " + (ex.StackTrace ?? "").Split('\n', 2)[0];
        lock (_lock) {
            if (_traced.Contains(frame)) return summary + " (stack trace logged before)";
            // Once the cap is reached, new kinds get a bare summary with no note.
            if (_traced.Count >= MaxTraced) return summary;
            _traced.Add(frame);
        }
        return ex.ToString();
    }

    private sealed class FileLogger(FileLoggerProvider owner, string category) : ILogger {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null!;
        // Microsoft.* categories from Warning, our own from Information.
        public bool IsEnabled(LogLevel level) => level >= (category.StartsWith("Microsoft", StringComparison.Ordinal)
            ? LogLevel.Warning : LogLevel.Information);

        public void Log<TState>(LogLevel level, EventId id, TState state, Exception? ex, Func<TState, Exception?, string> fmt) {
            if (!IsEnabled(level)) return;
            // A category without a dot is kept whole.
            var cat = category[(category.LastIndexOf('.') + 1)..];   // Microsoft.AspNetCore.Hosting.Diagnostics -> Diagnostics
            var sev = level.ToString()[..4].ToLowerInvariant();      // trac debu info warn erro crit
            owner.Write($"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {sev} {cat}: {fmt(state, ex)}" +
                        (ex is null ? "" : " | " + owner.Describe(level, ex)));
        }
    }
}
