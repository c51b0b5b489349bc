using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>
/// WorkBuddy keeps the name you give a workspace in a file of its own -
/// <c>~/.workbuddy/workspace-display-names.json</c> - and the card in sessions.index.json carries
/// no name, only the path. The path under <c>cwd</c> is the key that file uses. The file is
/// re-read when it changes.
/// </summary>
public static class WorkBuddyNames
{
    /// <summary>
    /// The name the user gave this folder. Null when there is none - a missing file, a workspace
    /// without an entry, or an unreadable file. An unreadable file is not cached: it may be
    /// WorkBuddy mid-write.
    /// </summary>
    public static string? For(string? cwd, string? homeDir = null)
    {
        if (string.IsNullOrWhiteSpace(cwd))
        {
            return null;
        }

        // The folder is normalised the same way as the stored keys, so case and slash direction
        // never stop a match. An empty name is answered as null.
        return Load(homeDir).TryGetValue(Normalize(cwd), out var name) && name.Length > 0 ? name : null;
    }

    /// <summary>
    /// One spelling per folder: forward slashes, no trailing slash, lower case.
    /// </summary>
    internal static string Normalize(string path)
    {
        // For example, "C:\Users\Me\Proj\" becomes "c:/users/me/proj".
        return path.Replace('\\', '/').TrimEnd('/').ToLowerInvariant();
    }

    // The one-entry cache is guarded by a lock of its own.
    private static readonly object Gate = new();
    private static readonly IReadOnlyDictionary<string, string> Empty = new Dictionary<string, string>();
    private static string? _cachedFile;
    private static string _stamp = "";
    private static IReadOnlyDictionary<string, string> _names = Empty;

    private static IReadOnlyDictionary<string, string> Load(string? homeDir)
    {
        string home = homeDir ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // With no home, Path.Combine below would put the file under the working directory instead.
        if (home.Length == 0)
        {
            return Empty;
        }

        string file = Path.Combine(home, ".workbuddy", "workspace-display-names.json");
        var info = new FileInfo(file);
        // The stamp is the path, the write time and the length, so a change to any of them forces
        // a re-read. A missing file stamps as "path|-", so a file that appears later is still
        // seen.
        string stamp = file + "|" + (info.Exists ? info.LastWriteTimeUtc.Ticks + "|" + info.Length : "-");
        lock (Gate)
        {
            if (stamp == _stamp)
            {
                return _names;
            }

            var fresh = Read(file, out bool settled);
            // Names cached for a different home are never handed back for this one.
            if (!settled)
            {
                // Unreadable right now - nothing of it is cached, so the first fine read
                // after WorkBuddy has finished is not shadowed by a remembered failure.
                return file == _cachedFile ? _names : Empty;
            }

            _cachedFile = file;
            _stamp = stamp;
            _names = fresh;
            return fresh;
        }
    }

    private static IReadOnlyDictionary<string, string> Read(string file, out bool settled)
    {
        settled = true;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(file));
            // A file of the wrong shape is settled, not unreadable. It is cached as having no
            // names until it changes.
            if (doc.RootElement.ValueKind != JsonValueKind.Object ||
                !doc.RootElement.TryGetProperty("workspaces", out var list) ||
                list.ValueKind != JsonValueKind.Object)
            {
                return Empty;
            }

            // Ordinal is enough here, because every key is already lower-cased by Normalize.
            var names = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var entry in list.EnumerateObject())
            {
                if (entry.Value.ValueKind != JsonValueKind.Object)
                {
                    continue;
                }

                string? display = Str(entry.Value, "displayName");
                if (string.IsNullOrWhiteSpace(display))
                {
                    continue;
                }

                // Under both spellings - the entry's key and its path field - so the path a card
                // actually carries finds the name whichever of those they were written with.
                names[Normalize(entry.Name)] = display!;
                string? path = Str(entry.Value, "path");
                if (!string.IsNullOrEmpty(path))
                {
                    names[Normalize(path!)] = display!;
                }
            }

            return names;
        }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
        {
            // There is no name file, which is ordinary.
            return Empty;
        }
        catch
        {
            // It is there but unreadable right now - mid-write, or not valid JSON.
            settled = false;
            return Empty;
        }
    }

    private static string? Str(JsonElement e, string name)
    {
        return e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    }
}
