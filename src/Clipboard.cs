namespace ZenreNo.Agent;

using System.Diagnostics;
using System.Text;

/// <summary>
/// Sharing a phone's clipboard with the machine's, through the platform's
/// clipboard tools.
///
/// Reading the machine's clipboard and leaking it to the phone is a concern of
/// the same kind as reading its files, and the same boundary applies.
/// </summary>
public static class Clipboard
{
    internal interface IBackend { string Get(); void Set(string text, bool sensitive); }
    /// <summary>
    /// When set, every read and write goes to it and the system tools are never run.
    /// </summary>
    internal static IBackend? TestBackend;

    /// <summary>Kept in one place so every path reports the same.</summary>
    private const string Missing = "the clipboard needs pbcopy / pbpaste (macOS), wl-clipboard (Wayland) or xclip / xsel (X11)";

    public static string GetText()
    {
        // Read once, so a change to TestBackend between the check and the call cannot be seen.
        var backend = TestBackend;
        return (backend != null ? backend.Get() : Read()) ?? "";
    }

    /// <summary>
    /// Text from the phone. <paramref name="sensitive"/> is passed on to a test
    /// backend; the system tools set the text the same way either way.
    /// </summary>
    public static void SetText(string text, bool sensitive = false)
    {
        var backend = TestBackend;
        if (backend != null) { backend.Set(text, sensitive); return; }
        Write(text, sensitive);
    }

    private static bool Wayland
        => Environment.GetEnvironmentVariable("WAYLAND_DISPLAY") is { Length: > 0 };

    private static string Read()
    {
        // On macOS a failed pbpaste throws, while a failed Linux tool reads as empty text.
        if (OperatingSystem.IsMacOS())
            return Sh.Run("pbpaste") ?? throw new InvalidOperationException("pbpaste failed");
        // Under Wayland the X clipboard tools either fail or, worse, read an
        // unrelated X selection, so the native one is tried first and X used only
        // where there is no Wayland session at all.
        if (Wayland && Sh.Which("wl-paste") is not null)
            return Sh.Run("wl-paste", "--no-newline") ?? "";
        if (Sh.Which("xclip") is not null)
            return Sh.Run("xclip", "-selection", "clipboard", "-out") ?? "";
        if (Sh.Which("xsel") is not null)
            return Sh.Run("xsel", "--clipboard", "--output") ?? "";
        // wl-paste is still tried last, even without WAYLAND_DISPLAY.
        if (Sh.Which("wl-paste") is not null)
            return Sh.Run("wl-paste", "--no-newline") ?? "";
        throw new InvalidOperationException(Missing);
    }

    private static void Write(string text, bool sensitive)
    {
        if (OperatingSystem.IsMacOS())
        {
            Pipe("pbcopy", text);
            return;
        }
        // This is the same order as Read, so reading and writing pick the same tool.
        if (Wayland && Sh.Which("wl-copy") is not null)
        {
            Pipe("wl-copy", text);
            return;
        }
        if (Sh.Which("xclip") is not null)
        {
            Pipe("xclip", text, "-selection", "clipboard", "-in");
            return;
        }
        if (Sh.Which("xsel") is not null)
        {
            Pipe("xsel", text, "--clipboard", "--input");
            return;
        }
        if (Sh.Which("wl-copy") is not null)
        {
            Pipe("wl-copy", text);
            return;
        }
        throw new InvalidOperationException(Missing);
    }

    private static void Pipe(string tool, string text, params string[] args)
    {
        // The full path from Which is run; without one, the Missing message is thrown. The
        // encoding writes no byte order mark, so the clipboard does not gain one at its start.
        var psi = new ProcessStartInfo(Sh.Which(tool) ?? throw new InvalidOperationException(Missing))
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            WorkingDirectory = AppPaths.NeutralCwd,
        };
        // Each argument is passed on its own, with no shell quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        var process = Process.Start(psi) ?? throw new IOException("Could not start " + tool);
        try
        {
            // One deadline covers writing the text and waiting, so a tool that
            // stalls either way cannot pin the command.
            var write = Task.Run(() =>
            {
                // Closing stdin sends end of file, which the tools read up to. Errors from a tool
                // that exits early are swallowed, and its exit code decides below.
                try { process.StandardInput.Write(text); process.StandardInput.Close(); }
                catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException) { }
            });
            // If writing takes 2.5 s, the exit wait gets the remaining 0.5 s. It never drops below
            // 1 ms.
            var deadline = DateTime.UtcNow.AddSeconds(3);
            if (!write.Wait(TimeSpan.FromSeconds(3))
                || !process.WaitForExit(Math.Max(1, (int)(deadline - DateTime.UtcNow).TotalMilliseconds)))
            {
                // Kill throws InvalidOperationException when the process has already exited.
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                throw new TimeoutException(tool + " did not finish");
            }
            if (process.ExitCode != 0) throw new InvalidOperationException(tool + " failed");
        }
        finally { process.Dispose(); }
    }
}
