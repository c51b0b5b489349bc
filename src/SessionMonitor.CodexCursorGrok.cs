/*
 * Turns the logs of three agent tools into AgentSession records: Codex rollout JSONL files, Cursor
 * transcripts with their workspaceStorage folders, and Grok session directories. Each reader first
 * finds candidate files or folders, and keeps that list in instance fields that it rebuilds on a
 * timer or when the root changes. It then caches per-path results keyed on modification time and
 * length, so unchanged inputs are not parsed again. Codex rollouts that have only grown are parsed
 * from a saved byte offset through ForEachLine. Cursor roles come from reading only a growing tail
 * window, and Grok sessions are joined with a live-process check.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace ZenreNo.Agent;

// Codex CLI (rollout JSONL), Cursor transcripts and Grok CLI (session
// directory) are observed by reading their own logs.
public sealed partial class SessionMonitor
{
    /// <summary>Reads rollouts under the given root, else ~/.codex/sessions.</summary>
    internal IEnumerable<AgentSession> ReadCodex(string sessionsRoot = null)
    {
        // Only a null argument selects the default root; an empty string is passed to
        // Path.Combine-free checks as given.
        var root = sessionsRoot
            ?? Path.Combine(Home, ".codex", "sessions");
        // This is an iterator, so none of this runs until the caller enumerates, and a missing
        // root yields an empty sequence.
        if (!Directory.Exists(root))
            yield break;

        var now = DateTime.UtcNow;
        // Only rollouts written within the last three hours are considered at all.
        var cutoff = now.AddHours(-3);
        FileInfo[] recent;
        // The recursive enumeration is reused for 30 seconds unless the root changes, so a rollout
        // created in between is only picked up at the next rediscovery.
        if (_discoveryRoot != root
            || Environment.TickCount64 >= _nextDiscovery)
        {
            _candidateFiles = new DirectoryInfo(root)
                .EnumerateFiles("rollout-*.jsonl", SearchOption.AllDirectories)
                .Where(f => f.LastWriteTimeUtc > cutoff)
                .Select(f => f.FullName)
                .ToArray();
            _discoveryRoot = root;
            _nextDiscovery = Environment.TickCount64 + 30000;
        }
        // Candidates are re-stated every call, which drops files deleted or aged past the cutoff
        // since discovery without a new directory walk.
        recent = _candidateFiles
            .Select(path => new FileInfo(path))
            .Where(f => f.Exists && f.LastWriteTimeUtc > cutoff)
            .ToArray();
        var active = recent.Select(f => f.FullName).ToHashSet();
        // Evicts cached details and cwd for paths that are no longer recent, so the caches stay
        // bounded by the active set.
        foreach (var path in _codexDetails.Keys.Where(p => !active.Contains(p)))
        {
            _codexDetails.TryRemove(path, out _);
            _codexCwd.TryRemove(path, out _);
        }

        foreach (var f in recent)
        {
            AgentSession s = null;
            try
            {
                // Reusable means mtime and length both match the cached entry, so the previous
                // parse can be returned without opening the file.
                var hadDetails = _codexDetails.TryGetValue(f.FullName, out var previousDetails);
                var reusable = hadDetails
                    && previousDetails.mtime == f.LastWriteTimeUtc
                    && previousDetails.length == f.Length;
                // Growth alone marks an append; a file that shrank or changed at equal length gets
                // neither flag and is parsed again from offset 0.
                var append = hadDetails && f.Length > previousDetails.length;
                // The cwd is read again when it is not cached, cached as empty, or the file
                // changed other than by growing; an appended file keeps its cached cwd.
                if (!_codexCwd.TryGetValue(f.FullName, out var cwd)
                    || cwd.Length == 0
                    || (!reusable && !append))
                {
                    cwd = ReadCodexCwd(f.FullName);
                    if (cwd.Length > 0)
                        _codexCwd[f.FullName] = cwd;
                    else
                        _codexCwd.TryRemove(f.FullName, out _);
                }
                // Three paths: reuse; continue from the previous ReadOffset seeded with the
                // previous values; or parse from 0 with no seed. ReadOffset sits past the last
                // complete line, so a half-written trailing line is read again once it is
                // finished.
                var details = reusable
                    ? previousDetails.details
                    : ReadCodexDetails(
                        f.FullName,
                        append ? previousDetails.details : null,
                        append ? previousDetails.details.ReadOffset : 0);
                _codexDetails[f.FullName] = (f.LastWriteTimeUtc, f.Length, details);
                var age = DateTime.UtcNow - f.LastWriteTimeUtc;
                // A session is busy only while its latest lifecycle event is task_started and the
                // file was written less than three minutes ago; a stalled turn falls back to idle.
                var status = details.Lifecycle == "task_started"
                    && age < TimeSpan.FromMinutes(3)
                    ? "busy" : "idle";
                // Trailing separators are trimmed so the last folder name is returned; an empty
                // cwd gives an empty project name.
                var project = Path.GetFileName(
                    cwd.TrimEnd('\\', '/'));
                // The enumeration pattern guarantees at least 14 characters, so the range is the
                // eight characters just before ".jsonl"; a name ending "-0123abcd.jsonl" gives
                // "0123abcd", and the display name uses "0123".
                var stamp = f.Name.Length > 8
                    ? f.Name[^14..^6] : f.Name;
                string transcriptEvent = null;
                if (details.Lifecycle == "task_complete")
                    transcriptEvent = "completed";
                else if (details.Lifecycle == "turn_aborted")
                    transcriptEvent = "aborted";
                // Last activity falls back to the file mtime when no timestamped event was seen;
                // both times are Unix milliseconds.
                s = new AgentSession(
                    "codex:" + f.Name, "codex",
                    project.ToLowerInvariant()
                        + "-" + stamp[..4],
                    project,
                    status, null,
                    details.LastActivityAt
                        ?? new DateTimeOffset(f.LastWriteTimeUtc)
                            .ToUnixTimeMilliseconds(),
                    new DateTimeOffset(f.CreationTimeUtc)
                        .ToUnixTimeMilliseconds(),
                    Model: details.Model, Effort: details.Effort,
                    TotalTokens: details.TotalTokens,
                    InputTokens: details.InputTokens,
                    OutputTokens: details.OutputTokens,
                    CachedInputTokens: details.CachedInputTokens,
                    ReasoningTokens: details.ReasoningTokens,
                    LastInputTokens: details.LastInputTokens,
                    ContextWindow: details.ContextWindow,
                    TurnStartedAt: details.TurnStartedAt,
                    Outcome: transcriptEvent,
                    LastTool: details.LastTool);
            }
            catch { }
            // C# does not allow yield return inside a try with a catch, so the session is built in
            // the try and yielded here; a failing file is skipped for this poll only.
            if (s != null)
                yield return s;
        }
    }

    private static string ReadCodexCwd(string path)
    {
        // The first line is the session_meta record, and its cwd is
        // near the front, so bounded 64 KB reads find it without
        // parsing the whole transcript. No newline across 4 MiB of
        // leading content is not a session_meta; returning "" is the
        // "no cwd" outcome, not a failure.
        using var s = new FileStream(path, FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // The buffer starts at 64 KiB and doubles up to MaxCodexMetaBytes; a full buffer at that
        // size with still no newline gives "".
        var buffer = new byte[1 << 16];
        var length = 0;
        var newline = -1;
        while (newline < 0)
        {
            if (length == buffer.Length)
            {
                if (buffer.Length >= MaxCodexMetaBytes) return "";
                Array.Resize(ref buffer,
                    Math.Min(buffer.Length * 2, MaxCodexMetaBytes));
            }
            var read = s.Read(
                buffer, length, buffer.Length - length);
            // End of file before any newline also gives "", so a one-line file without a trailing
            // newline has no cwd.
            if (read <= 0) return "";
            // Only the bytes just read are searched, since earlier bytes are already known to hold
            // no newline.
            newline = Array.IndexOf(buffer, (byte)'\n',
                length, read);
            length += read;
        }
        ReadOnlyMemory<byte> line = buffer.AsMemory(0, newline);
        // A leading UTF-8 byte order mark is removed so the JSON parser sees the opening brace.
        if (line.Span.StartsWith("\uFEFF"u8))
            line = line[3..];
        if (line.IsEmpty) return "";
        try
        {
            using var doc = JsonDocument.Parse(line);
            // The cwd comes from payload.cwd; a missing payload, a missing cwd or a non-string
            // value all give "".
            return doc.RootElement.TryGetProperty(
                    "payload", out var payload)
                ? Str(payload, "cwd") ?? "" : "";
        }
        catch (JsonException)
        {
            return "";
        }
    }

    /// <summary>
    /// Builds CodexDetails by folding matching records over the running values. When previous is
    /// given, its values seed the fold and reading starts at previousLength. Most fields are only
    /// replaced when a later record supplies them, so an incremental pass keeps what earlier passes
    /// found.
    /// </summary>
    private static CodexDetails ReadCodexDetails(
        string path, CodexDetails previous,
        long previousLength)
    {
        using var stream = new FileStream(path, FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        // With no previous details the offset is 0 whatever previousLength is, so a full parse
        // always starts at the file beginning.
        var offset = previous is null ? 0 : previousLength;
        stream.Seek(offset, SeekOrigin.Begin);
        string model = previous?.Model;
        string effort = previous?.Effort;
        string lifecycle = previous?.Lifecycle;
        string lastTool = previous?.LastTool;
        var lastActivityAt = previous?.LastActivityAt;
        var turnStartedAt = previous?.TurnStartedAt;
        var totalTokens = previous?.TotalTokens;
        var inputTokens = previous?.InputTokens;
        var outputTokens = previous?.OutputTokens;
        var cachedInputTokens = previous?.CachedInputTokens;
        var reasoningTokens = previous?.ReasoningTokens;
        var lastInputTokens = previous?.LastInputTokens;
        var contextWindow = previous?.ContextWindow;
        // A UTF-8 BOM before the first `{` would otherwise fail the
        // root parse and drop that line's lifecycle/model/tool fields.
        // The per-line contains probes stay on the raw line.
        long consumed = ForEachLine(stream, MaxCodexLineBytes, line =>
        {
            // Cheap byte probes skip the JSON parse for every line that cannot be an event, turn
            // context or tool call; the probes include the quotes, so "function_call_output" does
            // not match.
            var raw = line.Span;
            var isToken = raw.IndexOf("\"event_msg\""u8) >= 0;
            var isTurn = raw.IndexOf("\"turn_context\""u8) >= 0;
            var isTool = raw.IndexOf("\"custom_tool_call\""u8) >= 0
                || raw.IndexOf("\"function_call\""u8) >= 0;
            if (!isToken && !isTurn && !isTool) return;
            if (raw.StartsWith("\uFEFF"u8))
                line = line[3..];
            try
            {
                using var doc = JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (!root.TryGetProperty("payload", out var payload))
                    return;
                var rootType = Str(root, "type");
                var type = Str(payload, "type");
                // A missing or unparsable timestamp gives null, and for non-token events that null
                // replaces lastActivityAt, so ReadCodex then falls back to the file mtime.
                var eventAt = DateTimeOffset.TryParse(
                        Str(root, "timestamp"), out var parsed)
                    ? parsed.ToUnixTimeMilliseconds()
                    : (long?)null;
                if (rootType == "event_msg")
                {
                    // Token counts are bookkeeping rather than activity, so they do not move the
                    // last-activity time.
                    if (type != "token_count")
                        lastActivityAt = eventAt;
                    if (type == "token_count"
                        && payload.TryGetProperty(
                            "info", out var info)
                        && info.ValueKind == JsonValueKind.Object)
                    {
                        // An absent usage object becomes a default JsonElement, whose kind is not
                        // Object, so Long returns null and each counter keeps its earlier value.
                        var total = info.TryGetProperty(
                                "total_token_usage", out var value)
                            ? value : default;
                        var last = info.TryGetProperty(
                                "last_token_usage", out value)
                            ? value : default;
                        // Totals are cumulative in the record and are replaced, not added: a later
                        // total_tokens of 5000 after 3000 gives 5000.
                        totalTokens = Long(
                                total, "total_tokens")
                            ?? totalTokens;
                        inputTokens = Long(
                                total, "input_tokens")
                            ?? inputTokens;
                        outputTokens = Long(
                                total, "output_tokens")
                            ?? outputTokens;
                        cachedInputTokens = Long(
                                total, "cached_input_tokens")
                            ?? cachedInputTokens;
                        reasoningTokens = Long(total,
                                "reasoning_output_tokens")
                            ?? reasoningTokens;
                        lastInputTokens = Long(
                                last, "input_tokens")
                            ?? lastInputTokens;
                        contextWindow = Long(info,
                                "model_context_window")
                            ?? contextWindow;
                    }
                    // Only the three lifecycle events change the state, and the last one in file
                    // order wins; only task_started also records the turn start time.
                    if (type == "task_started"
                        || type == "task_complete"
                        || type == "turn_aborted")
                    {
                        lifecycle = type;
                        if (type == "task_started")
                            turnStartedAt = eventAt;
                    }
                }
                else if (rootType == "turn_context")
                {
                    // Model and effort come from turn_context records, and a record missing either
                    // field keeps the earlier value.
                    model = Str(payload, "model") ?? model;
                    effort = Str(payload, "effort") ?? effort;
                }
                else if (rootType == "response_item")
                {
                    // The tool name is taken from either call type, and a call with no name keeps
                    // the previous tool.
                    if (type == "function_call"
                        || type == "custom_tool_call")
                        lastTool = Str(payload, "name") ?? lastTool;
                }
            }
            catch (JsonException)
            {
            }
        });
        // The new ReadOffset is absolute: starting at 1000 with complete lines ending at 1450 and
        // 50 more partial bytes gives 1450, not 1500.
        return new CodexDetails(model, effort, totalTokens,
            inputTokens, outputTokens, cachedInputTokens,
            reasoningTokens, lastInputTokens, contextWindow,
            lastActivityAt, turnStartedAt, lifecycle, lastTool,
            offset + consumed);
    }

    // Consumes records from the stream position to end of stream, handing
    // each record to the callback with its delimiter excluded; returns
    // the position, relative to the start of the read, just past the
    // final delimiter consumed (a partial final record is kept and not
    // counted). Buffering compacts the carried partial record to the
    // front rather than advancing a start index, which would otherwise
    // retain the whole consumed prefix across the loop.
    internal static long ForEachLine(Stream stream,
        int maxLine, Action<ReadOnlyMemory<byte>> onLine)
    {
        // The buffer may grow to one byte over maxLine, so a record of
        // exactly maxLine bytes still fits together with its delimiter.
        var ceiling = maxLine + 1;
        // The first buffer is 64 KiB, or the ceiling if that is smaller, and grows only when a
        // single record needs more room.
        var buffer = new byte[Math.Min(1 << 16, ceiling)];
        var length = 0;
        var consumed = 0L;
        // consumed counts bytes dropped from the front of the buffer; consumedThrough is the
        // stream position just past the last newline handed out, which is what the caller may
        // safely resume from.
        var consumedThrough = 0L;
        var overflow = false;
        while (true)
        {
            // A full buffer either doubles toward the ceiling or, once at the ceiling with no
            // newline, switches to overflow mode.
            if (length == buffer.Length)
            {
                if (buffer.Length >= ceiling)
                {
                    // Over the line cap: mark the line as oversized and
                    // drain it to its newline without holding it.
                    overflow = true;
                    // Entering overflow discards the buffered bytes while still counting them, so
                    // memory stays bounded by the ceiling however long the line is.
                    consumed += length;
                    length = 0;
                }
                else
                {
                    Array.Resize(ref buffer,
                        (int)Math.Min((long)buffer.Length * 2,
                            ceiling));
                }
            }
            var read = stream.Read(
                buffer, length, buffer.Length - length);
            // At end of stream, trailing bytes after the last newline are neither reported nor
            // counted, including an oversized line still being drained.
            if (read <= 0) return consumedThrough;
            // Scanning starts at the newly read bytes, because the carried bytes before them are
            // already known to hold no newline.
            var scanStart = length;
            length += read;
            var scan = 0;
            int newline;
            while ((newline = Array.IndexOf(buffer, (byte)10,
                scanStart, length - scanStart)) >= 0)
            {
                // The memory passed to the callback points into the reused buffer, which is later
                // compacted or resized, so a callback must not keep it. In overflow mode the first
                // newline only ends the dropped line, and the lines after it are reported
                // normally.
                if (!overflow)
                    onLine(buffer.AsMemory(scan, newline - scan));
                overflow = false;
                scan = scanStart = newline + 1;
                consumedThrough = consumed + scan;
            }
            // An oversized line with no newline in this chunk is dropped whole, and reading
            // continues in overflow mode.
            if (overflow)
            {
                consumed += length;
                length = 0;
            }
            else if (scan > 0)
            {
                // Moves the unfinished record to the front: with 100 bytes buffered and the last
                // newline at 59, scan is 60 and 40 bytes move to index 0.
                Buffer.BlockCopy(
                    buffer, scan, buffer, 0, length - scan);
                length -= scan;
                consumed += scan;
            }
        }
    }

    /// <summary>
    /// Returns the cached role while mtime and length are unchanged; otherwise it reads the tail
    /// again and stores the result, even when that result is null.
    /// </summary>
    private string CursorLastRoleCached(FileInfo f)
    {
        if (_cursorRoles.TryGetValue(f.FullName, out var cached)
            && cached.mtime == f.LastWriteTimeUtc
            && cached.length == f.Length)
            return cached.role;
        var role = ReadCursorLastRole(f.FullName);
        _cursorRoles[f.FullName] =
            (f.LastWriteTimeUtc, f.Length, role);
        return role;
    }

    /// <summary>
    /// Reports whether CursorLastRoleCached would answer from the cache for this file state,
    /// without reading the file.
    /// </summary>
    internal bool HasCachedCursorRole(string path,
        DateTime lastWriteUtc, long length)
        => _cursorRoles.TryGetValue(path, out var cached)
            && cached.mtime == lastWriteUtc && cached.length == length;

    /// <summary>
    /// Maps project slugs to folder basenames using workspace.json files, rebuilt at most once a
    /// minute. A failed scan still caches whatever was collected for that minute.
    /// </summary>
    private Dictionary<string, string> CursorProjectNames(
        string workspaceStorageRoot)
    {
        if (_cursorProjectNames is not null
            && Environment.TickCount64 < _nextCursorProjectMap)
            return _cursorProjectNames;
        var names = new Dictionary<string, string>(
            StringComparer.OrdinalIgnoreCase);
        try
        {
            // The ApplicationData location is tried first; on macOS the Library/Application
            // Support location is tried only if that one does not exist.
            var storage = workspaceStorageRoot
                ?? Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                    "Cursor", "User", "workspaceStorage");
            if (!Directory.Exists(storage) && OperatingSystem.IsMacOS())
            {
                storage = Path.Combine(Home, "Library",
                    "Application Support", "Cursor", "User",
                    "workspaceStorage");
            }
            if (Directory.Exists(storage))
            {
                foreach (var directory
                    in Directory.EnumerateDirectories(storage))
                {
                    var marker = Path.Combine(
                        directory, "workspace.json");
                    // Folders without a workspace.json, or whose folder value is not a non-empty
                    // string, add nothing.
                    if (!File.Exists(marker)) continue;
                    try
                    {
                        using var doc = JsonDocument.Parse(
                            File.ReadAllText(marker));
                        if (!doc.RootElement.TryGetProperty(
                                "folder", out var folderElement)
                            || folderElement.ValueKind
                                != JsonValueKind.String)
                            continue;
                        var folder = folderElement.GetString();
                        if (string.IsNullOrEmpty(folder)) continue;
                        string path;
                        // Remote URIs yield their embedded path. Other values must be absolute
                        // URIs, where file URIs become local paths and other schemes keep the raw
                        // string.
                        var remote = RemotePath(folder);
                        if (remote is not null)
                        {
                            path = remote;
                        }
                        else
                        {
                            if (!Uri.TryCreate(folder,
                                UriKind.Absolute, out var uri))
                                continue;
                            path = uri.IsFile ? uri.LocalPath : folder;
                        }
                        if (string.IsNullOrEmpty(path)) continue;
                        // Separators are unified and trailing slashes removed before slugging, so
                        // "C:\\p\\" and "C:/p" give the same key; a later workspace with the same
                        // slug overwrites the earlier one, with case ignored.
                        var normalized = path.Replace(
                            '\\', '/').TrimEnd('/');
                        var slug = CursorProjectSlug(normalized);
                        if (slug.Length == 0) continue;
                        names[slug] = Path.GetFileName(
                            normalized.TrimEnd('/'));
                    }
                    catch { }
                }
            }
        }
        catch { }
        // The map is stored even when empty, so a missing storage folder is not scanned again for
        // 60 seconds.
        _cursorProjectNames = names;
        _nextCursorProjectMap = Environment.TickCount64 + 60000;
        return names;
    }

    internal static string RemotePath(string folder)
    {
        const string marker = "vscode-remote://";
        if (!folder.StartsWith(marker,
            StringComparison.OrdinalIgnoreCase))
            return null;
        var slash = folder.IndexOf(
            '/', marker.Length);
        if (slash >= 0)
        {
            // WSL and container remotes embed the path after the
            // distro/host authority; the bare uri.Host alone loses it.
            return Uri.UnescapeDataString(folder[slash..]);
        }
        return null;
    }

    internal static string CursorProjectSlug(string localPath)
    {
        var normalized = localPath.Replace(
            '\\', '/').TrimEnd('/');
        return normalized.TrimStart('/')
            .Replace('/', '-').Replace(":", "", StringComparison.Ordinal);
    }

    internal static string CursorProjectFallback(string projectSlug)
    {
        // No workspaceStorage folder resolved to this slug; guess a
        // basename from the slug itself. Slugs are lossy ('-' in a
        // folder name collides with '/'), so this is a fallback, not a
        // promise.
        if (string.IsNullOrWhiteSpace(projectSlug)) return "Cursor";
        // An all-digit slug carries no readable name, so it gets the same generic label as a blank
        // one.
        if (projectSlug.All(char.IsDigit)) return "Cursor";
        var parts = projectSlug.Split('-',
            StringSplitOptions.RemoveEmptyEntries);
        // The last dash-separated piece is used, so "home-u-my-app" gives "app" rather than
        // "my-app".
        return parts.Length == 0 ? "Cursor" : parts[^1];
    }

    internal static string ReadCursorLastRole(string path)
    {
        // Cursor transcripts are unbounded; only the tail is read to
        // find the role of the last record that carries one.
        using var stream = new FileStream(path, FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        var length = stream.Length;
        if (length == 0) return null;
        // Grow the window until a record boundary and a role are found,
        // the file start is reached or the 1 MiB cap is hit.
        // The window starts at 8 KiB, or the whole file if that is smaller, and doubles up to 1
        // MiB.
        var tail = (int)Math.Min(length, CursorRoleInitialBytes);
        while (true)
        {
            // Each pass reads the last tail bytes from scratch, so a larger window re-reads the
            // bytes of the smaller one.
            stream.Seek(length - tail, SeekOrigin.Begin);
            var buffer = new byte[tail];
            var read = stream.Read(buffer, 0, buffer.Length);
            if (read <= 0) return null;
            var start = 0;
            // When the window covers the whole file, its first byte starts a record; otherwise the
            // first line may be cut and is skipped up to its newline.
            var boundary = tail >= length;
            if (!boundary)
            {
                var first = Array.IndexOf(buffer, (byte)'\n', 0, read);
                if (first < 0)
                {
                    // A window with no newline at all holds no complete record, so it is doubled
                    // unless it already covers the file or has reached the cap.
                    if (tail >= length || tail >= CursorRoleMaxBytes) return null;
                    tail = (int)Math.Min(
                        length, Math.Min(CursorRoleMaxBytes, tail * 2L));
                    continue;
                }
                start = first + 1;
            }
            string role = null;
            // Every record in the window is parsed and the last non-null role wins; a final line
            // with no newline is still tried, and a half-written one simply fails to parse.
            for (var lineStart = start; lineStart < read;)
            {
                var end = Array.IndexOf(
                    buffer, (byte)'\n', lineStart, read - lineStart);
                int effectiveEnd = end < 0 ? read : end;
                if (effectiveEnd > lineStart)
                {
                    try
                    {
                        // Trim also removes a carriage return left by CRLF line endings before
                        // parsing.
                        var recordText = Encoding.UTF8.GetString(
                            buffer, lineStart,
                            effectiveEnd - lineStart).Trim();
                        if (recordText.Length > 0)
                        {
                            using var parsedDoc = JsonDocument.Parse(recordText);
                            role = Str(parsedDoc.RootElement, "role") ?? role;
                        }
                    }
                    catch (JsonException)
                    {
                    }
                }
                if (end < 0) break;
                lineStart = end + 1;
            }
            if (role is not null) return role;
            if (tail >= length || tail >= CursorRoleMaxBytes) return null;
            // The window doubles and is capped by both the file length and the maximum, so the
            // file-start check above ends the loop once the whole file has been read.
            tail = (int)Math.Min(length, Math.Min(CursorRoleMaxBytes, tail * 2L));
        }
    }

    /// <summary>
    /// Treats the process as the same one when its start time is within 10,000,000 file-time ticks,
    /// that is one second, of the recorded value. Any failure to read the process returns true.
    /// </summary>
    private static bool SameStart(int pid, long fileTimeUtc)
    {
        try
        {
            using var p = Process.GetProcessById(pid);
            var start = p.StartTime;
            return Math.Abs(start.ToFileTimeUtc() - fileTimeUtc)
                < 10000000;
        }
        catch { return true; }
    }

    /// <summary>
    /// GetProcessById throws when no such process exists, so a missing process is reported as not
    /// alive.
    /// </summary>
    private static bool Alive(int pid)
    {
        try
        {
            using var process = Process.GetProcessById(pid);
            return !process.HasExited;
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns null unless the element is an object whose property is a JSON string, so wrong types
    /// never throw.
    /// </summary>
    private static string Str(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(p, out var v)
           && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// Returns null unless the property is a number that fits in a long, so fractional or too-large
    /// values count as absent.
    /// </summary>
    private static long? Long(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty(p, out var v)
           && v.ValueKind == JsonValueKind.Number
           && v.TryGetInt64(out var i) ? i : null;

    /// <summary>
    /// A blank homeDir falls back to GrokHome(). sameProcess can be injected to replace
    /// GrokSameProcess when checking whether a recorded pid still belongs to the session.
    /// </summary>
    internal IEnumerable<AgentSession> ReadGrok(
        string homeDir = null,
        Func<int, long, bool> sameProcess = null)
    {
        var home = string.IsNullOrWhiteSpace(homeDir)
            ? GrokHome() : homeDir;
        var root = Path.Combine(home, "sessions");
        if (!Directory.Exists(root))
            yield break;
        var alive = sameProcess ?? GrokSameProcess;
        var now = DateTime.UtcNow;
        // Age gate, then a hard cap on how many sessions are read per
        // poll: the newest-first slice bounds parse and disk work to the
        // shown set.
        var cutoff = now - GrokWindow;
        // Rediscovery walks root/project/session directories and keeps those whose GrokNewest time
        // is inside the window. Access and IO errors skip one project only; an error enumerating
        // root itself reaches the caller.
        if (_grokDiscoveryHome != home
            || Environment.TickCount64 >= _nextGrokDiscovery)
        {
            var discovered = new List<string>();
            foreach (var project
                in Directory.EnumerateDirectories(root))
            {
                try
                {
                    foreach (var path
                        in Directory.EnumerateDirectories(project))
                    {
                        var newest = GrokNewest(path);
                        if (newest is null || newest.Value <= cutoff)
                            continue;
                        discovered.Add(path);
                    }
                }
                catch (Exception ex) when (
                    ex is IOException or UnauthorizedAccessException) { }
            }
            _grokSessionDirs = discovered.ToArray();
            _grokDiscoveryHome = home;
            _nextGrokDiscovery = Environment.TickCount64 + GrokDiscoveryIntervalMs;
        }
        // The active-sessions file is read on every poll, so liveness is fresher than the
        // directory list.
        var live = ReadGrokActive(
            Path.Combine(home, "active_sessions.json"));
        var sessions = new List<(string dir, string id,
            DateTime newest)>();
        // Cached directories are checked again for a valid id and a recent time, since discovery
        // can be up to one interval old.
        foreach (var path in _grokSessionDirs)
        {
            try
            {
                var id = Path.GetFileName(path);
                if (!GrokId(id)) continue;
                var newest = GrokNewest(path);
                if (newest is not null && newest.Value > cutoff)
                    sessions.Add((path, id, newest.Value));
            }
            catch { }
        }
        // Newest first, then at most GrokMaxSessions, so parsing below is bounded by the shown set
        // rather than by everything in the window.
        var shown = sessions
            .OrderByDescending(r => r.newest)
            .Take(GrokMaxSessions)
            .ToList();
        // A session aging out of the shown slice, or the window, leaves
        // no stale cache entry behind for a later same-mtime-and-length
        // directory state to wrongly reuse.
        foreach (var stale in _grokParsed.Keys
            .Where(k => !shown.Exists(s => s.dir == k))
            .ToList())
            _grokParsed.TryRemove(stale, out _);
        foreach (var row in shown)
        {
            var (dir, id, _) = row;
            AgentSession s = null;
            try
            {
                live.TryGetValue(id, out var liveInfo);
                // A pid is used only when it is positive and the process check accepts it with its
                // recorded start time; otherwise the session is passed no pid.
                bool pidAlive = liveInfo.Pid > 0
                    && alive(liveInfo.Pid, liveInfo.PidStart);
                // The event tail is read on every poll, while the summary, usage and signals files
                // go through the stamp-keyed cache.
                var tail = ReadGrokTail(
                    Path.Combine(dir, "events.jsonl"));
                var parsed = ParsedGrok(dir);
                s = GrokSession(parsed, tail, id,
                    pidAlive ? liveInfo.Pid : null, row.newest);
            }
            catch { }
            if (s != null) yield return s;
        }
    }

    private GrokParsed ParsedGrok(string dir)
    {
        // The cache key joins ticks:length for each of the three files, or "-" when one is
        // missing, so creating, deleting, growing or touching any of them forces a re-parse.
        var key = string.Join('|', new[]
        {
            "summary.json", "usage.json", "signals.json",
        }.Select(name =>
        {
            var info = new FileInfo(Path.Combine(dir, name));
            return info.Exists
                ? $"{info.LastWriteTimeUtc.Ticks}:{info.Length}"
                : "-";
        }));
        if (_grokParsed.TryGetValue(dir, out var cached)
            && cached.key == key)
            return cached.parsed;
        var parsed = ParseGrokSession(dir, out var transient);
        // A transient parse is returned but not cached, and it also evicts the old entry, so the
        // next poll parses again instead of reusing stale data.
        if (transient)
            _grokParsed.TryRemove(dir, out _);
        else
            _grokParsed[dir] = (key, parsed);
        return parsed;
    }
}
