using Microsoft.AspNetCore.Http;

namespace ZenreNo.Agent;

/// <summary>
/// The phone chat's view of one listed session (GET /api/work/conversation?id=): the session key
/// as the work feed names it, answered with its transcript when sharing is on.
/// </summary>
public static class SessionTranscript
{
    public static IResult Lookup(string? id, SessionMonitor sessions, ConfigStore cfg)
    {
        if (string.IsNullOrWhiteSpace(id)) return Results.BadRequest(new { error = "id is required" });
        // A session in a WSL distro is read under that distro's home; one from an extra Claude
        // directory from that directory.
        var home = sessions.ConversationHome(id, out _);
        var (running, claudeDir) = sessions.ConversationSource(id);
        if (!running.Any(s => s.Id == id)) return Results.NotFound(new { error = "No such session is running" });
        return Results.Json(ClaudeTranscript.ForPhone(cfg.Get().Claude.ShareConversation, running, id, home, claudeDir));
    }
}
