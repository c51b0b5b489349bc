using System.Diagnostics;

namespace ZenreNo.Agent;

/// <summary>Runs one external tool to completion: its output and error text are read
/// whole, standard input is written when given, and a run past its deadline is killed
/// with its children and ends in a <see cref="TimeoutException"/>. A tool that can't be
/// started throws the Win32Exception that Process.Start gives.</summary>
public static class ToolProcess
{
    public sealed record Result(int ExitCode, string Output, string Error);

    /// <summary>The tool's full path, looked up as <see cref="Sh.Which"/> does (with the
    /// .exe suffix on Windows); null when it isn't installed.</summary>
    public static string? Find(string tool) =>
        OperatingSystem.IsWindows()
            ? (Environment.GetEnvironmentVariable("PATH") ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries)
                .SelectMany(d => new[] { Path.Combine(d, tool + ".exe"), Path.Combine(d, tool) })
                .FirstOrDefault(File.Exists)
            : Sh.Which(tool);

    public static async Task<Result> RunAsync(ProcessStartInfo psi, TimeSpan timeout, CancellationToken ct,
        string? stdin = null)
    {
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.RedirectStandardInput = stdin != null;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        using var p = Process.Start(psi) ?? throw new IOException("could not start " + psi.FileName);
        JobObject.Track(p);
        var output = p.StandardOutput.ReadToEndAsync(CancellationToken.None);
        var error = p.StandardError.ReadToEndAsync(CancellationToken.None);
        if (stdin != null)
        {
            try
            {
                await p.StandardInput.WriteAsync(stdin);
                p.StandardInput.Close();
            }
            catch (IOException) { /* the tool exited without reading its input */ }
        }
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);
        try
        {
            await p.WaitForExitAsync(deadline.Token);
        }
        catch (OperationCanceledException)
        {
            try { p.Kill(entireProcessTree: true); } catch (InvalidOperationException) { /* exited */ }
            ct.ThrowIfCancellationRequested();
            throw new TimeoutException($"{Path.GetFileName(psi.FileName)} did not finish within {timeout.TotalSeconds:0.#} s");
        }
        return new Result(p.ExitCode, await output, await error);
    }
}
