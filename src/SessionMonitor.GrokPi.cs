/*
 * Turns Grok and Pi session data on disk into AgentSession records for the monitor. For Grok,
 * ParseGrokSession reads the summary, usage and signals JSON, ReadGrokTail scans the end of
 * events.jsonl for turn state, and GrokSession merges both with a live pid. ReadGrokActive and
 * GrokSameProcess tie session ids to running processes. For Pi, ReadPi walks recently written
 * session files and caches parsed details per path, and BuildPiSession adds context-window sizes
 * from a models store that ContextWindows caches per path. PiSources chooses which session roots
 * to scan.
 */
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Hosting;


namespace ZenreNo.Agent;

public sealed partial class SessionMonitor : BackgroundService
{
    /// <summary>
    /// Waiting beats busy, and busy beats idle. Waiting needs an open turn, a pending permission
    /// prompt and a known pid. Busy needs an open turn and a file write within GrokBusyWindow. The
    /// display name is the lowercased project, a dash and the first four id characters, so project
    /// "Api" with id "3fa9c0d1" gives "api-3fa9". A turn start is reported only while the turn is
    /// open, and an outcome only after it closes.
    /// </summary>
    private static AgentSession GrokSession(GrokParsed p, GrokTail tail, string id, int? pid, DateTime newest)
    {
        var recent = DateTime.UtcNow - newest < GrokBusyWindow;
        var waiting = tail.Open && tail.Waiting && pid != null;
        var state = waiting ? "waiting" : tail.Open && recent ? "busy" : "idle";
        return new AgentSession($"grok:{id}", "grok", p.Project.ToLowerInvariant() + "-" + id[..4],
            p.Project, state, waiting ? "permission" : null,
            p.Since > 0 ? p.Since : new DateTimeOffset(newest).ToUnixTimeMilliseconds(),
            p.StartedAt, pid,
            p.Model, p.Effort, p.TotalTokens, p.InputTokens, p.OutputTokens,
            p.CachedInputTokens, p.ReasoningTokens, p.LastInputTokens, p.ContextWindow,
            tail.Open ? tail.TurnStartedAt : null, tail.Open ? null : GrokOutcome(tail.Outcome),
            GrokLabel(tail.LastTool, 64), null, null, null);
    }

    /// <summary>Reads Grok's standard session files. Missing or corrupt JSON yields null fields and never throws
    /// into the monitor loop. A file that exists but cannot be read right now marks the result transient.</summary>
    private static GrokParsed ParseGrokSession(string dir, out bool transient)
    {
        // Each read below can only set transient to true, so a single locked file marks the whole
        // parse transient.
        transient = false;
        using var summary = ReadSharedJson(Path.Combine(dir, "summary.json"), ref transient);
        using var usage = ReadSharedJson(Path.Combine(dir, "usage.json"), ref transient);
        using var signals = ReadSharedJson(Path.Combine(dir, "signals.json"), ref transient);
        // A missing document becomes a default element whose ValueKind is Undefined, so the
        // ValueKind checks below fail instead of throwing.
        var sum = summary?.RootElement ?? default;
        var use = usage?.RootElement ?? default;
        var sig = signals?.RootElement ?? default;
        var cumulative = use.ValueKind == JsonValueKind.Object && use.TryGetProperty("session", out var c) && c.ValueKind == JsonValueKind.Object ? c : default;
        var cwd = sum.ValueKind == JsonValueKind.Object && sum.TryGetProperty("info", out var si) ? Str(si, "cwd") : null;
        if (string.IsNullOrEmpty(cwd))
        {
            // With no cwd in the summary, the URL-unescaped name of the parent directory stands in
            // for it. For example, a parent named "%2Fhome%2Fme%2Fapi" gives "/home/me/api" and
            // therefore project "api".
            try { cwd = Uri.UnescapeDataString(Path.GetFileName(Path.GetDirectoryName(dir) ?? "")); }
            catch (UriFormatException) { cwd = null; }
        }
        var last = LastGrokTurn(use);
        var project = GrokProject(cwd);
        // Zero means the activity time is unknown, and GrokSession then falls back to the newest
        // file write time.
        var since = IsoMs(Str(sum, "last_active_at")) ?? IsoMs(Str(use, "updatedAt")) ?? 0;
        var started = IsoMs(Str(sum, "created_at")) ?? 0;
        return new GrokParsed(
            project, since, started,
            GrokLabel(Str(cumulative, "primaryModelId") ?? Str(sum, "current_model_id") ?? Str(sig, "primaryModelId"), 64),
            GrokLabel(Str(sum, "reasoning_effort"), 16),
            NonNeg(Long(cumulative, "totalTokens")), NonNeg(Long(cumulative, "inputTokens")), NonNeg(Long(cumulative, "outputTokens")), NonNeg(Long(cumulative, "cachedReadTokens")), NonNeg(Long(cumulative, "reasoningTokens")), NonNeg(Long(last, "inputTokens")), NonNeg(Long(sig, "contextWindowTokens")));
    }

    private static JsonElement LastGrokTurn(JsonElement usage)
    {
        // Returns the final element of usage.turns, or default when that array is absent. The
        // whole array is enumerated to reach the end.
        if (usage.ValueKind != JsonValueKind.Object || !usage.TryGetProperty("turns", out var turns) || turns.ValueKind != JsonValueKind.Array) return default;
        JsonElement last = default;
        foreach (var turn in turns.EnumerateArray()) last = turn;
        return last;
    }

    /// <summary>Reads the last 256 KB of events.jsonl and derives whether a turn is open, whether it waits on a
    /// permission prompt, the last outcome, the latest tool name and the turn start. When the read begins mid-file
    /// the first, possibly torn, line is skipped; only newline-terminated records are considered.</summary>
    private static GrokTail ReadGrokTail(string path)
    {
        byte[] bytes;
        bool truncated = false;
        try
        {
            // Opening with ReadWrite and Delete sharing lets the agent keep appending to the file,
            // or remove it, while it is read.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long offset = Math.Max(0, fs.Length - GrokTailBytes);
            // A read that starts past offset zero may begin inside a record, and the loop below
            // uses this flag to skip that line.
            truncated = offset > 0;
            fs.Seek(offset, SeekOrigin.Begin);
            bytes = new byte[fs.Length - offset];
            int total = 0;
            // A single Read can return fewer bytes than asked for, so the loop repeats. If the
            // file shrinks meanwhile, the buffer is trimmed to the bytes actually read.
            while (total < bytes.Length)
            {
                int n = fs.Read(bytes, total, bytes.Length - total);
                if (n <= 0) break;
                total += n;
            }
            if (total < bytes.Length) bytes = bytes[..total];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return default; }
        // Bytes after the last newline belong to a record that is still being written, so they are
        // dropped.
        int lastNewline = Array.LastIndexOf(bytes, (byte)'\n');
        if (lastNewline < 0) return default; // no complete record yet
        var lines = Encoding.UTF8.GetString(bytes, 0, lastNewline).Split('\n');
        int? started = null, ended = null, prompt = null; // positions in the complete sequence
        int sequence = 0;
        long? turnStartedAt = null;
        string? outcome = null;
        string? phase = null;
        string? label = null;
        for (int index = truncated ? 1 : 0; index < lines.Length; index++)
        {
            var line = lines[index];
            // A cheap substring filter avoids parsing every line as JSON. The type is checked
            // again after parsing, because the substring could appear inside any field.
            if (!line.Contains("\"turn_started\"", StringComparison.Ordinal) && !line.Contains("\"turn_ended\"", StringComparison.Ordinal)
                && !line.Contains("\"phase_changed\"", StringComparison.Ordinal) && !line.Contains("\"tool_started\"", StringComparison.Ordinal)
                && !line.Contains("\"tool_completed\"", StringComparison.Ordinal)) continue;
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                var type = Str(root, "type");
                if (type is not ("turn_started" or "turn_ended" or "phase_changed" or "tool_started" or "tool_completed")) continue;
                // Only the five relevant event types advance sequence, so started, ended and
                // prompt record comparable positions among them.
                sequence++;
                var ts = IsoMs(Str(root, "ts"));
                switch (type)
                {
                    case "turn_started":
                        started = sequence;
                        // A turn_started event without a parsable ts keeps the earlier start time.
                        turnStartedAt = ts ?? turnStartedAt;
                        break;
                    case "turn_ended":
                        ended = sequence;
                        outcome = Str(root, "outcome");
                        break;
                    case "phase_changed":
                        // The position of every phase change is recorded, whatever its phase.
                        prompt = sequence;
                        phase = Str(root, "phase");
                        break;
                    default:
                        // Both tool_started and tool_completed update the label. An event without
                        // tool_name keeps the previous label.
                        label = Str(root, "tool_name") ?? label;
                        break;
                }
            }
            catch (JsonException) { }
        }
        // The turn is open when a turn start or a phase change comes after the last turn end, or
        // when no end exists. For example, started=3, ended=5 and prompt=6 is open because 6>5.
        bool tailOpen = (started != null && (ended == null || started > ended)) || (prompt != null && (ended == null || prompt > ended));
        // This branch is reached only when tool events are the sole records in the window. With no
        // turn boundary seen, the turn counts as open.
        if (!tailOpen && sequence > 0 && ended == null)
            tailOpen = started == null;
        // The session is waiting only while the permission prompt is the latest relevant event.
        // For example, prompt=7 with sequence=8 is not waiting, because something followed the
        // prompt.
        bool tailWaiting = tailOpen && phase == "permission_prompt" && prompt == sequence;
        return new GrokTail(tailOpen, tailWaiting, outcome, label, turnStartedAt);
    }

    /// <summary>Reads Grok's active-sessions file into a map of session id to pid and pid start. A missing,
    /// oversized, invalid or non-array file yields an empty map.</summary>
    private static Dictionary<string, GrokLive> ReadGrokActive(string path)
    {
        Dictionary<string, GrokLive> result = new(StringComparer.Ordinal);
        using var doc = ReadSharedJson(path);
        if (doc == null || doc.RootElement.ValueKind != JsonValueKind.Array) return result;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            if (e.ValueKind != JsonValueKind.Object) continue;
            var id = Str(e, "session_id");
            // Entries whose id is not 8 to 64 hex digits and dashes are skipped. For a duplicate
            // id, the later entry wins.
            if (!GrokId(id)) continue;
            // A missing pid, a non-numeric pid or one outside the Int32 range becomes 0.
            int pid = e.TryGetProperty("pid", out var p) && p.ValueKind == JsonValueKind.Number && p.TryGetInt32(out var value) ? value : 0;
            result[id!] = new GrokLive(pid, Long(e, "pid_start") ?? 0);
        }
        return result;
    }

    private static DateTime? GrokNewest(string dir)
    {
        DateTime? result = null;
        foreach (var name in new[] { "signals.json", "usage.json", "summary.json", "events.jsonl" })
        {
            var file = new FileInfo(Path.Combine(dir, name));
            // Missing files are ignored. The result is null only when none of the four files
            // exists.
            if (file.Exists && (result == null || file.LastWriteTimeUtc > result)) result = file.LastWriteTimeUtc;
        }
        return result;
    }

    /// <summary>GROK_HOME when set, otherwise .grok in the user profile.</summary>
    private static string GrokHome()
    {
        var h = Environment.GetEnvironmentVariable("GROK_HOME");
        // A whitespace-only GROK_HOME counts as unset. A set value is used as given, without tilde
        // expansion.
        return string.IsNullOrWhiteSpace(h) ? Path.Combine(Home, ".grok") : h;
    }

    /// <summary>Checks whether pid is still the process Grok recorded. False when it has exited, does not exist, or
    /// started at a different time. True when the recorded start is not a microsecond timestamp or the start time
    /// cannot be read.</summary>
    internal static bool GrokSameProcess(int pid, long pidStartMicros)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            if (process.HasExited) return false;
            // A recorded start below GrokUnixMicrosFloor is not read as microseconds, so only the
            // process's existence is checked.
            if (pidStartMicros < GrokUnixMicrosFloor) return true;
            // Microseconds are divided by 1000, truncating, before they are compared with the
            // process start.
            var recorded = DateTimeOffset.FromUnixTimeMilliseconds(pidStartMicros / 1000);
            var actual = new DateTimeOffset(process.StartTime.ToUniversalTime());
            return (actual - recorded).Duration() < GrokStartSkew;
        }
        catch (ArgumentException) { return false; }
        catch (InvalidOperationException) { return false; }
        catch { return true; }
    }

    private static JsonDocument? ReadSharedJson(string path)
    {
        // This overload is for callers that do not need the transient flag, which is discarded.
        bool transient = false;
        return ReadSharedJson(path, ref transient);
    }

    /// <summary>Parses a JSON file opened with full sharing. Oversized, missing or invalid files yield null;
    /// a file that exists but cannot be read right now also sets transient.</summary>
    private static JsonDocument? ReadSharedJson(string path, ref bool transient)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // An oversized file yields null without setting transient.
            if (fs.Length > GrokMaxJsonBytes) return null;
            return JsonDocument.Parse(fs);
        }
        catch (JsonException) { return null; }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            transient = true;
            return null;
        }
    }

    private static bool GrokId(string? id)
    {
        if (id is not { Length: >= 8 and <= 64 }) return false;
        foreach (var c in id)
            if (!char.IsAsciiHexDigit(c) && c != '-') return false;
        return true;
    }

    private static string GrokProject(string? cwd)
    {
        // Every fallback in this method yields the name "grok".
        if (string.IsNullOrWhiteSpace(cwd)) return "grok";
        // Trailing separators are trimmed first, so "/src/api/" yields "api" instead of an empty
        // name.
        var name = Path.GetFileName(cwd.TrimEnd('\\', '/'));
        if (name is "" or "." or "..") return "grok";
        if (name.Any(char.IsControl)) name = new string(name.Where(c => !char.IsControl(c)).ToArray());
        if (name.Length > AgyMaxProjectChars) name = name[..AgyMaxProjectChars];
        // A name made only of control characters is empty after filtering and falls back to
        // "grok".
        return name.Length != 0 ? name : "grok";
    }

    private static string? GrokLabel(string? value, int max)
    {
        // Values that are too long or carry disallowed characters are rejected whole, never
        // trimmed.
        if (string.IsNullOrEmpty(value) || value.Length > max) return null;
        foreach (var c in value)
            if (!char.IsAsciiLetterOrDigit(c) && c is not ('-' or '.' or ':' or '_')) return null;
        return value;
    }

    /// <summary>
    /// Outcome synonyms collapse to completed, aborted or failed. Any other value, or null, maps to
    /// null.
    /// </summary>
    private static string? GrokOutcome(string? outcome) => outcome switch
    {
        "completed" => "completed",
        "cancelled" or "canceled" or "aborted" => "aborted",
        "failed" or "error" => "failed",
        _ => null,
    };

    private static long? NonNeg(long? value) => value is null || value < 0 ? null : value;

    /// <summary>
    /// Null or unparsable text yields null. An explicit offset in the text is honoured when
    /// converting to Unix milliseconds.
    /// </summary>
    private static long? IsoMs(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var parsed)
            ? parsed.ToUnixTimeMilliseconds()
            : null;

    /// <summary>
    /// The loop lazily yields sessions from files written in the last three hours. A cache entry is
    /// reused as is when the write time, length and titles flag all match. A file that only grew is
    /// read on from the stored ReadOffset with the previous details, and any other change rereads
    /// it from offset 0.
    /// </summary>
    internal IEnumerable<AgentSession> ReadPi(string? sessionsRoot = null, bool titles = false, string tool = PiTool)
    {
        var agentDir = PiAgentDir(Environment.GetEnvironmentVariable("PI_CODING_AGENT_DIR"));
        var root = sessionsRoot ?? Path.Combine(agentDir, "sessions");
        if (!Directory.Exists(root)) yield break;
        var cutoff = DateTime.UtcNow.AddHours(-3);
        var files = DiscoverPi(root, cutoff);
        // The models store sits beside the sessions root, at root/../models-store.json.
        var store = Path.GetFullPath(Path.Combine(root, "..", "models-store.json"));
        foreach (var path in files)
        {
            AgentSession? session = null;
            try
            {
                var info = new FileInfo(path);
                // This check is repeated here because a file can be removed or go stale after
                // discovery.
                if (!info.Exists || info.LastWriteTimeUtc <= cutoff) continue;
                var cached = _piDetails.TryGetValue(path, out var entry);
                var fresh = cached && entry.Item1 == info.LastWriteTimeUtc && entry.Item2 == info.Length && entry.Item3 == titles;
                var grown = cached && info.Length > entry.Item2;
                var details = fresh ? entry.Item4 : ReadPiDetails(path, grown ? entry.Item4 : null, grown ? entry.Item4.ReadOffset : 0, titles);
                // Details that come back null are skipped and are not cached.
                if (details is null) continue;
                if (!fresh) _piDetails[path] = (info.LastWriteTimeUtc, info.Length, titles, details);
                session = BuildPiSession(info, details, titles, store, tool);
            }
            catch { }
            // The yield sits outside the try because C# forbids yield return inside a try block
            // that has a catch clause. As a result, a failure on one file drops only that file.
            if (session != null) yield return session;
        }
    }

    internal static string PiAgentDir(string? configured)
    {
        // Only a leading tilde is expanded. "~/work/pi" becomes Home/work/pi, and a bare "~"
        // becomes Home itself.
        if (string.IsNullOrWhiteSpace(configured)) return Path.Combine(Home, ".pi", "agent");
        if (!configured.StartsWith('~')) return configured;
        var rest = configured[1..].TrimStart('/', '\\');
        return rest.Length != 0 ? Path.Combine(Home, rest) : Home;
    }

    private static AgentSession? BuildPiSession(FileInfo f, PiDetails d, bool titles, string contextStore, string tool)
    {
        // A session without a cwd produces no record at all.
        if (d.Cwd is not { Length: > 0 } cwd) return null;
        var project = SanitizeAntigravityLabel(Path.GetFileName(cwd.TrimEnd('\\', '/')), AgyMaxProjectChars) ?? tool;
        if (project.Length == 0) project = tool;
        var id = SanitizeAntigravityLabel(d.Id, AgyMaxMetaChars)
            ?? SanitizeAntigravityLabel(Path.GetFileNameWithoutExtension(f.Name), AgyMaxMetaChars)
            ?? tool;
        // The suffix takes the last four id characters, unlike Grok, which takes the first four.
        var suffix = id.Length <= 4 ? id : id[^4..];
        var last = d.LastActivityAt ?? new DateTimeOffset(f.LastWriteTimeUtc).ToUnixTimeMilliseconds();
        var recent = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - last <= PiStaleAfter.TotalMilliseconds;
        var busy = d.TurnOpen && recent;
        // The window is looked up by provider, then by model, both case-insensitively. A miss at
        // either level yields null.
        long? window = ContextWindows(contextStore).TryGetValue(d.Provider ?? "", out var models) && models.TryGetValue(d.Model ?? "", out var size)
            ? size
            : null;
        // Token figures appear only when usage is present and complete. For example, input 100,
        // cache read 400, cache write 50 and output 30 report a total of 580, input 150 and cached
        // 400.
        var complete = d.HasUsage && d.TokensComplete;
        var prompted = complete && (d.Input > 0 || d.CacheRead > 0 || d.CacheWrite > 0);
        return new AgentSession($"{tool}:{id}", tool, project.ToLowerInvariant() + "-" + suffix,
            project, busy ? "busy" : "idle", null,
            last, new DateTimeOffset(f.CreationTimeUtc).ToUnixTimeMilliseconds(), null,
            d.Model, d.Effort,
            complete ? d.Input + d.CacheRead + d.CacheWrite + d.Output : null,
            prompted ? d.Input + d.CacheWrite : null,
            complete ? d.Output : null,
            complete ? d.CacheRead : null,
            complete && d.Reasoning > 0 ? d.Reasoning : null,
            d.LastInputTokens > 0 ? d.LastInputTokens : null,
            window,
            busy ? d.TurnStartedAt : null,
            busy ? null : d.TurnClosed ? d.Outcome : null,
            d.LastTool, titles ? CleanTitle(d.Title) : null, null, null);
    }

    /// <summary>Context window sizes by provider and model from the models store, cached for one minute.</summary>
    internal static Dictionary<string, Dictionary<string, long>> ContextWindows(string storePath)
    {
        // TickCount64 is monotonic, so clock changes do not affect expiry. A failed read also
        // caches an empty map, and the file is not retried until the refresh interval passes.
        if (_piContextWindows.TryGetValue(storePath, out var cached) && Environment.TickCount64 - cached.Item1 < PiContextWindowRefreshMs) return cached.Item2;
        var result = new Dictionary<string, Dictionary<string, long>>(StringComparer.OrdinalIgnoreCase);
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(storePath));
            if (doc.RootElement.ValueKind == JsonValueKind.Object)
            {
                foreach (var provider in doc.RootElement.EnumerateObject())
                {
                    if (provider.Value.ValueKind != JsonValueKind.Object
                        || !provider.Value.TryGetProperty("models", out var models)
                        || models.ValueKind != JsonValueKind.Array) continue;
                    var windows = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                    foreach (var model in models.EnumerateArray())
                    {
                        var id = Str(model, "id");
                        var size = Long(model, "contextWindow");
                        // Models with an empty id or a size of zero or less are skipped. A
                        // repeated id overwrites the earlier one.
                        if (!string.IsNullOrEmpty(id) && size > 0) windows[id] = size.Value;
                    }
                    // Providers without any usable model are left out, so a lookup for them
                    // misses.
                    if (windows.Count > 0) result[provider.Name] = windows;
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
        _piContextWindows[storePath] = (Environment.TickCount64, result);
        return result;
    }

    internal static IReadOnlyList<PiSource> PiSources(PiConfig? pi, GentleShellConfig? shell, string? piAgentDir = null, string? shellAgentDir = null)
    {
        // The shell source is added first and is kept when both sources resolve to the same root.
        // Only the shell root must exist on disk to be included.
        var sources = new List<PiSource>(2);
        var shellRoot = SessionsRoot(shellAgentDir ?? Path.Combine(Home, ".gentle-shell", "agent"));
        if (shell?.Sessions == true && Directory.Exists(shellRoot)) sources.Add(new PiSource(GentleShellTool, shellRoot));
        if (pi?.Sessions == true)
        {
            var piRoot = SessionsRoot(piAgentDir ?? PiAgentDir(Environment.GetEnvironmentVariable("PI_CODING_AGENT_DIR")));
            // The Pi root is compared with the platform's path case rule, so a Pi root equal to
            // the shell root is not scanned twice.
            if (!sources.Any(s => string.Equals(s.SessionsRoot, piRoot, PiPathComparison)))
                sources.Add(new PiSource(PiTool, piRoot));
        }
        return sources;
    }

    /// <summary>
    /// GetFullPath normalizes the root, so spellings such as "a/../agent" compare equal to the
    /// plain form.
    /// </summary>
    private static string SessionsRoot(string agentDir) => Path.GetFullPath(Path.Combine(agentDir, "sessions"));

    /// <summary>
    /// Paths are case-sensitive on Linux and compared without case on other systems.
    /// </summary>
    internal static StringComparison PiPathComparison =>
        OperatingSystem.IsLinux() ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

    private static StringComparer PiPathComparer =>
        OperatingSystem.IsLinux() ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
}
