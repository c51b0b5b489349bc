namespace ZenreNo.Agent;

using System.Collections.Generic;

/// <summary>
/// Record equality compares these lists by reference, so two snapshots built with separate but
/// identical lists are never equal.
/// </summary>
public sealed record DiscordSnapshot(
    bool Connected,
    string Error,
    string User,
    bool Muted,
    bool Deafened,
    string ChannelId,
    string ChannelName,
    string ChannelKind,
    IReadOnlyList<DiscordMember> Members,
    IReadOnlyList<DiscordChannel> Channels,
    IReadOnlyList<DiscordNotification> Notifications,
    string InputMode = null,
    bool PttKey = false);

public sealed record DiscordMember(string Id, string Name, bool Muted, bool Deafened, string Avatar,
    bool Speaking = false);

/// <summary>
/// People is null unless a member list is passed.
/// </summary>
public sealed record DiscordChannel(string Id, string Name, string Guild, string GuildId, string GuildIcon,
    IReadOnlyList<DiscordMember> People = null);

public sealed record DiscordShareApp(int Pid, string Name);

public sealed record DiscordNotification(long Ts, string Title, string Body);

/// <summary>
/// Why a screen share action was refused or failed: a short code the widget switches on, and the
/// text it shows.
/// </summary>
public sealed record DiscordShareError(string Code, string Error);
