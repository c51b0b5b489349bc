/*
 * Tests the coding-agent hooks, the approval store behind the phone's inbox, the work feed
 * readers, the conversation view and the OpenCode relay. Most tests build a ConfigStore, a
 * PushStore and an ApprovalStore in a temporary folder and call the hook handlers directly. A
 * handler puts a card in the store and waits; the test takes the card with CardOn and answers it
 * with Resolve or Decide, then checks the tool-specific output. One test runs a full agent over
 * HTTP, and the OpenCode test drives a Python stub server. ApprovalStore.PhoneLastSeen is static,
 * so each helper call refreshes it.
 */
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging.Abstractions;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

/// <summary>Coding-agent sessions, their hooks, the phone's approvals and the work feed, run
/// against files made in a temporary folder in each tool's own format.</summary>
public sealed class SessionsTests : IDisposable
{
    /// <summary>
    /// xUnit creates a new instance for every test, so each test gets its own folder, and Dispose
    /// removes it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("zenreno-sessions-").FullName;

    public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

    /// <summary>
    /// Writes the given JSON to the same config.json on each call, replacing the previous content,
    /// and loads it into a new ConfigStore.
    /// </summary>
    ConfigStore Config(string json)
    {
        var path = Path.Combine(_dir, "config.json");
        File.WriteAllText(path, json);
        return new ConfigStore(path);
    }

    ApprovalStore Approvals(TimeProvider? clock = null)
    {
        // The phone counts as connected while it polled in the last 5 s.
        Interlocked.Exchange(ref ApprovalStore.PhoneLastSeen, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        // Keeps the store's data file inside the test folder, so no state leaks between tests.
        var push = new PushStore(NullLogger<PushStore>.Instance, Path.Combine(_dir, "data.json"));
        // Only the timeout test passes a clock; otherwise the store uses its own.
        return clock is null ? new ApprovalStore(push, NullLogger<ApprovalStore>.Instance)
            : new ApprovalStore(push, NullLogger<ApprovalStore>.Instance, clock);
    }

    /// <summary>
    /// Polls the store up to 200 times at 25 ms, about 5 s, and returns the first card in the
    /// snapshot.
    /// </summary>
    static async Task<Approval> CardOn(ApprovalStore store)
    {
        for (var i = 0; i < 200; i++)
        {
            if (store.Snapshot() is [var card, ..]) return card;
            await Task.Delay(25);
        }
        throw new TimeoutException("no card reached the phone");
    }

    /// <summary>
    /// Clone gives an element that does not depend on the parsed document, so it stays valid after
    /// this helper returns.
    /// </summary>
    static JsonElement Json(string text) => JsonDocument.Parse(text).RootElement.Clone();
    /// <summary>
    /// A null hook output serializes to "null", which is how the pi allow case expects "no output".
    /// </summary>
    static string Out(object? output) => JsonSerializer.Serialize(output);

    /// <summary>
    /// Session s1 running an rm -rf command, which is expected to show as a high-risk "Run a
    /// command" card.
    /// </summary>
    const string BashRequest = """{"session_id":"s1","cwd":"/home/u/app","tool_name":"Bash","tool_input":{"command":"rm -rf build"}}""";

    [Theory]
    [InlineData(null, "allow")]
    [InlineData("not on main", "deny")]
    public async Task Claude_permission_waits_for_the_phone_and_answers_in_claude_format(string? note, string behavior)
    {
        var approvals = Approvals();
        var hook = ClaudeHook.HandleAsync(Json(BashRequest), Config("{}"), approvals, null, CancellationToken.None);
        var card = await CardOn(approvals);
        Assert.Equal(("Run a command", "rm -rf build", true), (card.Tool, card.Detail, card.HighRisk));
        // The handler must still be waiting while the card is open, because it only returns once
        // the phone answers.
        Assert.False(hook.IsCompleted);

        // Resolve with no note allows, and a note denies; the theory checks both through the
        // behavior field.
        Assert.True(approvals.Resolve(card.Id, note));
        var output = JsonSerializer.SerializeToElement(await hook).GetProperty("hookSpecificOutput");
        Assert.Equal("PermissionRequest", output.GetProperty("hookEventName").GetString());
        Assert.Equal(behavior, output.GetProperty("decision").GetProperty("behavior").GetString());
    }

    [Fact]
    public async Task Approval_inbox_lists_waiting_then_settled_cards_with_their_note()
    {
        var approvals = Approvals();
        var hook = ClaudeHook.HandleAsync(Json(BashRequest), Config("{}"), approvals, null, CancellationToken.None);
        var card = await CardOn(approvals);
        Assert.Equal("pending", Assert.Single(approvals.Recent()).Status);

        // An unknown id returns false instead of throwing.
        Assert.False(approvals.Resolve("no-such-card", null));
        // The note is trimmed and makes the answer deny, as the settled entry shows.
        Assert.True(approvals.Resolve(card.Id, "  use the script  "));
        await hook;
        var settled = Assert.Single(approvals.Recent());
        Assert.Equal((card.Id, "deny", "use the script"), (settled.Approval.Id, settled.Status, settled.Note));
        // A settled card takes no second answer.
        Assert.False(approvals.Resolve(card.Id, null));
    }

    sealed class AheadClock(TimeSpan by) : TimeProvider
    {
        /// <summary>
        /// Shifts every reading by a fixed amount, so the store sees the card as older than it
        /// really is.
        /// </summary>
        public override DateTimeOffset GetUtcNow() => base.GetUtcNow() + by;
    }

    [Fact]
    public async Task Unanswered_card_times_out_and_leaves_the_prompt_to_the_computer()
    {
        // The shortest card lives 10 s; a store clock 9.7 s ahead lets it run out at once.
        var approvals = Approvals(new AheadClock(TimeSpan.FromSeconds(9.7)));
        // With timeoutSec 10 and the clock 9.7 s ahead, the card expires almost at once. The
        // handler returns null, so the prompt stays on the computer, and the card is recorded as
        // unanswered.
        var output = await ClaudeHook.HandleAsync(Json(BashRequest), Config("""{"claude":{"timeoutSec":10}}"""), approvals, null, CancellationToken.None);
        Assert.Null(output);
        Assert.Equal("unanswered", Assert.Single(approvals.Recent()).Status);
    }

    [Theory]
    [InlineData("codex", "allow", """{"hookSpecificOutput":{"hookEventName":"PermissionRequest","decision":{"behavior":"allow"}}}""")]
    [InlineData("cursor", "deny", """{"permission":"deny","user_message":"Denied from the ZenreNo panel.","agent_message":"The user denied this from the ZenreNo panel on their phone."}""")]
    [InlineData("workbuddy", "allow", """{"hookSpecificOutput":{"hookEventName":"PermissionRequest","decision":{"behavior":"allow"}}}""")]
    [InlineData("pi", "deny", """{"block":true,"reason":"Denied from the ZenreNo panel."}""")]
    [InlineData("pi", "allow", "null")]
    public async Task Other_tools_get_the_answer_in_their_own_format(string tool, string decision, string expected)
    {
        // Phone approvals are turned on for cursor, pi and workBuddy; the WorkBuddy case also
        // depends on the sessions widget option.
        var cfg = Config("""
            {"cursor":{"phoneApprovals":true},"pi":{"phoneApprovals":true},"workBuddy":{"phoneApprovals":true},
             "pages":[{"id":"p","widgets":[{"type":"sessions","options":{"workBuddyApprovals":true}}]}]}
            """);
        var approvals = Approvals();
        // Each handler starts waiting for its card; the answer is given below through Decide.
        var hook = tool switch
        {
            "codex" => CodexHook.HandleAsync(Json(BashRequest), cfg, approvals, null!, CancellationToken.None)!,
            "cursor" => CursorHook.HandleAsync(Json("""{"hook_event_name":"beforeShellExecution","conversation_id":"c1","command":"make","workspace_roots":["/w/app"]}"""),
                cfg, approvals, null!, CancellationToken.None),
            "workbuddy" => ClaudeHook.HandleWorkBuddyAsync(Json(BashRequest), cfg, approvals, null, CancellationToken.None),
            _ => PiHook.HandleAsync(Json("""{"source":"Pi","cwd":"/w/app","tool_name":"Bash","tool_input":{"command":"make"}}"""),
                cfg, approvals, null!, CancellationToken.None),
        };
        var card = await CardOn(approvals);
        // Decide takes the decision as text ("allow" or "deny") rather than a note.
        Assert.True(approvals.Decide(card.Id, decision));
        Assert.Equal(expected, Out(await hook));
    }

    [Fact]
    public async Task Inbox_note_answers_the_stop_reply_and_a_question_card_through_the_agent()
    {
        using var agent = new AgentProcess("""{"claude":{"replyOnStop":true,"answerQuestions":true}}""");
        using var phone = new HttpClient { BaseAddress = agent.Http.BaseAddress };
        // Requests from this client carry the X-ZenreNo-App header, unlike agent.Http.
        phone.DefaultRequestHeaders.Add("X-ZenreNo-App", "1");
        // The phone's poll marks it seen; the waiting card is the inbox's first pending item.
        async Task<string> Waiting()
        {
            // The for clause waits 25 ms after each pass with no pending item, up to 200 passes.
            for (var i = 0; i < 200; i++, await Task.Delay(25))
                foreach (var item in JsonDocument.Parse(await phone.GetStringAsync("api/approvals")).RootElement.GetProperty("items").EnumerateArray())
                    if (item.GetProperty("status").GetString() == "pending") return item.GetProperty("approval").GetProperty("id").GetString()!;
            throw new TimeoutException("no card reached the inbox");
        }
        Task<HttpResponseMessage> Note(string id, string note) => phone.PostAsync($"api/approvals/{id}?note={Uri.EscapeDataString(note)}", null);
        // Polls once before any hook runs, so the phone counts as connected when the first card is
        // made.
        await phone.GetAsync("api/approvals");

        // The stop hook waits for a reply; the note sent from the inbox becomes the block reason
        // in its answer.
        var stop = agent.Http.PostAsync("api/hooks/claude/stop", new StringContent("""{"session_id":"s1","cwd":"/w/app"}"""));
        Assert.Equal(System.Net.HttpStatusCode.OK, (await Note(await Waiting(), "All tests pass")).StatusCode);
        Assert.Equal("""{"decision":"block","reason":"All tests pass"}""", await (await stop).Content.ReadAsStringAsync());

        var ask = agent.Http.PostAsync("api/hooks/claude/permission", new StringContent("""
            {"session_id":"s1","cwd":"/w/app","tool_name":"AskUserQuestion",
             "tool_input":{"questions":[{"question":"Ship it?","options":[{"label":"Yes"},{"label":"No"}]}]}}
            """));
        var card = await Waiting();
        // A note that matches none of the question's option labels gets 404 and leaves the card
        // open. "Yes" matches an option and is returned under the question's text.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await Note(card, "Maybe")).StatusCode);
        Assert.Equal(System.Net.HttpStatusCode.OK, (await Note(card, "Yes")).StatusCode);
        var output = JsonDocument.Parse(await (await ask).Content.ReadAsStringAsync()).RootElement.GetProperty("hookSpecificOutput").GetProperty("decision");
        Assert.Equal("Yes", output.GetProperty("updatedInput").GetProperty("answers").GetProperty("Ship it?").GetString());
    }

    [Fact]
    public async Task Continued_session_takes_its_card_off_the_phone()
    {
        var approvals = Approvals();
        var hook = ClaudeHook.HandleAsync(Json(BashRequest), Config("{}"), approvals, null, CancellationToken.None);
        await CardOn(approvals);
        // Another session moving on leaves the card; this one answering at the terminal takes it.
        Assert.Equal(0, ClaudeHook.Continued(Json("""{"session_id":"s2","hook_event_name":"UserPromptSubmit"}"""), approvals));
        // A PostToolUse from s1 for the same Bash command removes that card, so the waiting
        // handler returns null.
        Assert.Equal(1, ClaudeHook.Continued(Json("""{"session_id":"s1","hook_event_name":"PostToolUse","tool_name":"Bash","tool_input":{"command":"rm -rf build"}}"""), approvals));
        Assert.Null(await hook);
    }

    [Theory]
    [InlineData("claude")]
    [InlineData("codex")]
    [InlineData("cursor")]
    [InlineData("pi")]
    public void Hooks_install_report_and_remove_in_the_tools_own_files(string tool)
    {
        // Claude's hooks go into .claude/settings.json and the others into .<tool>/hooks.json, all
        // under the test folder.
        var file = Path.Combine(_dir, "home", "." + tool, tool == "claude" ? "settings.json" : "hooks.json");
        var piDir = Path.Combine(_dir, "home", ".pi", "agent");
        var shellDir = Path.Combine(_dir, "home", ".gentle-shell", "agent");
        // Only the pi agent folder is created beforehand; the other shell folder is left missing.
        Directory.CreateDirectory(piDir);
        // Each Configure returns null on success, as the asserts require; the hook URL uses port
        // 8765.
        string? Configure(bool install) => tool switch
        {
            "claude" => ClaudeHook.ConfigureAll(install, 8765, 90, [], false, file, () => [], Path.Combine(_dir, "wsl.json")),
            "codex" => CodexHook.Configure(install, 8765, 90, file),
            "cursor" => CursorHook.ConfigureAll(install, 8765, 90, [(file, false)]),
            _ => PiHook.ConfigureAll(install, 8765, 90, piDir, shellDir),
        };
        bool Installed() => tool switch
        {
            "claude" => ClaudeHook.Installed(file),
            "codex" => CodexHook.Installed(file),
            "cursor" => CursorHook.Installed(file),
            _ => PiHook.Targets(piDir, shellDir).Any(t => t.Installed),
        };

        Assert.False(Installed());
        Assert.Null(Configure(true));
        Assert.True(Installed());
        // The permission URL is checked in the file for every tool but pi.
        if (tool != "pi") Assert.Contains("http://127.0.0.1:8765/api/hooks/" + tool + "/permission", File.ReadAllText(file));
        Assert.Null(Configure(false));
        Assert.False(Installed());
    }

    [Fact]
    public void Removing_the_claude_hook_keeps_the_users_own_hooks()
    {
        var file = Path.Combine(_dir, "settings.json");
        // The user's own PermissionRequest hook and an unrelated setting must survive an install
        // followed by a removal.
        File.WriteAllText(file, """{"model":"opus","hooks":{"PermissionRequest":[{"matcher":"Bash","hooks":[{"type":"command","command":"my-guard"}]}]}}""");
        Assert.Null(ClaudeHook.Configure(true, 8765, 90, file));
        Assert.Null(ClaudeHook.Configure(false, 8765, 90, file));
        var root = Json(File.ReadAllText(file));
        Assert.Equal("opus", root.GetProperty("model").GetString());
        Assert.Equal("my-guard", root.GetProperty("hooks").GetProperty("PermissionRequest")[0].GetProperty("hooks")[0].GetProperty("command").GetString());
        // No empty Stop entry may be left behind after the hook is removed.
        Assert.False(root.GetProperty("hooks").TryGetProperty("Stop", out _));
    }

    /// <summary>
    /// Round-trip "O" format, so the timestamps parse back exactly, shifted into the past by the
    /// given seconds.
    /// </summary>
    static string Iso(int secondsAgo = 0) => DateTime.UtcNow.AddSeconds(-secondsAgo).ToString("O");

    string ClaudeTranscriptFile(string id, params string[] lines)
    {
        // The folder name is the cwd /home/u/shop with slashes turned into dashes, which is where
        // the project "shop" comes from.
        var folder = Path.Combine(_dir, ".claude", "projects", "-home-u-shop");
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, id + ".jsonl");
        File.WriteAllLines(path, lines);
        return path;
    }

    const string ClaudeId = "0b6c7a1e-1111-4c2a-9d3e-2f7a9b1c0d4e";
    static string UserLine(string text) => $$$"""{"type":"user","cwd":"/home/u/shop","timestamp":"{{{Iso(30)}}}","message":{"role":"user","content":"{{{text}}}"}}""";
    static string AssistantLine(string content, string stop) => $$$"""{"type":"assistant","cwd":"/home/u/shop","timestamp":"{{{Iso(10)}}}","message":{"role":"assistant","model":"claude-opus-4","content":[{{{content}}}],"stop_reason":"{{{stop}}}"}}""";

    [Theory]
    [InlineData(false, null, "busy", null)]
    [InlineData(true, "end_turn", "idle", "completed")]
    [InlineData(true, "tool_use", "busy", null)]
    public void Work_feed_lists_claude_sessions_from_their_transcripts(bool answered, string? stop, string status, string? outcome)
    {
        var lines = new List<string> { UserLine("add a cart") };
        // A tool_use stop ends with a tool call block; any other stop ends with a text reply.
        if (answered) lines.Add(AssistantLine(stop == "tool_use" ? """{"type":"tool_use","id":"t1","name":"Edit","input":{}}""" : """{"type":"text","text":"done"}""", stop!));
        ClaudeTranscriptFile(ClaudeId, [.. lines]);
        var s = Assert.Single(new SessionMonitor(NullLogger<SessionMonitor>.Instance).ReadClaude(Path.Combine(_dir, ".claude")));
        // The name is the project plus the first four characters of the session id: shop and 0b6c
        // give shop-0b6c.
        Assert.Equal(("claude:" + ClaudeId, "claude", "shop-0b6c", "shop"), (s.Id, s.Tool, s.Name, s.Project));
        // No assistant line or a tool_use stop means busy; end_turn means idle and completed.
        Assert.Equal((status, outcome), (s.Status, s.Outcome));
    }

    [Fact]
    public void Work_feed_lists_codex_sessions_from_their_rollouts()
    {
        // The rollout sits in year, month and day subfolders under the codex folder.
        var folder = Path.Combine(_dir, "codex", "2026", "12", "15");
        Directory.CreateDirectory(folder);
        File.WriteAllLines(Path.Combine(folder, "rollout-2026-12-15T10-00-00-0123abcd.jsonl"),
        [
            """{"type":"session_meta","payload":{"cwd":"/home/u/Api"}}""",
            $$$"""{"timestamp":"{{{Iso(5)}}}","type":"turn_context","payload":{"model":"gpt-5","effort":"high"}}""",
            $$$"""{"timestamp":"{{{Iso(5)}}}","type":"event_msg","payload":{"type":"task_started"}}""",
        ]);
        var s = Assert.Single(new SessionMonitor(NullLogger<SessionMonitor>.Instance).ReadCodex(Path.Combine(_dir, "codex")));
        // The name is the project in lower case plus the first four characters after the file's
        // time part: Api and 0123abcd give api-0123. The model comes from turn_context, and busy
        // comes from the recent task_started.
        Assert.Equal(("codex", "api-0123", "Api", "busy", "gpt-5"), (s.Tool, s.Name, s.Project, s.Status, s.Model));
    }

    [Fact]
    public void Conversation_of_a_listed_session_comes_from_its_transcript()
    {
        ClaudeTranscriptFile(ClaudeId, UserLine("add a cart"),
            AssistantLine("""{"type":"text","text":"On it."},{"type":"tool_use","id":"t1","name":"Bash","input":{"command":"npm test"}}""", "tool_use"));
        // The session must be in the running list for its conversation to be given out.
        var running = new[] { new AgentSession("claude:" + ClaudeId, "claude", "shop-0b6c", "shop", "busy", null!, 0, 0) };
        var view = JsonSerializer.SerializeToElement(ClaudeTranscript.ForPhone(true, running, "claude:" + ClaudeId, _dir));
        var messages = view.GetProperty("messages");
        Assert.Equal(["add a cart", "On it."], messages.EnumerateArray().Select(m => m.GetProperty("Text").GetString()));
        var step = Assert.Single(view.GetProperty("steps").EnumerateArray());
        // For the command "npm test", the step's detail is "npm", and the step counts as running
        // because the transcript ends on that tool call.
        Assert.Equal(("Bash", "npm", true), (step.GetProperty("Tool").GetString(), step.GetProperty("Detail").GetString(), step.GetProperty("Running").GetBoolean()));
    }

    [Theory]
    [InlineData(null, StatusCodes.Status400BadRequest)]
    [InlineData("claude:not-running", StatusCodes.Status404NotFound)]
    public void Conversation_lookup_refuses_a_missing_or_unknown_id(string? id, int status)
    {
        var result = SessionTranscript.Lookup(id, new SessionMonitor(NullLogger<SessionMonitor>.Instance), Config("{}"));
        // A missing id gets 400, and an id that is not among the monitor's sessions gets 404.
        Assert.Equal(status, Assert.IsAssignableFrom<IStatusCodeHttpResult>(result).StatusCode);
    }

    [Theory]
    [InlineData("title: \"Fix \" 'bug'", false, "Fix bug")]
    [InlineData("# note\narchived: true\ntitle: \"caf\\303\\251 \\u2615\"", true, "café ☕")]
    [InlineData("title: \"  many \\n  spaces \"", false, "many spaces")]
    [InlineData("meta { title: \"inner\" archived: true }", false, null)]
    public void Antigravity_annotation_reads_top_level_title_and_archived(string text, bool archived, string? title) =>
        Assert.Equal((archived, title), SessionMonitor.ParsePbtxtAnnotation(text, true));

    [Fact]
    public async Task OpenCode_permission_requests_are_relayed_and_answered_on_the_server()
    {
        // The stub prints its base URL as the first line of stdout and writes its service file
        // under the state folder.
        var stub = Process.Start(new ProcessStartInfo("python3")
        {
            ArgumentList = { Path.Combine(AgentProcess.Repo, "stubs", "opencode", "opencode_stub.py"), "--state-dir", _dir, "--password", "pw" },
            RedirectStandardOutput = true,
        })!;
        try
        {
            var url = (await stub.StandardOutput.ReadLineAsync())!;
            var service = OpenCodeApprovals.ReadService(Path.Combine(_dir, "opencode", "service.json"))!;
            Assert.Equal(url, service.Url);
            using var http = new HttpClient();
            // The stub takes HTTP Basic auth with user opencode and the password given on its
            // command line.
            http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("opencode:pw")));
            // The request's save pattern "git *" is expected to appear on the card as the always
            // pattern.
            async Task Ask(string id) => (await http.PostAsync(url + "/api/permission", new StringContent(
                $$"""{"id":"{{id}}","sessionID":"ses_1","action":"bash","resources":["git push"],"directory":"/w/app","save":["git *"]}"""))).EnsureSuccessStatusCode();

            // The work feed lists the server's sessions.
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            (await http.PostAsync(url + "/api/session", new StringContent(
                $$$"""{"id":"ses_at3x8k1Nw","time":{"created":{{{now - 60000}}},"updated":{{{now}}},"busy":{{{now}}}},"location":{"directory":"/w/app"}}"""))).EnsureSuccessStatusCode();
            var listed = Assert.Single(await OpenCodeSessions.ReadAsync(services: [service]));
            // The name is the last six characters of the session id and the project is the last
            // folder of the directory; busy equal to updated reads as busy.
            Assert.Equal(("opencode:ses_at3x8k1Nw", "x8k1Nw", "app", "busy"), (listed.Id, listed.Name, listed.Project, listed.Status));

            var approvals = Approvals();
            var relay = new OpenCodeApprovals(Config("""{"opencode":{"phoneApprovals":true}}"""), approvals, NullLogger<OpenCodeApprovals>.Instance);
            await Ask("per_1");
            // One poll turns the server's open permission requests into cards.
            await relay.PollAsync(CancellationToken.None, [service]);
            var card = await CardOn(approvals);
            Assert.Equal(("OpenCode", "Run a command", "git push", true, "git *"), (card.Source, card.Tool, card.Detail, card.Always, card.AlwaysPattern));
            // A phone deny is sent to the server as reply "reject"; the loop polls the reply list
            // for about 2.5 s until per_1 shows up.
            Assert.True(approvals.Decide(card.Id, "deny"));
            string replies = "";
            for (var i = 0; i < 100 && !replies.Contains("per_1"); i++, await Task.Delay(25))
                replies = await http.GetStringAsync(url + "/api/reply");
            Assert.Equal("""{"data": [{"id": "per_1", "reply": "reject"}]}""", replies);

            // A request answered in OpenCode itself leaves the server's list, and its card goes.
            Interlocked.Exchange(ref ApprovalStore.PhoneLastSeen, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            await Ask("per_2");
            await relay.PollAsync(CancellationToken.None, [service]);
            await CardOn(approvals);
            (await http.DeleteAsync(url + "/api/permission/per_2")).EnsureSuccessStatusCode();
            // Once per_2 has left the server's list, the next poll withdraws its card, and the
            // snapshot must empty within about 2.5 s.
            await relay.PollAsync(CancellationToken.None, [service]);
            for (var i = 0; i < 100 && approvals.Snapshot().Count > 0; i++) await Task.Delay(25);
            Assert.Empty(approvals.Snapshot());
        }
        finally { stub.Kill(); stub.WaitForExit(); }
    }
}
