using System.Collections.Concurrent;
using System.Text;

namespace ZenreNo.Agent;

/// <summary>
/// All caches are static and shared across threads; each is guarded by its own lock or a concurrent
/// dictionary.
/// </summary>
public static class UnixProc
{
    // ── one ps sample, cached 2 s ──
    static Dictionary<int, PsRow> _ps = [];
    static long _psAt;
    static readonly object PsLock = new();

    static Dictionary<int, PsRow> Ps()
    {
        lock (PsLock)
        {
            // The cached dictionary is returned itself and shared by all callers until the next
            // sample replaces it.
            if (Environment.TickCount64 - _psAt < 2000) return _ps;

            var argsByPid = new Dictionary<int, string>();
            // The trailing "=" in each -o field suppresses the header line. A line with a pid but
            // no arguments has no space and is skipped.
            foreach (var line in (Sh.Run("ps", ["-axww", "-o", "pid=,args="]) ?? "").Split('\n'))
            {
                var t = line.Trim();
                var i = t.IndexOf(' ');
                if (i > 0 && int.TryParse(t[..i], out var pid)) argsByPid[pid] = t[(i + 1)..].Trim();
            }

            var m = new Dictionary<int, PsRow>();
            // This second sample decides which pids exist. A pid missing from the arguments sample
            // gets "", and a pid that exited between the two runs is dropped.
            foreach (var line in (Sh.Run("ps", ["-axww", "-o", "pid=,uid=,rss=,comm="]) ?? "").Split('\n'))
                if (ParsePsCommLine(line) is var (pid, uid, rss, path, comm))
                    m[pid] = new PsRow(uid, path, comm, argsByPid.GetValueOrDefault(pid, ""), rss);
            _ps = m;
            _psAt = Environment.TickCount64;
            return m;
        }
    }

    /// <summary>Parses one line of `ps -axww -o pid=,uid=,rss=,comm=`; the comm column keeps its inner spaces.</summary>
    internal static (int Pid, uint Uid, long RssKb, string Path, string Comm)? ParsePsCommLine(string line)
    {
        // The count of 4 leaves the comm column whole, so "123 501 2048 /Applications/Foo
        // Bar.app/Contents/MacOS/Foo Bar" keeps its spaces in the last part. RemoveEmptyEntries
        // absorbs the column padding.
        var parts = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length != 4
            || !int.TryParse(parts[0], out var pid)
            || !uint.TryParse(parts[1], out var uid)
            || !long.TryParse(parts[2], out var rss)) return null;
        var (path, comm) = SplitPsComm(parts[3]);
        // A negative RSS is reported as 0.
        return (pid, uid, Math.Max(0, rss), path, comm);
    }

    /// <summary>Splits the comm column into the executable path (when it holds one) and its file name; a parenthesized name is unwrapped.</summary>
    internal static (string Path, string Comm) SplitPsComm(string raw)
    {
        raw = raw.Trim();
        if (raw.Length == 0) return ("", "");
        // A comm containing '/' is a path: "/usr/bin/foo" gives ("/usr/bin/foo", "foo").
        if (raw.Contains('/')) return (raw, Path.GetFileName(raw));
        // "(sh)" gives "sh"; "()" is shorter than 3 characters and stays as is.
        if (raw.Length >= 3 && raw[0] == '(' && raw[^1] == ')')
            raw = raw[1..^1].Trim();
        return ("", raw);
    }

    /// <summary>
    /// ps reports RSS in kilobytes: 2048 gives 2097152 bytes. Always 0 off macOS.
    /// </summary>
    public static long RssBytes(int pid)
        => OperatingSystem.IsMacOS() && Ps().TryGetValue(pid, out var r) ? r.RssKb * 1024 : 0;

    /// <summary>The process's comm name on macOS; null elsewhere or when unknown.</summary>
    public static string? Comm(int pid)
        => !OperatingSystem.IsMacOS() || !Ps().TryGetValue(pid, out var r) || r.Comm.Length <= 0
            ? null : r.Comm;

    /// <summary>
    /// Starting at -10000 makes the first call sample at once, whatever the uptime.
    /// </summary>
    static long _wiredAt = -10000;
    static readonly object WiredLock = new();
    static long _wiredBytes;
    internal const long SvgRetryMs = 10000;

    /// <summary>
    /// vm_stat "Pages wired down" on macOS — memory the kernel must keep resident.
    /// 0 when unavailable or not on macOS.
    /// Cached 2 s: cheap, but not per-frame.
    /// </summary>
    public static long KernelWiredBytes()
    {
        if (!OperatingSystem.IsMacOS()) return 0;
        lock (WiredLock)
        {
            if (Environment.TickCount64 - _wiredAt < 2000) return _wiredBytes;
            long wired = 0;
            try
            {
                // Header: "Mach Virtual Memory Statistics: (page size of 4096 bytes)"; 4096 until it is read.
                var vmStat = Sh.Run("vm_stat", []) ?? "";
                // vm_stat prints the header before the page counts, so the page size is known by
                // the time "Pages wired down" is read. For example, 100000 pages at 16384 bytes
                // each gives 1638400000.
                long pageSize = 4096;
                foreach (var l in vmStat.Split('\n'))
                {
                    var at = l.IndexOf("page size of ", StringComparison.Ordinal);
                    if (at >= 0)
                    {
                        var rest = l[(at + "page size of ".Length)..];
                        var sp = rest.IndexOf(' ');
                        if (sp > 0 && long.TryParse(rest.AsSpan(0, sp), out var ps) && ps > 0)
                            pageSize = ps;
                    }
                    if (l.StartsWith("Pages wired down:", StringComparison.Ordinal))
                    {
                        // The count ends in a period: "Pages wired down:   12345." parses as
                        // 12345.
                        var n = l["Pages wired down:".Length..].Trim().TrimEnd('.');
                        if (long.TryParse(n, out var pages) && pages > 0)
                        { wired = pages * pageSize; break; }
                    }
                }
            }
            catch { }
            // A failed or missing read is also cached, as 0, for 2 s.
            _wiredBytes = wired;
            _wiredAt = Environment.TickCount64;
            return _wiredBytes;
        }
    }

    /// <summary>True when the process runs under the agent's own user id.</summary>
    public static bool IsOwn(int pid)
    {
        if (OperatingSystem.IsLinux())
        {
            var status = Sh.ReadFile($"/proc/{pid}/status");
            var uidLine = status?.Split('\n').FirstOrDefault(l => l.StartsWith("Uid:"));
            // The Uid line is "Uid:" followed by the real, effective, saved and filesystem ids,
            // separated by tabs; field 1 is the real uid.
            return uidLine != null && uint.TryParse(uidLine.Split('\t', StringSplitOptions.RemoveEmptyEntries)[1], out var u) && u == Sh.Uid;
        }
        return Ps().TryGetValue(pid, out var r) && r.Uid == Sh.Uid;
    }

    /// <summary>Parent pid, from /proc on Linux, else from a ps sample cached 2 s; null when unknown.</summary>
    public static int? ParentPid(int pid)
    {
        if (OperatingSystem.IsLinux())
        {
            // field 4 of stat, after the ")" that closes the comm name
            var stat = Sh.ReadFile($"/proc/{pid}/stat");
            // The comm name can contain spaces and ')', so the last ')' is used. In "1234 (a b) S
            // 1 ..." the fields after it are "S" and then the parent pid 1.
            var at = stat?.LastIndexOf(')') ?? -1;
            var f = at < 0 ? [] : stat![(at + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
            return f.Length > 1 && int.TryParse(f[1], out var ppid) ? ppid : null;
        }
        // Shares PsLock with Ps() but keeps its own 2 s pid-to-parent cache.
        lock (PsLock)
        {
            if (Environment.TickCount64 - _ppidAt >= 2000)
            {
                var m = new Dictionary<int, int>();
                foreach (var line in (Sh.Run("ps", ["-axo", "pid=,ppid="]) ?? "").Split('\n'))
                {
                    var f = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    if (f.Length == 2 && int.TryParse(f[0], out var p) && int.TryParse(f[1], out var pp))
                        m[p] = pp;
                }
                _ppid = m;
                _ppidAt = Environment.TickCount64;
            }
            return _ppid.TryGetValue(pid, out var v) ? v : null;
        }
    }
    static Dictionary<int, int> _ppid = [];
    static long _ppidAt = -10000;

    /// <summary>
    /// The file a running process was started from — on Linux the /proc/&lt;pid&gt;/exe link (works even
    /// for deleted binaries, which still run), on macOS the executable path from ps.
    /// </summary>
    public static string? ImagePath(System.Diagnostics.Process p)
    {
        if (OperatingSystem.IsLinux())
        {
            // The link can vanish or be unreadable.
            try { return new FileInfo($"/proc/{p.Id}/exe").LinkTarget; }
            catch { return null; }
        }
        return Ps().TryGetValue(p.Id, out var r) && r.Path.Length > 0 ? r.Path : null;
    }

    /// <summary>Command-line arguments after the executable, capped at 140 characters; null when there are none.</summary>
    public static string? Args(int pid)
    {
        // On Linux the arguments are separated by NUL in /proc; they are joined with spaces before
        // splitting.
        var raw = OperatingSystem.IsLinux() ? Sh.ReadFile($"/proc/{pid}/cmdline")?.Replace('\0', ' ').Trim() : Ps().GetValueOrDefault(pid)?.Args;
        if (string.IsNullOrWhiteSpace(raw)) return null;

        // argv[0] is the executable; only the rest is reported.
        var space = raw.IndexOf(' ');
        // Everything after the first space counts as arguments, so an executable path that
        // contains a space is split inside the path.
        var rest = (space > 0 ? raw[(space + 1)..] : "").Trim();
        if (rest.Length == 0) return null;

        // Longer text is cut to 137 characters plus "…", 138 characters in all; text of exactly
        // 140 characters is returned unchanged.
        return rest.Length <= 140 ? rest : rest[..137] + "…";
    }

    /// <summary>Display name: the app bundle's name on macOS, the .desktop Name= on Linux, else the process name.</summary>
    public static string Title(string name, string? path)
    {
        // macOS: Foo.app/Contents/MacOS/Foo → Foo is the app's name
        if (path is not null && path.Contains(".app/"))
        {
            // The first ".app/" wins, so a helper nested inside another bundle takes the outer
            // bundle's name. This check runs on every OS, not only macOS.
            var bundle = path[..path.IndexOf(".app/")];
            return Path.GetFileName(bundle);
        }
        return OperatingSystem.IsLinux()
            ? DesktopName(name) ?? name
            : name;
    }

    // ── .desktop scanning (Linux) ──
    static readonly Lazy<Dictionary<string, (string Name, string? Icon)>> Desktop =
        new(() => ReadDesktopFiles(DesktopDirs()));

    /// <summary>Name= of the .desktop entry whose Exec line starts this program.</summary>
    static string? DesktopName(string exe) => Desktop.Value.TryGetValue(exe, out var v) ? v.Name : null;

    /// <summary>
    /// <code>applications</code> directories in precedence order: the user's data directory and its
    /// flatpak exports, XDG_DATA_DIRS, then the system, snapd and flatpak locations; duplicates dropped.
    /// </summary>
    internal static IEnumerable<string> DesktopDirs()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // An empty XDG_DATA_HOME or XDG_DATA_DIRS is treated as unset.
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: >0 } h ? h : Path.Combine(home, ".local", "share");
        var dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS") is { Length: >0 } d ? d.Split(':') : ["/usr/local/share", "/usr/share"];
        return new[] { data, Path.Combine(data, "flatpak", "exports", "share") }
            .Concat(dirs.Where(x => x.Length > 0))
            .Concat(["/usr/local/share", "/usr/share", "/var/lib/snapd/desktop", "/var/lib/flatpak/exports/share"])
            .Select(x => Path.Combine(x, "applications"))
            .Distinct(StringComparer.Ordinal);
    }

    internal static Dictionary<string, (string Name, string? Icon)> ReadDesktopFiles(
        IEnumerable<string> dirs)
    {
        var entries = new List<(string Prog, string Name, string? Icon, bool Exact)>();
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var dir in dirs)
        {
            if (!Directory.Exists(dir)) continue;
            List<string> files;
            // Sorting by ordinal name makes precedence among files independent of directory
            // enumeration order.
            try { files = [.. Directory.EnumerateFiles(dir, "*.desktop").Order(StringComparer.Ordinal)]; }
            catch { continue; }
            foreach (var f in files)
            {
                // The first directory that defines a file name wins; later copies of the same entry are skipped.
                if (!seen.Add(Path.GetFileName(f))) continue;
                try
                {
                    string? name = null, exec = null, icon = null;
                    bool hidden = false, de = false;
                    foreach (var l in File.ReadLines(f))
                    {
                        if (l.StartsWith('['))
                        {
                            // Only the first group is read; a second group header ends the scan
                            // once [Desktop Entry] has been seen.
                            if (de) break; // first group only
                            de = l.Trim() == "[Desktop Entry]";
                            continue;
                        }
                        if (!de) continue;
                        // Localized keys such as "Name[de]=" do not start with "Name=", so only
                        // the untranslated name is taken.
                        if (name == null && l.StartsWith("Name=")) name = l[5..].Trim();
                        else if (exec == null && l.StartsWith("Exec=")) exec = l[5..];
                        else if (icon == null && l.StartsWith("Icon=")) icon = l[5..].Trim();
                        else if (l.Trim() == "Hidden=true") hidden = true;
                    }
                    // NoDisplay entries stay: their Exec lines still identify running programs.
                    if (hidden || string.IsNullOrEmpty(name) || exec is null) continue;
                    var prog = LauncherProgram(exec);
                    if (prog is null) continue;
                    // An entry whose file name matches the program wins over other entries that start it.
                    var stem = Path.GetFileNameWithoutExtension(f);
                    // "firefox.desktop" and "org.mozilla.firefox.desktop" both count as exact
                    // matches for the program "firefox".
                    var exact = string.Equals(stem, prog, StringComparison.OrdinalIgnoreCase)
                             || stem.EndsWith("." + prog, StringComparison.OrdinalIgnoreCase);
                    entries.Add((prog, name!, icon, exact));
                }
                catch { /* unreadable entry, skip */ }
            }
        }
        var byProg = new Dictionary<string, (string, string?)>(StringComparer.Ordinal);
        // OrderBy is stable, so entries whose file name matches the program come first, and ties
        // keep directory and file order; TryAdd then keeps the first entry seen for each program.
        foreach (var (prog, name, icon, _) in entries.OrderBy(x => x.Exact ? 0 : 1)) byProg.TryAdd(prog, (name, icon));
        // proc names truncated to 15 chars by /proc/comm still match
        foreach (var (prog, name, icon, _) in entries.OrderBy(x => x.Exact ? 0 : 1))
            if (prog.Length > 15) byProg.TryAdd(prog[..15], (name, icon));
        return byProg;
    }

    static readonly HashSet<string> Wrappers = new(StringComparer.Ordinal)
    {
        "sh", "bash", "dash", "zsh", "env", "flatpak", "pkexec", "sudo", "gksu", "kdesu", "xdg-open", "gtk-launch",
        "kioclient", "kioclient5", "kioclient6", "gio", "dbus-send", "gdbus", "qdbus", "qdbus6",
        "systemd-run", "nice", "ionice", "taskset", "prime-run", "gamemoderun",
        "mangohud", "wine", "wine64", "java", "python", "python3", "perl",
    };
    // Options each wrapper takes before the command: Value options consume the next word, Flag options don't.
    static readonly Dictionary<string, (string[] Value, string[] Flag)> Prefixes = new(StringComparer.Ordinal)
    {
        ["env"]    = (["-u", "--unset", "-C", "--chdir"], ["-i", "--ignore-environment", "-0", "--null", "-v", "--debug", "-"]),
        ["pkexec"] = (["--user"], ["--keep-cwd", "--disable-internal-agent"]),
        ["sudo"]   = (["-u", "--user", "-g", "--group", "-C", "--close-from", "-D", "--chdir",
                       "-h", "--host", "-p", "--prompt", "-r", "--role", "-t", "--type", "-U", "--other-user",
                       "-T", "--command-timeout", "-R", "--chroot"],
                      ["-A", "--askpass", "-b", "--background", "-E", "--preserve-env", "-H", "--set-home",
                       "-n", "--non-interactive", "-P", "--preserve-groups", "-S", "--stdin", "-B", "--bell", "-k", "--reset-timestamp"]),
    };

    /// <summary>Number of words a recognized option takes up; null when the option is unknown.</summary>
    static int? SkipOption(string word, (string[] Value, string[] Flag) options)
    {
        if (options.Flag.Contains(word)) return 1;
        if (options.Value.Contains(word)) return 2;
        // --opt=value and -ovalue carry their value inline.
        var eq = word.IndexOf('=');
        // "--user=root" is one word; eq > 2 requires a name between "--" and "=".
        if (word.StartsWith("--") && eq > 2 && options.Value.Contains(word[..eq])) return 1;
        // A short value option with its value attached, as in "-uroot", is one word. Length > 2
        // keeps a bare "-u" on the two-word path.
        if (!word.StartsWith("--") && word.Length > 2 && options.Value.Contains(word[..2])) return 1;
        return null;
    }

    /// <summary>
    /// The program an Exec line starts, past wrappers, their options and env assignments; null for an
    /// unknown option, a flatpak app without --command, or a bare wrapper.
    /// </summary>
    internal static string? LauncherProgram(string exec)
    {
        var words = ExecWords(exec);
        int i = 0;
        while (i < words.Count)
        {
            // The file name is compared, so "/usr/bin/env" is treated as env.
            var w = Path.GetFileName(words[i]);
            if (Prefixes.TryGetValue(w, out var opts))
            {
                i++;
                while (i < words.Count && words[i].StartsWith('-') && words[i] != "--")
                    if (SkipOption(words[i], opts) is { } skip) i += skip; else return null;
                if (i < words.Count && words[i] == "--") i++;
                // Leading NAME=value words are skipped. The outer loop then looks at the next word
                // again, so "env FOO=1 sudo -u bob /usr/bin/app %U" gives "app".
                if (w == "env") while (i < words.Count && words[i].Contains('=')) i++;
            }
            else if (w == "flatpak")
            {
                // only an explicit --command names the program inside a flatpak
                for (int j = i + 1; j < words.Count; j++)
                {
                    // Scanning stops at the first word that is not an option, not "run", and not
                    // the value after --command. "flatpak run --command=foo org.x.App" gives foo,
                    // while "flatpak run org.x.App" gives null.
                    if (!words[j].StartsWith('-') && words[j] != "run" && !(j > 0 && words[j - 1] == "--command"))
                        break;
                    var cmd = words[j].StartsWith("--command=") ? words[j][10..]
                            : (words[j] == "--command" && j + 1 < words.Count ? words[j + 1] : null);
                    if (cmd is not null)
                    {
                        var f = Path.GetFileName(cmd);
                        // A --command that names a wrapper also gives null.
                        return f.Length <= 0 || Wrappers.Contains(f) ? null : f;
                    }
                }
                return null;
            }
            else { return w.Length <= 0 || Wrappers.Contains(w) ? null : w; }
        }
        return null;
    }

    /// <summary>Desktop Entry Exec= argument splitting (shell-like quoting); quoted empty words are kept, %-field codes dropped.</summary>
    static List<string> ExecWords(string exec)
    {
        var words = new List<string>();
        var cur = new StringBuilder();
        bool quoted = false, have = false;
        for (int i = 0; i < exec.Length; i++)
        {
            char c = exec[i];
            // Backslash escapes are honoured only inside quotes; outside them a backslash is kept
            // literally.
            if (quoted && c == '\\' && i + 1 < exec.Length) { cur.Append(exec[++i]); continue; }
            // A quote pair marks the word as present even when empty, so a quoted empty argument
            // like "" still becomes a word.
            if (c == '"') { quoted = !quoted; have = true; continue; }
            if (!quoted && char.IsWhiteSpace(c))
            {
                if (have || cur.Length > 0) words.Add(cur.ToString());
                cur.Clear();
                have = false;
                continue;
            }
            cur.Append(c);
        }
        if (have || cur.Length > 0) words.Add(cur.ToString());
        // Drops whole two-character words that start with '%', such as %U and %f. Field codes
        // embedded inside a longer word are kept.
        words.RemoveAll(w => w.Length == 2 && w[0] == '%');
        return words;
    }

    // ── icons ──

    /// <summary>
    /// Icon theme roots in lookup order: ~/.icons, the user's data directory and its flatpak exports,
    /// XDG_DATA_DIRS, then the system and flatpak roots; duplicates dropped.
    /// </summary>
    internal static IReadOnlyList<string> IconBases()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME") is { Length: >0 } h ? h : Path.Combine(home, ".local", "share");
        var dirs = Environment.GetEnvironmentVariable("XDG_DATA_DIRS") is { Length: >0 } d ? d.Split(':') : ["/usr/local/share", "/usr/share"];
        return [.. new[]
            {
                Path.Combine(home, ".icons"),
                Path.Combine(data, "icons"),
                Path.Combine(data, "flatpak", "exports", "share", "icons"),
            }
            .Concat(dirs.Where(x => x.Length > 0).Select(x => Path.Combine(x, "icons")))
            .Concat(["/usr/share/icons", "/var/lib/flatpak/exports/share/icons"])
            .Distinct(StringComparer.Ordinal)];
    }

    /// <summary>
    /// Themes in preference order: the user's KDE icon theme from kdeglobals, then breeze, Yaru, Adwaita and hicolor.
    /// </summary>
    internal static IReadOnlyList<string> IconThemes()
    {
        var themes = new List<string>();
        try
        {
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            var cfg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: >0 } c ? c : Path.Combine(home, ".config");
            // KDE's kdeglobals [Icons] Theme= is the user's icon theme.
            var kdeglobals = Path.Combine(cfg, "kdeglobals");
            if (File.Exists(kdeglobals))
            {
                var inIcons = false;
                foreach (var l in File.ReadLines(kdeglobals))
                {
                    if (l.StartsWith('[')) { inIcons = l.Trim() == "[Icons]"; continue; }
                    if (inIcons && l.StartsWith("Theme="))
                    {
                        var t = l[6..].Trim();
                        // A theme containing '/' is rejected so it stays a single directory name
                        // under each base.
                        if (t is {Length: >0} && !t.Contains('/')) themes.Add(t);
                    }
                }
            }
        }
        catch { }
        // Fallback themes: breeze (KDE default), Yaru (Ubuntu), Adwaita (GNOME), hicolor (shared fallback).
        themes.AddRange(["breeze", "Yaru", "Adwaita", "hicolor"]);
        // Distinct keeps the first copy, so the user's theme stays ahead of the same name in the
        // fallback list.
        return themes.Distinct(StringComparer.Ordinal).ToList();
    }

    /// <summary>The first existing icon file for an icon name or absolute path, in FindIcons order.</summary>
    internal static string? FindIcon(string icon, IReadOnlyList<string> bases, IReadOnlyList<string> themes)
        => FindIcons(icon, bases, themes).FirstOrDefault();

    /// <summary>
    /// All lookup candidates in FindIcon precedence; decoding can fail per candidate.
    /// An absolute .png/.svg path is taken as is; a name is looked up per theme as PNG in the preferred sizes,
    /// then as scalable SVG, and last in /usr/share/pixmaps.
    /// </summary>
    internal static IEnumerable<string> FindIcons(string icon, IReadOnlyList<string> bases, IReadOnlyList<string> themes)
    {
        if (string.IsNullOrWhiteSpace(icon)) yield break;
        if (icon[0] == '/')
        {
            if ((icon.EndsWith(".png", StringComparison.OrdinalIgnoreCase) || icon.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                && File.Exists(icon))
                yield return icon;
        }
        else if (icon.IndexOfAny(['/', '\\']) < 0 && !icon.Contains(".."))
        {
            // "foo.png" and "foo.svg" are both looked up as "foo", in either format.
            if (icon.EndsWith(".png", StringComparison.OrdinalIgnoreCase)
                || icon.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                icon = icon[..^4];
            foreach (var theme in themes)
            {
                var roots = bases.Select(b => Path.Combine(b, theme)).Where(Directory.Exists).ToList();
                // Within one theme, every PNG size in every root is tried before any SVG, so a PNG
                // in a later root beats an SVG in an earlier one.
                foreach (var root in roots)
                foreach (var dir in PngSizes)
                {
                    var c = Path.Combine(root, dir, "apps", icon + ".png");
                    if (File.Exists(c)) yield return c;
                }
                foreach (var root in roots)
                foreach (var dir in SvgFolders)
                {
                    var c = Path.Combine(root, dir, icon + ".svg");
                    if (File.Exists(c)) yield return c;
                }
            }
            foreach (var ext in new[] { ".png", ".svg" })
            {
                var c = Path.Combine("/usr/share/pixmaps", icon + ext);
                if (File.Exists(c)) yield return c;
            }
        }
    }

    /// <summary>
    /// Preference order for PNG sizes, with 64x64 first and 32x32 last.
    /// </summary>
    static readonly string[] PngSizes =
        ["64x64", "48x48", "128x128", "96x96", "256x256", "512x512", "32x32"];
    static readonly string[] SvgFolders =
        ["scalable/apps", "apps/48", "apps/64", "apps/scalable", "64x64/apps", "48x48/apps"];

    /// <summary>
    /// Reads an icon file; SVGs are rasterized and cached per path and modification time, with failures
    /// retried after SvgRetryMs. Null when the file can't be read or converted.
    /// </summary>
    internal static byte[]? ReadIconFile(string file, Func<string, byte[]?>? rasterize = null, Func<long>? now = null)
    {
        try
        {
            if (!file.EndsWith(".svg", StringComparison.OrdinalIgnoreCase))
                return File.ReadAllBytes(file);
            rasterize ??= f => RasterizeSvg(f, Sh.Which);
            var tick = now ?? (() => Environment.TickCount64);
            var current = tick();
            var modified = File.GetLastWriteTimeUtc(file);
            // A successful conversion is reused while the file's modification time is unchanged. A
            // failure is reused only for SvgRetryMs: a failure at tick 1000 still returns null at
            // 9000 and is retried at 11000.
            if (SvgIcons.TryGetValue(file, out var cached)
                && cached.Modified == modified
                && (cached.Bytes is not null || current - cached.FailedAt < SvgRetryMs))
                return cached.Bytes;
            var bytes = rasterize(file);
            // The cache stops growing at 512 entries; paths already in it are still refreshed.
            if (SvgIcons.Count < 512 || SvgIcons.ContainsKey(file))
                SvgIcons[file] = (bytes, current, modified);
            return bytes;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // One conversion per path and modification time; failures are cached too.
    static readonly ConcurrentDictionary<string, (byte[]? Bytes, long FailedAt, DateTime Modified)> SvgIcons =
        new(StringComparer.Ordinal);

    internal static byte[]? RasterizeSvg(string svg, Func<string, string?> which)
    {
        // Each call gets a unique temp name so concurrent conversions cannot overwrite each
        // other's output; finally removes it.
        var dst = Path.Combine(Path.GetTempPath(), "zenreno-icon-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            svg = Path.GetFullPath(svg); // the converter's working directory is not the icon's
            // 64x64 PNG via rsvg-convert, else ImageMagick's magick or convert.
            var argv =
                (which("rsvg-convert") is { } rsvg ? new[] { rsvg, "--keep-aspect-ratio", "-w", "64", "-h", "64", "-o", dst, "--", svg } : null)
                ?? (which("magick") is { } magick ? new[] { magick, "-background", "none", "-density", "384", "svg:" + svg, "-resize", "64x64", "PNG32:" + dst } : null)
                ?? (which("convert") is { } conv ? new[] { conv, "-background", "none", "-density", "384", "svg:" + svg, "-resize", "64x64", "PNG32:" + dst } : null);
            if (argv is null) return null;
            // The exit status is not checked; success means a non-empty output file.
            Sh.RunWithTimeout(5000, argv[0], argv[1..]);
            return File.Exists(dst) && new FileInfo(dst).Length > 0 ? File.ReadAllBytes(dst) : null;
        }
        catch { return null; }
        finally { try { File.Delete(dst); } catch { } }
    }

    /// <summary>
    /// Icon by its desktop-entry *name*, not by process.
    /// </summary>
    internal static byte[]? IconNamed(string icon)
    {
        try
        {
            foreach (var f in FindIcons(icon, IconBases(), IconThemes()))
                if (ReadIconFile(f) is { } bytes) return bytes;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Icon for the app behind a process — on Linux the Icon= of the .desktop entry that names it, looked up
    /// in the icon themes; on macOS the app bundle's .icns converted to PNG; null = no icon available.
    /// </summary>
    public static byte[]? Icon(string name, string? path)
    {
        // Any failure yields null, never an exception.
        try
        {
            if (OperatingSystem.IsLinux())
            {
                var icon = Desktop.Value.TryGetValue(name, out var v) ? v.Icon : null;
                // The desktop Icon= name, else the process name itself.
                foreach (var candidate in FindIcons(icon ?? name, IconBases(), IconThemes()))
                    if (ReadIconFile(candidate) is { } bytes) return bytes;
                return null;
            }
            if (OperatingSystem.IsMacOS() && path != null && path.Contains(".app/"))
            {
                // The +4 keeps ".app" in the bundle path.
                var bundle = path[..(path.IndexOf(".app/") + 4)];
                var res = Path.Combine(bundle, "Contents", "Resources");
                var icns = Directory.Exists(res)
                    ? Directory.EnumerateFiles(res, "*.icns").OrderBy(f => f.Length).FirstOrDefault() : null;
                if (icns is null) return null;
                // string.GetHashCode is randomized per process, so a given name maps to the same
                // temp file only within one run.
                var tmp = Path.Combine(Path.GetTempPath(), $"zenreno-icon-{name.GetHashCode():x}.png");
                Sh.Run("sips", ["-s", "format", "png", "--resampleWidth", "64", icns, "--out", tmp]);
                return File.Exists(tmp) ? File.ReadAllBytes(tmp) : null;
            }
        }
        catch { }
        return null;
    }

    /// <summary>System and agent process names that must be left alone.</summary>
    public static readonly HashSet<string> Protected = new(StringComparer.OrdinalIgnoreCase)
    {
        "systemd", "init", "kthreadd", "Xorg", "Xwayland", "gnome-shell", "gnome-session-binary",
        "plasmashell", "kwin_x11", "kwin_wayland", "mutter", "pipewire", "pipewire-pulse", "wireplumber",
        "pulseaudio", "dbus-daemon", "dbus-broker", "sshd", "login", "gdm", "sddm", "lightdm", "NetworkManager",
        "polkitd", "udisksd", "upowerd",
        "kernel_task", "launchd", "WindowServer", "loginwindow", "Dock", "Finder", "SystemUIServer",
        "coreaudiod", "mds", "mds_stores", "cfprefsd", "distnoted", "ControlCenter", "NotificationCenter",
        "ZenreNoAgent", "adb", "dotnet",
    };

    /// <summary>One ps row: user id, executable path and name, arguments, and resident memory in kilobytes.</summary>
    private record PsRow(uint Uid, string Path, string Comm, string Args, long RssKb);
}
