/*
 * Tracks sessions by tailing JSONL transcript files. DiscoverPi lists recently written transcripts
 * under a root and keeps that list for 30 seconds. ReadPiDetails starts each read where the last
 * one stopped and folds the new complete lines into a snapshot. That snapshot holds identity,
 * model labels, token totals and turn state. The per-file snapshots in _piDetails and the per-root
 * lists in _piDiscovery are shared state; rediscovery and TrimPiCache drop snapshots whose files
 * fall out of the lists. The file ends with scanners for whitespace, `#` comments and C-style
 * quoted literals.
 */
using Microsoft.Extensions.Hosting;
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace ZenreNo.Agent;

// Watches locally-run coding agents by reading the transcripts each one already writes
// under the user profile.
public sealed partial class SessionMonitor : BackgroundService
{
    /// <summary>
    /// Returns the cached list while the current tick is below the stored deadline. Otherwise it
    /// recursively lists `*.jsonl` files written after `cutoff`. Example: a scan at tick 100000
    /// stores 130000, so a call at tick 129999 reuses it and one at 130000 rescans.
    /// </summary>
    private string[] DiscoverPi(string root, DateTime cutoff)
    {
        if (_piDiscovery.TryGetValue(root, out var found) && Environment.TickCount64 < found.Fetched)
            return found.Paths;
        var paths = new DirectoryInfo(root).EnumerateFiles("*.jsonl", SearchOption.AllDirectories)
            .Where(f => f.LastWriteTimeUtc > cutoff).Select(f => f.FullName).ToArray();
        // The previous entry is read even when it has expired, so any file missing from the new
        // scan also loses its cached details.
        if (_piDiscovery.TryGetValue(root, out var previous))
        {
            var active = new HashSet<string>(paths);
            foreach (var path in previous.Paths.Where(p => !active.Contains(p))) _piDetails.TryRemove(path, out _);
        }
        // The `Fetched` slot holds the expiry tick, not the time of the scan.
        _piDiscovery[root] = (Environment.TickCount64 + 30_000, paths);
        return paths;
    }

    // Internal only, so focused tests can verify the monotonic-tail contract without
    // weakening `ReadPiDetails`'s encapsulation.
    internal bool HasCachedPiDetails(string path, DateTime lastWriteUtc, long length)
        => _piDetails.TryGetValue(path, out var cached) && cached.Write == lastWriteUtc && cached.Length == length;
    internal void ClearPiCache() { _piDetails.Clear(); _piDiscovery.Clear(); }

    // SessionMonitor is itself process-wide, but its discovery profile roots vary with the
    // current Windows user/session. Prune each path-fingerprint cache to the union discovered
    // by the latest monitor tick, preserving unchanged files across idle scans without growth.
    internal void TrimPiCache(IEnumerable<string> keepRoots)
    {
        // Roots are normalised with Path.GetFullPath and PiPathComparer, but discovery keys are
        // compared as DiscoverPi stored them. A root therefore survives only if it was discovered
        // in that same full-path form.
        var keep = new HashSet<string>(keepRoots.Select(Path.GetFullPath), PiPathComparer);
        foreach (var root in _piDiscovery.Keys.Where(root => !keep.Contains(root)).ToArray())
        {
            // A failed removal means another caller already removed this root and its details, so
            // there is nothing left to clear.
            if (!_piDiscovery.TryRemove(root, out var discovery)) continue;
            foreach (var path in discovery.Paths)
                _piDetails.TryRemove(path, out _);
        }
    }

    /// <summary>
    /// Reads from the resume point to the end of the file and consumes only up to the last newline,
    /// so a half-written final line is read again next time. Example: previousLength 1000, file
    /// length 1500, last newline at window index 399 gives consume 400 and a returned position of
    /// 1400, leaving 100 bytes unread.
    /// </summary>
    private static PiDetails ReadPiDetails(string path, PiDetails? previous = null, long previousLength = 0, bool titles = false)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var fileLength = fs.Length;
        // If the file shrank below the previous position, reading resumes at its new end. The
        // window is then empty, no newline is found and the previous snapshot is returned
        // unchanged.
        var floor = previous == null ? 0 : Math.Min(previousLength, fileLength);
        var offset = floor;
        // Cap the per-tick read — but a long autonomous turn can dump tool output past
        // any fixed cap, and a clamped read that resumed mid-line would corrupt every
        // later line boundary. When the unread suffix exceeds the cap, fast-forward to
        // the last 2 MiB and skip the partial first line.
        var skipped = fileLength - offset > PiMaxReadBytes;
        // Example: floor 0 and a file of PiMaxReadBytes + 500 bytes gives offset 500, so only the
        // last PiMaxReadBytes bytes are read.
        if (skipped) offset = Math.Max(0, fileLength - PiMaxReadBytes);
        fs.Seek(offset, SeekOrigin.Begin);
        var window = (int)Math.Max(0, fileLength - offset);
        var bytes = new byte[window];
        var filled = 0;
        // A single Read may return fewer bytes than asked for, so the loop keeps reading until the
        // buffer is full or the stream ends.
        while (filled < bytes.Length)
        {
            var n = fs.Read(bytes, filled, bytes.Length - filled);
            if (n <= 0) break;
            filled += n;
        }
        // Trims the buffer if the file ended early, so later searches never see zero bytes that
        // were not read.
        if (filled < bytes.Length) Array.Resize(ref bytes, filled);
        var nl = Array.LastIndexOf(bytes, (byte)'\n');
        // With no complete line there is nothing new to fold. On a first read `previous` is null,
        // so null is returned.
        if (nl < 0) return previous!;
        var consume = nl + 1;
        var firstLineOffset = 0;
        PiRecordHead? head = null;
        // The record cut by a fast-forward matters only when the byte before the window is not a
        // newline. In that case its head is read backward from the file, and its partial first
        // line in the window is skipped.
        if (skipped && offset > 0)
        {
            fs.Seek(offset - 1, SeekOrigin.Begin);
            if (fs.ReadByte() != (byte)'\n')
            {
                head = ReadPiRecordHead(fs, offset, floor);
                // A newline is known to exist within `consume`, so this points just past the end
                // of the cut line.
                firstLineOffset = Array.IndexOf(bytes, (byte)'\n', 0, consume) + 1;
            }
        }
        // The session record sits at the start of the file. A first read that starts past byte 0
        // cannot see it, so the header is read separately.
        var header = previous == null && offset > 0 ? ReadPiHeader(path) : null;
        var id = header?.Id ?? previous?.Id;
        var cwd = header?.Cwd ?? previous?.Cwd;
        var provider = previous?.Provider; var model = previous?.Model; var effort = previous?.Effort;
        var hasUsage = previous?.HasUsage ?? false;
        // Once any bytes have been skipped, their usage was never added, so the totals stay marked
        // incomplete for the rest of the file.
        var tokensComplete = (previous?.TokensComplete ?? true) && !skipped;
        var input = previous?.Input ?? 0L; var output = previous?.Output ?? 0L; var cacheRead = previous?.CacheRead ?? 0L; var cacheWrite = previous?.CacheWrite ?? 0L; var reasoning = previous?.Reasoning ?? 0L;
        var lastIn = previous?.LastInputTokens ?? 0L;
        var turnOpen = previous?.TurnOpen ?? false; var turnClosed = previous?.TurnClosed ?? false;
        var outcome = previous?.Outcome; var turnStartedAt = previous?.TurnStartedAt; var lastActivityAt = previous?.LastActivityAt; var lastTool = previous?.LastTool;
        var sessionTitle = titles ? previous?.Title : null;
        // The cut line is never parsed, so the turn effect of its role and timestamp is applied
        // here before the whole lines.
        if (head is { Type: "message" } boundaryHead && boundaryHead.Role is { } boundaryRole)
        {
            if (boundaryHead.Timestamp is { } boundaryTs) lastActivityAt = boundaryTs;
            if (boundaryRole is "user" or "toolResult")
            {
                turnOpen = true; turnClosed = false; outcome = null;
                if (boundaryRole == "user" && boundaryHead.Timestamp is { } userTs) turnStartedAt = userTs;
            }
            else if (boundaryRole == "assistant")
            {
                // Looks for the last stopReason in the tail of the cut line, stopping before its
                // newline. Example: firstLineOffset 300 scans up to index 299.
                var stopBefore = PiTailStopReason(bytes, firstLineOffset - 1);
                if (PiClosedStop(stopBefore))
                {
                    turnOpen = false; turnClosed = true; outcome = PiStopOutcome(stopBefore);
                }
                else
                {
                    // A pending-visible assistant row can appear in Pi's transcript before the
                    // runtime persists its stopReason. Preserve the already-established user
                    // boundary so the open card still anchors elapsed time, and stay Running.
                    turnOpen = true; outcome = null;
                }
            }
        }
        // Splitting on newline leaves a final empty element after the last newline, which the
        // length check skips.
        foreach (var line in Encoding.UTF8.GetString(bytes, firstLineOffset, consume - firstLineOffset).Split('\n'))
        {
            if (line.Length == 0) continue;
            // A cheap prefix scan lets tool results reopen a turn and system rows be dropped
            // without any JSON parsing.
            var role = PiLineRole(line);
            if (role == "toolResult") { turnOpen = true; turnClosed = false; outcome = null; continue; }
            if (role == "system") continue;
            // Pi self-heals by appending one of these non-`message` lines after a failed
            // turn, which reopens it.
            if (turnClosed && outcome == "failed")
            {
                if (PiLineType(line) is "context_edit" or "compaction")
                {
                    turnOpen = true; turnClosed = false; outcome = null;
                    continue;
                }
            }
            // A substring filter that avoids parsing lines that cannot be a handled type. A line
            // that only mentions one of these names in its text is still parsed and then falls
            // through the switch.
            if (!line.Contains("\"message\"", StringComparison.Ordinal) &&
                !line.Contains("\"session\"", StringComparison.Ordinal) &&
                !line.Contains("\"model_change\"", StringComparison.Ordinal) &&
                !line.Contains("\"thinking_level_change\"", StringComparison.Ordinal) &&
                !line.Contains("\"session_info\"", StringComparison.Ordinal)) continue;
            try
            {
                // Malformed lines throw JsonException, which is caught below so the line is
                // skipped.
                using var doc = JsonDocument.Parse(line);
                var e = doc.RootElement;
                switch (Str(e, "type"))
                {
                    case "session": id = Str(e, "id") ?? id; cwd = Str(e, "cwd") ?? cwd; break;
                    case "model_change": provider = SanitizeAntigravityLabel(Str(e, "provider"), AgyMaxMetaChars) ?? provider; model = SanitizeAntigravityLabel(Str(e, "modelId"), AgyMaxMetaChars) ?? model; break;
                    case "thinking_level_change": effort = SanitizeAntigravityLabel(Str(e, "thinkingLevel"), AgyMaxMetaChars) ?? effort; break;
                    case "session_info": if (titles) sessionTitle = Str(e, "name") ?? sessionTitle; break;
                    case "message":
                        var msg = e.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.Object ? m : default;
                        var msgRole = Str(msg, "role");
                        // The envelope timestamp wins over the message timestamp, and the last
                        // known value is kept when both are absent.
                        lastActivityAt = Ts(e) ?? Ts(msg) ?? lastActivityAt;
                        if (msgRole == "assistant")
                        {
                            model = SanitizeAntigravityLabel(Str(msg, "model"), AgyMaxMetaChars) ?? model;
                            provider = SanitizeAntigravityLabel(Str(msg, "provider"), AgyMaxMetaChars) ?? provider;
                            effort = SanitizeAntigravityLabel(Str(msg, "thinkingLevel"), AgyMaxMetaChars) ?? effort;
                            if (msg.TryGetProperty("usage", out var u) && u.ValueKind == JsonValueKind.Object)
                            {
                                // Totals add onto the previous snapshot, so each assistant usage
                                // record must be read exactly once. That holds because reads
                                // resume at consumed newlines.
                                hasUsage = true; input += Num(u, "input"); output += Num(u, "output"); cacheRead += Num(u, "cacheRead"); cacheWrite += Num(u, "cacheWrite"); reasoning += Num(u, "reasoning");
                                // Prompt size of this reply. Example: input 1200, cacheRead 8000
                                // and cacheWrite 300 give 9500. A zero keeps the earlier value.
                                var promptThis = Num(u, "input") + Num(u, "cacheRead") + Num(u, "cacheWrite");
                                if (promptThis > 0) lastIn = promptThis;
                            }
                            var stop = Str(msg, "stopReason");
                            // Only the four closing reasons end a turn. A missing or other reason
                            // keeps it open with no outcome.
                            if (PiClosedStop(stop)) { turnOpen = false; turnClosed = true; outcome = PiStopOutcome(stop); }
                            else { turnOpen = true; outcome = null; }
                            // When several tool calls appear, the last one with a usable name
                            // becomes lastTool.
                            if (msg.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array) foreach (var part in content.EnumerateArray()) if (part.ValueKind == JsonValueKind.Object && Str(part, "type") == "toolCall") lastTool = SanitizeAntigravityLabel(Str(part, "name"), AgyMaxMetaChars) ?? lastTool;
                        }
                        else if (msgRole is "user" or "toolResult")
                        {
                            turnOpen = true; turnClosed = false; outcome = null;
                            if (msgRole == "user") turnStartedAt = Ts(e) ?? Ts(msg) ?? turnStartedAt;
                        }
                        break;
                }
            }
            catch (JsonException) { continue; }
        }
        // `offset + consume` is the absolute byte position just past the last newline consumed.
        return new(id, cwd, provider, model, effort, hasUsage, tokensComplete, input, output, cacheRead, cacheWrite, reasoning, lastIn, turnOpen, turnClosed, outcome, turnStartedAt, lastActivityAt, lastTool, sessionTitle, offset + consume);
    }

    private static bool PiClosedStop(string? stop) => stop is "stop" or "length" or "aborted" or "error";
    /// <summary>
    /// "stop" maps to completed and "aborted" to aborted. "length", "error" and any other value map
    /// to failed.
    /// </summary>
    private static string PiStopOutcome(string? stop) => stop == "stop" ? "completed" : stop == "aborted" ? "aborted" : "failed";

    /// <summary>
    /// Takes a role only if it directly follows `"message":{`, ignoring spaces and tabs, and lies
    /// within the first PiRoleScanBytes characters. Example:
    /// `{"type":"message","message":{"role":"user"` yields "user", while a role nested elsewhere
    /// yields null.
    /// </summary>
    private static string? PiLineRole(string line)
    {
        const string key = "\"role\":\"";
        var end = Math.Min(line.Length, PiRoleScanBytes);
        var at = line.IndexOf(key, 0, end, StringComparison.Ordinal);
        if (at < 0) return null;
        var prefix = line[..at].TrimEnd(' ', '\t');
        // `at + key.Length - 1` is the index of the opening quote of the role value.
        return prefix.EndsWith("\"message\":{", StringComparison.Ordinal) ? PiJsonString(line, at + key.Length - 1) : null;
    }

    private static string? PiLineType(string line)
    {
        // Relies on compact JSON with `type` as the first property.
        const string prefix = "{\"type\":\"";
        // Example: `{"type":"compaction",...}` gives "compaction", while `{ "type":...` with a
        // space gives null.
        return line.StartsWith(prefix, StringComparison.Ordinal) ? PiJsonString(line, prefix.Length - 1) : null;
    }

    /// <summary>
    /// Walks back from the window start in chunks of PiScanChunkBytes, never below `floor`. The
    /// floor is a consumed line boundary, so it is used as the record start if no newline is found.
    /// Then the first PiRecordHeadBytes of that record are read and type, role and timestamp are
    /// picked out by text search. Example: floor 0, window start 10000 and a 4096-byte chunk read
    /// bytes 5904 to 10000 first.
    /// </summary>
    private static PiRecordHead? ReadPiRecordHead(FileStream fs, long windowStart, long floor)
    {
        // Scan backward in bounded chunks for the start of the record cut by the window,
        // staying above the durable floor.
        var recordStart = floor;
        var probe = new byte[PiScanChunkBytes];
        for (var end = windowStart; end > floor;)
        {
            var count = (int)Math.Min(probe.Length, end - floor);
            var start = end - count;
            fs.Seek(start, SeekOrigin.Begin);
            var filled = 0;
            while (filled < count)
            {
                var n = fs.Read(probe, filled, count - filled);
                if (n <= 0) break;
                filled += n;
            }
            // A chunk that reads nothing means the file shrank under the scan, so no head is
            // returned.
            if (filled == 0) return null;
            // The search is limited to the filled bytes so that leftover bytes from an earlier
            // chunk are ignored.
            var complete = Array.LastIndexOf(probe, (byte)'\n', filled - 1);
            if (complete >= 0) { recordStart = start + complete + 1; break; }
            end = start;
        }

        var head = new byte[PiRecordHeadBytes];
        fs.Seek(recordStart, SeekOrigin.Begin);
        var filledHead = 0;
        while (filledHead < head.Length)
        {
            var n = fs.Read(head, filledHead, head.Length - filledHead);
            if (n <= 0) break;
            filledHead += n;
        }
        if (filledHead == 0) return null;
        var headText = Encoding.UTF8.GetString(head, 0, filledHead);
        var timestamp = PiHeadString(headText, "\"timestamp\":");
        var type = PiHeadString(headText, "\"type\":");
        var role = PiLineRole(headText);
        // A missing, empty or unparseable timestamp leaves the head's timestamp null.
        return new PiRecordHead(type, role, timestamp is { Length: > 0 } && DateTimeOffset.TryParse(timestamp, out var parsed) ? parsed.ToUnixTimeMilliseconds() : null);
    }

    /// <summary>
    /// Finds the first occurrence of `key`, skips spaces and tabs, and decodes the quoted value
    /// there. It returns null if no quote follows.
    /// </summary>
    private static string? PiHeadString(string head, string key)
    {
        var at = head.IndexOf(key, StringComparison.Ordinal);
        if (at < 0) return null;
        var start = at + key.Length;
        while (start < head.Length && head[start] is '\t' or ' ') start++;
        return PiJsonString(head, start);
    }

    private static string? PiTailStopReason(byte[] bytes, int length)
    {
        if (length <= 0) return null;
        // Only the last PiRecordTailBytes bytes before `length` are searched.
        var start = Math.Max(0, length - PiRecordTailBytes);
        var tail = Encoding.UTF8.GetString(bytes, start, length - start);
        var key = tail.LastIndexOf("\"stopReason\":\"", StringComparison.Ordinal);
        // The key is 14 characters long, so `key + 13` is the value's opening quote.
        return key >= 0 ? PiJsonString(tail, key + 13) : null;
    }

    /// <summary>
    /// Finds the next unescaped quote and lets JsonDocument decode the quoted slice, so JSON
    /// escapes are resolved. Example: `"a\"b"` gives `a"b`. It returns null if `quote` is not at a
    /// quote character, if the string is unterminated, or if an escape is invalid.
    /// </summary>
    private static string? PiJsonString(string text, int quote)
    {
        if (quote >= text.Length || text[quote] != '"') return null;
        for (var i = quote + 1; i < text.Length; i++)
        {
            if (text[i] == '\\') { i++; continue; }
            if (text[i] != '"') continue;
            try { using var doc = JsonDocument.Parse(text[quote..(i + 1)]); return doc.RootElement.GetString(); }
            catch (JsonException) { return null; }
        }
        return null;
    }

    /// <summary>
    /// Reads at most PiHeaderBytes from the file start and parses only the lines before the last
    /// newline. It returns id and cwd from the first session record. IO and access errors give
    /// null.
    /// </summary>
    private static (string? Id, string? Cwd)? ReadPiHeader(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var bytes = new byte[(int)Math.Min(fs.Length, PiHeaderBytes)];
            var filled = 0;
            while (filled < bytes.Length)
            {
                var n = fs.Read(bytes, filled, bytes.Length - filled);
                if (n <= 0) break;
                filled += n;
            }
            if (filled == 0) return null;
            var end = Array.LastIndexOf(bytes, (byte)'\n', filled - 1);
            if (end < 0) return null;
            foreach (var line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
            {
                try
                {
                    using var doc = JsonDocument.Parse(line);
                    var e = doc.RootElement;
                    if (Str(e, "type") == "session") return (Str(e, "id"), Str(e, "cwd"));
                }
                catch (JsonException) { continue; }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// A missing property counts as zero, so usage sums never fail.
    /// </summary>
    private static long Num(JsonElement e, string p) => Long(e, p) ?? 0;
    /// <summary>
    /// Converts a timestamp string to Unix milliseconds. Absent, empty or unparseable values give
    /// null.
    /// </summary>
    private static long? Ts(JsonElement e)
    {
        var s = Str(e, "timestamp");
        return s is { Length: > 0 } && DateTimeOffset.TryParse(s, out var d) ? d.ToUnixTimeMilliseconds() : null;
    }

    /// <summary>
    /// Resolved once when the type is initialised, so it is shared by all instances.
    /// </summary>
    private static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    private static readonly ConcurrentDictionary<string, TitleCacheEntry> TitleCache = new();

    private static readonly TimeSpan GrokWindow = TimeSpan.FromHours(3);
    private static readonly TimeSpan GrokBusyWindow = TimeSpan.FromMinutes(3);
    private static readonly TimeSpan GrokStartSkew = TimeSpan.FromSeconds(2);
    private static readonly TimeSpan PiStaleAfter = TimeSpan.FromMinutes(30);

    private static readonly ConcurrentDictionary<string, (long Fetched, Dictionary<string, Dictionary<string, long>> Windows)> _piContextWindows = new();

    // Skips whitespace and `#` line comments starting at `idx`.
    internal static void SkipWs(string s, ref int idx)
    {
        // Stops at the first character that is neither whitespace nor part of a comment. A
        // comment's closing newline is then consumed as whitespace. Example: in `  # x\n  y`, idx
        // ends on `y`.
        while (idx < s.Length)
        {
            if (char.IsWhiteSpace(s[idx])) idx++;
            else if (s[idx] == '#')
            {
                while (idx < s.Length && s[idx] != '\n') idx++;
            }
            else break;
        }
    }

    // Reads the quoted token whose opening quote is at `idx`, leaving `idx` after it. With
    // `decode` the C-style escapes are resolved into UTF-8 text; otherwise the token is only
    // skipped and null is returned.
    internal static string? SkipStringLiteral(string s, ref int idx, bool decode)
    {
        // Precondition: `idx` points at the opening character, and that same character must close
        // the literal, so single and double quotes both work.
        var quote = s[idx++];
        using var buffer = decode ? new MemoryStream() : null;
        while (idx < s.Length)
        {
            var c = s[idx++];
            if (c == quote) return decode ? Encoding.UTF8.GetString(buffer!.ToArray()) : null;
            // A backslash that is the last character is not treated as an escape. When decoding,
            // it is appended as a plain character.
            if (c == '\\' && idx < s.Length)
            {
                var esc = s[idx++];
                if (!decode)
                {
                    if (esc is 'X' or 'x')
                    {
                        for (var n = 0; n < 2 && idx < s.Length && Uri.IsHexDigit(s[idx]); n++) idx++;
                    }
                    else if (esc is >= '0' and <= '7')
                    {
                        for (var n = 0; n < 2 && idx < s.Length && s[idx] is >= '0' and <= '7'; n++) idx++;
                    }
                    else if (esc == 'u')
                    {
                        for (var n = 0; n < 4 && idx < s.Length && Uri.IsHexDigit(s[idx]); n++) idx++;
                    }
                    else if (esc == 'U')
                    {
                        for (var n = 0; n < 8 && idx < s.Length && Uri.IsHexDigit(s[idx]); n++) idx++;
                    }
                }
                else
                {
                    switch (esc)
                    {
                        case 'a': buffer!.WriteByte(7); break;
                        case 'b': buffer!.WriteByte(8); break;
                        case 'f': buffer!.WriteByte(12); break;
                        case 'n': buffer!.WriteByte(10); break;
                        case 'r': buffer!.WriteByte(13); break;
                        case 't': buffer!.WriteByte(9); break;
                        case 'v': buffer!.WriteByte(11); break;
                        case '\\': buffer!.WriteByte((byte)'\\'); break;
                        case '\'': buffer!.WriteByte((byte)'\''); break;
                        case '"': buffer!.WriteByte((byte)'"'); break;
                        case 'x' or 'X':
                        {
                            var value = 0;
                            // Raw bytes are written, so escaped byte sequences form UTF-8 text
                            // together. Example: `\x41` writes 0x41, which decodes to `A`.
                            for (var n = 0; n < 2 && idx < s.Length && Uri.IsHexDigit(s[idx]); n++) value = value << 4 | Uri.FromHex(s[idx++]);
                            buffer!.WriteByte((byte)value);
                            break;
                        }
                        case >= '0' and <= '7':
                        {
                            var value = esc - '0';
                            // The first octal digit is the escape character itself, so at most
                            // three digits are used. Example: `\101` gives 65.
                            for (var n = 0; n < 2 && idx < s.Length && s[idx] is >= '0' and <= '7'; n++) value = value << 3 | s[idx++] - '0';
                            buffer!.WriteByte((byte)value);
                            break;
                        }
                        case 'u' or 'U':
                        {
                            var digits = esc == 'u' ? 4 : 8;
                            var value = 0;
                            var read = 0;
                            while (read < digits && idx < s.Length && Uri.IsHexDigit(s[idx])) { value = value << 4 | Uri.FromHex(s[idx++]); read++; }
                            if (read > 0 && Rune.TryCreate(value, out var rune))
                            {
                                Span<byte> utf8 = stackalloc byte[4];
                                buffer!.Write(utf8[..rune.EncodeToUtf8(utf8)]);
                            }
                            break;
                        }
                        // An unknown escape keeps the escaped character itself. Example: `\q`
                        // gives `q`.
                        default: AppendUtf8Char(buffer!, esc); break;
                    }
                }
            }
            else if (decode)
            {
                // A surrogate pair is encoded together so that a character outside the Basic
                // Multilingual Plane becomes a single 4-byte UTF-8 sequence.
                if (char.IsHighSurrogate(c) && idx < s.Length && char.IsLowSurrogate(s[idx])) AppendUtf8Pair(buffer!, c, s[idx++]);
                else AppendUtf8Char(buffer!, c);
            }
        }
        // An unterminated literal returns everything decoded up to the end of the string, with
        // `idx` left at `s.Length`.
        return decode ? Encoding.UTF8.GetString(buffer!.ToArray()) : null;
    }

    private sealed record AgyCandidate(string TranscriptPath, string RootPath, string ConvId, bool IsCli);

    private sealed partial record AgyHeader;
}
