using System.Text.Json;

namespace ZenreNo.Agent;

// Writes a note's text into a copy of the wall's current configuration and saves the whole of it.
// Only note widgets accept the edit, and the expected version guards against changes saved
// elsewhere since the configuration was loaded.
public static class NoteEdit
{
    public const int MaxLength = 500;

    public sealed record Result(int Status, string? Error = null, string? Version = null);

    public static Result Apply(ConfigStore cfg, string pageId, string widgetId, string? text, long? expectedVersion = null)
    {
        // An empty string is accepted; only null is refused, and the limit counts UTF-16
        // characters.
        if (text is null) return new(400, "text expected");
        if (text.Length > MaxLength) return new(400, "text too long");
        // Without an expected version, the one read here is used, so only a save landing between
        // this read and the save below is caught.
        var expected = expectedVersion ?? cfg.Version;
        // The round trip builds a separate copy, so a refused edit or failed save leaves the
        // object Get returned untouched.
        var raw = JsonSerializer.Serialize(cfg.Get(), ConfigStore.WriteOpts);
        var edited = JsonSerializer.Deserialize<AgentConfig>(raw, ConfigStore.WriteOpts);
        var page = edited?.Pages?.FirstOrDefault(p => p.Id == pageId);
        var widget = page?.Widgets?.FirstOrDefault(w => w.Id == widgetId);
        if (widget is null) return new(404, "widget not found");
        if (widget.Type != "note") return new(400, "option not allowed");
        widget.Set("text", text);
        var err = cfg.Save(JsonSerializer.Serialize(edited, ConfigStore.WriteOpts), expected, out var ver);
        // Only this exact conflict message becomes 409; any other save error is a 400.
        if (err == "The settings were changed in another tab or window after this one loaded them. Reload the page to see them; the changes made here were not saved.") return new(409, err);
        if (err != null) return new(400, err);
        return new(200, null, ver.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
