using System.ComponentModel.DataAnnotations;
using System.Linq;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>
/// Dictation widget → text typed on the PC: what is written on the phone is
/// typed where the PC's cursor is (Enter appended when the widget's Enter
/// option is on).
///
/// Two switches stand between the phone and the keyboard: the widget has to
/// exist for the device, and its "control" option has to be on.
/// </summary>
public sealed class Dictation
{
    /// <summary>Widget type.</summary>
    public const string WidgetType = "dictate";
    /// <summary>Longest text typed; a longer cleaned text is cut to this.</summary>
    public const int MaxChars = 1000;

    private ConfigStore _config;
    private ILogger<Dictation> _log;

    // Injection seams: tests replace these instead of driving Win32 in a
    // harness that has no desktop.
    /// <summary>
    /// Types the text into the active window as keyboard input, returns false
    /// when the OS refuses. The seam tests replace.
    /// </summary>
    internal Func<string, CancellationToken, bool> TypeText { get; set; }
    /// <summary>
    /// Sends one key combination ("enter"), returns false when the OS refuses.
    /// </summary>
    internal Func<List<string>, bool> SendCombo { get; set; }
    /// <summary>The app in front right now.</summary>
    internal Func<FocusedApp?> Focused { get; set; }
    /// <summary>Whether to ask if the app in front runs as administrator, true on Windows.</summary>
    internal bool CheckElevation { get; set; }
    /// <summary>Whether the agent runs as administrator.</summary>
    internal bool AgentElevated { get; set; }

    /// <summary>Injects the agent's holders.</summary>
    public Dictation(ConfigStore config, ILogger<Dictation> log)
    {
        _config = config;
        _log = log;
        TypeText = KeySender.TryTypeText;
        SendCombo = KeySender.SendCombo;
        Focused = AppConsole.FocusedNow;
        CheckElevation = OperatingSystem.IsWindows();
        AgentElevated = Environment.IsPrivilegedProcess;
    }

    /// <summary>
    /// One slot: only one text types at a time; a second caller waits up to two seconds for it.
    /// </summary>
    private readonly SemaphoreSlim _typing = new(1, 1);

    /// <summary>
    /// What reaches the keyboard: control and invisible characters become
    /// spaces so the banner cannot press Enter on its own, whitespace runs
    /// collapse and the edges go, and the length is capped. Empty is not an
    /// answer, the caller decides.
    /// </summary>
    public static string Clean(string text)
    {
        // Control characters such as CR, LF and tab become spaces, and so do the line and
        // paragraph separators, which char.IsControl does not count.
        string clean = new([.. (text ?? "")
            .Select(ch => char.IsControl(ch) || ch is '\u2028' or '\u2029' ? ' ' : ch)]);
        // Only spaces are split on, so after the step above, "a\r\n\tb " becomes "a b".
        string oneLine = string.Join(' ', clean.Split(' ', StringSplitOptions.RemoveEmptyEntries));
        // A longer result keeps only its first MaxChars characters.
        return oneLine.Length <= MaxChars ? oneLine : oneLine[..MaxChars];
    }

    /// <summary>
    /// Types a sent text. Outcomes: (200, null) done, (400) nothing to type,
    /// (403) typing is off or the widget is unknown, (409) the app in front is
    /// elevated and the agent is not, (413) too long, (429) still typing the
    /// previous text, (500) the OS refused or typing failed. Only one text is
    /// typed at a time: a second try gets (429) instead of two texts landing
    /// on top of each other in the document.
    /// </summary>
    public async Task<(int status, string? error)> TypeAsync(string deviceId, string widget, string text, CancellationToken ct)
    {
        WidgetConfig? w = PanelWidgets.Find(_config.Get(), deviceId, widget, WidgetType);
        // A missing "control" option reads as off.
        if (w is null || w.Bool("control") != true)
        {
            return (403, "typing is off: turn on \"Type the text on the computer\" in the dictation widget's settings");
        }
        // The 2000 limit is checked on the raw text, so text up to that length passes and Clean
        // cuts it to MaxChars.
        if ((text ?? "").Length > 2000)
        {
            return (413, "the text is too long");
        }
        string clean = Clean(text);
        if (clean.Length == 0)
        {
            return (400, "nothing to type");
        }

        // Injected for the tests: they cannot elevate a real process, and the
        // answer must not depend on the machine running them.
        if (CheckElevation)
        {
            FocusedApp? front = Focused();
            // When the app in front is not known, typing goes ahead.
            if (front is not null && front.Elevated && !AgentElevated)
            {
                return (409, "the app in front runs as administrator, so Windows doesn't let the agent type into it");
            }
        }

        // The wait stays outside the try, so a timed-out or cancelled wait never releases a slot
        // it does not hold.
        bool won = await _typing.WaitAsync(TimeSpan.FromSeconds(2), ct);
        if (!won)
        {
            return (429, "still typing the previous text");
        }
        try
        {
            // Two gates during the wait: the widget can be removed and typing
            // switched off while this text waited for the lock, and the text
            // must not land after that anyway.
            w = PanelWidgets.Find(_config.Get(), deviceId, widget, WidgetType);
            if (w is null || w.Bool("control") != true)
            {
                return (403, "typing was turned off");
            }
            bool enter = w.Bool("enter") == true;
            ct.ThrowIfCancellationRequested();
            // Without Enter, a trailing space separates this text from whatever is typed next.
            if (!TypeText(enter ? clean : clean + " ", ct))
            {
                return (500, "the computer refused the typing");
            }
            // The key goes only after the text is in: a keystroke must not
            // land ahead of the text.
            ct.ThrowIfCancellationRequested();
            if (enter && !SendCombo(["enter"]))
            {
                return (500, "the computer refused the Enter key");
            }
            return (200, null);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log.LogWarning("dictation: typing failed ({Type})", e.GetType().Name);
            return (500, "the text could not be typed");
        }
        finally
        {
            _typing.Release();
        }
    }
}
