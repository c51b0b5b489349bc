using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// The whole shortcut-value rule, in one place: which shortcut can take a number, what
/// <c>{value}</c> means in its arguments, the range it must stay inside, and the argument list
/// a program is started with.
///
/// A number travels only in one argument of its own, so it never lands inside an argument that
/// an application reads whole, quoted in the saved shortcut or not.
/// </summary>
public static partial class ShortcutValues
{
    /// <summary>The placeholder for the number in a shortcut's arguments.</summary>
    public const string Placeholder = "{value}";

    /// <summary>Whether a shortcut takes a number at all — only a plain key that starts a program or opens an address.</summary>
    public static bool CanTake(Shortcut s) =>
        // A toggle is stateful and built-in keys relay commands, so only plain open actions
        // pass.
        !s.Toggle &&
        !string.IsNullOrWhiteSpace(s.Cmd) &&
        !s.Cmd.TrimStart().StartsWith("builtin:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only the non-Windows branch calls this, through CanRun; Windows has no libc.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc", EntryPoint = "access", SetLastError = true)]
    private static extern int access(string path, int mode);

    /// <summary>
    /// The range as the box wants it: finite bounds, a maximum at least the minimum, and a step
    /// of one where none is given. Null when there is no value to the shortcut at all.
    /// </summary>
    internal static ShortcutValue? Normalize(Shortcut s)
    {
        var v = s.Value;
        return v == null || !CanTake(s) ? null : Range(v);
    }

    /// <see cref="Normalize"/>, for a value already known to belong to the shortcut.
    internal static ShortcutValue Range(ShortcutValue v)
    {
        var lo = Bound(v.Min);
        var hi = Bound(v.Max);
        // Math.Clamp throws when its minimum is above its maximum, so reversed bounds are swapped
        // here rather than refused.
        if (hi < lo) (lo, hi) = (hi, lo);
        // A step under 1e-6 is raised to it, so rounding to six places in Bound never makes it
        // zero and Clamp never divides by zero. A step that is not finite or is zero or less falls
        // back to 1.
        var step = double.IsFinite(v.Step) && v.Step > 0 ? Bound(Math.Max(v.Step, ShortcutValue.MinStep)) : 1.0;
        return new ShortcutValue { Min = lo, Max = hi, Step = step };
    }

    /// <summary>
    /// The number, kept inside the range and at a whole number of steps up from the minimum.
    /// Returns the error to show when <paramref name="raw"/> is not a plain number, with
    /// <paramref name="text"/> left null; otherwise null, with the clamped number in
    /// <paramref name="text"/>.
    /// </summary>
    public static string? Clamp(ShortcutValue range, string? raw, out string? text)
    {
        text = null;
        // The pattern runs before the parse, so exponents, group separators, spaces and a leading
        // plus are refused even where the parse would take them.
        if (raw == null || !PlainNumber().IsMatch(raw) ||
            !decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                              CultureInfo.InvariantCulture, out var n))
            return "The value must be a plain number, such as 37 or -2.5.";
        var min = (decimal)range.Min;
        var max = (decimal)range.Max;
        var step = (decimal)range.Step;
        n = Math.Clamp(n, min, max);
        // Snaps to the nearest step from the minimum. Rounding away from zero can land above the
        // maximum: with min 0, max 10 and step 4, the value 10 gives 2.5 steps, rounds to 3, and
        // so gives 12.
        n = min + Math.Round((n - min) / step, MidpointRounding.AwayFromZero) * step;
        // One step back brings that 12 down to 8, the highest step inside the range.
        if (n > max) n -= step;
        text = Text(n);
        return null;
    }

    /// <summary>Bounds rounded to six places before anything divides by the step.</summary>
    private static double Bound(double x) =>
        // Math.Clamp before the decimal cast keeps a finite-but-enormous value from overflowing it.
        double.IsFinite(x) ? (double)Exact(Math.Round((decimal)Math.Clamp(x, -ShortcutValue.Limit, ShortcutValue.Limit), ShortcutValue.Decimals)) : 0;

    private static decimal Exact(decimal d) => (decimal)(double)d; // round-to-double only

    /// <summary>
    /// The whole "does this shortcut take this number?" rule as validation: the error to show
    /// under the test field, or null with <paramref name="value"/> set.
    /// </summary>
    public static string? Check(Shortcut s, string? raw, out CheckedValue? value)
    {
        value = null;
        var v = s.Value;
        if (v == null || !CanTake(s))
            return "This shortcut takes no value. Only a key that starts a program or opens an address, with a value range in its settings, takes one.";
        if (Program(s.Cmd, s.Cwd) != null)
        {
            if (s.Cmd.Contains(Placeholder, StringComparison.Ordinal))
                return "{value} goes in the arguments of a program, not in its name.";
            if (Embedded(s.Args))
                return "In this shortcut's arguments, {value} must be an unquoted argument of its own, with a space or a tab between it and the next argument.";
            if (OpenQuote(s.Args))
                return "This shortcut's arguments leave a quote open, so the number would not be an argument of its own.";
        }
        else if (IsAddress(s.Cmd))
        {
            if (!s.Cmd.Contains(Placeholder, StringComparison.Ordinal))
                return "This shortcut opens an address, which takes no arguments. Put {value} in the address to send it the number.";
        }
        else
            return "This shortcut takes a number only when it starts a program found on this computer, or opens an address with {value} in it.";
        if (raw == null || !PlainNumber().IsMatch(raw) ||
            !decimal.TryParse(raw, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                              CultureInfo.InvariantCulture, out var n))
            return "The value must be a plain number, such as 37 or -2.5.";
        var r = Range(v);
        var min = (decimal)r.Min;
        var max = (decimal)r.Max;
        var step = (decimal)r.Step;
        // Unlike Clamp, Check refuses a number out of range or off the step rather than moving it.
        if (n < min || n > max)
            return $"The value must be from {Text(min)} to {Text(max)}.";
        // Decimal remainder is exact, so 1.0 with min 0.5 and step 0.25 passes, with no
        // floating-point drift.
        if ((n - min) % step != 0)
            return $"The value must be {Text(min)} plus a multiple of {Text(step)}.";
        value = new CheckedValue(Text(n));
        return null;
    }

    /// <summary>
    /// Optional sign, one to fifteen whole digits, and an optional fraction of up to twelve —
    /// nothing <c>decimal</c>'s parse could choke on.
    /// </summary>
    [GeneratedRegex("^-?[0-9]{1,15}(\\.[0-9]{1,12})?$", RegexOptions.CultureInvariant)]
    private static partial Regex PlainNumber();

    /// <summary>
    /// The '#' places drop trailing zeros, so 2.50 is spelled "2.5", and whole numbers get no
    /// decimal point.
    /// </summary>
    internal static string Text(decimal n) => n == 0 ? "0" : n.ToString("0.############################", CultureInfo.InvariantCulture);

    /// <summary>
    /// Whether <c>{value}</c> stands anywhere in the arguments without being an argument of its
    /// own — a quoted <c>{value}</c>, or one with something other than a space or a tab
    /// touching it.
    /// </summary>
    internal static bool Embedded(string? args) => Scan(args).embedded;

    /// <summary>A quote opened in the arguments is never closed — the last argument would swallow the rest.</summary>
    internal static bool OpenQuote(string? args) => Scan(args).openQuote;

    private static (bool embedded, bool openQuote) Scan(string? args)
    {
        if (args == null) return (false, false);
        var quoted = false;
        for (var i = 0; i < args.Length; i++)
        {
            var c = args[i];
            if (c == '"')
            {
                // \" escapes the quote rather than toggling it; \\" still toggles.
                var b = 0; for (var j = i - 1; j >= 0 && args[j] == '\\'; j--) b++;
                if (b % 2 == 0) quoted = !quoted;
                continue;
            }
            if (string.CompareOrdinal(args, i, Placeholder, 0, Placeholder.Length) != 0)
                continue;
            var end = i + Placeholder.Length;
            // Only a space or a tab, or either end of the string, may border the placeholder;
            // "-x{value}" or "{value}," counts as embedded.
            var touching = (i > 0 && !Gap(args[i - 1])) || (end < args.Length && !Gap(args[end]));
            if (quoted || touching) return (true, quoted);
            // Skips past this placeholder so its own characters are not scanned again.
            i = end - 1;
        }
        return (false, quoted);
    }

    private static bool Gap(char c) => c is '\t' or ' ';

    /// <summary>
    /// The arguments a key passes, with its number as one argument of its own: in place of
    /// each bare <c>{value}</c>, or appended as the last argument when there is none. Without a
    /// number, the bare placeholders are left out.
    /// </summary>
    public static List<string> Arguments(string? args, CheckedValue? value)
    {
        // The same rule Check enforces, repeated so arguments that were never checked cannot reach
        // a program. An open quote matters only when a number is to be placed.
        if (Embedded(args) || (value != null && OpenQuote(args)))
            throw new InvalidOperationException("{value} must be an argument of its own");
        var tokens = new List<string>();
        var bare = false;
        foreach (var (text, placeholder) in Split(args ?? ""))
        {
            if (placeholder)
            {
                // Each bare placeholder takes the number, or goes when there is none.
                bare = true;
                if (value != null) tokens.Add(value.Text);
            }
            else tokens.Add(text);
        }
        // With no bare placeholder, the number becomes the last argument, so a checked number is
        // never dropped.
        if (!bare && value != null) tokens.Add(value.Text);
        return tokens;
    }

    /// <summary>
    /// Splits a Windows command line much as <c>CommandLineToArgvW</c> does, so the placeholder
    /// is whole tokens, never text inside one. A quote toggles quoted mode, and <c>""</c> inside
    /// it is a quote itself; an odd run of backslashes before a quote escapes it, and each
    /// <c>\\</c> before a quote is one backslash.
    /// </summary>
    internal static List<(string text, bool placeholder)> Split(string args)
    {
        var tokens = new List<(string, bool)>();
        var current = new StringBuilder();
        var quoted = false;
        var any = false;
        var hadQuote = false;
        for (var i = 0; i < args.Length; i++)
        {
            var c = args[i];
            if (c == '\\')
            {
                var n = 0; while (i + n < args.Length && args[i + n] == '\\') n++;
                // Backslashes count as escapes only when a quote follows them. n/2 of them are
                // kept, and an odd one out escapes the quote: a backslash, then an escaped quote,
                // gives one backslash and a literal quote.
                if (i + n < args.Length && args[i + n] == '"')
                {
                    current.Append('\\', n / 2);
                    i += n;
                    if (n % 2 == 1) current.Append('"');          // A backslashed quote escapes
                    else if (quoted && i + 1 < args.Length && args[i + 1] == '"') { current.Append('"'); i++; }
                    else quoted = !quoted;
                    hadQuote = true;
                }
                else { current.Append('\\', n); i += n - 1; }     // Backslashes are plain, unescaped text
                any = true;
                continue;
            }
            if (c == '"')
            {
                if (quoted && i + 1 < args.Length && args[i + 1] == '"') { current.Append('"'); i++; }
                else quoted = !quoted;
                // Marking the token as started here means "" yields an empty argument instead of
                // nothing.
                hadQuote = any = true;
            }
            else if (!quoted && Gap(c)) { if (any) tokens.Add(Token(ref current, ref any, ref hadQuote)); }
            else { current.Append(c); any = true; }
        }
        if (any) tokens.Add(Token(ref current, ref any, ref hadQuote));
        return tokens;
    }

    private static (string text, bool placeholder) Token(ref StringBuilder current, ref bool any, ref bool hadQuote)
    {
        var text = current.ToString();
        // Only an unquoted {value} is the placeholder, so "{value}" in quotes passes through as
        // literal text.
        var t = (text, text == Placeholder && !hadQuote);      // A quoted "{value}" is not the placeholder
        current.Clear(); any = hadQuote = false;
        return t;
    }

    /// <summary>
    /// The arguments with the value placeholder cut out — or null when nothing but the
    /// placeholder was there, so empty arguments do not come out from under the program.
    /// </summary>
    internal static string? WithoutPlaceholder(string? args)
    {
        if (args == null || !args.Contains(Placeholder, StringComparison.Ordinal)) return args;
        var s = args.Replace(Placeholder, "", StringComparison.Ordinal).Trim();
        return s.Length == 0 ? null : s;
    }

    /// <summary>
    /// The program a shortcut runs, resolved here rather than left to .NET on each platform: the
    /// full path of a file that exists, found as a path (relative to <paramref name="cwd"/> when
    /// one is given) or by name along <c>PATH</c>. Null for an address or when nothing is found.
    /// </summary>
    internal static string? Program(string? cmd, string? cwd = null)
    {
        var cmdText = Shortcuts.Home(cmd ?? "");
        if (string.IsNullOrWhiteSpace(cmdText) || IsAddress(cmdText)) return null;
        // A name with a directory separator is a path, relative to cwd when one is given.
        var explicitPath = cmdText.Contains('/') || cmdText.Contains(Path.DirectorySeparatorChar);
        if (explicitPath && !Path.IsPathRooted(cmdText) && !string.IsNullOrEmpty(cwd))
            cmdText = Path.Combine(Shortcuts.Home(cwd), cmdText);
        var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(d => OperatingSystem.IsWindows() ? d.Trim().Trim('"') : d)
            .Where(d => d.Length > 0);
        if (OperatingSystem.IsWindows())
        {
            // A shortcut may name .exe or .com, the two executable extensions looked for
            // when it names none.
            string[] windowsExtensions = [".exe", ".com"];
            var requested = Path.GetExtension(cmdText).ToLowerInvariant();
            // An extension other than .exe or .com, such as .bat, is never resolved, so Check
            // refuses the shortcut.
            if (requested.Length > 0 && !windowsExtensions.Contains(requested)) return null;
            // With no extension given, .exe is tried before .com, and the first that exists wins.
            var candidates = requested.Length > 0 ? new[] { cmdText } : windowsExtensions.Select(e => cmdText + e).ToArray();
            foreach (var name in candidates)
            {
                if (explicitPath || Path.IsPathRooted(name))
                {
                    // Without a cwd, a relative path is resolved against the process's current
                    // directory.
                    if (File.Exists(name)) return Path.GetFullPath(name);
                }
                else if (dirs.Select(d => Path.Combine(d, name)).FirstOrDefault(File.Exists) is { } hit)
                    return Path.GetFullPath(hit);
            }
            return null;
        }
        // A path is used as it stands, when it can run.
        if (explicitPath)
        {
            if (!CanRun(cmdText)) return null;
            return Path.GetFullPath(cmdText);
        }
        // Along PATH, the first directory whose file exists and may be executed wins. A file
        // without the execute bit is passed over.
        var run = dirs.Select(d => Path.Combine(d, cmdText)).FirstOrDefault(CanRun);
        return run == null ? null : Path.GetFullPath(run);
    }

    /// <summary>A file that exists and that this user may execute.</summary>
    [System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    private static bool CanRun(string path) =>
        File.Exists(path) && access(path, 1) == 0; // 1: X_OK

    /// <summary>A program or an address — only an address can take {value}, and only as the whole thing.</summary>
    internal static bool IsAddress(string cmd) => Address().IsMatch(cmd ?? "") && !(cmd ?? "").StartsWith("file:", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// An opened link always has a scheme of two letters or more — <c>https://...</c>,
    /// <c>x-apple.systempreferences:</c> — while a program, a drive letter or a Unix path has
    /// none. Any scheme counts.
    /// </summary>
    [GeneratedRegex("^[A-Za-z][A-Za-z0-9+.\\-]+:", RegexOptions.CultureInvariant)]
    private static partial Regex Address();
}

/// <summary>
/// A number a shortcut can take, as passed by <see cref="ShortcutValues.Check"/>.
/// </summary>
public sealed class CheckedValue
{
    internal CheckedValue(string text) => Text = text;

    /// <summary>How the number spells on its one argument of its own.</summary>
    public string Text { get; }

    // String concatenation and interpolation measure `value` through ToString().
    public override string ToString() => Text;
}

/// <summary>
/// Caps how fast a shortcut may be started. Keyed by the shortcut's id.
/// </summary>
public sealed class ValueRateGate
{
    /// <summary>Starts allowed per shortcut per second.</summary>
    public const int PerSecond = 4;

    private readonly Func<long> _now;
    private readonly Dictionary<string, Queue<long>> _runs;
    private readonly Lock _lock;

    public ValueRateGate(Func<long>? nowMs = null)
    {
        // TickCount64 counts milliseconds from startup and does not move when the wall clock is
        // changed.
        _now = nowMs ?? (() => Environment.TickCount64);
        _runs = new(StringComparer.Ordinal);
        _lock = new();
    }

    /// <summary>Once this many shortcuts are tracked, the idle ones are swept before each start.</summary>
    private const int SweepAbove = 32;

    /// <summary>Ids tracked right now.</summary>
    internal int Tracked { get { using var _ = _lock.EnterScope(); return _runs.Count; } }

    /// <summary>Whether a start is allowed now; an allowed start is counted.</summary>
    public bool TryTake(string id)
    {
        using var _ = _lock.EnterScope();
        var now = _now();
        // An id idle for a second or more has nothing left in its window, so it is dropped
        // and the table stays as small as the ids still in use.
        if (_runs.Count > SweepAbove)
            foreach (var r in _runs.Where(r => now - r.Value.Last() >= 1000).Select(r => r.Key).ToList())
                _runs.Remove(r);
        // A new id's queue gets a start straight away below, so no empty queue stays in the table.
        if (!_runs.TryGetValue(id, out var runs)) _runs[id] = runs = new Queue<long>(PerSecond);
        while (runs.Count > 0 && now - runs.Peek() >= 1000) runs.Dequeue();
        // A refused start is not recorded, so retrying while blocked does not extend the wait.
        if (runs.Count >= PerSecond) return false;
        runs.Enqueue(now);
        return true;
    }

    /// <summary>The limiter every caller shares.</summary>
    public static ValueRateGate Shared { get; } = new();
}
