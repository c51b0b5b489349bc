using System.Diagnostics;

namespace ZenreNo.Agent;

// if:/else:/endif: — the macro becomes a little tree instead of a flat list.
internal static class MacroFlow
{
    internal enum Word { None, If, Else, EndIf }

    /// <summary>
    /// Trailing colons and case are ignored for else and endif. if: needs its colon, so a bare "if"
    /// is an ordinary step. The condition is everything after "if:", trimmed.
    /// </summary>
    internal static Word Classify(string step, out string condition)
    {
        condition = "";
        string t = step.Trim();
        string bare = t.TrimEnd(':').Trim().ToLowerInvariant();
        if (bare == "else") return Word.Else;
        if (bare == "endif") return Word.EndIf;
        if (t.StartsWith("if:", StringComparison.OrdinalIgnoreCase)) { condition = t[3..].Trim(); return Word.If; }
        return Word.None;
    }

    // Reject a broken macro when it's saved, rather than finding out half way through
    // one — and reject a condition there's no way to evaluate.
    internal static void Check(IEnumerable<string> steps, AgentConfig? cfg = null)
    {
        var open = new Stack<bool>();   // one per open if: true once its else has gone
        int step = 0;
        foreach (var s in steps)
        {
            // Every step is counted, ordinary ones too, so the numbers in messages match positions
            // in the list.
            step++;
            switch (Classify(s, out var cond))
            {
                case Word.If:   CheckCondition(cond, step, cfg); open.Push(false); break;
                case Word.Else: if (open.Count == 0) throw new InvalidOperationException($"step {step}: else without a matching if:");
                                // A popped true means this if: already had its else.
                                if (open.Pop()) throw new InvalidOperationException($"step {step}: a second else for the same if:");
                                open.Push(true); break;
                case Word.EndIf: if (open.Count == 0) throw new InvalidOperationException($"step {step}: endif without a matching if:"); open.Pop(); break;
            }
        }
        if (open.Count > 0) throw new InvalidOperationException("an if: has no endif");
    }

    // "!" turns the test around: "if:!push:M1" is "M1 is off".
    static (bool neg, string name, string arg) Split(string condition)
    {
        string t = condition.Trim();
        // Only one leading '!' is taken, so "!!x" leaves the name "!x", which Check rejects.
        bool neg = t.StartsWith('!');
        if (neg) t = t[1..].Trim();
        // The name is lowercased but the argument keeps its case. The split is at the first colon,
        // so an argument may contain colons.
        int colon = t.IndexOf(':');
        return colon < 0
            ? (neg, t.ToLowerInvariant(), "")
            : (neg, t[..colon].Trim().ToLowerInvariant(), t[(colon + 1)..].Trim());
    }

    // "muted" stands on its own; every other condition names an argument, and one
    // without it — "push:" — has no way to answer.
    static void CheckCondition(string condition, int step, AgentConfig? cfg)
    {
        var (_, name, arg) = Split(condition);
        bool known = name is "running" or "muted" or "on" or "push";
        if (!known) throw new InvalidOperationException(
            $"step {step}: unknown condition \"{condition}\" (use running:, muted, on: or push:, with ! in front to turn it around)");
        if (name == "muted" && arg.Length > 0) throw new InvalidOperationException($"step {step}: \"muted\" takes no value");
        if (name != "muted" && arg.Length == 0) throw new InvalidOperationException($"step {step}: \"{name}:\" needs a value");
        if (name == "running" && ProgramName(arg).Length == 0) throw new InvalidOperationException($"step {step}: \"running:\" needs a program name");
        // Without a config, shortcut ids go unchecked here, and Evaluate throws at run time for
        // one that doesn't exist.
        if (name == "on" && cfg != null && !cfg.Shortcuts.Any(s => s.Id == arg)) throw new InvalidOperationException($"step {step}: no such shortcut: {arg}");
    }

    // muted / running:<program> / on:<shortcutId> / push:<notice id>.
    internal static bool Evaluate(string condition, AgentConfig? cfg, PushStore? push, AudioControl? audio)
    {
        var (neg, name, arg) = Split(condition);
        // A missing audio control or snapshot counts as not muted.
        bool result = name switch
        {
            "running" => Running(arg),
            "muted" => audio?.Snapshot()?.Muted == true,

            "on" => Shortcuts.State(cfg?.Shortcuts.FirstOrDefault(s => s.Id == arg)
                                    ?? throw new InvalidOperationException("no such shortcut: " + arg), push, audio) == true,

            "push" => Shortcuts.PushIsOn(push, arg),
            _ => throw new InvalidOperationException($"unknown condition \"{condition}\"")
        };
        // Not-equal acts as exclusive or, so "!" flips the result.
        return result != neg;
    }

    // "Music" and "Music.exe" are the same answer; nothing else about the name is
    // this function's business.
    static string ProgramName(string program) =>
        program.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? program[..^4].Trim() : program;

    // Tests can stand in for Process.GetProcessesByName, so a macro can be tried
    // without launching anything.
    internal static Func<string, bool>? TestRunning;

    static bool Running(string program)
    {
        // Read once so a test clearing it between the check and the call can't leave a null.
        var test = TestRunning;
        if (test is not null) return test(program);
        // GetProcessesByName matches names without ".exe", hence ProgramName.
        var found = Process.GetProcessesByName(ProgramName(program));
        try { return found.Length > 0; }
        finally { foreach (var p in found) p.Dispose(); }
    }
}
