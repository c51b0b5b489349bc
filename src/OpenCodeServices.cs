using System.Diagnostics;
using Microsoft.Win32;

namespace ZenreNo.Agent;

/// Discovery of per-user OpenCode plugin instances: the Windows instance's
/// service.json plus, with WSL enabled, one per running distro that runs
/// the plugin. Bounded and throttled: a scan enumerates wsl.exe's *running*
/// distros only (opening \\wsl.localhost would spin a stopped distro up)
/// and probes at most a bounded number of them, at most once per minute;
/// between scans the cached list is served. Only instances whose
/// service.json exists are returned.
internal static class OpenCodeServices
{
        const int MaxDistros = 8;
        const int CacheMs = 60000;

        static readonly object CacheLock = new();
        /// <summary>
        /// Starting one full TTL in the past makes the first call always scan, because TickCount64
        /// never goes below zero.
        /// </summary>
        static long _nextScan = -CacheMs;
        static List<(string Path, OpenCodeApprovals.ServiceInfo Info)> _cached = [];

        /// Every discovered service with its file path. When
        /// <paramref name="distroNames"/> is given only those distros are
        /// probed (the caller passes running ones); otherwise the running
        /// ones are listed through wsl.exe. Each home is asked of the distro
        /// itself. A scan builds a *new* list and publishes it under the lock.
        internal static IReadOnlyList<(string Path, OpenCodeApprovals.ServiceInfo Info)> WslServices(
                bool enabled, IReadOnlyList<string> distroNames = null,
                string shareRoot = null)
        {
            if (!enabled)
            {
                return [];
            }

            lock (CacheLock)
            {
                // TickCount64 is monotonic, so changes to the wall clock neither hasten nor delay
                // a rescan.
                if (Environment.TickCount64 >= _nextScan)
                {
                    // The deadline moves before any probing, so a scan that throws still waits a
                    // full minute and callers keep the previous list.
                    _nextScan = Environment.TickCount64 + CacheMs;
                    // A WSL scan opening \\wsl.localhost would spin up a
                    // *stopped* distro as a side effect. So only running
                    // distros are probed (the caller handed us their names;
                    // anything else is enumerated through wsl.exe's
                    // read-only listing) and each home is asked of the
                    // distro itself instead of guessing a login name.
                    List<(string, OpenCodeApprovals.ServiceInfo)> scanned = [];
                    // The cache ignores the arguments: within the minute, any distroNames or
                    // shareRoot returns the last scan's list. An empty distroNames list probes
                    // nothing; only null runs wsl.exe.
                    IReadOnlyList<string> distros = distroNames ?? ParseRunningDistros(RunningListOutput());
                    foreach (string distro in distros.Take(MaxDistros))
                    {
                        // shareRoot is concatenated rather than combined, so it must end with a
                        // separator.
                        string root = (shareRoot ?? @"\\wsl.localhost\") + distro;
                        string home = DefaultUserHome(root, distro);
                        if (home is null)
                        {
                            continue;
                        }

                        // The home is stripped of its leading slash because Path.Combine drops
                        // root when given a rooted second part. For example, root
                        // \\wsl.localhost\D and home "/home/u" give
                        // \\wsl.localhost\D\home/u\.local\state\opencode\service.json.
                        string p = Path.Combine(
                            Path.Combine(root, home.TrimStart('/', '\\')),
                            ".local",
                            "state",
                            "opencode",
                            "service.json");
                        if (File.Exists(p) && OpenCodeApprovals.ReadService(p) is { } info)
                        {
                            scanned.Add((p, info));
                        }
                    }

                    // The list is swapped rather than mutated, so a list handed out earlier never
                    // changes under a caller enumerating it outside the lock.
                    _cached = scanned;
                }

                return _cached;
            }
        }

        /// Bring the next scan forward to at most 5 s from now (a newly
        /// detected install should be reported before the 60 s TTL).
        internal static void InvalidateWsl()
        {
            lock (CacheLock)
            {
                // Math.Min never postpones a scan that is already due sooner. A scan due in 2 s
                // stays at 2 s; one due in 50 s moves to 5 s.
                _nextScan = Math.Min(_nextScan, Environment.TickCount64 + 5000);
            }
        }

        /// The distro's login user's home inside its \\wsl.localhost share,
        /// asked of the distro rather than guessed: /etc/wsl.conf [user]
        /// default= wins, else the /etc/passwd entry of the default uid
        /// recorded under HKCU\…\Lxss for the distro. null when the data is
        /// missing: without it we cannot address paths on the plugin's
        /// behalf, so the distro is skipped rather than guessed (no
        /// /home/<every-name> scan per pass).
        internal static string? DefaultUserHome(string root, string distroName)
        {
            try
            {
                var user = WslConfDefaultUser(root);
                // The registry is consulted only when wsl.conf names no user, so wsl.conf always
                // wins.
                var defaultUid = user is null ? RegistryDefaultUid(distroName) : (int?)null;
                if (user is null && defaultUid is null)
                {
                    // With neither source there is nothing to match, and passwd is not read.
                    return null;
                }

                var passwd = ReadSmallFile(Path.Combine(root, "etc", "passwd"));
                if (passwd is not null)
                {
                    // name:x:uid:gid:gecos:home:shell
                    foreach (var line in passwd.Split('\n'))
                    {
                        var parts = line.TrimEnd('\r').Split(':');
                        if (parts.Length < 6)
                        {
                            continue;
                        }

                        var match = user is not null && parts[0] == user;
                        match = match || (defaultUid is int uid && parts.Length > 2 &&
                            int.TryParse(parts[2], out var uidValue) && uidValue == uid);
                        if (match)
                        {
                            // A matched entry with an empty home field yields null and does not
                            // fall back to /home/<user>.
                            return parts[5].Length > 0 ? parts[5] : null;
                        }
                    }
                }
                // no passwd entry: the default user's home is the
                // conventional one if it exists.
                return user is not null && Directory.Exists(Path.Combine(root, "home", user))
                    ? "/home/" + user
                    : null;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        static string? WslConfDefaultUser(string root)
        {
            var conf = ReadSmallFile(Path.Combine(root, "etc", "wsl.conf"));
            if (conf is null)
            {
                return null;
            }

            var inUser = false;
            foreach (var raw in conf.Split('\n'))
            {
                var line = raw.TrimEnd('\r').Trim();
                if (line.Length == 0 || line.StartsWith('#'))
                {
                    continue;
                }

                if (line.StartsWith('['))
                {
                    // Any section header resets the flag. Only a header that is exactly "[user]",
                    // ignoring case, enables it.
                    inUser = line.Equals("[user]", StringComparison.OrdinalIgnoreCase);
                }
                else if (inUser && line.StartsWith("default=", StringComparison.OrdinalIgnoreCase))
                {
                    // The first default= inside [user] wins. "default = x" with a space before '='
                    // is not recognised.
                    var name = line["default=".Length..].Trim().Trim('"');
                    return name.Length > 0 ? name : null;
                }
            }
            return null;
        }

        static int? RegistryDefaultUid(string distroName)
        {
            if (!OperatingSystem.IsWindows())
            {
                return null;
            }

            try
            {
                const string lx = @"Software\Microsoft\Windows\CurrentVersion\Lxss";
                using var root = Registry.CurrentUser.OpenSubKey(lx);
                if (root is null)
                {
                    return null;
                }

                foreach (var guid in root.GetSubKeyNames())
                {
                    using var k = root.OpenSubKey(guid);
                    // The first subkey whose name matches exactly, case-sensitively, is used.
                    if ((k?.GetValue("DistributionName") as string) == distroName)
                    {
                        // A REG_DWORD comes back as int; a value of any other type yields null.
                        return k?.GetValue("DefaultUid") as int?;
                    }
                }
            }
            catch (Exception ex) when (ex is IOException or System.Security.SecurityException)
            {
            }
            return null;
        }

        static string? ReadSmallFile(string path)
        {
            try
            {
                return File.ReadAllText(path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// Candidate service.json paths: the Windows instance's (existing or
        /// not), then per distro root the existing ones under /home/<u>
        /// (bounded) and /root, bounded by distro count.
        internal static List<string> Discover(string homeDir = null, string xdgStateHome = null,
                string localAppData = null, IReadOnlyList<string> wslDistroRoots = null,
                bool wslEnabled = true)
        {
            List<string> paths = [];
            var winPath = OpenCodeApprovals.ServicePath(homeDir, xdgStateHome, localAppData);
            if (winPath is not null)
            {
                paths.Add(winPath);
            }

            if (!wslEnabled)
            {
                return paths;
            }

            // MaxDistros also caps home directories per distro. With 8 distros that is up to 8 ×
            // (8 + 1) + 1 = 73 paths.
            foreach (var distroRoot in (wslDistroRoots ?? []).Take(MaxDistros))
            {
                // An I/O failure abandons the rest of that distro, including /root, but later
                // distros are still probed.
                try
                {
                    foreach (var userHome in Directory
                        .EnumerateDirectories(Path.Combine(distroRoot, "home"))
                        .Take(MaxDistros))
                    {
                        var p = Path.Combine(userHome, ".local",
                            "state",
                            "opencode",
                            "service.json");
                        if (File.Exists(p))
                        {
                            paths.Add(p);
                        }
                    }

                    var rootPath = Path.Combine(distroRoot, "root",
                        ".local",
                        "state",
                        "opencode",
                        "service.json");
                    if (File.Exists(rootPath))
                    {
                        paths.Add(rootPath);
                    }
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                }
            }
            return paths;
        }

        /// Running distro names via `wsl.exe --list --running --quiet`
        /// (raw output, read once; a broken interop layer, a missing
        /// wsl.exe or a timeout just yields null).
        internal static string RunningListOutput()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "wsl.exe",
                    ArgumentList = { "--list", "--running", "--quiet" },
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                };
                using var proc = Process.Start(psi);
                if (proc is null)
                {
                    return null;
                }

                // stdout is drained while waiting so that a full pipe cannot stop wsl.exe from
                // exiting and force a timeout.
                var out_ = proc.StandardOutput.ReadToEndAsync();
                if (!proc.WaitForExit(5000))
                {
                    try
                    {
                        // Kill can throw if the process exits after the timeout; the result is
                        // null either way.
                        proc.Kill(entireProcessTree: true);
                    }
                    catch (Exception)
                    {
                    }
                    // The wait is bounded, so a stuck read cannot stall the caller past about 6 s
                    // in total.
                    out_.Wait(TimeSpan.FromSeconds(1));
                    return null;
                }
                return out_.GetAwaiter().GetResult();
            }
            catch (Exception ex) when (ex is InvalidOperationException or
                System.ComponentModel.Win32Exception or AggregateException)
            {
                return null;
            }
        }

        /// Distro names from `wsl.exe --list --quiet` output (wsl.exe
        /// prints UTF-16LE; any stray NULs are stripped). Lines holding a
        /// colon are skipped and the "(Default)" marker is dropped.
        internal static List<string> ParseRunningDistros(string output)
        {
            List<string> names = [];
            if (string.IsNullOrEmpty(output))
            {
                return names;
            }

            // UTF-16LE output decoded as a single-byte encoding leaves a NUL after each ASCII
            // character. Splitting on both \r and \n yields empty pieces, which the length check
            // drops.
            foreach (var raw in output.Replace("\0", "")
                .Split((char[])['\r', '\n']))
            {
                var s = raw.Trim();
                if (s.Length == 0 || s.Contains(':'))
                {
                    continue;
                }

                var def = s.IndexOf(" (Default)", StringComparison.OrdinalIgnoreCase);
                if (def > 0)
                {
                    s = s[..def].Trim();
                }
                if (s.Length > 0)
                {
                    names.Add(s);
                }
            }
            return names;
        }
}
