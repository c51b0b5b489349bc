using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenreNo.Agent;

/// <summary>
/// Permission prompts can be answered from the phone instead of the terminal on the PC.
/// </summary>
public static class ClaudeHook
{
    public const string Endpoint = "/api/hooks/claude/permission";
    public const string ContinuedEndpoint = "/api/hooks/claude/continued";
    public const string StopEndpoint = "/api/hooks/claude/stop";

    static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    public static readonly string SettingsPath = Path.Combine(Home, ".claude", "settings.json");
    internal static readonly string WslInstallsPath = Path.Combine(AppPaths.ConfigDir, "claude-hook-wsl.json");

    internal static readonly string[] ContinuedEvents = ["PostToolUse", "Stop", "UserPromptSubmit"];
    internal const string ReplyTitle = "Claude finished: reply";
    internal const int MaxQuestionDetail = 3000;

    /// <summary>One copy of settings.json a hook can be installed into.</summary>
    public sealed record HookTarget(string Label, string Path, bool Exists, bool Installed,
        bool Wsl = false, bool Running = true);

    /// <summary>Sees a session move on past a card, and withdraws the phone cards it no longer
    /// needs. Returns how many were withdrawn.</summary>
    public static int Continued(JsonElement input, ApprovalStore approvals)
    {
        if (input.ValueKind != JsonValueKind.Object) return 0;
        var sessionId = Str(input, "session_id") ?? "";
        // Without a session id no card can be matched, so nothing is withdrawn.
        if (sessionId.Length == 0) return 0;
        // Stop is checked first because it is no tool event and would otherwise fall
        // through to PostToolUse's withdrawal below.
        if (Str(input, "hook_event_name") == "Stop") return approvals.Withdraw("Claude Code", sessionId, null, null, ReplyTitle);
        // Every event other than PostToolUse and Stop passes no title, detail or reply title.
        if (Str(input, "hook_event_name") != "PostToolUse") return approvals.Withdraw("Claude Code", sessionId, null, null, null);
        var tool = Str(input, "tool_name") ?? "a tool";
        var ti = input.TryGetProperty("tool_input", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;
        // The title and detail are built as Card builds them (ToolTitle, then QuestionDetail or
        // Detail), so both places must stay in step.
        return approvals.Withdraw("Claude Code", sessionId, ToolTitle(tool),
            tool == "AskUserQuestion" ? QuestionDetail(ti) : Detail(tool, ti), null);
    }

    /// <summary>The finished turn as a card to reply on: the typed answer goes back to Claude as
    /// the reason to continue. Null lets the turn end as usual, whether replies are off, the
    /// computer is in use under Only when I am away, or nothing was typed.</summary>
    public static async Task<object?> HandleStopAsync(JsonElement input, ConfigStore cfg,
        ApprovalStore approvals, SessionMonitor? sessions, CancellationToken aborted)
    {
        var c = cfg.Get().Claude;
        if (!c.ReplyOnStop) return null;
        // Less than 60 seconds of idle time counts as the computer being in use.
        if (c.OnlyWhenAway && Idle.Seconds() < 60)
        {
            approvals.Skipped("Claude Code", "the computer is in use (Only when I am away)");
            return null;
        }
        return await AskReplyAsync(input, c, approvals, sessions, aborted) is { } reply
            ? new { decision = "block", reason = reply }
            : null;
    }

    internal static async Task<string?> AskReplyAsync(JsonElement input, ClaudeConfig c,
        ApprovalStore approvals, SessionMonitor? sessions, CancellationToken aborted)
    {
        if (input.ValueKind != JsonValueKind.Object) return null;
        var sessionId = Str(input, "session_id") ?? "";
        if (sessionId.Length == 0) return null;
        var cwd = (Str(input, "cwd") ?? "").Trim();
        // Session ids in the monitor carry the "claude:" prefix. Without a match, the card is
        // named after the working folder.
        var s = sessions?.Snapshot().FirstOrDefault(s => s.Id == $"claude:{sessionId}");
        var name = s?.Name ?? ProjectName(cwd);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var message = c.ShareConversation ? Str(input, "last_assistant_message")?.Trim() : null;
        var approval = new Approval(ApprovalStore.NewId(), "Claude Code", sessionId, name,
            cwd.Length <= 1000 ? cwd : "…" + cwd[^999..], ReplyTitle,
            message is { Length: > 0 }
                ? (message.Length > MaxQuestionDetail ? message[..MaxQuestionDetail] + "…" : message)
                : "Claude Code finished its turn. Type what it should do next, or let this card go.",
            null, now, now + Math.Clamp(c.TimeoutSec, 10, 3600) * 1000L,
            "question", null, true, false, 0L, null, false, true);
        var answer = await approvals.AskAsync(approval, aborted);
        // An empty reply is treated as no reply, so the turn ends as usual.
        return string.IsNullOrEmpty(answer) ? null : answer;
    }

    public static Task<object?> HandleAsync(JsonElement input, ConfigStore cfg, ApprovalStore approvals,
        SessionMonitor? sessions, CancellationToken aborted)
        => HandlePermissionAsync(input, cfg, approvals, sessions, aborted, "Claude Code", "claude:", true, null, true);

    internal static async Task<object?> HandleWorkBuddyAsync(JsonElement input, ConfigStore cfg,
        ApprovalStore approvals, SessionMonitor? sessions, CancellationToken aborted)
    {
        var config = cfg.Get();
        if (!WorkBuddyHook.Allowed(config))
        {
            approvals.Skipped("WorkBuddy", "No enabled AI sessions widget allows WorkBuddy phone approvals");
            return null;
        }
        var response = await HandlePermissionAsync(input, cfg, approvals, sessions, aborted,
            "WorkBuddy", "workbuddy:", true, config.WorkBuddy, false);
        // the setting is read again after the wait, so a widget turned off meanwhile drops the answer
        return response is not null && WorkBuddyHook.Allowed(cfg.Get()) ? response : null;
    }

    internal static async Task<object?> HandlePermissionAsync(JsonElement input, ConfigStore cfg,
        ApprovalStore approvals, SessionMonitor? sessions, CancellationToken aborted,
        string source, string sessionPrefix, bool allowQuestions, WorkBuddyConfig? workBuddy = null,
        bool answerQuestions = false)
    {
        var c = cfg.Get().Claude;
        // WorkBuddy's own switches take the place of Claude's when they are given.
        if (!(workBuddy?.PhoneApprovals ?? c.PhoneApprovals))
        {
            approvals.Skipped(source, "Ask on the phone is off");
            return null;
        }
        if ((workBuddy?.OnlyWhenAway ?? c.OnlyWhenAway) && Idle.Seconds() < 60)
        {
            approvals.Skipped(source, "the computer is in use (Only when I am away)");
            return null;
        }
        // Claude's PermissionRequest entry lists the questions with their options, and the
        // tool_input sent back may carry an "answers" map from each question to the chosen
        // answer. So the fixed shape (one question, single choice, up to 10 options) is
        // answered from the phone instead. Switches are re-read after the wait, so a
        // cleared consent stops this too the moment the card is pressed.
        if (answerQuestions && c.AnswerQuestions && input.ValueKind == JsonValueKind.Object
            && Str(input, "tool_name") == "AskUserQuestion" && input.TryGetProperty("tool_input", out var ti))
        {
            var question = AnswerableQuestion(ti);
            if (question is null)
            {
                approvals.Skipped(source, "the question is not one single-choice question of "
                    + "the known shape, so the phone shows it as text");
            }
            else
            {
                var answer = await AskQuestionAsync(input, cfg, approvals, sessions, aborted, source,
                    sessionPrefix, question.Value.Item2, c.TypedAnswers);
                // Switches are read again after the wait, because they may have changed while the
                // card was open.
                c = cfg.Get().Claude;
                if (answer is null) return null;
                // the buttons offered exactly the question's own labels, so without the typed
                // form a value they cannot produce is refused
                if (!c.PhoneApprovals || !c.AnswerQuestions
                    || (!c.TypedAnswers && question.Value.Item2.All(o => o.Value != answer)))
                {
                    approvals.Skipped(source, "a switch for answers on the phone was turned off "
                        + "while the card waited; the answer is dropped");
                    return null;
                }
                return new { hookSpecificOutput = new {
                    hookEventName = "PermissionRequest",
                    decision = new { behavior = "allow", updatedInput = AnsweredInput(ti, question.Value.Item1, answer) }
                } };
            }
        }
        var decision = await DecideAsync(input, cfg, approvals, sessions, aborted, source,
            sessionPrefix, allowQuestions, workBuddy?.TimeoutSec);
        return decision is null ? null : new
        {
            hookSpecificOutput = new
            {
                hookEventName = "PermissionRequest",
                decision = decision is "allow" or "always"
                    ? new { behavior = "allow" }
                    : (object)new { behavior = "deny", message = "Denied from the ZenreNo panel." }
            }
        };
    }

    /// <summary>Reading and search tools are low risk; anything else, an MCP tool included, can
    /// change or send something, so it is marked high risk.</summary>
    internal static bool IsHighRisk(string tool)
        => tool is not ("Read" or "Glob" or "Grep" or "LS" or "WebFetch" or "WebSearch"
            or "TodoWrite" or "AskUserQuestion");

    /// <returns>allow, always, deny, or null when nobody answered in time (the prompt is then
    /// shown in the PC's own terminal, exactly as if this hook had never run).</returns>
    internal static async Task<string?> DecideAsync(JsonElement input, ConfigStore cfg, ApprovalStore approvals,
        SessionMonitor? sessions, CancellationToken aborted, string source, string sessionPrefix,
        bool allowQuestions, int? timeoutSec = null)
    {
        if (Card(input, cfg, sessions, source, sessionPrefix, allowQuestions, timeoutSec) is not { } approval) return null;
        var decision = await approvals.AskAsync(approval, aborted);
        // Any answer other than these three becomes null, so the prompt falls back to the
        // terminal.
        return decision is "allow" or "always" or "deny" ? decision : null;
    }

    /// <summary>The answer the phone gave to a question Claude asked, or null when nobody had
    /// answered by the time the request timed out.</summary>
    internal static async Task<string?> AskQuestionAsync(JsonElement input, ConfigStore cfg, ApprovalStore approvals,
        SessionMonitor? sessions, CancellationToken aborted, string source, string sessionPrefix,
        ApprovalOption[]? choices, bool typed)
    {
        if (Card(input, cfg, sessions, source, sessionPrefix, true, null, choices, typed) is not { } approval) return null;
        var answer = await approvals.AskAsync(approval, aborted);
        // An empty answer counts as no answer.
        return answer is { Length: > 0 } ? answer : null;
    }

    /// <summary>The one question and its buttons, or null when anything about the question is not
    /// the shape this can answer: exactly one entry, no unknown keys, single choice, 1-10
    /// options, none repeated, labels up to 200 and descriptions up to 1000 characters, and a
    /// detail that fits the card's own ceiling.</summary>
    internal static (string, ApprovalOption[])? AnswerableQuestion(JsonElement ti)
    {
        if (ti.ValueKind != JsonValueKind.Object || !Only(ti, "questions")
            || !ti.TryGetProperty("questions", out var qs)
            || qs.ValueKind != JsonValueKind.Array || qs.GetArrayLength() != 1) return null;
        var q = qs[0];
        if (q.ValueKind != JsonValueKind.Object
            || !Only(q, "question", "header", "options", "multiSelect")
            || Str(q, "question") is not { Length: > 0 }) return null;
        if (q.TryGetProperty("header", out var h) && h.ValueKind != JsonValueKind.String) return null;
        // multiSelect may be missing, but when present it must be false.
        if (q.TryGetProperty("multiSelect", out var multi) && multi.ValueKind != JsonValueKind.False) return null;
        if (!q.TryGetProperty("options", out var opts) || opts.ValueKind != JsonValueKind.Array
            || opts.GetArrayLength() is 0 or > 10) return null;
        var choices = new List<ApprovalOption>();
        foreach (var o in opts.EnumerateArray())
        {
            if (o.ValueKind != JsonValueKind.Object || !Only(o, "label", "description")
                || Str(o, "label") is not { Length: > 0 and <= 200 } label
                || choices.Any(x => x.Value == label)) return null;
            if (o.TryGetProperty("description", out var d)
                && (d.ValueKind != JsonValueKind.String || d.GetString()!.Length > 1000)) return null;
            choices.Add(new ApprovalOption(label, label,
                Str(o, "description") is { Length: > 0 } description ? description : null));
        }
        // QuestionDetail adds "…" when it cuts, so a cut text is 3001 characters long and fails
        // this test. A question whose text would not fit whole on the card is therefore never
        // answered by button.
        return QuestionDetail(ti).Length <= MaxQuestionDetail ? (Str(q, "question")!, choices.ToArray()) : null;
    }

    private static bool Only(JsonElement o, params string[] names)
    {
        var seen = new HashSet<string>();
        // Every key must be one of the names, and seen.Add fails on a key repeated in the raw
        // JSON, which JsonElement keeps. Either way the object is refused.
        return o.EnumerateObject().All(p => names.Contains(p.Name) && seen.Add(p.Name));
    }

    /// <summary>tool_input in its original key order, with the answers added, which is the shape
    /// updatedInput takes back.</summary>
    internal static JsonObject AnsweredInput(JsonElement ti, string question, string answer)
    {
        // Parsing the raw text keeps the original key order. An existing "answers" key would be
        // overwritten, but Only has already limited tool_input to "questions".
        var result = JsonNode.Parse(ti.GetRawText()) as JsonObject ?? new JsonObject();
        result["answers"] = new JsonObject { [question] = answer };
        return result;
    }

    private static Approval? Card(JsonElement input, ConfigStore cfg, SessionMonitor? sessions,
        string source, string sessionPrefix, bool allowQuestions, int? timeoutSec,
        ApprovalOption[]? choices = null, bool typed = false)
    {
        if (input.ValueKind != JsonValueKind.Object) return null;
        var c = cfg.Get().Claude;
        var tool = Str(input, "tool_name") ?? "a tool";
        var ti = input.TryGetProperty("tool_input", out var e) && e.ValueKind == JsonValueKind.Object ? e : default;
        var cwd = (Str(input, "cwd") ?? "").Trim();
        var sessionId = Str(input, "session_id") ?? "";
        var s = sessionPrefix is null
            ? null
            : sessions?.Snapshot().FirstOrDefault(s => s.Id == sessionPrefix + sessionId);
        var name = s?.Name ?? ProjectName(cwd);
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // a question is shown as such only where the caller allows questions
        var question = allowQuestions && tool == "AskUserQuestion";
        return new Approval(ApprovalStore.NewId(),
            source, sessionId, name, cwd.Length <= 1000 ? cwd : "…" + cwd[^999..],
            ToolTitle(tool), question ? QuestionDetail(ti) : Detail(tool, ti),
            ti.ValueKind == JsonValueKind.Object ? Str(ti, "description") : null,
            now, now + Math.Clamp(timeoutSec ?? c.TimeoutSec, 10, 3600) * 1000L,
            question ? "question" : "permission",
            question ? choices : null,
            question && choices is not null && typed, false, 0L, null,
            !question && IsHighRisk(tool), false);
    }

    /// <summary>The hook input names only the session id and the working directory, so the
    /// project is named from the directory.</summary>
    internal static string ProjectName(string cwd, string? homeDir = null)
        => WorkBuddyNames.For(cwd, homeDir) ?? Path.GetFileName(cwd.TrimEnd('\\', '/'));

    private static string ToolTitle(string tool) => tool switch
    {
        "Bash" => "Run a command",
        "Edit" or "MultiEdit" => "Edit a file",
        "Write" => "Write a file",
        "NotebookEdit" => "Edit a notebook",
        "WebFetch" => "Fetch a web page",
        "WebSearch" => "Search the web",
        "Read" => "Read a file",
        "AskUserQuestion" => "Claude has a question",
        _ when tool.StartsWith("mcp__") => "Use " + tool[5..].Replace("__", " › "),
        _ => "Use " + tool
    };

    /// <summary>The part of the tool input worth reading on a small screen. An edit names the new
    /// text as well, because that is the part the eye acts on once the path is recognised; the
    /// old text is not shown, since it is already in the file and doubles the height on a phone.</summary>
    private static string Detail(string tool, JsonElement ti)
    {
        if (ti.ValueKind != JsonValueKind.Object) return "";
        var path = Str(ti, "file_path") ?? Str(ti, "notebook_path") ?? Str(ti, "path");
        string? head = tool switch
        {
            "Bash" => Str(ti, "command"),
            "Edit" or "Read" or "MultiEdit" or "NotebookEdit" => path,
            "Write" => path is null ? null : path + "\n\n" + Head(Str(ti, "content") ?? "", 12),
            "WebFetch" => Str(ti, "url"),
            "WebSearch" => Str(ti, "query"),
            _ => null
        };
        // For edits, the new text follows the path, cut to 12 lines.
        if (tool is "Edit" or "MultiEdit" && head is not null && NewText(ti) is { Length: > 0 } news)
            head = head + "\n\n" + Head(news, 12);
        // When no field matched, whatever the tool, the whole tool_input is shown, indented.
        head ??= System.Text.Json.JsonSerializer.Serialize(ti, new JsonSerializerOptions { WriteIndented = true });
        return head.Length <= MaxQuestionDetail ? head : head[..MaxQuestionDetail] + "…";
    }

    /// <summary>The text Edit and MultiEdit are about to write, for the card.</summary>
    private static string? NewText(JsonElement ti)
    {
        var all = new List<string>();
        // Both key spellings are read, at the top level and inside each of "edits".
        foreach (var n in new[] { Str(ti, "new_string"), Str(ti, "newText") })
            if (n is not null) all.Add(n);
        if (ti.TryGetProperty("edits", out var edits) && edits.ValueKind == JsonValueKind.Array)
            foreach (var edit in edits.EnumerateArray())
                foreach (var n in new[] { Str(edit, "newText"), Str(edit, "new_string") })
                    if (n is not null) all.Add(n);
        return all.Count > 0 ? string.Join("\n\n", all) : null;
    }

    /// <summary>Every question with its header and options, as text for the card, cut at the
    /// 3000-character ceiling.</summary>
    internal static string QuestionDetail(JsonElement ti)
    {
        var sb = new System.Text.StringBuilder();
        if (ti.ValueKind == JsonValueKind.Object && ti.TryGetProperty("questions", out var qs) && qs.ValueKind == JsonValueKind.Array)
            foreach (var q in qs.EnumerateArray())
            {
                if (q.ValueKind != JsonValueKind.Object) continue;
                if (sb.Length > 0) sb.Append("\n\n");
                var header = Str(q, "header");
                sb.Append(header is { Length: > 0 } ? header + ": " : "").Append(Str(q, "question") ?? "");
                if (q.TryGetProperty("multiSelect", out var multi) && multi.ValueKind == JsonValueKind.True)
                    sb.Append("  (more than one can be picked)");
                if (q.TryGetProperty("options", out var opts) && opts.ValueKind == JsonValueKind.Array)
                    foreach (var o in opts.EnumerateArray())
                    {
                        if (o.ValueKind != JsonValueKind.Object) continue;
                        var label = Str(o, "label");
                        if (label is not { Length: > 0 }) continue;
                        var desc = Str(o, "description");
                        sb.Append("\n  • ").Append(label).Append(desc is { Length: > 0 } ? " — " + desc : "");
                    }
            }
        var text = sb.ToString();
        if (text.Length == 0) text = "Claude is asking something; answer it in the terminal on your PC.";
        return text.Length <= MaxQuestionDetail ? text : text[..MaxQuestionDetail] + "…";
    }

    private static string Head(string text, int lines)
    {
        var all = text.Split('\n');
        // The text is split on '\n', so a trailing newline counts as an empty last line. Worked
        // number: 15 lines with a limit of 12 gives 12 lines plus "… (3 more lines)".
        return string.Join('\n', all.Take(lines)) + (all.Length > lines ? $"\n… ({all.Length - lines} more lines)" : "");
    }

    private static string? Str(JsonElement e, string name)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;

    /// <summary>
    /// "@-" sends standard input as the body, and --data-binary keeps it byte for byte, newlines
    /// included.
    /// </summary>
    private static string HookCommand(int port, string endpoint, bool windows)
    {
        // --noproxy: a proxy set in the environment must not catch the call to the local agent;
        // --max-time is how long a turn may wait for the phone
        return $"{(windows ? "curl.exe" : "curl")} -s --noproxy 127.0.0.1 --max-time 3600 -X POST" +
              $" http://127.0.0.1:{port}{endpoint}" +
               " -H \"Content-Type: application/json\" --data-binary \"@-\"";
    }

    private static void ConfigureContinued(JsonObject hooks, string ev, bool install, int port, bool windows)
        => ConfigureEvent(hooks, ev, ContinuedEndpoint, install, new JsonObject
        {
            ["type"] = "command",
            ["command"] = HookCommand(port, ContinuedEndpoint, windows).Replace("--max-time 3600", "--max-time 3") + " || exit 0",
            ["timeout"] = 10
        });

    /// <summary>The Stop hook waits for the phone's reply, so the timeout Claude Code kills it at is
    /// the card's own plus a grace period.</summary>
    private static void ConfigureStop(JsonObject hooks, bool install, int port, int timeoutSec, bool windows)
        => ConfigureEvent(hooks, "Stop", StopEndpoint, install, new JsonObject
        {
            ["type"] = "command",
            ["command"] = HookCommand(port, StopEndpoint, windows) + " || exit 0",
            ["timeout"] = Math.Clamp(timeoutSec, 10, 3600) + 15
        });

    private static void ConfigureEvent(JsonObject hooks, string ev, string endpoint, bool install, JsonObject hook)
    {
        // An event entry that is not a list is left exactly as found rather than replaced.
        if (hooks[ev] is not null and not JsonArray) return;
        var all = hooks[ev] as JsonArray ?? [];
        foreach (var g in all.ToList())
            if (g is JsonObject group && group["hooks"] is JsonArray inner)
            {
                // Our own entries are removed before adding, so reinstalling with a new port or
                // timeout replaces the hook instead of duplicating it. A group left empty is
                // dropped, and other groups are not touched.
                foreach (var h in inner.Where(h => IsOurs(h, endpoint)).ToList()) inner.Remove(h);
                if (inner.Count == 0) all.Remove(g);
            }
        if (install)
            all.Add(ev == "PostToolUse"
                ? new JsonObject { ["matcher"] = "*", ["hooks"] = new JsonArray(hook) }
                : new JsonObject { ["hooks"] = new JsonArray(hook) });
        if (all.Count > 0)
        {
            // When the list already sits under this key it is the same node, and assigning a node
            // that already has a parent throws.
            if (!ReferenceEquals(hooks[ev], all)) hooks[ev] = all;
        }
        else hooks.Remove(ev);
    }

    /// <summary>Whether a hook entry posts to this endpoint on 127.0.0.1, on any port, with no
    /// further path after it.</summary>
    internal static bool IsOurs(JsonNode? hook, string endpoint)
    {
        if (hook is not JsonObject o || o["command"] is not JsonValue v || !v.TryGetValue<string>(out var cmd)) return false;
        for (int i = 0; (i = cmd.IndexOf("127.0.0.1:", i, StringComparison.Ordinal)) >= 0; i += "127.0.0.1:".Length)
        {
            var j = i + "127.0.0.1:".Length;
            var k = j;
            while (j < cmd.Length && char.IsAsciiDigit(cmd[j])) j++;
            if (j > k && cmd.AsSpan(j).StartsWith(endpoint, StringComparison.Ordinal)
                && (j + endpoint.Length == cmd.Length || !IsPathChar(cmd[j + endpoint.Length]))) return true;
        }
        return false;
    }

    private static bool IsPathChar(char c) => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_' or '~' or '%' or '/';

    /// <summary>What the settings page shows: installed anywhere, the main path, and every copy.</summary>
    public static object Check(ClaudeConfig c)
    {
        var targets = AllTargets(c);
        return new { installed = targets.Any(t => t.Installed), path = SettingsPath, paths = targets };
    }

    /// <summary>The copies of settings.json whose directory exists.</summary>
    internal static List<string> SettingsPaths(IEnumerable<ClaudeCredentialDir> extra, string? defaultPath = null)
        => Targets(extra, defaultPath).Where(t => t.Exists).Select(t => t.Path).ToList();

    /// <summary>Every settings.json a hook can go into, WSL distros included.</summary>
    public static List<HookTarget> AllTargets(ClaudeConfig c)
        => AllTargets(c.ExtraCredentialDirs, c.WatchWsl, SettingsPath, () => WslHomes.Running(),
            WslInstallsPath);

    internal static List<HookTarget> AllTargets(IEnumerable<ClaudeCredentialDir> extra, bool wsl,
        string main, Func<IReadOnlyList<WslHomes.Entry>> running, string installsPath)
    {
        var all = Targets(extra, main);
        // distros that are not running now are listed from the installs remembered earlier
        var remembered = WslHookInstalls.Remembered(installsPath);
        var (live, fromMemory) = WslHookInstalls.Targets(wsl, running, remembered,
            ".claude", "settings.json");
        all.AddRange(live.Select(p => new HookTarget("WSL", p, true,
            Installed(p) || remembered.Contains(p, WslHookInstalls.PathComparer), true)));
        all.AddRange(fromMemory.Select(p
            => new HookTarget("WSL", p, true, true, true, false)));
        return all;
    }

    /// <summary>The copies of settings.json, the main one first and always listed. An extra
    /// directory without a settings.json yet gets one on install; a directory that does not
    /// exist is reported, never created.</summary>
    internal static List<HookTarget> Targets(IEnumerable<ClaudeCredentialDir> extra,
        string? defaultPath = null)
    {
        var main = defaultPath ?? SettingsPath;
        var all = new List<HookTarget> { new(null, main, true, Installed(main)) };
        // The main directory is seeded here, so an extra entry naming the same directory is not
        // listed twice. Entries without a key are skipped.
        var seen = new HashSet<string> { ClaudeCredentialDir.KeyOf(Path.GetDirectoryName(main)!) };
        foreach (var dir in extra ?? Array.Empty<ClaudeCredentialDir>())
        {
            if (dir.TryKey() is not { } key || !seen.Add(key)) continue;
            var full = Path.GetFullPath(dir.FullPath());
            var path = Path.Combine(full, "settings.json");
            // A missing extra directory is listed with Installed false and its file is never read.
            var exists = Directory.Exists(full);
            all.Add(new HookTarget(dir.Label, path, exists, exists && Installed(path)));
        }
        return all;
    }

    /// <summary>Installed means the permission hook, and for the phone's own endpoint the continued
    /// and stop hooks too, are in place.</summary>
    internal static bool Installed(string path) => Installed(path, Endpoint);

    internal static bool Installed(string path, string endpoint)
    {
        try
        {
            var root = JsonNode.Parse(File.ReadAllText(path), null,
                new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }) as JsonObject;
            // An event entry that is an object or a plain value counts as satisfied, because
            // ConfigureEvent leaves such an entry alone and could never add our hook to it.
            return root?["hooks"] is JsonObject hooks && Has(hooks, "PermissionRequest", endpoint)
                && (endpoint != Endpoint
                    || ContinuedEvents.All(ev => hooks[ev] is JsonObject or JsonValue
                        || Has(hooks, ev, ContinuedEndpoint))
                    && (hooks["Stop"] is JsonObject or JsonValue || Has(hooks, "Stop", StopEndpoint)));
        }
        catch { return false; }
    }

    private static bool Has(JsonObject hooks, string ev, string endpoint)
        => hooks[ev] is JsonArray groups && groups.Any(g => g is JsonObject group
            && group["hooks"] is JsonArray inner && inner.Any(h => IsOurs(h, endpoint)));

    /// <summary>Returns an error message, or null on success.</summary>
    public static string? ConfigureAll(bool install, int port, ClaudeConfig c)
        => ConfigureAll(install, port, c.TimeoutSec, c.ExtraCredentialDirs, c.WatchWsl,
            SettingsPath, () => WslHomes.Running(), WslInstallsPath);

    /// <param name="restrict">passed on to the WSL install step; null tries every copy</param>
    internal static string? ConfigureAll(bool install, int port, int timeoutSec,
        IEnumerable<ClaudeCredentialDir> extra, bool wsl, string main,
        Func<IReadOnlyList<WslHomes.Entry>> running, string installsPath,
        Func<IReadOnlyList<string>, string?>? restrict = null)
        => WslHookInstalls.ConfigureAll(install, wsl, running, installsPath, ".claude", "settings.json",
            () => SettingsPaths(extra, main).Select(p => Configure(install, port, timeoutSec, p)).ToList()
                .FirstOrDefault(e => e is not null),
            (path, home, wrote) => Configure(install, port, timeoutSec, path, Endpoint,
                windows: false, reachable: home, wrote: wrote), restrict);

    internal static string? Configure(bool install, int port, int timeoutSec, string path)
        => Configure(install, port, timeoutSec, path, Endpoint);

    internal static string? Configure(bool install, int port, int timeoutSec, string path, string endpoint,
        bool? windows = null, string? reachable = null, Action<string>? wrote = null)
    {
        // a hook written into a distro runs under Linux and calls curl; on Windows it is curl.exe
        var win = windows ?? OperatingSystem.IsWindows();
        try
        {
            string? original;
            // A missing file or directory means no settings yet. Any other read error reaches the
            // outer catch.
            try { original = File.ReadAllText(path); }
            // a missing file is treated as no settings yet
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException) { original = null; }
            // a link Windows cannot follow is reported rather than overwritten
            if (original is null && WslHookInstalls.UnreadableEntry(path))
                throw new InvalidDataException("settings.json is a link Windows cannot follow; add the hooks inside the distro");
            // an uninstall where the file is missing only succeeds when the home directory can be reached
            if (original is null && !install && reachable is not null)
                return Directory.Exists(reachable) ? null : "not removed, " + reachable + " cannot be reached";
            // An uninstall with nothing in the file has nothing to remove.
            if (!install && string.IsNullOrWhiteSpace(original)) return null;
            JsonObject root;
            if (original is not null)
                if (string.IsNullOrWhiteSpace(original))
                    root = [];
                else
                {
                    root = JsonNode.Parse(original, null,
                        new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
                        as JsonObject ?? throw new InvalidDataException("settings.json is not a JSON object");
                    // an uninstall leaves a well-formed file without any hook of ours untouched
                    if (!install && WellFormed(root) && !HasOurs(root, endpoint)) return null;
                    // The untouched text is saved before any change is made, and the callback
                    // reports each file written.
                    AppPaths.WriteAllTextPrivate(path + ".zenreno.bak", original);
                    wrote?.Invoke(path + ".zenreno.bak");
                }
            else root = [];
            // A "hooks" value of another type is reported rather than overwritten.
            if (root["hooks"] is not null and not JsonObject)
                throw new InvalidDataException("\"hooks\" in settings.json is not a JSON object");
            var hooks = root["hooks"] as JsonObject ?? [];
            if (hooks["PermissionRequest"] is not null and not JsonArray)
                throw new InvalidDataException("\"hooks.PermissionRequest\" in settings.json is not a list");
            var all = hooks["PermissionRequest"] as JsonArray ?? [];
            foreach (var g in all.ToList())
                if (g is JsonObject group && group["hooks"] is JsonArray inner)
                {
                    foreach (var h in inner.Where(h => IsOurs(h, endpoint)).ToList()) inner.Remove(h);
                    if (inner.Count == 0) all.Remove(g);
                }
            if (install)
                all.Add(new JsonObject
                {
                    ["matcher"] = "*",
                    ["hooks"] = new JsonArray(new JsonObject
                    {
                        ["type"] = "command",
                        ["command"] = HookCommand(port, endpoint, win),
                        // the allow path waits for the phone's answer, so the timeout Claude Code
                        // kills the hook at must leave room for the card's own, plus a grace period
                        ["timeout"] = Math.Clamp(timeoutSec, 10, 3600) + 15
                    })
                });
            if (all.Count > 0)
            {
                if (!ReferenceEquals(hooks["PermissionRequest"], all)) hooks["PermissionRequest"] = all;
            }
            else hooks.Remove("PermissionRequest");
            // Only the phone's own permission endpoint also gets the continued and Stop hooks; any
            // other endpoint gets PermissionRequest alone.
            if (endpoint == Endpoint)
            {
                foreach (var ev in ContinuedEvents) ConfigureContinued(hooks, ev, install, port, win);
                ConfigureStop(hooks, install, port, timeoutSec, win);
            }
            if (hooks.Count > 0)
            {
                if (!ReferenceEquals(root["hooks"], hooks)) root["hooks"] = hooks;
            }
            else root.Remove("hooks");
            // The main directory may not exist yet, as it is always listed.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // written through a temporary file rather than in place, so a reader never sees a
            // half-written settings.json
            var tmp = path + ".tmp";
            AppPaths.WriteAllTextPrivate(tmp, root.ToJsonString(new JsonSerializerOptions
            {
                WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
            }));
            // If the move fails, the temporary file is removed and the error is thrown on, to
            // become the message returned below.
            try { File.Move(tmp, path, true); }
            catch { try { File.Delete(tmp); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { } throw; }
            wrote?.Invoke(path);
            return null;
        }
        catch (Exception e) { return e.Message; }
    }

    /// <summary>Whether "hooks" and its "PermissionRequest" are absent or have the shapes Claude
    /// writes.</summary>
    static bool WellFormed(JsonObject root) => root["hooks"] is null
        || root["hooks"] is JsonObject h && h["PermissionRequest"] is null or JsonArray;

    /// <summary>Whether any event holds a hook of ours; for the permission endpoint the continued
    /// and stop hooks count too.</summary>
    static bool HasOurs(JsonObject root, string endpoint)
    {
        if (root["hooks"] is not JsonObject hooks) return false;
        // For the permission endpoint the continued and Stop hooks count too, so an uninstall
        // still cleans a file holding only those.
        var endpoints = endpoint == Endpoint
            ? new[] { Endpoint, ContinuedEndpoint, StopEndpoint } : new[] { endpoint };
        return hooks.Any(ev => ev.Value is JsonArray groups && groups.Any(g => g is JsonObject group
            && group["hooks"] is JsonArray inner && inner.Any(h => endpoints.Any(e => IsOurs(h, e)))));
    }
}
