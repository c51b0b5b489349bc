using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZenreNo.Agent;

/// <summary>Finds the agent's external tools on PATH plus the well-known system
/// directories (a service's PATH is often just /usr/bin and /bin).</summary>
public static class Sh
{
    /// The effective user id of the agent; 0 on Windows, where it is not looked up.
    public static readonly uint Uid = OperatingSystem.IsWindows() ? 0 : geteuid();
    private static readonly Dictionary<string, string?> s_found = [];

    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();
    [DllImport("libc", EntryPoint = "access")]
    private static extern int access(string path, int mode);

    public static string? Which(string tool)
    {
        lock (s_found)
        {
            // Only a found path is cached, and only while the file still exists. A tool that was
            // not found is searched for again on every call.
            if (s_found.TryGetValue(tool, out var hit) && hit != null && File.Exists(hit))
                return hit;
            // PATH entries come first, so they win over the fixed directories.
            var dirs = (Environment.GetEnvironmentVariable("PATH") ?? "")
                   .Split(':', StringSplitOptions.RemoveEmptyEntries)
                   .Concat(["/usr/bin", "/bin", "/usr/local/bin", "/opt/homebrew/bin",
                            "/usr/sbin", "/sbin", "/snap/bin"]);
            // Only existence is checked, not the execute permission.
            hit = dirs.Select(d => Path.Combine(d, tool)).FirstOrDefault(File.Exists);
            s_found[tool] = hit;
            return hit;
        }
    }

    /// Runs a tool and returns its stdout, or null if it is missing or fails.
    /// A tool path containing '/' is run as-is; the tool gets two seconds.
    public static string? Run(string tool, params string[] args) =>
        RunWithTimeout(2000, tool, args);

    /// As Run, with its own deadline.
    public static string? RunWithTimeout(int timeoutMs, string tool, params string[] args)
    {
        var result = RunCore(timeoutMs, tool, args);
        // A nonzero exit, or no result at all, gives null even when the tool printed output.
        return result is { ExitCode: 0 } ? result.Output : null;
    }

    /// The tool's stdout, whatever it exited with; null if it could not be run.
    public static string? RunKeepingOutput(string tool, params string[] args) =>
        RunCore(timeoutMs: 2000, tool, args)?.Output;

    private static ToolProcess.Result? RunCore(int timeoutMs, string tool, string[] args)
    {
        // A path containing '/' is run as given, without any lookup.
        var path = tool.Contains('/') ? tool : Which(tool);
        if (path == null) return null;
        try
        {
            var psi = new ProcessStartInfo(path);
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            // run on the thread pool, so that a caller's synchronization context
            // cannot deadlock the synchronous wait
            return Task.Run(() =>
                ToolProcess.RunAsync(psi, TimeSpan.FromMilliseconds(timeoutMs), CancellationToken.None))
                .GetAwaiter().GetResult();
        }
        catch { return null; }
    }

    public static string? ReadFile(string path)
    {
        try { return File.ReadAllText(path); } catch { return null; }
    }

    /// Whether the current account may read and enter the directory (R_OK | X_OK).
    public static bool CanList(string directory)
    {
        // 5 = R_OK (4) + X_OK (1).
        try { return access(directory, 5 /* R_OK | X_OK */) == 0; }
        catch { return true; /* no libc: the caller tries and fails the usual way */ }
    }
}
