using System.Collections.Concurrent;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// The activity of a running Claude session, taken from its transcript.
///
/// Claude records every turn in a JSON Lines file under the home directory:
/// what was asked, what it answered, and which tools it used. Reading that
/// directly is both ethical, since it is the user's own data, and robust, since
/// it needs no cooperation from Claude and raises no prompt on the Mac.
///
/// The phone asks for it only while a session is selected and only once enabled,
/// and the file is read from its tail so a long conversation stays cheap.
/// </summary>
public static partial class ClaudeTranscript
{
    // The transcripts can be very long, but everything useful is at the end.
    // Reading the tail keeps the cost bounded however old the session is.
    internal const int TailBytes = 4 * 1024 * 1024;
    /// <summary>
    /// A line longer than this is skipped whole rather than parsed, so one huge tool output costs
    /// only a length check.
    /// </summary>
    internal const int MaxLineChars = 2 * 1024 * 1024;
    /// <summary>
    /// Of what the tail holds, only the last 30 messages and the last 12 tool steps are returned.
    /// Each message is cut to 4000 characters plus an ellipsis.
    /// </summary>
    internal const int MaxMessages = 30;
    internal const int MaxSteps = 12;
    internal const int MaxTextChars = 4000;
    /// <summary>
    /// Beyond eight cached readings, Read drops entries other than the one it has just stored.
    /// </summary>
    internal const int MaxCachedFiles = 8;
    // A watched session whose reading has not been used for this long is
    // dropped as well.
    internal const int CacheIdleSeconds = 60;

    // What each transcript looked like when last read. A poll that finds the
    // file unchanged reuses this rather than reading 4 MB again.
    private sealed record CacheEntry(long Length, DateTime Written, ConversationView View, DateTime Used);

    private static readonly string Home = Environment.GetFolderPath(
        Environment.SpecialFolder.UserProfile);

    /// <summary>
    /// Keyed by the full transcript path. Trim matches entries to sessions by the file name without
    /// its extension.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheEntry> Cache = new();

    internal static bool IsCached(string path) => Cache.ContainsKey(path);

    /// <summary>Drop what is no longer being watched, or everything once turned off.</summary>
    public static void Trim(IEnumerable<string> runningSessionIds, bool enabled, DateTime? now = null)
    {
        if (Cache.IsEmpty) return;
        // When turned off, nothing counts as watched, so every entry goes.
        var watched = enabled ? runningSessionIds.ToHashSet() : new HashSet<string>();
        var at = now ?? DateTime.UtcNow;
        // Removing from a ConcurrentDictionary while enumerating it is allowed and does not throw.
        foreach (var (path, entry) in Cache)
        {
            // A watched session keeps its reading while it is still being used.
            if (watched.Contains(Path.GetFileNameWithoutExtension(path))
                && (at - entry.Used).TotalSeconds <= CacheIdleSeconds) continue;
            Cache.TryRemove(path, out _);
        }
    }

    // The id becomes a path, so it is checked rather than joined blindly.
    [GeneratedRegex(@"^[A-Za-z0-9-]{8,64}$")]
    private static partial Regex SessionIdPattern();

    // Claude injects these blocks into user turns. They are context, not anything
    // the person typed.
    [GeneratedRegex(@"<system-reminder>.*?</system-reminder>", RegexOptions.Singleline)]
    private static partial Regex SystemReminder();

    /// <summary>
    /// Find a session's transcript without reading any of it.
    /// </summary>
    public static string? FindFile(string sessionId, string? homeDir = null, string? claudeDir = null)
    {
        // The id may hold only letters, digits and hyphens, 8 to 64 of them. It cannot hold a
        // separator or "..", so the file can only be found directly inside one project directory.
        if (!SessionIdPattern().IsMatch(sessionId)) return null;
        var projects = Path.Combine(claudeDir ?? Path.Combine(homeDir ?? Home, ".claude"), "projects");
        try
        {
            if (!Directory.Exists(projects)) return null;
            // The first project directory holding the file wins.
            foreach (var dir in Directory.EnumerateDirectories(projects))
            {
                var file = Path.Combine(dir, sessionId + ".jsonl");
                if (File.Exists(file)) return file;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return null;
    }

    /// <summary>
    /// The transcript section of the phone's response.
    /// </summary>
    public static object ForPhone(bool enabled, IReadOnlyList<AgentSession> running,
        string id, string? homeDir = null, string? claudeDir = null)
    {
        // Every running transcript may be watched at once, so all of them are
        // kept rather than only the one on screen.
        Trim(running.Where(s => s.Tool == "claude").Select(s => s.Id["claude:".Length..]), enabled);
        // Trim runs before this check, so turning the feature off also empties the cache.
        if (!enabled) return new { enabled = false };
        var watching = running.FirstOrDefault(s => s.Id == id && s.Tool == "claude");
        // 7 is the length of "claude:", the same prefix stripped in the Trim call above.
        var transcript = watching == null ? null : FindFile(id[7..], homeDir, claudeDir);
        var activity = transcript == null ? Empty : Read(transcript);
        return new { enabled = true, messages = activity.Messages, steps = activity.Steps };
    }

    /// <summary>
    /// Recent conversation and tool activity from the transcript at
    /// <paramref name="path"/>, or nothing if it is missing or cannot be read.
    /// </summary>
    public static ConversationView Read(string path)
    {
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return Empty;
            // A finished turn rewrites the file and its view, so an unchanged
            // length and time mean the cached reading still holds.
            if (Cache.TryGetValue(path, out var hit) && hit.Length == info.Length && hit.Written == info.LastWriteTimeUtc)
            {
                // Refreshing Used is what keeps a polled entry past Trim's idle limit.
                Cache[path] = hit with { Used = DateTime.UtcNow };
                return hit.View;
            }
            // Only the tail is read. The length is taken once, so a
            // conversation that grows while it is read cannot push the read
            // past it.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete);
            // For a 10 MB file, start is 6 MB and the buffer holds the last 4 MB. A file under 4
            // MB is read whole from 0.
            var length = stream.Length;
            var start = Math.Max(0, length - TailBytes);
            stream.Seek(start, SeekOrigin.Begin);
            var buffer = new byte[length - start];
            var read = 0;
            while (read < buffer.Length)
            {
                var n = stream.Read(buffer, read, buffer.Length - read);
                // If the file is truncated while it is read, the loop ends early, and only the
                // bytes actually read are decoded.
                if (n <= 0) break;
                read += n;
            }
            // A seek can land inside a multi-byte UTF-8 character. The decoder turns the broken
            // bytes into replacement characters, but they sit in the first line, which is dropped
            // below.
            var text = Encoding.UTF8.GetString(buffer, 0, read);
            // The first line of a seek is usually half a record; dropping it is
            // simpler and safer than stitching across the boundary.
            var view = Parse(text.Split('\n').Skip(start > 0 ? 1 : 0));
            // This stores the length from the open stream. If the file grew after FileInfo was
            // taken, the next poll sees a different length and reads again. Excess entries are
            // then dropped in the dictionary's enumeration order, never the one just stored.
            Cache[path] = new CacheEntry(length, info.LastWriteTimeUtc, view, DateTime.UtcNow);
            // Only a few readings are kept; beyond that, others are dropped.
            foreach (var stale in Cache.Keys.Where(k => k != path).Take(Math.Max(0, Cache.Count - MaxCachedFiles))) Cache.TryRemove(stale, out _);
            return view;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Claude may be writing or rotating the file; show nothing rather
            // than fail the whole session view.
            return Empty;
        }
    }

    private static ConversationView Empty => new([], []);

    /// <summary>
    /// Turn transcript lines into a view. Separate from the file access so the
    /// tricky part, picking text out of nested content and keeping it in order,
    /// can be tested without a real session.
    /// </summary>
    internal static ConversationView Parse(IEnumerable<string> lines)
    {
        var messages = new List<ConversationMessage>();
        var steps = new List<(string Id, string Tool, string? Detail, long At)>();
        // Ids of tool calls seen with no result yet. Whatever is left at the end is marked
        // running.
        var pending = new HashSet<string>();
        var running = new HashSet<string>();

        void User(string? text, long at)
        {
            text = Clean(text);
            if (text == null) return;
            messages.Add(new ConversationMessage("user", text, at));
            // Anything still pending was dismissed without an answer.
            pending.Clear();
        }

        void Assistant(string? text, long at)
        {
            text = Clean(text);
            if (text == null) return;
            // Merged text keeps the first record's time and is cut to the limit again. A long turn
            // therefore stays at 4000 characters plus the ellipsis.
            if (messages.Count > 0 && messages[^1].Role == "assistant")
                // One turn can be several records; they read as one message.
                messages[^1] = messages[^1] with { Text = Limit(messages[^1].Text + "\n\n" + text) };
            else
                messages.Add(new ConversationMessage("assistant", Limit(text), at));
        }

        foreach (var line in lines)
        {
            // Empty lines include the one after a trailing newline.
            if (line.Length == 0 || line.Length > MaxLineChars) continue;
            // Every record is read as JSON, including user turns and tool
            // output, which run to megabytes. The two keywords are enough to say
            // a line cannot be either shape: both values are lowercase words and
            // are written in full, never escaped, so no other text on a line can
            // sit between the quotes of it. Correctness still rests on the role
            // switch below; this only skips the parse it makes pointless.
            if (!line.Contains("\"user\"", StringComparison.Ordinal) && !line.Contains("\"assistant\"", StringComparison.Ordinal))
                continue;
            // A malformed line, such as one still being written at the end of the file, is
            // skipped.
            JsonDocument doc;
            try { doc = JsonDocument.Parse(line); }
            catch (JsonException) { continue; }
            using (doc)
            {
                var root = doc.RootElement;
            var role = Str(root, "type");
            if (role != "user" && role != "assistant") continue;
            // A Task subagent writes into a transcript of its own, so nothing
            // here is from it. They are marked, which keeps them out.
            if (root.TryGetProperty("isSidechain", out var side) && side.ValueKind == JsonValueKind.True) continue;
            if (!root.TryGetProperty("message", out var message) || message.ValueKind != JsonValueKind.Object) continue;
            if (!message.TryGetProperty("content", out var content)) continue;
            // A missing or unparsable timestamp becomes 0.
            var at = Millis(Str(root, "timestamp"));
            // Claude's own slash commands come through as user turns, containing
            // XML about the built-in command rather than anything the person
            // asked. Surfacing them would show "<command-name>/model</command-name>"
            // as though they had said it, so they are dropped.
            var meta = root.TryGetProperty("isMeta", out var isMeta) && isMeta.ValueKind == JsonValueKind.True;

            // Plain string content counts only for a user turn; an assistant string is ignored.
            if (content.ValueKind == JsonValueKind.String)
            {
                if (role == "user" && !meta) User(content.GetString(), at);
                continue;
            }
            if (content.ValueKind != JsonValueKind.Array) continue;

            // Blocks are taken in order, so text and tool calls keep the sequence in which they
            // were written.
            foreach (var block in content.EnumerateArray())
            {
                switch (Str(block, "type"))
                {
                    case "text" when role == "user" && !meta:
                        User(Str(block, "text"), at);
                        break;
                    case "text" when role == "assistant":
                        Assistant(Str(block, "text"), at);
                        break;
                    case "image" when role == "user" && !meta:
                        User("[image]", at);
                        break;
                    case "tool_use" when role == "assistant":
                        // Only what would be useful to show, not every detail of
                        // a call: five values of the same shape read as nothing.
                        if (Str(block, "name") is not { Length: > 0 } name) break;
                        // Without an id, a random one is made. No result can match it, so it stays
                        // running until the next user message clears pending. A call without input
                        // passes a default element, which Detail treats as no detail.
                        var id = Str(block, "id") ?? Guid.NewGuid().ToString("N");
                        steps.Add((id, name, Detail(name,
                            block.TryGetProperty("input", out var input) ? input : default), at));
                        pending.Add(id);
                        break;
                    case "tool_result" when role == "user":
                        // Neither the content nor whether it failed is sent.
                        if (Str(block, "tool_use_id") is { } used) pending.Remove(used);
                        break;
                }
            }
            }
        }

        // A tool still pending when the transcript ends is still running.
        foreach (var p in pending) running.Add(p);

        // Only the newest items survive; 50 messages leave the last 30. Running was decided over
        // all steps first, so trimming cannot change it.
        return new ConversationView(
            messages.Skip(Math.Max(0, messages.Count - MaxMessages)).ToList(),
            steps.Skip(Math.Max(0, steps.Count - MaxSteps))
                 .Select(s => new ConversationStep(s.Tool, s.Detail, s.At, running.Contains(s.Id))).ToList());
    }

    private static string? Clean(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;
        // The pattern is non-greedy and single-line. Each reminder may span lines, and text
        // between two reminders is kept. Removal happens before the prefix checks, so a reminder
        // placed before a command marker does not stop that marker from being dropped.
        text = SystemReminder().Replace(text, "").Trim();
        if (text.Length == 0 || text.StartsWith("<local-command", StringComparison.Ordinal)
            || text.StartsWith("<command-", StringComparison.Ordinal)
            || text.StartsWith("<task-notification", StringComparison.Ordinal)
            || text.StartsWith("[Request interrupted", StringComparison.Ordinal)) return null;
        return Limit(text);
    }

    /// <summary>
    /// 5000 characters become the first 4000 plus "…", 4001 in all.
    /// </summary>
    private static string Limit(string text) =>
        text.Length <= MaxTextChars ? text : text[..MaxTextChars] + "…";

    // Tools whose input is a path or URL, and what to keep: the name of a file,
    // or the host of a fetch. Never the whole path, which names the user too.
    internal static string? Detail(string tool, JsonElement input)
    {
        if (input.ValueKind != JsonValueKind.Object) return null;
        switch (tool)
        {
            case "Edit":
            case "Read":
            case "MultiEdit":
            case "Write":
            case "NotebookEdit":
                // Trailing separators of either kind are trimmed. A path that
                // ended in a separator has no name and adds nothing.
                if ((Str(input, "file_path") ?? Str(input, "notebook_path")) is { } path)
                {
                    // "/src/app/Program.cs" gives "Program.cs". "/" trims to nothing and gives
                    // null.
                    var name = Path.GetFileName(path.TrimEnd('\\', '/'));
                    return name is { Length: > 0 } ? name : null;
                }
                return null;
            case "Bash":
                return Program(Str(input, "command"));
            case "WebFetch":
                return Uri.TryCreate(Str(input, "url"), UriKind.Absolute, out var u) ? u.Host : null;
            default:
                return null;
        }
    }

    // Words that are never the program worth showing.
    private static readonly HashSet<string> Skipped = new(StringComparer.Ordinal)
        { "cd", "export", "set", "unset", "source", "for", "if", "while", "do", "then", "else", "time", "sudo", "env", "rtk" };

    // Of those, the ones after which the rest of their segment is skipped too,
    // since what follows them is an argument, a loop or a condition.
    private static readonly HashSet<string> SkipSegment = new(StringComparer.Ordinal)
        { "cd", "export", "set", "unset", "source", "for", "if", "while" };

    // True for NAME=value, where the '=' falls within the unquoted start of the
    // word and only name characters come before it.
    private static bool IsAssignment(string word, int plainPrefix)
    {
        // FOO=1 is an assignment. "FOO"=1 is not, since a quote at the start makes the prefix 0.
        // 1X=2 is not either, since a name cannot start with a digit.
        var eq = word.IndexOf('=');
        return eq > 0 && eq < plainPrefix && !char.IsDigit(word[0])
            && word[..eq].All(static c => char.IsLetterOrDigit(c) || c == '_');
    }

    /// <summary>
    /// The program behind a shell command line, as a person means it: the first
    /// command of a sequence or pipeline, past assignments and setup steps, named
    /// only if it consists of its own name and is not a subcommand option.
    ///
    /// Any word the grammar cannot pin down stops the reading: if the command
    /// does anything else with a word, that word is not the one named.
    /// </summary>
    internal static string? Program(string? command)
    {
        if (string.IsNullOrWhiteSpace(command)) return null;
        // One list of words per command separated by ;, |, & or a newline. Each word keeps its
        // text, whether it was unquoted throughout, and how many characters came before its first
        // quote or escape.
        var segments = new List<List<(string Text, bool Plain, int PlainPrefix)>> { new() };
        var text = new StringBuilder();
        var plain = true;
        var prefix = 0;
        var inWord = false;

        // Records where the word stopped being plain; later quotes leave that position as it was.
        void Taint() { if (plain) { prefix = text.Length; plain = false; } }
        void EndWord()
        {
            // An empty quoted word counts as a word: "" and an absent argument
            // are not the same thing to the command that receives them.
            if (inWord) segments[^1].Add((text.ToString(), plain, plain ? text.Length : prefix));
            text.Clear(); plain = true; prefix = 0; inWord = false;
        }

        char quote = '\0';
        for (var i = 0; i < command.Length; i++)
        {
            var c = command[i];
            if (quote != '\0')
            {
                if (c == quote) quote = '\0';
                else if (c == '\\' && quote == '"' && i + 1 < command.Length) text.Append(command[++i]);
                // Double quotes do not stop $ and backquote from running.
                else if (quote == '"' && (c == '`' || (c == '$' && i + 1 < command.Length && command[i + 1] is '(' or '{')))
                    return null;
                else text.Append(c);
                // Inside double quotes a backslash takes the next character literally. Inside
                // single quotes nothing is special but the closing quote. A plain $NAME inside
                // double quotes stays as text.
                continue;
            }
            switch (c)
            {
                case '"' or '\'':
                    Taint(); quote = c; inWord = true;
                    break;
                case '\\':
                    Taint(); inWord = true;
                    if (i + 1 < command.Length) text.Append(command[++i]);
                    break;
                case '`':
                    // The command to run is the output of another.
                    return null;
                case '$':
                    // $( and ${ are refused. Any other $ keeps the word but marks it not plain, so
                    // it is never named.
                    if (i + 1 < command.Length && command[i + 1] is '(' or '{') return null;
                    Taint(); inWord = true; text.Append(c);
                    break;
                case '(' when inWord && text.Length > 0 && text[^1] == '=':
                    // name=(...) is an array assignment.
                    return null;
                // Blanks and the brackets of subshells and groups end a word.
                case ' ' or '\t' or '(' or ')' or '{' or '}': EndWord(); break;
                // && and || produce a single break, because the second character finds the new
                // segment still empty.
                case '\n' or ';' or '|' or '&':
                    EndWord();
                    if (segments[^1].Count > 0) segments.Add(new());
                    break;
                default:
                    text.Append(c); inWord = true; break;
            }
        }
        if (quote != '\0') return null;
        EndWord();

        // "FOO=1 sudo make" gives "make". "(cd src; make)" gives "make", since cd ends its
        // segment. "for f in *; do echo $f; done" gives "echo".
        foreach (var segment in segments)
        foreach (var (word, wordPlain, plainPrefix) in segment)
        {
            if (IsAssignment(word, plainPrefix)) continue;
            // sudo, env, time, do, then, else and rtk are passed over within the segment. The rest
            // end it, and the next segment is tried.
            if (Skipped.Contains(word)) { if (!SkipSegment.Contains(word)) continue; break; }
            // Flags, empty or overlong words, and anything quoted or beyond
            // plain name characters: stop, since no program can be named there.
            if (word.StartsWith('-') || word.Length == 0 || word.Length > 40) return null;
            // "sudo -u root make" stops at "-u" and gives null. "$CMD" stops here as not plain.
            if (!wordPlain || !word.All(c => char.IsLetterOrDigit(c) || c is '-' or '.' or '/' or '_')) return null;
            // "/usr/bin/git status" gives "git". A word with no file name part is returned as it
            // stands.
            return Path.GetFileName(word) is { Length: > 0 } leaf ? leaf : word;
        }
        // Reached when every word was skipped, as in "cd /tmp".
        return null;
    }

    /// <summary>
    /// A time with no offset is read as UTC.
    /// </summary>
    private static long Millis(string? iso) =>
        DateTimeOffset.TryParse(iso, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal, out var t)
            ? t.ToUnixTimeMilliseconds()
            : 0;

    /// <summary>
    /// Anything but a string property, including numbers and null, reads as null.
    /// </summary>
    private static string? Str(JsonElement e, string p)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
}
