/*
 * Scans Cursor agent transcript files under a projects root and yields one session per recently
 * written transcript. The file list is rediscovered at most once every 30 seconds per root and
 * reused in between. Each pass then drops cached role entries under that root for files that were
 * not active in the pass.
 */
using System.Text.Json;

namespace ZenreNo.Agent;

/// Agent-side world: scan local session logs, track state, push
/// them to the phone.
public sealed partial class SessionMonitor : BackgroundService
{
    internal IEnumerable<AgentSession> ReadCursor(string? projectsRoot = null, string? workspaceStorageRoot = null)
    {
        var cutoff = DateTime.UtcNow.AddHours(-3);
        var root = projectsRoot ?? Path.Combine(Home, ".cursor", "projects");
        if (!Directory.Exists(root)) yield break;
        // A rescan happens when the root has no cached list or its 30-second window (in
        // milliseconds of TickCount64) has passed.
        if (!_cursorDiscovery.TryGetValue(root, out var disc) || Environment.TickCount64 >= disc.waitUntil)
        {
            var files = new DirectoryInfo(root).EnumerateFiles("*.jsonl", SearchOption.AllDirectories)
                .Where(f => string.Equals(f.Directory?.Parent?.Name, "agent-transcripts", StringComparison.Ordinal))
                .Select(f => f.FullName).ToArray();
            disc = (Environment.TickCount64 + 30_000, files);
            _cursorDiscovery[root] = disc;
        }
        var projectNames = CursorProjectNames(workspaceStorageRoot);
        var active = new HashSet<string>(StringComparer.Ordinal);
        foreach (var full in disc.files)
        {
            AgentSession? s = null;
            try
            {
                var fi = new FileInfo(full);
                // Files not written in the last three hours stay out of `active`, so their role
                // cache entries are pruned at the end.
                if (!fi.Exists || fi.LastWriteTimeUtc <= cutoff) continue;
                active.Add(fi.FullName);
                var stem = fi.Directory?.Name ?? Path.GetFileNameWithoutExtension(fi.Name);
                if (string.IsNullOrWhiteSpace(stem)) continue;
                var slug = fi.Directory?.Parent?.Parent?.Name ?? "";
                var project = projectNames.TryGetValue(slug, out var named) && !string.IsNullOrEmpty(named)
                    ? named
                    : CursorProjectFallback(slug);
                // Session is idle when last activity timestamp is older than threshold
                var lastMod = fi.LastWriteTimeUtc;
                var gap = DateTime.UtcNow - lastMod;
                var role = CursorLastRoleCached(fi);
                // For example, a file written one minute ago whose last role is "user" is busy,
                // and with "assistant" it is idle. Any file older than three minutes is idle.
                var status = gap < TimeSpan.FromMinutes(3)
                    ? (role == "assistant" ? "idle" : "busy")
                    : "idle";
                // A stem "a1b2c3" in project "MyProj" gives the name "myproj-a1b2".
                var shortId = stem.Length >= 4 ? stem[..4] : stem;
                s = new AgentSession(
                    "cursor:" + stem,
                    "cursor",
                    $"{project.ToLowerInvariant()}-{shortId}",
                    project,
                    status,
                    null,
                    new DateTimeOffset(fi.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                    new DateTimeOffset(fi.CreationTimeUtc).ToUnixTimeMilliseconds(),
                    Model: null, Effort: null,
                    TotalTokens: null, InputTokens: null, OutputTokens: null,
                    CachedInputTokens: null, ReasoningTokens: null,
                    LastInputTokens: null, ContextWindow: null, TurnStartedAt: null,
                    Outcome: null, LastTool: null,
                    Title: null,
                    Heartbeat: null, Recent: null);
            }
            catch { }
            // Yield sits outside the try because C# forbids yield return inside a try with a
            // catch. A failure on one file skips only that file.
            if (s is not null) yield return s;
        }
        var prefix = root.TrimEnd('/', '\\');
        foreach (var stale in _cursorRoles.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal) && !active.Contains(k)))
            _cursorRoles.TryRemove(stale, out _);
    }
}
