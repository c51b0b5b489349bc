/*
 * Turns a "stack" widget's "widgets" option into a checked list of child entries, and builds the
 * options view that may be published. PublicOptions reuses Children, so a stack's published
 * "widgets" holds the same filtered list, while a "command" widget keeps only title and interval.
 */
using System.Text.Json;

namespace ZenreNo.Agent;

internal static class StackWidgets
{
    internal sealed record Child(string Id, string Type, bool Enabled,
        Dictionary<string, JsonElement>? Options);

    public static IReadOnlyList<Child> Children(WidgetConfig parent)
    {
        // Non-stack widgets, and stacks lacking "widgets", get an empty list, never null.
        if (parent.Type != "stack"
            || parent.Options == null
            || !parent.Options.TryGetValue("widgets", out var children))
            return Array.Empty<Child>();
        try
        {
            // The array may arrive encoded as a JSON string; malformed text throws JsonException,
            // which is returned below as an empty list.
            if (children.ValueKind == JsonValueKind.String)
                children = JsonSerializer.Deserialize<JsonElement>(
                    children.GetString() ?? "[]");
            if (children.ValueKind != JsonValueKind.Array)
                return Array.Empty<Child>();

            // Take(12) caps the raw entries before filtering, so rejected entries still use up the
            // cap. The fallback id uses the index among accepted entries: for [command, clock
            // without id], the clock gets "card-0". Only a literal JSON false in "enabled" or
            // "active" disables a child.
            return children.EnumerateArray()
                .Take(12)
                .Where(x => x.ValueKind == JsonValueKind.Object
                    && x.TryGetProperty("type", out var t)
                    && t.ValueKind == JsonValueKind.String
                    && t.GetString() is not ("stack" or "command")
                    && Catalog.IsWidget(t.GetString()))
                .Select((x, index) => new Child(
                    x.TryGetProperty("id", out var id)
                        && id.ValueKind == JsonValueKind.String
                        ? id.GetString()!
                        : "card-" + index,
                    x.GetProperty("type").GetString()!,
                    (!x.TryGetProperty("enabled", out var en)
                        || en.ValueKind is not JsonValueKind.False)
                    && (!x.TryGetProperty("active", out var act)
                        || act.ValueKind is not JsonValueKind.False),
                    x.TryGetProperty("options", out var o)
                        && o.ValueKind == JsonValueKind.Object
                        ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(o)
                        : null))
                .ToList();
        }
        catch (JsonException)
        {
            return Array.Empty<Child>();
        }
    }

    public static Dictionary<string, JsonElement>? PublicOptions(WidgetConfig w)
    {
        if (w.Type == "command")
            return w.Options?.Where(o => o.Key is "title" or "interval")
                .ToDictionary(o => o.Key, o => o.Value);

        // Other widget types get their own dictionary back, not a copy.
        if (w.Type != "stack" || w.Options == null) return w.Options;
        var copy = w.Options.ToDictionary(kv => kv.Key, kv => kv.Value);
        if (copy.ContainsKey("widgets"))
            copy["widgets"] = JsonSerializer.SerializeToElement(
                Children(w).Select(c => new
                {
                    id = c.Id,
                    type = c.Type,
                    enabled = c.Enabled,
                    options = c.Options
                }));
        return copy;
    }
}
