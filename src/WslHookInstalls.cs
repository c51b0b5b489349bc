using System.Diagnostics;

namespace ZenreNo.Agent;

/// <summary>
/// Installs or removes a hook file in every running WSL distro alongside the native install, and
/// keeps a record of the distro files it installed, so that an uninstall can find them again.
/// </summary>
internal static class WslHookInstalls
{
    /// <summary>
    /// Two paths are the same path when they differ only in case: the distro files are reached
    /// through their Windows shares.
    /// </summary>
    internal static readonly StringComparer PathComparer = StringComparer.OrdinalIgnoreCase;
    /// <summary>
    /// A single lock covers the whole read, act and rewrite of the record, so two calls can never
    /// interleave their writes.
    /// </summary>
    private static readonly Lock Gate = new();

    /// <returns>The first fault, or null.</returns>
    internal static string? ConfigureAll(bool install, bool wsl,
        Func<IReadOnlyList<WslHomes.Entry>> running,
        string installsPath, string folder, string file, Func<string?> native,
        Func<string, string?, Action<string>, string?> inDistro,
        // A seam only for the tests, whose distro folder is a Windows temp dir.
        Func<IReadOnlyList<string>, string?>? restrict = null)
    {
        restrict ??= RestrictInDistro;
        using var lockHeld = Gate.EnterScope();
        if (ReadRecord(installsPath, out var current) is { } damaged)
        {
            // Writing the list back over text it could not be read from would replace
            // the record of every WSL file installed; fixing this is deleting the file.
            return damaged;
        }

        List<string> targets;
        List<string> skipped;
        // With wsl off, an install leaves every distro alone, including the files already on
        // record.
        if (install && !wsl)
        {
            // An install that did not ask for WSL walks no distro.
            targets =
                new List<string>();
            skipped =
                new List<string>();
        }
        else
        {
            (targets, skipped) = Targets(wsl, running, current, folder, file);
        }

        // An install goes only where the hook's folder is there.
        if (install)
        {
            // The target is the hook's folder: the parent of the file path.
            targets = targets
                .Where(p => FolderExists(Path.GetDirectoryName(p)))
                .ToList();
        }

        // Recorded before a call is made: a call that dies before its reply cannot leave its
        // files off the record.
        string? wslFault = install && targets.Count > 0
            ? Record(installsPath, current, current.Concat(targets))
            : null;
        // If the record could not be written, no distro is touched, so no file is installed
        // without being recorded. The native install still runs.
        if (wslFault is not null)
        {
            targets.Clear();
        }

        // This is what the record holds now. The link pass below compares against it, so Record's
        // equality check matches the file's contents.
        var remembered = install && wslFault is null
            ? current.Concat(targets).Distinct(PathComparer).ToList()
            : current.ToList();
        string? fault = wslFault;
        // The native result is taken after the record write, and its fault is reported only when
        // that write succeeded.
        string? nativeFault = native();
        fault ??= nativeFault;

        var done = new List<string>();
        var links = new List<string>();
        foreach (string linux in targets)
        {
            var written = new List<string>();
            // The callee gets the folder two levels above the hook file, and reports every path it
            // writes through written.Add.
            string? result = inDistro(linux, Path.GetDirectoryName(Path.GetDirectoryName(linux)), written.Add);

            // The hook file and its backup are restricted when this call wrote them, or on an
            // uninstall of a file on record - and never when they are links.
            bool retry = !install && current.Contains(linux, PathComparer);
            var remove = new[]
            {
                linux,
                linux + ".zenreno.bak",
            };
            // Links are left out so that chmod never changes whatever a link points to.
            var restrictPaths = remove
                .Where(p => (retry || written.Contains(p, PathComparer)) && File.Exists(p) && !IsLink(p))
                .ToList();
            string? restricted = restrictPaths.Count > 0 ? restrict(restrictPaths) : null;
            // The first failing distro is what the call reports: `path: reason`.
            if (result is not null
                && fault is null)
            {
                fault = $"{linux}: {result}";
            }

            if (restricted is not null
                && fault is null)
            {
                fault = $"{linux}: {restricted}";
            }

            // Only a file that was both handled and restricted counts as done. On uninstall, only
            // done files leave the record.
            if (result is null
                && restricted is null)
            {
                done.Add(linux);
            }
            else if (install
                     && result is not null
                     && written.Count == 0
                     // Not on record from before, and a link at the hook's path: not ours.
                     && !current.Contains(linux, PathComparer)
                     && IsLink(linux))
            {
                // Nothing was written, the file was not on record before, and a link occupies the
                // path, so the entry recorded up front is withdrawn.
                links.Add(linux);
            }
        }

        if (links.Count > 0)
        {
            // An install refused over a link that is not ours is taken off the record again.
            string? forgot = Record(installsPath, remembered,
                remembered.Where(p => !links.Contains(p, PathComparer)));
            if (fault is null)
            {
                fault = forgot;
            }
        }

        if (!install && skipped.Count > 0 && fault is null)
        {
            // Only the first skipped file is named. All of them stay on record for a later
            // uninstall.
            fault = $"{skipped[0]}: not removed, its WSL distro is not running";
        }

        // An uninstall forgets the files it removed.
        if (!install)
        {
            // Files that failed, or whose distro is not running, stay on record so that the next
            // uninstall retries them.
            string? removed = Record(installsPath, current,
                current.Where(p => !done.Contains(p, PathComparer)));
            if (fault is null)
            {
                fault = removed;
            }
        }
        return fault;
    }

    /// <summary>
    /// The distro files to act on, and the recorded ones whose distro is not running.
    /// </summary>
    /// <param name="wsl">Whether the caller asked to act on distros at all; without it only the
    /// files on record are walked.</param>
    internal static (List<string> Targets, List<string> Skipped) Targets(bool wsl,
        Func<IReadOnlyList<WslHomes.Entry>> running,
        IReadOnlyList<string> remembered, string folder, string file)
    {
        // There is nothing to search for and nothing to walk again.
        if (!wsl && remembered.Count == 0)
        {
            return (new(), new());
        }

        var targets = new List<string>();
        // Every recorded file starts out as skipped. The ones under a running distro are taken off
        // the list below.
        var skipped = remembered.ToList();
        foreach (var d in running())
        {
            if (wsl)
            {
                string dir = Path.Combine(d.Home, folder);
                try
                {
                    if (Directory.Exists(dir))
                    {
                        targets.Add(Path.Combine(dir, file));
                    }
                }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    // A share that cannot be listed holds no target.
                }
            }

            // Any file on record under this running distro is walked again.
            string root = d.Root.TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // The trailing separator stops "\\wsl.localhost\dev" from also matching paths under
            // "\\wsl.localhost\dev2".
            foreach (string path in remembered.Where(p => p.StartsWith(root, StringComparison.OrdinalIgnoreCase)))
            {
                targets.Add(path);
                skipped.Remove(path);
            }
        }

        // A recorded file can also be found again as a fresh target, so duplicates are dropped
        // here.
        return (targets.Distinct(PathComparer).ToList(), skipped);
    }

    /// <summary>
    /// Whether there is an entry at the path at all - a file, a link, or a reparse point - with
    /// an entry that cannot be queried taken as none.
    /// </summary>
    internal static bool UnreadableEntry(string path)
    {
        try
        {
            return File.Exists(path) || new FileInfo(path).LinkTarget is not null ||
                   (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// True for a symbolic link or any other reparse point: <c>File.Exists</c> is true of both,
    /// so an exists check alone cannot tell a link from a regular file.
    /// </summary>
    internal static bool IsLink(string path)
    {
        try
        {
            return new FileInfo(path).LinkTarget is not null ||
                   (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;
        }
        // The entry is not there at all, or cannot be queried: not a link.
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// The distro a share path is under, and the Linux path inside it.
    /// </summary>
    internal static (string Distro, string Linux)? DistroPath(string path)
    {
        // For example, "\\wsl$\dev\home\dev\x" gives ("dev", "/home/dev/x").
        foreach (string prefix in new[] { @"\\wsl.localhost\", @"\\wsl$\" })
        {
            if (!path.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            string rest = path[prefix.Length..];
            int slash = rest.IndexOf('\\');
            // A path with no folder after the distro, or with an empty distro name, has no Linux
            // path.
            if (slash <= 0)
            {
                return null;
            }

            return (rest[..slash], "/" + rest[(slash + 1)..].Replace('\\', '/'));
        }

        return null;
    }

    /// <summary>
    /// Sets the files' mode to 600 from inside their distro, where the mode can be set on every
    /// mount. All paths must be under the same distro; otherwise nothing is done.
    /// </summary>
    /// <returns>Why a permission could not be set; null is the normal case.</returns>
    internal static string? RestrictInDistro(IReadOnlyList<string> paths)
    {
        // Off Windows, or with no share path to act on, nothing runs and no fault is returned.
        if (!OperatingSystem.IsWindows() || paths.Count == 0 ||
            DistroPath(paths[0]) is not { } first)
        {
            return null;
        }

        var parsed = paths.Select(DistroPath).ToList();
        // Mixed distros, or a path outside any share, also return null, so the caller counts the
        // call as having no fault.
        if (parsed.Any(p => p is null || !p.Value.Distro.Equals(first.Distro, StringComparison.OrdinalIgnoreCase)))
        {
            return null;
        }

        try
        {
            // Arguments are passed directly, never through a shell; only regular files are changed.
            var start = new ProcessStartInfo("wsl.exe")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardError = true,
            };
            // The full command is: find <paths> -maxdepth 0 -type f -exec chmod 600 -- {} +.
            foreach (string arg in new[] { "-d", first.Distro, "--exec", "find" })
            {
                start.ArgumentList.Add(arg);
            }

            foreach (var p in parsed)
            {
                start.ArgumentList.Add(p!.Value.Linux);
            }

            // "-maxdepth 0" tests only the named paths. "-type f" skips links and folders. "--"
            // keeps chmod from reading a path as an option.
            foreach (string arg in new[] { "-maxdepth", "0", "-type", "f", "-exec", "chmod", "600", "--", "{}", "+" })
            {
                start.ArgumentList.Add(arg);
            }

            using var process = Process.Start(start);
            if (process is null)
            {
                return "its mode could not be set to 600 (wsl.exe did not start)";
            }

            // Standard error is read while the process runs, so a full pipe cannot stall wsl.exe
            // before the wait ends.
            var error = process.StandardError.ReadToEndAsync();
            // The process gets ten seconds. Kill(true) ends the whole process tree.
            if (!process.WaitForExit(10000))
            {
                try
                {
                    process.Kill(true);
                }
                catch (Exception)
                {
                    // It may have exited on its own meanwhile.
                }

                return "its mode could not be set to 600 (wsl.exe did not answer)";
            }

            return process.ExitCode != 0
                ? $"its mode could not be set to 600 ({error.GetAwaiter().GetResult().Trim()})"
                : null;
        }
        catch (Exception e) when (e is InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            return $"its mode could not be set to 600 ({e.Message})";
        }
    }

    /// <summary>
    /// Whether the folder is there; a folder that cannot be queried counts as absent.
    /// </summary>
    private static bool FolderExists(string? dir)
    {
        try
        {
            return dir is not null && Directory.Exists(dir);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Writes the record as <paramref name="next"/>, or deletes it when that is empty; nothing is
    /// written when it equals <paramref name="remembered"/>.
    /// </summary>
    /// <returns>The path and the reason on an I/O failure, else null.</returns>
    private static string? Record(string installsPath, IReadOnlyList<string> remembered, IEnumerable<string> next)
    {
        // The comparison follows order, so the same paths in a different order are written again.
        var list = next.Distinct(PathComparer).ToList();
        if (list.SequenceEqual(remembered, PathComparer))
        {
            return null;
        }

        try
        {
            if (list.Count == 0)
            {
                // File.Delete does not throw when the file is already gone.
                File.Delete(installsPath);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(installsPath)!);
                // The list is written to a temp file and then moved over the record, so a reader
                // sees either the old list or the new one, never part of one.
                var tmp = $"{installsPath}.tmp";
                try
                {
                    AppPaths.WriteAllTextPrivate(tmp, System.Text.Json.JsonSerializer.Serialize(list));
                    File.Move(tmp, installsPath, overwrite: true);
                }
                catch
                {
                    // The temp file is removed, and the original exception then goes on to the
                    // outer catch.
                    try { File.Delete(tmp); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
                    throw;
                }
            }

            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"{installsPath}: {e.Message}";
        }
    }

    /// <summary>
    /// The WSL files on record. A record that cannot be read is answered as an empty one.
    /// </summary>
    internal static IReadOnlyList<string> Remembered(string installsPath)
    {
        // Read-only callers treat a damaged record as empty. ConfigureAll instead stops on it.
        return ReadRecord(installsPath, out var list) is null
            ? list
            : Array.Empty<string>();
    }

    /// <summary>
    /// The reason a record cannot be read, or null when it is absent or a good list - the
    /// check the write runs before it would overwrite a file it could not read either. Blank
    /// entries go.
    /// </summary>
    internal static string? ReadRecord(string installsPath, out IReadOnlyList<string> list)
    {
        list = Array.Empty<string>();
        try
        {
            // A JSON "null" deserialises to null and is treated as damage, not as an empty list.
            var items = System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(installsPath)) ??
                        throw new System.Text.Json.JsonException("null instead of a list");
            list = items.Where(p => !string.IsNullOrWhiteSpace(p)).Select(p => p).Distinct(PathComparer).ToList();
            return null;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // A missing record is an empty list, not damage.
            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return $"{installsPath}: {e.Message}";
        }
        catch (System.Text.Json.JsonException e)
        {
            return $"{installsPath}: not a list of the WSL files ZenreNo installed its hook to ({e.Message}); fix or delete it";
        }
    }
}
