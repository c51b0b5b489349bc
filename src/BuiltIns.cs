using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

public sealed record CommandResult(string Output, long At, bool Ok, bool Running, double DurationMs);

public sealed class CommandRunner
{
    private readonly ConfigStore _cfg;
    private readonly ILogger<CommandRunner> _log;
    private const int MaxOutput = 4000;
    // Bounded so a command that stops producing output cannot block the worker forever.
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    private readonly ConcurrentDictionary<string, CommandResult> _results = new();
    private readonly ConcurrentDictionary<string, byte> _running = new();

    public CommandRunner(ConfigStore cfg, ILogger<CommandRunner> log)
    {
        _cfg = cfg;
        _log = log;
    }

    public CommandResult? Get(string pageId, string widgetId, bool force = false)
    {
        var w = FindWidget(pageId, widgetId);
        if (w is null) return null;
        var command = ResolveCommand(w);
        // Interval is in seconds; a missing value gives 30, and 2 becomes 5, a freshness window of
        // 5000 ms.
        var interval = Math.Clamp(w.Int("interval") ?? 30, 5, 86400);
        var prefix = $"{pageId}/{widgetId}:";
        // String hash codes are only stable within one process, which is enough for this in-memory
        // cache. An edited command gets a new key.
        var key = prefix + command.GetHashCode();

        // An edited command leaves the old output cached under the old key.
        // Only the current and the configured keys are valid; anything else
        // under this widget is swept eagerly.
        var configured = FindWidget(pageId, widgetId);
        var configuredKey = configured is null ? null : prefix + ResolveCommand(configured).GetHashCode();
        foreach (var k in _results.Keys.Where(k =>
            k.StartsWith(prefix, StringComparison.Ordinal) && k != key && k != configuredKey))
            _results.TryRemove(k, out _);

        _results.TryGetValue(key, out var cached);
        var now = Now();
        // A clock step (system sleep, time sync) can leave a cached timestamp
        // in the future; a negative age counts as stale.
        // No `running` term: a stored RESULT never claims to be running (the
        // snapshot overrides the flag), and the worker refreshes this key when
        // it finishes.
        var fresh = cached is not null && now - cached.At >= 0 && now - cached.At < interval * 1000L;
        // TryAdd allows at most one worker per key, so forcing never starts a second run of the
        // same command. A blank command never runs.
        if ((!fresh || force) && command.Trim() != "" && _running.TryAdd(key, 0))
        {
            StartWorker(async () =>
            {
                try
                {
                    // The command may have been edited or removed before this
                    // worker started.
                    if (!StillCurrent(pageId, widgetId, command)) return;
                    var fresh = await RunAsync(command);
                    // The command may have been edited or removed while this
                    // ran: refreshing the key would resurrect output that is
                    // no longer in the config.
                    if (StillCurrent(pageId, widgetId, command))
                        _results[key] = fresh;
                }
                finally { _running.TryRemove(key, out _); }
            });
        }

        // This is read after a possible start, so the run just launched already reports Running.
        var isRunning = _running.ContainsKey(key);
        // A stale result is still returned while the refresh runs, with Running taken from the
        // live set.
        if (cached is not null) return cached with { Running = isRunning };
        // With no stored result yet, At is 0 and Ok is true. A blank command shows a placeholder
        // instead of empty output.
        return new CommandResult(command.Trim() == "" ? "(no command)" : "", 0, true, isRunning, 0);
    }

    /// <summary>
    /// Replaceable so the worker can run synchronously; the default queues it to the thread pool.
    /// </summary>
    internal Func<Func<Task>, Task> StartWorker { get; init; } = static work => Task.Run(work);

    private bool StillCurrent(string pageId, string widgetId, string command)
    {
        var w = FindWidget(pageId, widgetId);
        return w is not null && ResolveCommand(w) == command;
    }

    private WidgetConfig? FindWidget(string pageId, string widgetId)
    {
        // Disabling the page makes Get return null and StillCurrent false, so a running result is
        // discarded.
        var page = _cfg.Get().Pages.FirstOrDefault(p => p.Enabled && p.Id == pageId);
        return page?.Widgets?.FirstOrDefault(x => x.Id == widgetId && x.Type == "command");
    }

    private static string ResolveCommand(WidgetConfig w) =>
        // a blank Unix override falls back to the generic command
        (OperatingSystem.IsWindows() ? null : w.Str("commandUnix")) is { } u && !string.IsNullOrWhiteSpace(u)
            ? u : (w.Str("command") ?? "");

    private async Task<CommandResult> RunAsync(string command)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // The shell runs everything: pipes, globs, env-var expansion,
            // quoting, `systemctl is-active nginx || true`. Not a sandbox.
            // Each platform gets its usual interpreter: PowerShell on Windows,
            // /bin/zsh on macOS, /bin/bash or /bin/sh elsewhere (Alpine,
            // Synology DSM, Buildroot boards carry no bash).
            var shell = OperatingSystem.IsWindows() ? "powershell.exe"
                : OperatingSystem.IsMacOS() ? "/bin/zsh"
                : File.Exists("/bin/bash") ? "/bin/bash" : "/bin/sh";
            // Pin the cwd: commands conventionally use relative paths, and the
            // profile home keeps e.g. ~/data in the agent's home.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var psi = new System.Diagnostics.ProcessStartInfo(shell)
            {
                UseShellExecute = false,
                CreateNoWindow = true,     // PowerShell has a console even when output is redirected
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                // OutputEncoding alone does not change what we decode: the console
                // code page (cp437/cp1251) would mangle every localized umlaut.
                StandardOutputEncoding = System.Text.Encoding.UTF8,
                StandardErrorEncoding = System.Text.Encoding.UTF8,
                WorkingDirectory = Directory.Exists(home) ? home : AppPaths.NeutralCwd,
            };
            string[] args = OperatingSystem.IsWindows()
                // Force UTF-8 output and silence progress records before the command.
                ? ["-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-Command",
                   "[Console]::OutputEncoding=[Text.Encoding]::UTF8; $ProgressPreference='SilentlyContinue'; " + command]
                : ["-lc", command];
            foreach (var a in args) psi.ArgumentList.Add(a);

            using var p = System.Diagnostics.Process.Start(psi)!;
            // Capture output behind a byte cap, then keep only the first few
            // KB. A command that streams output forever could otherwise grow
            // this buffer without bound for the full timeout.
            var stdout = new Capture();
            var stderr = new Capture();
            // Both pipes are drained before waiting for exit; a child that fills an undrained pipe
            // would block and never exit.
            var pumps = Task.WhenAll(stdout.Pump(p.StandardOutput.BaseStream), stderr.Pump(p.StandardError.BaseStream));
            using var cts = new CancellationTokenSource(Timeout);
            try
            {
                await p.WaitForExitAsync(cts.Token);
            }
            catch (OperationCanceledException)
            {
                // Killing can fail if the process has just exited, and the timeout result is
                // returned either way.
                try { p.Kill(entireProcessTree: true); } catch { }
                return new CommandResult($"timed out after {Timeout.TotalSeconds:0} s",
                    Now(), false, false, sw.Elapsed.TotalMilliseconds);
            }
            // A detached descendant can hold a pipe write end open forever.
            // Don't wait for EOF that never comes.
            await Task.WhenAny(pumps, Task.Delay(TimeSpan.FromSeconds(1)));
            var outText = stdout.Text().TrimEnd();
            var errText = stderr.Text().Trim();
            // Ok follows the exit code alone, even when the shown text came from stderr.
            var ok = p.ExitCode == 0;
            // Fall back to stderr only when stdout is empty.
            if (outText == "" && errText != "") outText = errText;
            outText = TruncateOutput(outText, MaxOutput);
            return new CommandResult(outText, Now(), ok, false, sw.Elapsed.TotalMilliseconds);
        }
        catch (Exception e)
        {
            _log.LogWarning("command widget failed: {Msg}", e.Message);
            return new CommandResult(e.Message, Now(), false, false, sw.Elapsed.TotalMilliseconds);
        }
    }

    // Cap the returned TEXT at maxChars, never cutting a surrogate pair:
    // a console can emit anything, a cut pair would reach the UI and its
    // JSON as invalid UTF-8.
    internal static string TruncateOutput(string output, int maxChars = MaxOutput)
    {
        if (output.Length <= maxChars) return output;
        // If 4000 is the limit and char 3999 is a high surrogate, 3999 chars are kept before the
        // ellipsis.
        var cut = maxChars > 0 && char.IsHighSurrogate(output[maxChars - 1])
            ? maxChars - 1
            : maxChars;
        return output[..cut] + "…";
    }

    // Drains a process stream into a byte buffer it never outgrows: only the
    // first bytes are kept, later ones are read and discarded so the child
    // cannot block on a full pipe.
    private sealed class Capture
    {
        private const int Cap = 64 * 1024;
        private readonly MemoryStream _buf = new();

        public async Task Pump(Stream s)
        {
            var chunk = new byte[8192];
            try
            {
                int n;
                while ((n = await s.ReadAsync(chunk)) > 0)
                    lock (_buf)
                        if (_buf.Length < Cap)
                            _buf.Write(chunk, 0, (int)Math.Min(n, Cap - _buf.Length));
            }
            catch { } // pipe closed because the process was killed
        }

        public string Text()
        {
            lock (_buf)
            {
                var b = _buf.GetBuffer();
                var len = (int)_buf.Length;
                // Only a full buffer can have been cut by the cap; shorter output ends where the
                // process stopped writing and is decoded as is.
                if (len == Cap) len = TrimIncompleteUtf8Tail(b.AsSpan(0, len));
                return System.Text.Encoding.UTF8.GetString(b, 0, len);
            }
        }

        // A 64 KiB cut can end mid-character; Encoding.UTF8.GetString would then
        // append U+FFFD. Drop just the incomplete final sequence so the preview
        // ends at a real boundary.
        private static int TrimIncompleteUtf8Tail(ReadOnlySpan<byte> span)
        {
            // Look only at the final up-to-3 continuation bytes + the lead byte.
            int cont = 0;
            while (cont < 3 && cont < span.Length && (span[^(1 + cont)] & 0xC0) == 0x80) cont++;
            // If every byte is a continuation, no lead exists to judge by, so the span is kept
            // whole.
            if (cont >= span.Length) return span.Length;          // all continuations (degenerate)
            int lead = span.Length - 1 - cont;
            byte b0 = span[lead];
            if (b0 < 0x80) return span.Length;                    // ASCII: nothing incomplete
            // The lead byte gives the sequence length, with 1 for an invalid lead. A lead of 0xE2
            // followed by one continuation needs 3 but has 2, so the cut falls at the lead.
            int need = (b0 & 0xE0) == 0xC0 ? 2 : (b0 & 0xF0) == 0xE0 ? 3 : (b0 & 0xF8) == 0xF0 ? 4 : 1;
            return cont + 1 >= need ? span.Length : lead;         // keep iff the lead is complete
        }
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
}
