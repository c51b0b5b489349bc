namespace ZenreNo.Agent;

/// <summary>OBS — one WebSocket connection.</summary>
public sealed class ObsConfig
{
    public bool Enabled { get; set; }
    public string Url { get; set; } = "ws://127.0.0.1:4455";
    public string? Password { get; set; }
}

/// <summary>
/// Discord — presence, voice mute/deafen, and screen share.
/// Needs an app client id and secret.
/// </summary>
public sealed class DiscordConfig
{
    public bool Enabled { get; set; }
    public string? ClientId { get; set; }
    public string? ClientSecret { get; set; }
    /// <summary>Mute/deafen/screen-share taps, not just the readings.</summary>
    public bool AllowControl { get; set; }
    public bool ScreenShare { get; set; }
    public bool Chat { get; set; }
}

public sealed class SteamConfig
{
    public bool Enabled { get; set; }
    public string? SteamId { get; set; }
    public string? ApiKey { get; set; }
}

/// <summary>Slack — one setting: the user token.</summary>
public sealed class SlackConfig
{
    public bool Enabled { get; set; }
    public string? Token { get; set; }

    /// <summary>Replaces the stored token with a "tokenSet" flag, so the token itself is never sent out.</summary>
    internal static void Redact(System.Text.Json.Nodes.JsonObject config)
    {
        // Without a "slack" object the config is left untouched and no tokenSet is added. The
        // lookups use camelCase names.
        if (config["slack"] is not System.Text.Json.Nodes.JsonObject slack) return;
        // Counts as set only for a non-empty JSON string. Null, a number or "" report false, and
        // the key is removed in every case.
        var present = slack["token"] is System.Text.Json.Nodes.JsonValue v && v.TryGetValue<string>(out var t) && t.Length > 0;
        slack.Remove("token");
        slack["tokenSet"] = present;
    }

    /// <summary>An apply over a redacted load carries no token; keep the stored one then.</summary>
    internal static bool KeepToken(AgentConfig proposed, SlackConfig stored)
    {
        // Copies the stored token only when the proposal has a Slack section whose Token is null,
        // as after a redacted load. An empty string is taken as sent. True means the token was
        // carried over.
        if (proposed?.Slack is not { } next || next.Token is not null || stored.Token is null) return false;
        next.Token = stored.Token;
        return true;
    }
}
