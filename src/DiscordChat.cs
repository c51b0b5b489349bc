using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>
/// One chat message on its way to a widget.
/// </summary>
/// <param name="Id">The message's Discord id.</param>
/// <param name="Bot">Whether the author is automated.</param>
/// <param name="Text">What the widget shows, as sent.</param>
/// <param name="Embed">The message's embed text, "" when there is none.</param>
public sealed record DiscordChatMessage(string Id, string Author, string AuthorId, string Avatar,
    string Color, bool Bot, string Text, long Ts, int Attachments, string Embed);

/// <summary>
/// One chat room: a DM conversation or a server's channel.
/// </summary>
public sealed record DiscordChatChannel(string Id, string Name, bool Unread);

/// <summary>
/// One server in the chat's picker, with whether any of its channels has unread messages.
/// </summary>
/// <param name="Icon">Discord's icon hash for the server, null when it has none.</param>
public sealed record DiscordChatServer(string Id, string Name, string? Icon, bool Unread);
