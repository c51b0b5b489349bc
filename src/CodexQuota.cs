/*
 * Finds the Codex CLI and asks its app-server, over one JSON message per line on stdin/stdout, for
 * the account's rate limits, then turns the reply into a QuotaProvider. Find resolves the
 * executable path. StartInfo turns that path into a launch of the native binary with the
 * "app-server" argument, avoiding the npm .cmd wrapper where it can. ReadAsync sends an initialize
 * handshake and then a rate-limit read, all under a single deadline, and tears the child down in a
 * finally block. Parse maps the result into labelled limits with a severity and a credits summary.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace ZenreNo.Agent;

internal static class CodexQuota
{
    /// <summary>
    /// Uses the real PATH and OS, and the Store lookup, which currently returns null.
    /// </summary>
    public static string? Find()
        => Find(Environment.GetEnvironmentVariable("PATH"), OperatingSystem.IsWindows(), FindStoreCli);

    internal static string? Find(string? pathEnv, bool isWindows, Func<string?>? findStoreCli = null)
    {
        // Outside Windows the search is handed to ToolProcess.Find.
        if (!isWindows) return ToolProcess.Find("codex");
        // Entries are trimmed of quotes and spaces because Windows PATH entries may be quoted, and
        // blanks are dropped, so "C:\a;\"C:\b\";;" yields ["C:\a", "C:\b"].
        var dirs = (pathEnv ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => d.Trim('"', ' '))
            .Where(d => d.Length > 0)
            .ToArray();
        // Names form the outer loop, so codex.exe in any directory wins over codex.cmd in an
        // earlier one.
        foreach (var name in new[] { "codex.exe", "codex.cmd" })
        foreach (var dir in dirs)
        {
            var full = Path.Combine(dir, name);
            // A codex.cmd only counts when the npm package folder sits beside it, because
            // StartInfo relies on that layout.
            if (File.Exists(full) && (name == "codex.exe" || IsNpmShim(dir))) return full;
        }
        // Last resort, which may be null.
        return findStoreCli?.Invoke();
    }

    /// The npm-global shim dir (alongside it node_modules/@openai/codex holds the real binary).
    private static bool IsNpmShim(string dir) =>
        Directory.Exists(Path.Combine(dir, "node_modules", "@openai", "codex"));

    /// No usable CLI is resolved from the Store install; fail closed so the quota reports absent
    /// rather than spawning an unsupported binary.
    private static string? FindStoreCli() => null;

    /// Measured ChatGPT `/usage` is owned by Codex itself. The app-server child is intentionally
    /// read-only and only answers `account/rateLimits/read`; its parser copies no auth data.
    public static Task<QuotaProvider?> ReadAsync(string path, CancellationToken ct)
        => ReadAsync(StartInfo(path), Timeout, ct);

    /// <summary>
    /// One budget for the whole exchange: spawn, handshake and read together, not per line.
    /// </summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(15);

    internal static ProcessStartInfo StartInfo(string path)
        => StartInfo(path, OperatingSystem.IsWindows(), RuntimeInformation.ProcessArchitecture);

    /// npm's codex.cmd is a Node wrapper that detects the platform package but still launches a
    /// full Node process per measurement. Keep streams on the native Codex process instead.
    internal static ProcessStartInfo StartInfo(string path, bool isWindows, Architecture arch)
    {
        // Only a Windows .cmd path, matched case-insensitively, is rewritten; every other path is
        // launched as given.
        var cmd = isWindows && path.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase);
        ProcessStartInfo start;
        if (cmd)
        {
            // GetFullPath lets a relative .cmd path still yield its install directory.
            var directory = Path.GetDirectoryName(Path.GetFullPath(path))!;
            var nativeCli = FindNativeNpmBinary(directory, arch);
            if (nativeCli is not null) start = new(nativeCli);
            else
            {
                // Fallback runs codex.js under Node, preferring a node.exe beside the shim over
                // one found on PATH.
                var cli = Path.Combine(directory, "node_modules", "@openai", "codex", "bin", "codex.js");
                var node = Path.Combine(directory, "node.exe");
                var runtime = File.Exists(node) ? node : ToolProcess.Find("node");
                // Throws IOException if either the runtime or the script is missing.
                if (runtime is null || !File.Exists(cli)) throw new IOException(
                    "Could not locate the npm Codex binary or Node entry point");
                start = new(runtime);
                start.ArgumentList.Add(cli);
            }
        }
        else start = new(path);
        // Appended last, so the Node fallback runs as "node codex.js app-server".
        start.ArgumentList.Add("app-server");
        return start;
    }

    private static string? FindNativeNpmBinary(string directory, Architecture arch)
    {
        // Arm64 picks the arm64 target; every other architecture maps to x64.
        var (platform, target) = arch == Architecture.Arm64
            ? ("arm64", "aarch64-pc-windows-msvc") : ("x64", "x86_64-pc-windows-msvc");
        // Checked in order: vendor folder inside the main package, sibling platform package, then
        // the platform package nested under the main package.
        string[] candidates =
        [
            Path.Combine(directory, "node_modules", "@openai", "codex", "vendor", target, "codex", "codex.exe"),
            Path.Combine(directory, "node_modules", "@openai", $"codex-win32-{platform}", "vendor", target, "codex", "codex.exe"),
            Path.Combine(directory, "node_modules", "@openai", "codex", "node_modules", "@openai", $"codex-win32-{platform}", "vendor", target, "codex", "codex.exe"),
        ];
        // The first existing file wins; null sends StartInfo to the Node fallback.
        return candidates.FirstOrDefault(File.Exists);
    }

    internal static async Task<QuotaProvider?> ReadAsync(ProcessStartInfo start, TimeSpan timeout, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        start.UseShellExecute = false;
        start.CreateNoWindow = true;
        // stdin carries requests, stdout carries replies, and stderr is redirected only so it can
        // be drained.
        start.RedirectStandardInput = start.RedirectStandardOutput = start.RedirectStandardError = true;
        start.WorkingDirectory = AppPaths.NeutralCwd;
        using var process = Process.Start(start) ?? throw new IOException("Could not start Codex app-server");
        // Fires on caller cancellation or on timeout; the catch below tells the two apart through
        // ct.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        // Drained concurrently so the child cannot block on a full stderr pipe; it is awaited in
        // finally.
        var stderr = DrainAsync(process.StandardError, deadline.Token);

        async Task Send<T>(T message)
        {
            // Each message is one JSON line, flushed so the child sees it at once.
            await process.StandardInput.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), deadline.Token);
            await process.StandardInput.FlushAsync(deadline.Token);
        }
        async Task<JsonElement> ReadResponse(int id)
        {
            string? line;
            while ((line = await process.StandardOutput.ReadLineAsync(deadline.Token)) is not null)
            {
                JsonDocument doc;
                // Lines that are not JSON are skipped.
                try { doc = JsonDocument.Parse(line); }
                catch (JsonException) { continue; }
                using (doc)
                {
                    var root = doc.RootElement;
                    // Anything with a method is a notification or a server request, not our reply.
                    if (Prop(root, "method").ValueKind != JsonValueKind.Undefined) continue;
                    var rawId = Prop(root, "id");
                    // Only a numeric id equal to the awaited one counts, so stray replies are
                    // skipped.
                    if (rawId.ValueKind != JsonValueKind.Number || !rawId.TryGetInt32(out var got) || got != id) continue;
                    var error = Prop(root, "error");
                    // An error of null counts as no error.
                    var hasError = error.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
                    JsonElement result = default;
                    var hasResult = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("result", out result);
                    // A matching id with neither an error nor a result is ignored.
                    if (!hasError && !hasResult) continue;
                    if (hasError)
                        throw new IOException("Codex app-server rejected " + (id == 1 ? "initialize" : "account/rateLimits/read"));
                    if (result.ValueKind != JsonValueKind.Object)
                        throw new IOException("Codex app-server returned an invalid result");
                    // Cloned because doc is disposed when this block ends.
                    return result.Clone();
                }
            }
            // Reached when stdout closes with no matching reply.
            throw new IOException("Codex app-server exited before returning quota");
        }

        try
        {
            // The read is sent only after initialize has been answered and the initialized
            // notification, which has no id, has been sent.
            await Send(new { id = 1, method = "initialize", @params = new {
                clientInfo = new { name = "zenreno", title = "ZenreNo", version = AppPaths.Version } } });
            await ReadResponse(1);
            await Send(new { method = "initialized" });
            await Send(new { id = 2, method = "account/rateLimits/read", @params = new {
                excludeResetCreditDetails = true, supportsLunaReserve = false } });
            return Parse(await ReadResponse(2), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            throw new TimeoutException("Codex quota request timed out");
        }
        finally
        {
            // Kills the whole tree, so a Node wrapper's children go too; errors such as an exit
            // racing the check are ignored.
            try { if (!process.HasExited) process.Kill(entireProcessTree: true); } catch { }
            try
            {
                // Bounded to 5 seconds so cleanup cannot hang.
                await process.WaitForExitAsync(CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
            }
            catch { }
            // Cancelling stops the stderr drain if it is still reading, and the resulting
            // cancellation is swallowed when it is awaited.
            try { await deadline.CancelAsync(); } catch { }
            try { await stderr; } catch { }
        }
    }

    /// <summary>
    /// Reads and discards text until end of stream or cancellation.
    /// </summary>
    private static async Task DrainAsync(StreamReader reader, CancellationToken ct)
    {
        var buffer = new char[4096];
        while ((await reader.ReadAsync(buffer.AsMemory(), ct)) > 0) { }
    }

    internal static QuotaProvider Parse(JsonElement result, long now)
    {
        // Prefers rateLimitsByLimitId.codex and falls back to rateLimits; missing links yield
        // default, so the chain cannot throw.
        var limitSet = Prop(Prop(result, "rateLimitsByLimitId"), "codex");
        if (limitSet.ValueKind is not JsonValueKind.Object) limitSet = Prop(result, "rateLimits");
        var limits = new List<QuotaLimit>();
        foreach (var key in new[] { "primary", "secondary" })
        {
            var window = Prop(limitSet, key);
            // A window without a finite numeric usedPercent is skipped.
            if (Number(window, "usedPercent") is not { } raw) continue;
            // Negatives are clamped to 0; values above 100 are kept.
            var used = Math.Max(0, raw);
            var mins = Number(window, "windowDurationMins");
            // 300 gives "5-hour" and 10080 gives "Weekly"; otherwise 2160 gives "1.5-day" and 90
            // gives "1.5-hour"; a missing, zero or negative value falls to the key name.
            var label = mins switch
            {
                300 => "5-hour",
                10080 => "Weekly",
                >= 1440 => $"{mins.Value / 1440:0.#}-day",
                > 0 => $"{mins.Value / 60:0.#}-hour",
                _ => key,
            };
            // Seconds are kept only from 0 to the top of DateTimeOffset's range and converted to
            // milliseconds, so 1700000000 becomes 1700000000000.
            var reset = Number(window, "resetsAt") is { } seconds && seconds is >= 0 and <= 253402300799
                ? (long?)(seconds * 1000) : null;
            // Kept only for 1 to 525600 minutes and stored in seconds, so 300 becomes 18000.
            var windowSeconds = mins is > 0 and <= 525600 ? (long?)(mins.Value * 60) : null;
            // 95 and above is critical, 80 and above is warning, so 79.9 is normal.
            var severity = used >= 95 ? "critical" : used >= 80 ? "warning" : "normal";
            limits.Add(new(label, used, reset, windowSeconds, severity));
        }
        // No window produced a limit.
        if (limits.Count == 0) throw new JsonException("Codex returned no measured quota limits");
        var credits = Prop(limitSet, "credits");
        // Unlimited wins, then hasCredits false, then a finite balance string such as "1234.5",
        // which becomes "Credits: 1,234.5"; otherwise null.
        var summary = Prop(credits, "unlimited").ValueKind == JsonValueKind.True
            ? "Credits: unlimited"
            : Prop(credits, "hasCredits").ValueKind == JsonValueKind.False ? "Credits not enabled"
            : Text(credits, "balance") is { } balance && double.TryParse(balance, NumberStyles.Float,
                CultureInfo.InvariantCulture, out var n) && double.IsFinite(n)
                ? "Credits: " + n.ToString("#,0.##", CultureInfo.InvariantCulture) : null;
        // Reached if any window is at 100 or more, a reached type string is present, spend control
        // is true, or top-level ordinary usage is disallowed.
        var reached = limits.Any(l => l.Percent >= 100)
            || Prop(limitSet, "rateLimitReachedType").ValueKind == JsonValueKind.String
            || Prop(limitSet, "spendControlReached").ValueKind == JsonValueKind.True
            || Prop(result, "ordinaryUsageAllowed").ValueKind == JsonValueKind.False;
        if (reached) summary = summary is null ? "Limit reached" : "Limit reached · " + summary;
        // Underscores become spaces, so "pro_plus" ends up as "Pro plus" after capitalization
        // below.
        var plan = Text(limitSet, "planType")?.Replace('_', ' ').Trim();
        string id = "codex";
        string tool = "Codex";
        // Falls back to "Codex" when the plan is missing or blank after trimming.
        string displayPlan = string.IsNullOrEmpty(plan) ? "Codex" : char.ToUpperInvariant(plan[0]) + plan[1..];
        return new(id, tool, displayPlan, limits, summary, now, null, null, "codex-app-server");
    }

    /// <summary>
    /// Returns default (Undefined) for a non-object or a missing name, which lets callers chain
    /// lookups freely.
    /// </summary>
    private static JsonElement Prop(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
    private static string? Text(JsonElement e, string name)
        => Prop(e, name) is { ValueKind: JsonValueKind.String } v ? v.GetString() : null;
    /// <summary>
    /// Rejects non-numbers and non-finite values.
    /// </summary>
    private static double? Number(JsonElement e, string name)
        => Prop(e, name) is { ValueKind: JsonValueKind.Number } v && v.TryGetDouble(out var n) && double.IsFinite(n)
            ? n : null;
}
