using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using ZenreNo.Agent;


namespace ZenreNo.Agent;

public sealed record Approval(
    [property: System.Text.Json.Serialization.JsonPropertyName("id")]          string Id,
    [property: System.Text.Json.Serialization.JsonPropertyName("source")]      string Source,
    [property: System.Text.Json.Serialization.JsonPropertyName("session")]     string Session,
    [property: System.Text.Json.Serialization.JsonPropertyName("project")]     string Project,
    [property: System.Text.Json.Serialization.JsonPropertyName("cwd")]         string Cwd,
    [property: System.Text.Json.Serialization.JsonPropertyName("tool")]        string Tool,
    [property: System.Text.Json.Serialization.JsonPropertyName("detail")]      string Detail,
    [property: System.Text.Json.Serialization.JsonPropertyName("description")] string Description,
    [property: System.Text.Json.Serialization.JsonPropertyName("createdAt")]   long CreatedAt,
    [property: System.Text.Json.Serialization.JsonPropertyName("expiresAt")]   long ExpiresAt,
    // "permission" or "question" — decides which answers the card takes.
    [property: System.Text.Json.Serialization.JsonPropertyName("kind")]
    string Kind = "permission",
    // The pickable answers, each {value, label, description}. For questions `value` is what the phone
    // sends back in its decision and what the source gets as the answer. null when absent.
    [property: System.Text.Json.Serialization.JsonPropertyName("options")]
    ApprovalOption[]? Options = null,
    // Questions only: a free-text answer is accepted (trimmed and capped) besides the listed options.
    [property: System.Text.Json.Serialization.JsonPropertyName("custom")]
    bool Custom = false,
    // The card offers `always`; only such a card accepts that decision.
    [property: System.Text.Json.Serialization.JsonPropertyName("always")]
    bool Always = false,
    // Earliest instant `always` may act on the card.
    [property: System.Text.Json.Serialization.JsonPropertyName("alwaysNotBefore")]
    long AlwaysNotBefore = 0,
    // What `always` would switch, for the card to name.
    [property: System.Text.Json.Serialization.JsonPropertyName("alwaysPattern")]
    string? AlwaysPattern = null,
    // Marks a high-risk request, for the phone to warn about.
    [property: System.Text.Json.Serialization.JsonPropertyName("highRisk")]
    bool HighRisk = false,
    // This card shows the agent's own reply; `skip` takes it down.
    [property: System.Text.Json.Serialization.JsonPropertyName("reply")]
    bool Reply = false);

/// One pickable answer on an approval card. For questions, `value` is what's echoed back as the answer.
public sealed record ApprovalOption(
    [property: System.Text.Json.Serialization.JsonPropertyName("value")]       string Value,
    [property: System.Text.Json.Serialization.JsonPropertyName("label")]       string Label,
    [property: System.Text.Json.Serialization.JsonPropertyName("description")] string Description);

/// Tool approvals that wait for a decision on the phone. A card stays until it is answered, skipped,
/// withdrawn or expired.
///
/// The default is to skip, never to decide: when the phone is not connected or doesn't answer in time,
/// the request is left to the computer.
public sealed class ApprovalStore(PushStore events, ILogger<ApprovalStore> log)
{
    /// A card and the decision it waits for.
    private sealed record Pending(Approval Approval, TaskCompletionSource<string?> Decision);

    private readonly ConcurrentDictionary<string, Pending> _pending = new();

    /// When the phone last asked for the list. It polls every few seconds while the app is open, so its
    /// silence is how you know it's closed.
    public static long PhoneLastSeen;

    private readonly TimeProvider _clock = TimeProvider.System;

    internal ApprovalStore(PushStore events, ILogger<ApprovalStore> log, TimeProvider clock) : this(events, log) => _clock = clock;

    /// <summary>
    /// Connected means a poll within the last 5000 ms. A value of 0 means no poll since start,
    /// which reads as disconnected.
    /// </summary>
    public static bool PhoneConnected => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Interlocked.Read(ref PhoneLastSeen) < 5000;

    /// Cards a phone may draw (expired ones left out).
    public IReadOnlyList<Approval> Snapshot()
    {
        var now = _clock.GetUtcNow().ToUnixTimeMilliseconds();
        // Oldest first. Expired cards are hidden even while their wait hasn't finished.
        return [.. _pending.Values.Select(p => p.Approval).Where(a => a.ExpiresAt > now).OrderBy(a => a.CreatedAt)];
    }
    public long AgentNow() => _clock.GetUtcNow().ToUnixTimeMilliseconds();

    /// Log that a request is left to the computer, with the reason.
    public void Skipped(string source, string reason) => log.LogInformation("{Source} permission prompt left to the computer: {Reason}", source, reason);

    /// Queue a request for the phone's approval, and wait for its decision.
    ///
    /// `null` means the phone didn't decide — the source asks on its own terms. The wait ends at the
    /// card's `ExpiresAt`, or earlier when `aborted` fires.
    public async Task<string?> AskAsync(Approval a, CancellationToken aborted)
    {
        if (!PhoneConnected)
        {
            var last = Interlocked.Read(ref PhoneLastSeen);
            // Reported in whole seconds, so 12,400 ms reads "12 s". The floor at zero keeps a
            // clock step back from printing a negative age.
            Skipped(a.Source, last == 0 ? "the phone has not been seen since the agent started"
                : $"the phone was last seen {Math.Max(0, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - last) / 1000} s ago");
            return null;
        }

        // A card already past its deadline never reaches the phone.
        if (a.ExpiresAt <= _clock.GetUtcNow().ToUnixTimeMilliseconds()) return null;
        // Continuations run asynchronously, so the caller of Decide or Withdraw doesn't run this
        // method's cleanup and events inline inside its own TrySetResult.
        var pending = new Pending(a, new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously));
        // Removes the entry only while it is still this call's own. A later AskAsync with the same
        // id replaces it, and removing by key alone would drop that newer card. The key-value
        // TryRemove removes only on a matching value.
        void Drop() { if (_pending.TryGetValue(a.Id, out var p) && ReferenceEquals(p, pending)) _pending.TryRemove(new KeyValuePair<string, Pending>(a.Id, p)); }
        // Overwrites any card already under this id.
        _pending[a.Id] = pending;
        // The event carries only the id, not the card.
        events.Emit("approval", JsonSerializer.SerializeToElement(new { id = a.Id }));
    log.LogInformation("approval {Id}: {Tool} in {Project} sent to the phone", a.Id, a.Tool, a.Project);

        try
        {
            // A deadline already past falls back to a zero wait, never a negative `TimeSpan`
            // Task.Delay would refuse.
            var wait = TimeSpan.FromMilliseconds(Math.Max(0, a.ExpiresAt - _clock.GetUtcNow().ToUnixTimeMilliseconds()));
            await Task.WhenAny(pending.Decision.Task, Task.Delay(wait, aborted));
            // When the deadline or abort wins, this settles the decision as null first. A late
            // Decide or Withdraw then fails its TrySetResult and reports false. When a decision
            // came first this does nothing.
            pending.Decision.TrySetResult(null);
            return await pending.Decision.Task;
        }
        catch (OperationCanceledException) { pending.Decision.TrySetResult(null); return null; }
        finally
        {
            // Runs on every way out, decided, timed out, aborted or withdrawn, so the card leaves
            // the list and the phone is told it's done.
            Drop();
            _notes.TryRemove(a.Id, out var note);
            Remember(new RecentApproval(a, pending.Decision.Task.IsCompletedSuccessfully ? pending.Decision.Task.Result ?? "unanswered" : "unanswered",
                note, _clock.GetUtcNow().ToUnixTimeMilliseconds()));
            events.Emit("approval-done", JsonSerializer.SerializeToElement(new { id = a.Id }));
        }
    }

    /// The phone's decision. `decision` is `allow` / `deny` / `always` for a permission card, or
    /// `skip` / `answer` (plus `value`) for a question. `always` is accepted only on a card that advertised
    /// it, and not before `alwaysNotBefore`. `skip` is accepted on a question with neither options nor a
    /// free-text field, and always on a reply card. An `answer` must match an option's `value`, or be free
    /// text on a card that takes it — trimmed and capped at 500 characters.
    public bool Decide(string id, string decision, string? value = null)
    {
        // Trims, then caps. A 600-character answer keeps its first 500; an all-blank one ends up
        // empty and is refused below.
        string? Typed(string s) { var t = s.Trim(); return t.Length <= 500 ? t : t[..500]; }

        if (!_pending.TryGetValue(id, out var p)) return false;
        var a = p.Approval;
        var now = _clock.GetUtcNow().ToUnixTimeMilliseconds();
        // An expired card can still sit in the dictionary until its wait ends; it takes no
        // decision.
        if (a.ExpiresAt <= now) return false;

        // A reply card is taken down by `skip`; any other answer is handled as for a question.
        if (a.Kind == "question" && a.Reply && decision == "skip")
        {
            // False when the card was already decided, withdrawn or timed out; only the first
            // settlement counts.
            if (!p.Decision.TrySetResult(null)) return false;
            log.LogInformation("approval {Id}: {Decision} from the phone", id, decision);
            return true;
        }

        string? answer;
        if (a.Kind == "question")
        {
            var raw = value ?? "";
            // `skip` is only an answer where nothing else could be picked or typed; the source
            // then gets the string "skip".
            if (decision == "skip" && ((a.Options is not { Length: > 0 }) && !a.Custom)) answer = "skip";
            else if (decision == "answer" && raw.Length > 0 && a.Options is { Length: > 0 } opts && opts.FirstOrDefault(o => o.Value == raw) is { } hit) answer = hit.Value;
            else if (decision == "answer" && a.Custom && Typed(raw) is { Length: > 0 } t) answer = t;
            else answer = null;
        }
        else
            answer = decision switch
            {
                "allow" or "deny" => decision,
                "always" when a.Always && now >= a.AlwaysNotBefore => "always",
                _ => null,
            };
        if (answer is null)
        {
            log.LogDebug("approval {Id}: refused {Decision} (not an answer this card takes)", id, decision);
            return false;
        }
        // Same first-wins rule: a second decision on a settled card is refused.
        if (!p.Decision.TrySetResult(answer)) return false;
        log.LogInformation("approval {Id}: {Decision} from the phone", id, decision);
        return true;
    }

    /// Take requests off the phone because they were answered at the computer. With `tool`, only cards
    /// of that tool and `detail` go; `exceptTool` spares the cards of that tool.
    public int Withdraw(string source, string session, string? tool = null, string? detail = null, string? exceptTool = null)
    {
        var n = 0;
        foreach (var p in _pending.Values)
        {
            var a = p.Approval;
            // `detail` is only compared when `tool` is given, and a null `detail` matches only a
            // card whose Detail is null.
            if (a.Source != source || a.Session != session || (tool is not null && (a.Tool != tool || a.Detail != detail)) ||
                (exceptTool is not null && a.Tool == exceptTool)) continue;
            // Counts only cards this call settled; ones already decided are left alone. The entry
            // stays until AskAsync's own cleanup drops it.
            if (p.Decision.TrySetResult(null)) { n++; log.LogInformation("approval {Id}: answered on the computer, removed from the phone", a.Id); }
        }
        return n;
    }

    /// One card of the inbox: the request, how it ended (`pending` while it waits; the answer,
    /// or `unanswered` when it timed out or went back to the computer), the note a deny carried,
    /// and when that was.
    public sealed record RecentApproval(Approval Approval, string Status, string? Note, long At);

    /// How many settled cards the inbox keeps, newest first, and for how long.
    internal const int MaxRecent = 50;
    internal const long RecentMs = 24 * 3600 * 1000L;

    private readonly ConcurrentQueue<RecentApproval> _recent = new();
    private readonly ConcurrentDictionary<string, string> _notes = new();

    private void Remember(RecentApproval item)
    {
        _recent.Enqueue(item);
        while (_recent.Count > MaxRecent && _recent.TryDequeue(out _)) { }
    }

    /// The inbox for a phone that was away: the cards still waiting, then the settled ones of the
    /// last day, newest first.
    public IReadOnlyList<RecentApproval> Recent()
    {
        var now = _clock.GetUtcNow().ToUnixTimeMilliseconds();
        return [.. Snapshot().Select(a => new RecentApproval(a, "pending", null, a.CreatedAt)),
            .. _recent.Where(r => now - r.At < RecentMs).Reverse()];
    }

    /// The inbox's answer to a card: on a permission card no note allows, a note denies; on a
    /// question card a note is the answer (as `Decide` takes it) and no note skips. The note goes
    /// with the card into the inbox. False when no card waits under the id or it takes no such answer.
    public bool Resolve(string id, string? note, bool voice = false)
    {
        var text = note?.Trim() is { Length: > 0 } t ? (t.Length <= 500 ? t : t[..500]) : null;
        var question = _pending.TryGetValue(id, out var p) && p.Approval.Kind == "question";
        // The note is set before the decision settles the card, so AskAsync's cleanup finds it.
        if (text is not null) _notes[id] = text;
        if (Decide(id, question ? (text is null ? "skip" : "answer") : (text is null ? "allow" : "deny"), text))
        {
            if (text is not null) log.LogInformation("approval {Id}: {How} with a {Kind} note", id, question ? "answered" : "denied", voice ? "spoken" : "typed");
            return true;
        }
        _notes.TryRemove(id, out _);
        return false;
    }

    /// <summary>
    /// Six random bytes give twelve lowercase hex characters.
    /// </summary>
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(6)).ToLowerInvariant();
}
