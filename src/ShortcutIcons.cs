using System.Collections.Concurrent;

namespace ZenreNo.Agent;

/// Shortcut icons: an uploaded PNG, or the icon of the program the
/// shortcut's command resolves to.
internal static class ShortcutIcons
{
    /// Memoizes command→path resolution so repeated icon checks don't
    /// resolve every command again.
    private static readonly ConcurrentDictionary<string, string> ResolvedPathCache = new();

    /// Memoized command→path resolution used by HasIcon and Revision. The entry
    /// is trusted while the path still exists; otherwise it is dropped and
    /// resolved again.
    private static string? CachedResolvePath(string cmd)
    {
        // A cached path is trusted only while it still exists. The pair-based TryRemove deletes
        // only that exact stale mapping, so a value another thread just stored is kept.
        if (ResolvedPathCache.TryGetValue(cmd, out var cached))
        {
            if (IsResolvedProgram(cached)) return cached;
            ResolvedPathCache.TryRemove(new(cmd, cached));
        }
        var path = ResolvePath(cmd);
        // Null results are not cached, so an unresolved command is resolved again on every check.
        if (path is not null) ResolvedPathCache[cmd] = path;
        return path;
    }

    public static bool HasIcon(Shortcut sc) => CachedResolvePath(sc.Cmd) is not null;

    /// Disk-derived fingerprint (path, size, mtime) — for embedding in icon
    /// URLs as a cache-buster, so a changed program changes the URL.
    /// Null when the command doesn't resolve or the disk read fails.
    public static long? Revision(Shortcut sc)
    {
        var path = CachedResolvePath(sc.Cmd);
        if (path is null) return null;
        try
        {
            var isDir = Directory.Exists(path);
            var mtime = isDir ? Directory.GetLastWriteTimeUtc(path) : File.GetLastWriteTimeUtc(path);
            var size = isDir ? 0L : new FileInfo(path).Length;
            // HashCode.Combine is seeded per process, so revisions change across agent restarts. A
            // directory (.app bundle) contributes size 0, leaving only its mtime to vary.
            return HashCode.Combine(path, size, mtime.Ticks);
        }
        catch { return null; }
    }

    public static void ClearHasIconCache() => ResolvedPathCache.Clear();

    /// Uploaded PNG, or — unless only uploads are allowed — the resolved
    /// program's icon.
    public static (byte[] Png, string ContentType)? Picture(Shortcut sc, ShortcutIconUploads uploads, bool uploadOnly)
    {
        if (uploads.Read(sc.Id) is { } up) return up;
        if (uploadOnly) return null;
        return Icon(sc) is { } png ? (png, "image/png") : null;
    }

    public static byte[]? Icon(Shortcut sc)
    {
        // Resolves without the cache, so the icon always reflects the current disk state.
        var path = ResolvePath(sc.Cmd);
        if (path is null) return null;
        var name = Path.GetFileNameWithoutExtension(path);
        var appPath = path.EndsWith(".app", StringComparison.OrdinalIgnoreCase) ? path + "/" : path;
        return UnixProc.Icon(name, appPath);
    }

    /// Shortcut `cmd` values may be paths, program names, builtins or URIs —
    /// only paths and program names can resolve to a file.
    internal static bool LooksLikeFilePath(string cmd)
    {
        if (string.IsNullOrWhiteSpace(cmd)) return false;
        cmd = cmd.Trim().Trim('"');
        if (cmd.StartsWith("builtin:", StringComparison.OrdinalIgnoreCase)) return false;
        var colon = cmd.IndexOf(':');
        return colon < 0 || (colon == 1 && char.IsLetter(cmd[0]));  // a drive letter; any other colon means a URI
    }

    private static string? ResolvePath(string cmd)
    {
        if (!LooksLikeFilePath(cmd)) return null;
        cmd = cmd.Trim().Trim('"');
        // Only a leading "~" is expanded: "~/bin/tool" becomes the profile folder plus
        // "/bin/tool".
        if (cmd.StartsWith("~")) cmd = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + cmd[1..];
        // Paths with '/' or a .app suffix are checked on disk directly. Bare names go through
        // Sh.Which.
        if (cmd.EndsWith(".app", StringComparison.OrdinalIgnoreCase) || cmd.Contains('/'))
            return IsResolvedProgram(cmd) ? cmd : null;
        return Sh.Which(cmd);
    }

    /// <summary>
    /// .app bundles are directories, so they are checked with Directory.Exists.
    /// </summary>
    private static bool IsResolvedProgram(string path) =>
        path.EndsWith(".app", StringComparison.OrdinalIgnoreCase)
            ? Directory.Exists(path)
            : File.Exists(path);
}
