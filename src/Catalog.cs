using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>The widget types the panel can place, with their default size on the 12-column grid,
/// and the page templates the settings page offers. Plain data, served by /api/catalog.</summary>
public static class Catalog
{
    public sealed record Widget(string Type, string Title, int W, int H);
    public sealed record Template(string Id, string Title, string Icon, IReadOnlyList<Widget> Widgets);

    public static readonly IReadOnlyList<Widget> Widgets =
    [
        new("clock", "Clock", 4, 2), new("weather", "Weather", 4, 2), new("media", "Now playing", 6, 3),
        new("lyrics", "Lyrics", 6, 3), new("spectrum", "Spectrum", 6, 2), new("system", "System", 4, 3),
        new("processes", "Processes", 4, 3), new("apps", "Apps", 4, 3), new("batteries", "Batteries", 4, 2),
        new("network", "Network", 4, 2), new("ping", "Ping", 3, 2), new("calendar", "Calendar", 4, 3),
        new("feeds", "Feeds", 4, 3), new("photos", "Photos", 6, 4), new("camera", "Camera", 6, 4),
        new("note", "Note", 3, 2), new("shortcuts", "Shortcuts", 6, 2), new("command", "Command", 2, 1),
        new("sessions", "Coding sessions", 6, 3), new("codexbar", "Usage limits", 4, 3), new("quotas", "Quotas", 4, 3),
        new("quotaring", "Quota ring", 2, 2), new("stocks", "Stocks", 4, 3), new("guba", "Stock forum", 4, 3),
        new("ha", "Home Assistant", 4, 3), new("hadash", "Home Assistant dashboard", 12, 6), new("mqtt", "MQTT", 4, 2),
        new("obs", "OBS", 4, 2), new("discord", "Discord", 6, 4), new("discord-bar", "Discord bar", 6, 1),
        new("slack", "Slack", 4, 3), new("steam", "Steam friends", 4, 3), new("steam-activity", "Steam activity", 4, 2),
        new("steam-library", "Game library", 6, 4), new("plex-playlists", "Plex playlists", 4, 3),
        new("plex-queue", "Plex queue", 4, 3), new("llamaswap", "llama-swap", 4, 3), new("docker", "Docker", 4, 3),
        new("controls", "Controls", 6, 3), new("pc-listen", "Listen to the computer", 3, 2),
        new("brightness", "Brightness", 3, 2), new("audio-mixer", "Audio mixer", 6, 3), new("app-volume", "App volume", 3, 2),
        new("device-volume", "Device volume", 3, 2), new("audio-balance", "Audio balance", 3, 2), new("audio-meter", "Audio meter", 3, 2),
        new("onair", "On air", 3, 2), new("meeting-status", "Meeting status", 3, 2),
        new("dictate", "Dictate", 4, 2), new("app-console", "App console", 6, 3), new("trackpad", "Trackpad", 6, 4),
        new("stack", "Stack", 4, 3),
    ];

    public static readonly IReadOnlyList<Template> Templates =
    [
        new("desk", "Desk", "🖥️", [new("clock", "Clock", 4, 2), new("media", "Now playing", 8, 3), new("system", "System", 4, 3), new("shortcuts", "Shortcuts", 8, 2)]),
        new("coding", "Coding", "💻", [new("sessions", "Coding sessions", 8, 4), new("codexbar", "Usage limits", 4, 4)]),
        new("home", "Home", "🏠", [new("ha", "Home Assistant", 6, 4), new("weather", "Weather", 6, 2), new("calendar", "Calendar", 6, 2)]),
    ];

    public static bool IsWidget(string? type) => type != null && Widgets.Any(w => w.Type == type);

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public static readonly string WidgetsJson = JsonSerializer.Serialize(Widgets, Json);
    public static readonly string TemplatesJson = JsonSerializer.Serialize(Templates, Json);
}
