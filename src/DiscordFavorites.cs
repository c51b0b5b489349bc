using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>
/// The servers and channels chosen on the Discord chat widget.
/// </summary>
public static class DiscordFavorites
{
    /// <summary>Option key of the favourite server ids.</summary>
    public const string GuildsKey = "favGuilds";
    /// <summary>Option key of the favourite channel ids.</summary>
    public const string ChannelsKey = "favChannels";
    /// <summary>Cap on the per-list values stored on a widget.</summary>
    public const int MaxEach = 30;
    /// <summary>Most rooms <see cref="WantedRooms"/> returns.</summary>
    public const int MaxRooms = 20;

    /// <summary>Whether a text looks like a Discord id: 1 to 24 ASCII digits.</summary>
    public static bool IsId(string id) => id is { Length: > 0 and <= 24 } && id.All(char.IsAsciiDigit);

    /// <summary>One widget's list, verified. Anything that is not a list of ids
    /// reads as none.</summary>
    public static IReadOnlyList<string> Read(WidgetConfig w, string key)
    {
        JsonElement? raw = w.Opt(key);
        // A missing option or one that is not a JSON array reads as no favourites.
        if (raw is not { ValueKind: JsonValueKind.Array }) return [];
        // Distinct: the checkbox's position is found by its value, and two
        // same ids on one widget would tick one box and not the other.
        return [..raw.Value.EnumerateArray()
            .Where(e => e.ValueKind == JsonValueKind.String)
            .Select(e => e.GetString())
            .Where(IsId)
            .Distinct()
            .Take(MaxEach)];
    }

    /// <summary>
    /// The rooms the sender loop must read: channels picked one by one come
    /// first, then the rooms of servers picked whole, at most <see cref="MaxRooms"/>.
    /// </summary>
    public static List<DiscordChannel> WantedRooms(AgentConfig cfg, IReadOnlyCollection<DiscordChannel> known)
    {
        var found = new List<DiscordChannel>();
        var rest = new List<DiscordChannel>();
        // A widget without the "channels" option counts as on. Only an explicit false skips it.
        foreach (var w in cfg.Widgets(true).Where(w => w.Type == "discord" && w.Bool("channels") is not false))
        {
            var guilds = Read(w, GuildsKey);
            var channels = Read(w, ChannelsKey);

            // These rooms keep the order of known, not the order in the widget's list.
            var mine = known.Where(c => channels.Contains(c.Id)).ToList();
            found.AddRange(mine);
            // A server chosen whole: every room of it, unless a room of that
            // server was already picked one by one.
            rest.AddRange(known.Where(c =>
                c.GuildId is { } g && guilds.Contains(g) && mine.All(m => m.GuildId != g)));
        }
        // DistinctBy keeps the first copy, so a channel ticked one by one wins over the same room
        // reached through its server, and it also wins the MaxRooms cut.
        return found.Concat(rest).DistinctBy(c => c.Id).Take(MaxRooms).ToList();
    }

    /// <summary>The outcome of <see cref="Apply"/>: status, error text, and the
    /// config version after the save.</summary>
    public sealed record Result(int Status, string? Error = null, string? Version = null);

    /// <summary>
    /// Ticks or clears one item on one widget, same contract as the other
    /// pickers: the save is refused when the settings moved on since the page
    /// loaded. <paramref name="known"/> says what may be SWITCHED ON.
    /// </summary>
    /// <param name="expectedVersion">The version the page loaded; without it the
    /// current version is used.</param>
    public static Result Apply(ConfigStore cfg, string pageId, string widgetId, string kind, string id, bool on,
        Func<string, string, bool> known, long? expectedVersion = null)
    {
        var key = kind switch { "guild" => GuildsKey, "channel" => ChannelsKey, _ => null };
        if (key is null) return new(400, "kind must be guild or channel");
        if (!IsId(id)) return new(400, "not a Discord id");
        // Only switching on needs a known id, so a stale id can still be cleared.
        if (on && !known(kind, id)) return new(400, "unknown server or channel");

        // Work on a copy of the config: the page's version can be minutes old.
        long sent = expectedVersion ?? cfg.Version;
        // The serialize round trip gives a deep copy, so the live config stays untouched unless
        // Save succeeds.
        var next = System.Text.Json.JsonSerializer.Deserialize<AgentConfig>(
            System.Text.Json.JsonSerializer.Serialize(cfg.Get(), ConfigStore.WriteOpts), ConfigStore.WriteOpts);
        var w = next?.Pages?.FirstOrDefault(p => p.Id == pageId)?.Widgets?
            .FirstOrDefault(w => w.Id == widgetId);
        if (w is null) return new(404, "widget not found");
        if (w.Type != "discord") return new(400, "option not allowed");
        // A missing widget or the wrong type is reported before a version conflict.
        if (sent != cfg.Version)
            return new(409, "The settings were changed in another tab or window after this one loaded them. Reload the page to see them; the changes made here were not saved.");

        var current = Read(w, key).ToList();
        // No change means no save, and the current version comes back.
        if (on == current.Contains(id)) return new(200, Version: cfg.Version.ToString(System.Globalization.CultureInfo.InvariantCulture));
        if (on && current.Count >= MaxEach) return new(400, "too many favourites");
        // Read returned distinct ids, so one Remove clears the id completely.
        if (on) current.Add(id); else current.Remove(id);
        w.Set(key, current);

        // Save gets the sent version again, so a change made after the check above is still
        // refused.
        var saved = cfg.Save(System.Text.Json.JsonSerializer.Serialize(next, ConfigStore.WriteOpts), sent, out long version);
        // The conflict is recognised only by Save returning this exact text.
        if (saved == "The settings were changed in another tab or window after this one loaded them. Reload the page to see them; the changes made here were not saved.") return new(409, saved);
        if (saved is not null) return new(400, saved);
        return new(200, Version: version.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }
}
