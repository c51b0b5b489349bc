using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ZenreNo.Agent;

/// <summary>
/// A restart asked for while running (POST /api/restart, an applied update), carried out by
/// Program once the host has stopped: a service manager is left to relaunch a supervised
/// agent; otherwise a fresh instance is started that waits for this one's mutex.
/// </summary>
public static class AppRestart
{
    /// <summary>Set before StopApplication; read after Run returns.</summary>
    public static volatile bool Requested;

    /// <summary>The program to start instead of this process's own path (a swapped bundle).</summary>
    public static string? Executable;

    /// <summary>
    /// True when a service manager runs this process and relaunches it on its own: the Windows
    /// service control manager (services.exe), launchd with XPC_SERVICE_NAME set, or systemd with
    /// INVOCATION_ID set.
    /// </summary>
    public static bool ServiceManaged(Func<string, string?> env, int pid, Func<int, string?> parentName)
    {
        if (OperatingSystem.IsWindows())
            return string.Equals(parentName(pid), "services", StringComparison.OrdinalIgnoreCase);
        if (OperatingSystem.IsMacOS())
            return env("XPC_SERVICE_NAME") is { Length: > 0 } xpc && xpc != "0" && parentName(pid) == "launchd";
        return !string.IsNullOrEmpty(env("INVOCATION_ID")) && parentName(pid) == "systemd";
    }

    /// <summary>The name of the process that started <paramref name="pid"/>, or null when it cannot be told.</summary>
    public static string? ParentName(int pid)
    {
        try
        {
            if (OperatingSystem.IsLinux())
            {
                // The command name sits in parentheses and may hold spaces, so the fields are
                // counted after the last ')': state, then the parent's pid.
                var stat = File.ReadAllText($"/proc/{pid}/stat");
                var ppid = int.Parse(stat[(stat.LastIndexOf(')') + 2)..].Split(' ')[1]);
                return File.ReadAllText($"/proc/{ppid}/comm").Trim();
            }
            if (OperatingSystem.IsWindows())
            {
                using var process = Process.GetProcessById(pid);
                var info = new ProcessBasicInformation();
                if (NtQueryInformationProcess(process.Handle, 0, ref info, Marshal.SizeOf<ProcessBasicInformation>(), out _) != 0)
                    return null;
                using var parent = Process.GetProcessById((int)info.InheritedFromUniqueProcessId);
                return parent.ProcessName;
            }
            // macOS has no /proc: ps names the parent.
            var ps = new ProcessStartInfo("/bin/ps") { ArgumentList = { "-o", "ppid=", "-p", pid.ToString() }, RedirectStandardOutput = true };
            using (var p = Process.Start(ps)!)
            {
                var parentPid = int.Parse(p.StandardOutput.ReadToEnd().Trim());
                p.WaitForExit();
                var comm = new ProcessStartInfo("/bin/ps") { ArgumentList = { "-o", "comm=", "-p", parentPid.ToString() }, RedirectStandardOutput = true };
                using var q = Process.Start(comm)!;
                var name = q.StandardOutput.ReadToEnd().Trim();
                q.WaitForExit();
                return name.Length == 0 ? null : Path.GetFileName(name);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or FormatException
            or IndexOutOfRangeException or ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    /// <summary>The same arguments again, the config as a full path since the new instance starts in
    /// a neutral folder, plus --restart so the new instance waits for the mutex.</summary>
    public static ProcessStartInfo StartInfo(string exe, string[] args)
    {
        var psi = new ProcessStartInfo(exe) { UseShellExecute = false, WorkingDirectory = AppPaths.NeutralCwd };
        // Run through the dotnet host (dotnet ZenreNoAgent.dll), the program is the host's first
        // argument, which Main's args leave out.
        if (Path.GetFileNameWithoutExtension(exe) == "dotnet" && Environment.GetCommandLineArgs() is [var entry, ..]
            && entry.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))
            psi.ArgumentList.Add(entry);
        string? previous = null;
        foreach (var a in args.Where(a => a != "--restart"))
        {
            psi.ArgumentList.Add(previous == "--config" ? Path.GetFullPath(a) : a);
            previous = a;
        }
        psi.ArgumentList.Add("--restart");
        return psi;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessBasicInformation
    {
        public IntPtr ExitStatus;
        public IntPtr PebBaseAddress;
        public IntPtr AffinityMask;
        public IntPtr BasePriority;
        public IntPtr UniqueProcessId;
        public IntPtr InheritedFromUniqueProcessId;
    }

    [DllImport("ntdll.dll")]
    private static extern int NtQueryInformationProcess(IntPtr process, int infoClass,
        ref ProcessBasicInformation info, int size, out int returned);
}
