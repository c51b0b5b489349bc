namespace ZenreNo.Agent;

/// <summary>
/// The home folder of each running WSL distro, reached through the distro's share on the
/// Windows side.
/// </summary>
public static class WslHomes
{
    private const int MaxDistros = 8;
    private const int HomeCacheMs = 60000;
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (string Home, long At)>
        HomeCache = new();

    /// <param name="distroNames">The running distros, in place of asking `wsl`.</param>
    /// <param name="shareRoot">Where distros are shared under; <c>\\wsl.localhost\</c> by default.</param>
    public static IReadOnlyList<Entry> Running(IReadOnlyList<string>? distroNames = null, string? shareRoot = null)
    {
        // Names passed in are used on any OS. Without them, only Windows has distros to ask about.
        if (distroNames is null && !OperatingSystem.IsWindows())
        {
            return Array.Empty<Entry>();
        }

        var names = distroNames ?? OpenCodeServices.ParseRunningDistros(OpenCodeServices.RunningListOutput());
        var found = new List<Entry>();
        // At most eight distros are walked, and any beyond that are ignored.
        foreach (string name in names.Take(MaxDistros))
        {
            string root = (shareRoot ?? @"\\wsl.localhost\") + name;
            // A distro's home is kept for a minute, so not every walk has to ask for it.
            long now = Environment.TickCount64;
            string? home;
            if (HomeCache.TryGetValue(root, out var cached) && now - cached.At < HomeCacheMs)
            {
                home = cached.Home;
            }
            else
            {
                home = OpenCodeServices.DefaultUserHome(root, name);
                if (home is null)
                {
                    // A home that cannot be found drops the cached entry and leaves this distro
                    // out of the result.
                    HomeCache.TryRemove(root, out _);
                    continue;
                }
                HomeCache[root] = (home, now);
            }

            // The Linux home, spelled under the share.
            string dir = home.TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
            found.Add(new Entry(name, root, Path.Combine(root, dir)));
        }

        return found;
    }

    /// <summary>
    /// Whether the distro is listed as running right now.
    /// </summary>
    public static bool IsRunning(string distro)
    {
        return OperatingSystem.IsWindows() &&
               OpenCodeServices.ParseRunningDistros(OpenCodeServices.RunningListOutput()).Contains(distro, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>Whether <paramref name="pid"/> is still that process. A pid is only a number, and the
    /// kernel recycles them - the <paramref name="procStart"/> it had when it was written is what
    /// tells them apart. A start time that is unknown on either side does not count against it.</summary>
    public static bool Alive(string root, int pid, long? procStart)
    {
        // Zero and negative numbers never name a live process.
        if (pid <= 0)
        {
            return false;
        }

        try
        {
            string stat = File.ReadAllText(Path.Combine(root, "proc", pid.ToString(System.Globalization.CultureInfo.InvariantCulture), "stat"));
            // A missing stat file throws FileNotFoundException, which is an IOException, so a
            // process that has gone away reads as not alive.
            return procStart is not { } was || StartTime(stat) is not { } started || started == was;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// /proc/pid/stat's field 22: the clock ticks at which the process started. The name in
    /// field 2 can hold spaces, so the fields are the tokens after its LAST `)` - starting at
    /// field 3, which puts field 22 at index 19.
    /// </summary>
    internal static long? StartTime(string stat)
    {
        int close = stat.LastIndexOf(')');
        if (close < 0)
        {
            return null;
        }

        // For "12 (a b) S 1 …", the tokens after ')' start at "S", which is field 3. Index 19 is
        // then field 22.
        var fields = stat[(close + 1)..].Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // NumberStyles.None accepts digits only, with no sign and no spaces.
        return fields.Length < 20 || !long.TryParse(fields[19], System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var ticks) ? null : ticks;
    }

    /// <summary>
    /// One running distro: its name, its share, and its home folder under that share.
    /// </summary>
    public sealed record Entry(string Distro, string Root, string Home);
}
