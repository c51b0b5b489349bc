/*
 * Keeps a live view of the local Discord client (voice state, rooms, chat, notifications, screen
 * share) by talking to its RPC socket. ExecuteAsync runs one connection per loop pass:
 * RunConnection opens the socket, does the handshake, starts ReadLoop as the only reader,
 * authenticates, then polls every two seconds and publishes an immutable DiscordSnapshot. Request
 * writes one command under _send and waits until ReadLoop completes the matching nonce; ReadLoop
 * also routes dispatched events into state guarded by _lock or _chatLock. The public entry points
 * re-check the config and connection around their awaits, and when a connection ends the chat,
 * share and notification state is cleared and pending waiters get null.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Pipes;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

// Follows Discord over its local RPC: an IPC socket next to Discord, the handshake
// frame, OAuth once, then GET_VOICE_SETTINGS / GET_SELECTED_VOICE_CHANNEL plus a
// GET_CHANNEL per chosen voice channel (whose reply carries the people in the room).
// The OAuth token is kept in discord-token.json next to the config, so after the
// first approval nothing has to be confirmed again.
public sealed partial class DiscordMonitor(ConfigStore config, ILogger<DiscordMonitor> log) : BackgroundService
{
	// How many of the most recent messages are kept per channel.
	internal const int ChatMessages = 30;
	// How many channels the chat follows at once, so that Discord keeps
	// streaming the new messages of every place that is open.
	internal const int ChatFollowed = 25;
	/// <summary>
	/// Guards every _chat* field, _chatFollowed and _guildText; it is separate from _lock, which
	/// guards the snapshot, notes, speaking and share state.
	/// </summary>
	private readonly Lock _chatLock = new();
	/// <summary>
	/// Per channel id, the cached messages in id order, trimmed to ChatMessages; only channels in
	/// _chatFollowed get streamed messages added.
	/// </summary>
	private readonly Dictionary<string, List<DiscordChatMessage>> _chatMsgs = new();
	/// <summary>
	/// TickCount64 of the last GET_CHANNEL read per channel; Messages reuses the cache for 10
	/// seconds after it.
	/// </summary>
	private readonly Dictionary<string, long> _chatReadAt = new();
	/// <summary>
	/// Per channel, the id of the newest message by someone other than the user; compared with
	/// _chatSeen to decide unread.
	/// </summary>
	private readonly Dictionary<string, string> _chatLatest = new();
	/// <summary>
	/// Per channel, the newest message id handed to the widget, set by ChatAsync.
	/// </summary>
	private readonly Dictionary<string, string> _chatSeen = new();
	/// <summary>
	/// Subscribed channels, oldest first; Follow moves a channel it sees again to the end, so the
	/// front is always the one to drop.
	/// </summary>
	private readonly List<string> _chatFollowed = new();
	/// <summary>
	/// Text and announcement channels per guild id, filled by RefreshVoiceChannels; ChatChoose and
	/// the picker accept only channels listed here.
	/// </summary>
	private readonly Dictionary<string, List<DiscordChannel>> _guildText = new();
	/// <summary>
	/// The text channel picked in the widget; null means the chat follows the voice channel the
	/// user is in.
	/// </summary>
	private string? _chatChannel;
	/// <summary>
	/// The user's own id from AUTHENTICATE, so the user's own messages never mark a channel unread.
	/// </summary>
	private volatile string? _meId;
	/// <summary>
	/// Serializes SUBSCRIBE and UNSUBSCRIBE for chat, so _chatFollowed and Discord's subscriptions
	/// change together.
	/// </summary>
	private readonly SemaphoreSlim _chatSub = new(1, 1);
	internal const string ChatScope = "messages.read";
	private const string Redirect = "http://127.0.0.1";
	/// <summary>
	/// Replaced whole and never changed in place; readers copy the reference once and use that
	/// copy.
	/// </summary>
	private volatile DiscordSnapshot _snap = Empty(null);
	private readonly object _lock = new();
	private readonly List<DiscordNotification> _notes = new();
	/// <summary>
	/// Waiters by nonce: Request adds one, ReadLoop completes it from the reply, and a timeout or
	/// the end of the connection removes it.
	/// </summary>
	internal readonly ConcurrentDictionary<string, TaskCompletionSource<JsonNode?>> _pending = new();
	/// <summary>
	/// One writer at a time, so a Request frame and a pong from ReadLoop never interleave on the
	/// stream.
	/// </summary>
	internal readonly SemaphoreSlim _send = new(1, 1);
	/// <summary>
	/// The stream of the current connection, null between connections; Request fails at once while
	/// it is null.
	/// </summary>
	internal Stream? _io;
	/// <summary>
	/// Whether NOTIFICATION_CREATE is subscribed on this connection; NotesNow also checks the
	/// config.
	/// </summary>
	private volatile bool _notesWanted;
	/// <summary>
	/// User ids currently speaking in _speakingChannel, changed only by ApplySpeaking and emptied
	/// when the channel changes.
	/// </summary>
	private readonly HashSet<string> _speaking = new();
	private string? _speakingChannel;
	/// <summary>
	/// The scopes granted on the current connection; emptied when it ends, which turns ChatOn and
	/// ShareOn off.
	/// </summary>
	private volatile string[] _granted = [];
	/// <summary>
	/// Extra scopes the user refused; valid only for the client ID and secret in _declinedFor, see
	/// WantedScopes.
	/// </summary>
	private readonly HashSet<string> _declined = new();
	private (string, string) _declinedFor;
	/// <summary>
	/// Set once authentication succeeds on the current attempt; ExecuteAsync uses it to reset the
	/// failure count.
	/// </summary>
	private volatile bool _loggedIn;
	/// <summary>
	/// Factory for the token service client; Exchange creates and disposes one per call, and tests
	/// can swap it.
	/// </summary>
	internal Func<HttpClient> TokenHttp = () => new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
	/// <summary>
	/// Voice and stage channels per guild id, replaced on each refresh and emptied when a
	/// connection starts.
	/// </summary>
	private readonly Dictionary<string, List<DiscordChannel>> _guildChannels = new();
	/// <summary>
	/// Icon hash per guild id (null when none); not emptied on reconnect, so GET_GUILD is asked
	/// once per guild.
	/// </summary>
	private readonly Dictionary<string, string?> _guildIcons = new();
	/// <summary>
	/// 8 MiB, the total image bytes kept before the cache is emptied.
	/// </summary>
	private const long ImageCacheLimit = 8_388_608;
	/// <summary>
	/// Images keyed "kind/id/hash" with their detected MIME type.
	/// </summary>
	private readonly ConcurrentDictionary<string, (byte[] Bytes, string Mime)> _images = new();
	// Over the cap the cache is emptied before the new image is stored.
	private long _imageBytes;
	/// <summary>
	/// Makes the size check, the possible emptying and the insert of an image one step.
	/// </summary>
	private readonly Lock _imageLock = new();
	/// <summary>
	/// Serializes ActAsync, so two quick toggles do not both flip the same snapshot value.
	/// </summary>
	private readonly SemaphoreSlim _act = new(1, 1);
	/// <summary>
	/// Incremented by ApplyVoice under _lock; PublishPoll compares it with the value read before
	/// the poll.
	/// </summary>
	private int _voiceRev;
	/// <summary>
	/// Set by ReadLoop when the reader stops, so a poll that finishes later cannot publish a
	/// connected snapshot.
	/// </summary>
	private bool _closed;
	/// <summary>
	/// The host's stopping token, kept from ExecuteAsync.
	/// </summary>
	private CancellationToken _life;
	private volatile string? _ipcProcess;
	/// <summary>
	/// Upper bound on the apps RunningApps returns.
	/// </summary>
	internal const int ShareAppsMax = 30;
	/// <summary>
	/// How long ShareActAsync waits, after sharing an app, for Discord to report the share as
	/// started.
	/// </summary>
	internal TimeSpan ShareStartWait = TimeSpan.FromSeconds(4);
	/// <summary>
	/// Pause before a stop is sent; ShareStopWait, when set, is awaited instead.
	/// </summary>
	internal TimeSpan ShareStopSettle = TimeSpan.FromMilliseconds(600);
	internal Func<Task>? ShareStopWait;
	/// <summary>
	/// How long the listed apps are reused before ShareListed or Share lists them again.
	/// </summary>
	internal int ShareAppsCacheMs = 10000;
	/// <summary>
	/// Whether the user is sharing: null until Discord reports it (or after a failed toggle), then
	/// true or false.
	/// </summary>
	private bool? _sharing;
	/// <summary>
	/// The app name Discord gave for the share; null when it gave none.
	/// </summary>
	private string? _shareName;
	/// <summary>
	/// The name from the offered list for _sharePid, used when Discord names no app.
	/// </summary>
	private string? _sharePicked;
	private int? _sharePid;
	private List<DiscordShareApp> _shareApps = new();
	private long _shareAppsAt;
	/// <summary>
	/// Whether SCREENSHARE_STATE_UPDATE is subscribed; FollowShare changes it when it differs from
	/// ShareOn.
	/// </summary>
	private volatile bool _shareSubscribed;
	// Once following the share state is refused, it is not asked for again until Discord reconnects.
	private volatile bool _shareRefused;
	/// <summary>
	/// Only one share action at a time; a second one is answered "busy" instead of waiting.
	/// </summary>
	private readonly SemaphoreSlim _shareAct = new(1, 1);
	/// <summary>
	/// Replaceable so tests can supply the app list.
	/// </summary>
	internal Func<List<DiscordShareApp>> ListApps = () => RunningApps(ShareAppsMax);

	/// <summary>
	/// Always requested; ExtraScopes adds share and chat scopes on top.
	/// </summary>
	private static readonly string[] Scopes = ["rpc", "rpc.voice.read", "rpc.voice.write", "rpc.notifications.read"];
	internal static readonly string[] ShareScopes = ["rpc.screenshare.read", "rpc.screenshare.write"];
	private static readonly string[] SpeakingEvents = ["SPEAKING_START", "SPEAKING_STOP"];
	// The actions a bar widget with control turned on may use.
	internal static readonly string[] BarActions = ["mute", "deafen", "leave"];
	/// <summary>
	/// This process's user id, compared with a socket's owner in ConnectIpc.
	/// </summary>
	private static readonly long MyUid = Sh.Uid;
	// Processes that are never offered for sharing.
	private static readonly HashSet<string> ShareSkip = new(StringComparer.OrdinalIgnoreCase)
	{
		"discord", "discordptb", "discordcanary", "explorer", "textinputhost", "shellexperiencehost", "searchhost",
		"startmenuexperiencehost", "lockapp", "applicationframehost", "systemsettings", "zenrenoagent",
	};

	/// <summary>
	/// The config side of the chat: Discord and chat turned on and at least one discord widget;
	/// ChatOn adds the granted scope.
	/// </summary>
	internal static bool ChatWanted(AgentConfig cfg)
		=> cfg.Discord is { Enabled: true, Chat: true } && cfg.Widgets(true).Any(w => w.Type == "discord");

	private bool ChatOn => _granted.Contains(ChatScope) && ChatWanted(config.Get());

	/// <summary>
	/// Replaces the guild's whole list, so channels that vanished from Discord drop out.
	/// </summary>
	private void KeepTextChannels(string guildId, IEnumerable<DiscordChannel> text)
	{
		lock (_chatLock) _guildText[guildId] = text.ToList();
	}

	/// <summary>
	/// Used when a connection ends: nothing is sent to Discord, since the subscriptions end with
	/// the connection.
	/// </summary>
	internal void ClearChat()
	{
		lock (_chatLock)
		{
			ForgetMessages();
			_chatFollowed.Clear();
			_guildText.Clear();
		}
	}

	/// <summary>
	/// The caller holds _chatLock; _chatFollowed and _guildText are kept, so the subscriptions stay
	/// known.
	/// </summary>
	private void ForgetMessages()
	{
		_chatMsgs.Clear();
		_chatReadAt.Clear();
		_chatLatest.Clear();
		_chatSeen.Clear();
		_chatChannel = null;
	}

	/// <summary>
	/// Empties the cache at once, then unsubscribes from the oldest channel on until none is left
	/// or one unsubscribe fails; stopping at the first failure keeps the loop from spinning on the
	/// same channel.
	/// </summary>
	internal async Task StopChat(CancellationToken ct)
	{
		lock (_chatLock) ForgetMessages();
		await _chatSub.WaitAsync(ct);
		try
		{
			while (Oldest() is { } channel && await Unfollow(channel, ct)) { }
		}
		finally { _chatSub.Release(); }
	}

	/// <summary>
	/// Takes the lock itself, so it must not be called while _chatLock is held.
	/// </summary>
	private int FollowedCount()
	{
		lock (_chatLock) return _chatFollowed.Count;
	}

	private string? Oldest()
	{
		lock (_chatLock) return _chatFollowed.Count > 0 ? _chatFollowed[0] : null;
	}

	/// <summary>
	/// Removes the channel from the lists only when UNSUBSCRIBE succeeded within 2 seconds; on
	/// failure it stays followed and false is returned.
	/// </summary>
	private async Task<bool> Unfollow(string channel, CancellationToken ct)
	{
		try { await Request("UNSUBSCRIBE", new JsonObject { ["channel_id"] = channel }, "MESSAGE_CREATE", ct, TimeSpan.FromSeconds(2)); }
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			log.LogDebug("discord: unfollowing a channel: {Msg}", ex.Message);
			return false;
		}
		lock (_chatLock)
		{
			_chatFollowed.Remove(channel);
			_chatMsgs.Remove(channel);
			_chatReadAt.Remove(channel);
			_chatLatest.Remove(channel);
		}
		return true;
	}

	/// <summary>
	/// Lets IsKnownImage serve avatars of people who only appear in the chat.
	/// </summary>
	internal bool IsChatAuthor(string id, string hash)
	{
		lock (_chatLock) return _chatMsgs.Values.Any(l => l.Any(m => m.AuthorId == id && m.Avatar == hash));
	}

	/// <summary>
	/// ChatOn is checked before parsing and again under the lock, since the scope or config may
	/// change in between.
	/// </summary>
	internal void OnChatMessage(JsonNode? data)
	{
		if (!ChatOn || data is not JsonObject o || JsonStr(o["channel_id"]) is not { } channel || o["message"] is not JsonObject m) return;
		var msg = ParseMessage(m, null);
		if (msg is null) return;
		lock (_chatLock)
		{
			// A late event for a channel no longer followed is dropped, so an unfollowed channel
			// keeps no cache.
			if (!ChatOn || !_chatFollowed.Contains(channel)) return;
			if (!_chatMsgs.TryGetValue(channel, out var list)) _chatMsgs[channel] = list = new();
			// Duplicates by id are skipped; with 30 messages kept, a 31st removes the oldest.
			if (list.All(x => x.Id != msg.Id))
			{
				list.Add(msg);
				if (list.Count > ChatMessages) list.RemoveRange(0, list.Count - ChatMessages);
			}
			// The user's own message is shown but does not make the channel unread.
			if (msg.AuthorId != _meId) _chatLatest[channel] = msg.Id;
		}
	}

	// Whether message id a is newer than b (Discord ids grow with time).
	internal static bool Newer(string? a, string? b)
	{
		if (a is null) return false;
		if (b is null) return true;
		if (!ulong.TryParse(a, out var x) || !ulong.TryParse(b, out var y)) return string.CompareOrdinal(a, b) > 0;
		return x > y;
	}

	/// <summary>
	/// Caller holds _chatLock; a channel with a latest id and nothing seen yet counts as unread.
	/// </summary>
	private bool UnreadLocked(string channel)
		=> _chatLatest.TryGetValue(channel, out var latest) && Newer(latest, _chatSeen.GetValueOrDefault(channel));

	/// <summary>
	/// True when any channel with a foreign message has one newer than what was last shown.
	/// </summary>
	public bool ChatUnread()
	{
		if (!ChatOn) return false;
		lock (_chatLock) return _chatLatest.Keys.Any(UnreadLocked);
	}

	/// <summary>
	/// With picker true only the server and channel lists are built, and nothing is subscribed or
	/// read; otherwise the shown channel is followed, its messages read and the newest marked seen.
	/// ChatOn is re-checked after each await, since the connection or config can change meanwhile.
	/// </summary>
	public async Task<object> ChatAsync(string? guild, bool picker, CancellationToken ct)
	{
		if (!ChatWanted(config.Get())) return new { enabled = false };
		var snap = _snap;
		if (!ChatOn || !snap.Connected) return new { enabled = true, ready = false, error = snap.Error };
		string? chosen;
		lock (_chatLock) chosen = _chatChannel;
		// No picked channel means the voice channel of the current call, if any.
		var channelId = chosen ?? snap.ChannelId;
		object? channel = null;
		var messages = new List<DiscordChatMessage>();
		if (channelId is not null)
		{
			var (name, server) = ChannelName(channelId, snap);
			// voice is true when the channel comes from the call rather than from the picker.
			channel = new { id = channelId, name, guild = server, voice = chosen is null };
			if (!picker)
			{
				await Follow(channelId, ct);
				if (!ChatOn) return new { enabled = false };
				messages = await Messages(channelId, ct);
			}
		}
		if (!ChatOn) return new { enabled = false };
		lock (_chatLock)
		{
			// messages is filled only when channelId is set, so the ! holds here.
			if (messages.Count > 0) _chatSeen[channelId!] = messages[^1].Id;
			// Only guilds with text channels are listed; name and icon come from the first
			// channel, and a guild is unread when any of its channels is.
			var servers = _guildText.Where(g => g.Value.Count > 0)
				.Select(g => new DiscordChatServer(g.Key, g.Value[0].Guild ?? "?", g.Value[0].GuildIcon, g.Value.Any(c => UnreadLocked(c.Id)))).ToList();
			// Channels are listed only in picker mode for a given guild, sorted by name ignoring
			// case.
			var channels = !picker || guild is null ? null
				: _guildText.GetValueOrDefault(guild, new List<DiscordChannel>()).OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
					.Select(c => new DiscordChatChannel(c.Id, c.Name, UnreadLocked(c.Id))).ToList();
			return new { enabled = true, ready = true, picker, channel, voice = chosen is null, callName = snap.ChannelName, messages, servers, channels };
		}
	}

	/// <summary>
	/// The call's own channel takes its name from the snapshot; other ids are looked up among text
	/// channels, and an unknown id gives two nulls.
	/// </summary>
	private (string? Name, string? Guild) ChannelName(string id, DiscordSnapshot snap)
	{
		if (id == snap.ChannelId) return (snap.ChannelName, snap.Channels.FirstOrDefault(c => c.Id == id)?.Guild);
		lock (_chatLock)
			foreach (var list in _guildText.Values)
				if (list.FirstOrDefault(c => c.Id == id) is { } found) return (found.Name, found.Guild);
		return (null, null);
	}

	/// <summary>
	/// Returns an error text or null; "voice" goes back to following the call, anything else must
	/// be a known text channel.
	/// </summary>
	public string? ChatChoose(string? channel)
	{
		if (!ChatOn) return "the chat is turned off";
		lock (_chatLock)
		{
			if (channel == "voice") { _chatChannel = null; return null; }
			if (channel is null || !_guildText.Values.Any(l => l.Any(c => c.Id == channel))) return "unknown channel";
			_chatChannel = channel;
			return null;
		}
	}

	/// <summary>
	/// Asks Discord to show the chat channel; both conditions are checked again right before
	/// sending, and any failure comes back as its message.
	/// </summary>
	public async Task<string?> ChatOpenAsync()
	{
		if (!WidgetControl(config.Get())) return "controlling Discord is turned off in the widget's settings";
		if (!ChatOn) return "the chat is turned off";
		string? channel;
		lock (_chatLock) channel = _chatChannel;
		channel ??= _snap.ChannelId;
		if (channel is null) return "no channel";
		try
		{
			await Request("SELECT_TEXT_CHANNEL", new JsonObject { ["channel_id"] = channel }, null, CancellationToken.None,
				stillValid: () => WidgetControl(config.Get()) && ChatOn);
			return null;
		}
		catch (Exception ex) { return ex.Message; }
	}

	/// <summary>
	/// A channel already followed is moved to the end with no new SUBSCRIBE. At ChatFollowed
	/// channels the oldest are dropped first; if one cannot be dropped, nothing new is subscribed.
	/// </summary>
	private async Task Follow(string channel, CancellationToken ct)
	{
		await _chatSub.WaitAsync(ct);
		try
		{
			if (!ChatOn) return;
			lock (_chatLock)
				if (_chatFollowed.Remove(channel)) { _chatFollowed.Add(channel); return; }
			// The oldest followed channels make room.
			while (FollowedCount() >= ChatFollowed && Oldest() is { } oldest)
				if (!await Unfollow(oldest, ct)) return;
			// The stream is captured before subscribing, so a reply that lands after a reconnect
			// does not record a subscription on the new connection.
			var io = _io;
			await Request("SUBSCRIBE", new JsonObject { ["channel_id"] = channel }, "MESSAGE_CREATE", ct);
			lock (_chatLock)
				if (io is not null && _io == io) _chatFollowed.Add(channel);
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			log.LogDebug("discord: following a channel: {Msg}", ex.Message);
		}
		finally { _chatSub.Release(); }
	}

	/// <summary>
	/// A cache younger than 10 seconds is returned as a copy; otherwise the channel is read with
	/// GET_CHANNEL, parsed, sorted by numeric id and cut to the last ChatMessages.
	/// </summary>
	private async Task<List<DiscordChatMessage>> Messages(string channel, CancellationToken ct)
	{
		lock (_chatLock)
			if (_chatMsgs.TryGetValue(channel, out var cached) && _chatReadAt.TryGetValue(channel, out var readAt) && Environment.TickCount64 - readAt < 10_000)
				return cached.ToList();
		HashSet<string> before;
		// Ids cached before the read, to tell which live messages streamed in during it.
		lock (_chatLock)
			before = _chatMsgs.TryGetValue(channel, out var known) ? known.Select(m => m.Id).ToHashSet() : new HashSet<string>();
		try
		{
			var got = await Request("GET_CHANNEL", new JsonObject { ["channel_id"] = channel }, null, ct, stillValid: () => ChatOn);
			var names = new Dictionary<string, string>();
			// Text channel names, so channel mentions can be spelled out.
			lock (_chatLock)
				foreach (var c in _guildText.Values.SelectMany(l => l)) names.TryAdd(c.Id, c.Name);
			var list = (got?["messages"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
				.Select(m => ParseMessage(m, names)).OfType<DiscordChatMessage>()
				.OrderBy(m => ulong.TryParse(m.Id, out var n) ? n : 0UL).TakeLast(ChatMessages).ToList();
			lock (_chatLock)
			{
				if (!ChatOn) return new List<DiscordChatMessage>();
				// A channel not followed gets no live updates, so its page is returned but not
				// cached.
				if (!_chatFollowed.Contains(channel)) return list;
				// Messages that streamed in while the page was read are kept.
				var newest = list.Count > 0 ? list[^1].Id : null;
				if (_chatMsgs.TryGetValue(channel, out var live))
					list = list.Concat(live.Where(m => !before.Contains(m.Id) && Newer(m.Id, newest))).TakeLast(ChatMessages).ToList();
				_chatMsgs[channel] = list;
				_chatReadAt[channel] = Environment.TickCount64;
				// With no foreign message on the page the unread marker is removed.
				var latest = list.LastOrDefault(m => m.AuthorId != _meId)?.Id;
				if (latest is not null) _chatLatest[channel] = latest;
				else _chatLatest.Remove(channel);
				return list.ToList();
			}
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			// On failure whatever is cached is returned, or an empty list when the chat is off.
			log.LogDebug("discord: reading a channel: {Msg}", ex.Message);
			lock (_chatLock)
				return ChatOn && _chatMsgs.TryGetValue(channel, out var kept) ? kept.ToList() : new List<DiscordChatMessage>();
		}
	}

	/// <summary>
	/// A user mention, with or without "!", capturing the user id.
	/// </summary>
	[GeneratedRegex(@"<@!?(\d+)>")]
	private static partial Regex MentionRx();

	[GeneratedRegex(@"<@&\d+>")]
	private static partial Regex RoleRx();

	/// <summary>
	/// A channel mention, capturing the channel id.
	/// </summary>
	[GeneratedRegex(@"<#(\d+)>")]
	private static partial Regex ChannelRx();

	/// <summary>
	/// A custom emoji, animated ("a") or not, capturing its name.
	/// </summary>
	[GeneratedRegex(@"<a?:(\w+):\d+>")]
	private static partial Regex EmojiRx();

	/// <summary>
	/// A timestamp in seconds with an optional one-letter style.
	/// </summary>
	[GeneratedRegex(@"<t:(\d+)(?::\w)?>")]
	private static partial Regex TimeRx();

	// A chat message as plain text: mentions, roles, channels, custom emoji and timestamps spelled out.
	internal static DiscordChatMessage? ParseMessage(JsonObject m, IReadOnlyDictionary<string, string>? channelNames)
	{
		var id = JsonStr(m["id"]);
		if (id is null) return null;
		var author = m["author"] as JsonObject;
		var mentions = (m["mentions"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
			.Select(u => (Id: JsonStr(u["id"]), Name: JsonStr(u["global_name"]) ?? JsonStr(u["username"])))
			.Where(u => u.Id is not null)
			.GroupBy(u => u.Id!)
			.ToDictionary(g => g.Key, g => g.First().Name ?? "user");
		var text = JsonStr(m["content"]) ?? "";
		text = MentionRx().Replace(text, x => "@" + mentions.GetValueOrDefault(x.Groups[1].Value, "user"));
		text = RoleRx().Replace(text, "@role");
		text = ChannelRx().Replace(text, x => "#" + (channelNames?.GetValueOrDefault(x.Groups[1].Value) ?? "channel"));
		text = EmojiRx().Replace(text, x => ":" + x.Groups[1].Value + ":");
		// Values above the largest second DateTimeOffset.FromUnixTimeSeconds accepts are left as
		// written instead of throwing.
		text = TimeRx().Replace(text, x => !long.TryParse(x.Groups[1].Value, out var seconds) || seconds > 253402300799L
			? x.Value
			: DateTimeOffset.FromUnixTimeSeconds(seconds).UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture));
		// A missing or unreadable timestamp gives 0.
		var at = DateTimeOffset.TryParse(JsonStr(m["timestamp"]), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
			? time.ToUnixTimeMilliseconds() : 0L;
		// The title of the first embed that has one, or its url.
		var embed = (m["embeds"] as JsonArray)?.OfType<JsonObject>().Select(e => JsonStr(e["title"]) ?? JsonStr(e["url"])).FirstOrDefault(s => s is not null);
		return new DiscordChatMessage(id,
			JsonStr(m["nick"]) ?? JsonStr(author?["global_name"]) ?? JsonStr(author?["username"]) ?? "?",
			JsonStr(author?["id"]), JsonStr(author?["avatar"]), JsonStr(m["author_color"]),
			author?["bot"]?.GetValueKind() == JsonValueKind.True,
			text.Length > 2000 ? text.Substring(0, 2000) : text, at,
			(m["attachments"] as JsonArray)?.Count ?? 0, embed);
	}

	internal bool NotificationsOn
	{
		get => _notesWanted;
		set => _notesWanted = value;
	}

	/// <summary>
	/// A missing notifications option counts as on; only an explicit false turns it off for that
	/// widget.
	/// </summary>
	internal static bool NotificationsWanted(AgentConfig cfg)
		=> cfg.Widgets(true).Any(w => w.Type == "discord" && w.Bool("notifications") != false);

	private bool NotesNow()
	{
		if (!_notesWanted) return false;
		var cfg = config.Get();
		return cfg.Discord.Enabled && NotificationsWanted(cfg);
	}

	/// <summary>
	/// Speaking flags are laid over the members only when the speaking set belongs to the
	/// snapshot's channel; notifications are copied under the lock, or left empty when turned off.
	/// </summary>
	public DiscordSnapshot Snapshot()
	{
		var notes = NotesNow();
		lock (_lock)
		{
			var snap = _snap;
			return snap with
			{
				Members = _speaking.Count == 0 || snap.ChannelId != _speakingChannel
					? snap.Members
					: [.. snap.Members.Select(m => _speaking.Contains(m.Id) ? m with { Speaking = true } : m)],
				Notifications = notes ? [.. _notes] : [],
			};
		}
	}

	/// <summary>
	/// Setting the channel always empties the speakers, so flags from the previous channel never
	/// show.
	/// </summary>
	internal string? SpeakingChannel
	{
		get { lock (_lock) return _speakingChannel; }
		set
		{
			lock (_lock)
			{
				_speakingChannel = value;
				_speaking.Clear();
			}
		}
	}

	/// <summary>
	/// Speakers are cleared first so events for the old channel are ignored, then both events are
	/// unsubscribed for the old channel and subscribed for the new one. On failure SpeakingChannel
	/// stays null and false tells RunConnection to retry after 30 seconds.
	/// </summary>
	internal async Task<bool> FollowSpeaking(string? from, string? to, CancellationToken ct)
	{
		SpeakingChannel = null;
		try
		{
			if (from is not null)
				foreach (var evt in SpeakingEvents)
					await Request("UNSUBSCRIBE", new JsonObject { ["channel_id"] = from }, evt, ct);
			if (to is not null)
				foreach (var evt in SpeakingEvents)
					await Request("SUBSCRIBE", new JsonObject { ["channel_id"] = to }, evt, ct);
			SpeakingChannel = to;
			return true;
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{
			log.LogDebug("discord: speaking events: {Msg}", ex.Message);
			return false;
		}
	}

	/// <summary>
	/// An event naming another channel is ignored; one with no channel_id is applied to the
	/// followed channel.
	/// </summary>
	internal void ApplySpeaking(string evt, JsonNode? data)
	{
		var user = JsonStr((data as JsonObject)?["user_id"]);
		var channel = JsonStr((data as JsonObject)?["channel_id"]);
		lock (_lock)
		{
			if (user is null || _speakingChannel is null || channel is not null && channel != _speakingChannel) return;
			if (evt == "SPEAKING_START") _speaking.Add(user);
			else _speaking.Remove(user);
		}
	}

	// The extra scopes to ask for, minus those declined for this client ID and secret.
	private string[] WantedScopes(DiscordConfig cfg)
	{
		var extras = ExtraScopes(cfg);
		if (_declinedFor != (cfg.ClientId, cfg.ClientSecret))
		{
			_declinedFor = (cfg.ClientId, cfg.ClientSecret);
			_declined.Clear();
		}
		_declined.IntersectWith(extras);
		return extras.Where(s => !_declined.Contains(s)).ToArray();
	}

	/// <summary>
	/// True when a wanted scope is not granted, for example after turning chat on; RunConnection
	/// then leaves the loop so the next connection logs in again.
	/// </summary>
	internal bool NeedsLogin(DiscordConfig cfg) => WantedScopes(cfg).Except(_granted).Any();

	/// <summary>
	/// 1 failure waits 5 s, 2 wait 10 s, 3 wait 20 s, 4 or more wait 30 s; 0 also gives 5 s.
	/// </summary>
	internal static TimeSpan Backoff(int failures)
		=> TimeSpan.FromSeconds(Math.Min(30, 5 * Math.Pow(2, Math.Max(0, failures - 1))));

	/// <summary>
	/// Reconnects until the host stops, waiting 2 seconds while Discord is off or a refused login
	/// is parked, and Backoff(failures) after any other ended connection.
	/// </summary>
	protected override async Task ExecuteAsync(CancellationToken ct)
	{
		_life = ct;
		string? lastError = null;
		(string, string)? refusedFor = null;
		var failures = 0;
		while (!ct.IsCancellationRequested)
		{
			var cfg = config.Get().Discord;
			if (!cfg.Enabled)
			{
				// Turning Discord off forgets refusals, declines and failures, so turning it on
				// starts fresh.
				_snap = Empty(null);
				refusedFor = null;
				_declined.Clear();
				failures = 0;
				await Task.Delay(2000, ct);
				continue;
			}
			// A refused login is not tried again until the client ID or secret change.
			if (refusedFor is { } refused && refused == (cfg.ClientId, cfg.ClientSecret))
			{
				await Task.Delay(2000, ct);
				continue;
			}
			refusedFor = null;
			// Reset per attempt so only a login on this attempt resets the failure count.
			_loggedIn = false;
			try { await RunConnection(cfg, ct); }
			catch (LoginRefusedException ex)
			{
				refusedFor = (cfg.ClientId, cfg.ClientSecret);
				_snap = Empty(ex.Message);
				log.LogInformation("discord: {Msg}", ex.Message);
				// No wait here: the next pass sees refusedFor and parks on the 2-second delay.
				continue;
			}
			catch (Exception ex) when (!ct.IsCancellationRequested)
			{
				// Socket errors read as Discord not running; the same message is logged only once
				// in a row.
				var msg = ex is IOException or TimeoutException or SocketException ? "Discord is not running" : ex.Message;
				_snap = Empty(msg);
				if (msg != lastError)
				{
					log.LogInformation("discord: {Msg}", msg);
					lastError = msg;
				}
			}
			// A connection that got logged in resets the count, so a later drop retries after 5
			// seconds.
			failures = _loggedIn ? 0 : failures + 1;
			// Turned off during the attempt: no backoff, the next pass waits as disabled.
			if (!config.Get().Discord.Enabled)
			{
				_snap = Empty(null);
				refusedFor = null;
				failures = 0;
			}
			else await Task.Delay(Backoff(failures), ct);
		}
	}

	/// <summary>
	/// Missing credentials throw before any socket is opened, so the error shows without Discord
	/// running.
	/// </summary>
	private async Task RunConnection(DiscordConfig cfg, CancellationToken ct)
	{
		if (string.IsNullOrWhiteSpace(cfg.ClientId) || string.IsNullOrWhiteSpace(cfg.ClientSecret))
			throw new Exception("Enter the application's client ID and secret (Settings › General › Discord)");
		await using var io = await OpenIpc(ct);
		_ipcProcess = IpcProcess(io);
		// Opcode 0 is the handshake; Discord must answer with a READY event.
		await WriteFrame(io, 0, new JsonObject { ["v"] = 1, ["client_id"] = cfg.ClientId }, ct);
		var init = (await ReadFrame(io, ct))?.Body ?? throw new IOException("Discord closed the connection");
		if (init["evt"]?.GetValue<string>() != "READY")
			throw new Exception(init["data"]?["message"]?.GetValue<string>() ?? "Discord refused the client ID");
		// Published only after READY, so Request can be used from here on.
		_io = io;
		// Everything on this connection is tied to it.
		using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
		// The reader starts before authenticating, since AUTHENTICATE and AUTHORIZE replies come
		// through it.
		var pump = Task.Run(() => ReadLoop(io, stop.Token), CancellationToken.None);
		Task<Dictionary<string, IReadOnlyList<DiscordMember>>>? reading = null; // a GET_CHANNEL round for the rooms, still running
		try
		{
			_snap = Empty("Waiting for you to approve ZenreNo in Discord…");
			var user = await Authenticate(cfg, ct);
			_loggedIn = true;
			log.LogInformation("discord: connected");
			var notifying = false;
			// Subscriptions do not carry over from a previous connection, so share and channel
			// state start empty.
			_shareSubscribed = false;
			_shareRefused = false; // a new connection, a new chance (see _shareRefused)
			_guildChannels.Clear();
			// MinValue makes the first pass list the channels at once.
			var next = DateTime.MinValue; var every = TimeSpan.FromSeconds(60);
			// The people in the chosen rooms, from the last finished round of GET_CHANNEL.
			var rooms = new Dictionary<string, IReadOnlyList<DiscordMember>>();
			long roomsAt = 0;
			string? speakingWanted = null;
			long speakingRetry = 0;
			while (!ct.IsCancellationRequested && !pump.IsCompleted)
			{
				var cfgNow = config.Get().Discord;
				// Leaving the loop ends the connection; a missing scope leads to a fresh login on
				// the next one.
				if (cfgNow is null || !cfgNow.Enabled || NeedsLogin(cfgNow)) break;
				var notes = NotificationsWanted(config.Get());
				if (notes != notifying)
				{
					// The subscription follows the widgets' setting; turning it off drops the kept
					// notifications.
					await Request(notes ? "SUBSCRIBE" : "UNSUBSCRIBE", new JsonObject(), "NOTIFICATION_CREATE", ct);
					notifying = notes;
					if (!notes) lock (_lock) _notes.Clear();
					_notesWanted = notes;
				}
				await FollowShare(ct);
				// Chat turned off or its scope lost: every followed channel is unsubscribed.
				if (!ChatOn) await StopChat(ct);
				// The channels, rarely: every minute, or after ten seconds when the last listing was incomplete.
				if (DateTime.UtcNow - next > every)
				{
					var complete = await RefreshVoiceChannels(ct);
					every = complete ? TimeSpan.FromSeconds(60) : TimeSpan.FromSeconds(10);
					next = DateTime.UtcNow;
				}
				// All voice and stage channels known on this connection, the input for the
				// favourites.
				var known = _guildChannels.Values.SelectMany(v => v).ToList();
				var wanted = DiscordFavorites.WantedRooms(config.Get(), known);
				if (reading is { IsCompleted: true })
				{
					// A failed round keeps the people from the last good round.
					if (reading.IsCompletedSuccessfully) rooms = await reading;
					reading = null;
				}
				// The rooms are read in the background, at most every ten seconds, so a slow reply does not hold up the loop.
				if (wanted.Count > 0 && reading is null && (roomsAt == 0 || Environment.TickCount64 - roomsAt > 10_000))
				{
					roomsAt = Environment.TickCount64;
					// The wanted list is recomputed per room, so a room dropped from the settings
					// meanwhile is skipped.
					reading = ReadRooms(wanted, stop.Token, stillWanted: id => DiscordFavorites.WantedRooms(config.Get(), known).Any(c => c.Id == id));
				}
				var show = wanted.Select(c => c.Id).ToHashSet();
				// People are attached only to wanted rooms that had someone in them in the last
				// round.
				var channels = known.Select(c => show.Contains(c.Id) && rooms.TryGetValue(c.Id, out var people) ? c with { People = people } : c).ToList();
				// Read before the voice settings are asked, so PublishPoll can tell whether a
				// toggle landed meanwhile.
				var voiceRev = Volatile.Read(ref _voiceRev);
				var voiceSettings = await Request("GET_VOICE_SETTINGS", null, null, ct);
				var selected = await Request("GET_SELECTED_VOICE_CHANNEL", null, null, ct);
				var connectedId = selected?["id"]?.GetValue<string>();
				// Resubscribes when the call changes, or when a failed attempt's 30-second retry
				// time has passed.
				if (connectedId != speakingWanted || speakingRetry != 0 && Environment.TickCount64 >= speakingRetry)
				{
					speakingRetry = await FollowSpeaking(speakingWanted, connectedId, ct) ? 0 : Environment.TickCount64 + 30_000;
					speakingWanted = connectedId;
				}
				var members = MembersOf(selected?["voice_states"]);
				// Any other type of a selected channel is shown as voice; no channel at all gives
				// null.
				var sub = selected?["type"]?.GetValue<int>() switch
				{
					1 => "call",        // private
					3 => "group call",  // call in a small group DM
					2 => "voice",       // voice channel
					13 => "stage",      // stage
					_ => selected is null ? null : "voice",
				};
				var (mode, pttKey) = InputModeOf(voiceSettings);
				PublishPoll(voiceRev, voiceSettings?["mute"]?.GetValue<bool>() == true, voiceSettings?["deaf"]?.GetValue<bool>() == true,
					new DiscordSnapshot(true, null, user, false, false, selected?["id"]?.GetValue<string>(),
						selected is null ? null : selected["name"]?.GetValue<string>() ?? (sub == "call" ? "Direct call" : "Call"),
						sub, members, channels, Array.Empty<DiscordNotification>(), mode, pttKey));
				// One poll every 2 seconds.
				await Task.Delay(2000, ct);
			}
		}
		finally
		{
			// _io goes first so new Requests fail at once; the reader is then stopped and awaited,
			// and pending waiters are released last.
			_io = null;
			_notesWanted = false;
			SpeakingChannel = null;
			_granted = [];
			ClearShare();
			ClearChat();
			stop.Cancel();
			try { await pump; } catch { }
			if (reading is not null) try { await reading; } catch { }
			lock (_lock)
			{
				_notes.Clear();
				// Only a connected snapshot is replaced, so an error already published stays
				// visible.
				if (_snap.Connected) _snap = Empty(config.Get().Discord.Enabled ? "Discord is not running" : null);
			}
			// Waiters get null (their callers decide what that means), never exceptions from here.
			foreach (var p in _pending.Values) p.TrySetResult(null);
			_pending.Clear();
		}
	}

	/// <summary>
	/// Clears the granted scopes first, so nothing counts as granted until AUTHENTICATE answers. On
	/// success the user's display name is returned.
	/// </summary>
	internal async Task<string> Authenticate(DiscordConfig cfg, CancellationToken ct)
	{
		// A stored login that has every wanted scope is used as it is; otherwise Discord is
		// asked, and a refused prompt goes on with the stored login minus what it lacks.
		_granted = [];
		var wanted = WantedScopes(cfg);
		var tokens = LoadTokens(cfg.ClientId);
		string? user = null;
		// A refused prompt, or any refusal while a stored login exists, goes on with the stored
		// login; otherwise the refusal propagates.
		if (!HasScopes(tokens?.Scope, wanted))
			try { user = await Login(cfg, wanted, ct); }
			catch (LoginRefusedException ex) when (ex.Prompt || tokens is not null)
			{
				// Scopes the stored login lacks are declined, so NeedsLogin does not ask for them
				// again right away.
				var lost = wanted.Where(s => !HasScopes(tokens?.Scope, s)).ToArray();
				log.LogInformation("discord: {Msg} Going on without {Scopes}.", ex.Message, string.Join(' ', lost));
				_declined.UnionWith(lost);
			}
		if (user is null && tokens is not null)
		{
			// A token expiring within 5 minutes is refreshed first; a refused refresh gives null
			// and falls through to a new login.
			if (tokens.Expires < DateTimeOffset.UtcNow.AddMinutes(5).ToUnixTimeSeconds())
			{
				tokens = await Exchange(cfg, new() { ["grant_type"] = "refresh_token", ["refresh_token"] = tokens.Refresh }, ct, tokens.Scope);
				if (tokens is not null) SaveTokens(tokens);
			}
			if (tokens is not null)
				try { user = await Auth(tokens, ct); }
				catch (Exception ex) { log.LogInformation("discord: saved login no longer works ({Msg})", ex.Message); }
		}
		// WantedScopes is asked again, so scopes declined above are left out of this prompt; a
		// refusal here propagates.
		user ??= await Login(cfg, WantedScopes(cfg), ct);
		// Scopes asked for but not granted are declined, so a partial grant does not make
		// NeedsLogin reconnect forever.
		_declined.UnionWith(wanted.Except(_granted));
		return user;
	}

	/// <summary>
	/// AUTHORIZE gives a code, Exchange trades it for tokens, Auth uses them. Cancellation and
	/// IOException pass unchanged, so the retry loop treats them as a lost connection rather than a
	/// refusal.
	/// </summary>
	private async Task<string> Login(DiscordConfig cfg, string[] extras, CancellationToken ct)
	{
		JsonNode? got;
		try
		{
			// Same 2-minute ceiling Discord's prompt has.
			got = await Request("AUTHORIZE", AuthorizeArgs(cfg.ClientId, extras), null, ct, TimeSpan.FromMinutes(2));
		}
		catch (TimeoutException)
		{
			// Nobody answered Discord's prompt in time: that is a no, asked again only after a settings change.
			throw new LoginRefusedException("ZenreNo was not approved in Discord in time. ZenreNo will not ask again until you change the Discord settings (or turn Discord off and save, wait a few seconds, then turn it on and save again).", prompt: true);
		}
		catch (Exception ex) when (ex is not OperationCanceledException and not IOException)
		{
			// A refused or failed login is an answer too, so the retry loop waits for a
			// settings change instead of asking Discord all over again.
			throw new LoginRefusedException(Refusal(ex.Message) + " ZenreNo will not ask again until you change the Discord settings (or turn Discord off and save, wait a few seconds, then turn it on and save again).", prompt: true);
		}
		// A null reply means the connection ended while waiting.
		var code = got?["code"]?.GetValue<string>() ?? throw new IOException("Discord closed the connection");
		Tokens? t;
		try { t = await Exchange(cfg, new() { ["grant_type"] = "authorization_code", ["code"] = code, ["redirect_uri"] = Redirect }, ct); }
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested)
		{
			// The token service failing is refused the same way, so the prompt is not shown again on every retry.
			throw new LoginRefusedException("ZenreNo could not finish the Discord login (" + ex.Message + "). ZenreNo will not ask again until you change the Discord settings (or turn Discord off and save, wait a few seconds, then turn it on and save again).");
		}
		t = t ?? throw new LoginRefusedException("Discord refused the client secret or the redirect (add http://127.0.0.1 under OAuth2 › Redirects). ZenreNo will not ask again until you change the Discord settings (or turn Discord off and save, wait a few seconds, then turn it on and save again).");
		try { return await Auth(t, ct, isNew: true); }
		catch (Exception ex) when (ex is not OperationCanceledException and not IOException)
		// A refused AUTHENTICATE must not be exchanged again by the retry loop either.
		{ throw new LoginRefusedException("Discord refused the new login (" + ex.Message + "). ZenreNo will not ask again until you change the Discord settings (or turn Discord off and save, wait a few seconds, then turn it on and save again)."); }
	}
	// Always a JSON array, even with nothing on top of the scopes ZenreNo needs: Discord
	// rejects an AUTHORIZE whose scopes field is missing.
	internal static JsonObject AuthorizeArgs(string clientId, params string[] extras)
		=> new() { ["client_id"] = clientId, ["response_type"] = "code", ["scopes"] = new JsonArray(Scopes.Concat(extras).Select(s => (JsonNode)s).ToArray()) };

	// Discord's refusal as a sentence; a missing redirect gets the fix spelled out.
	internal static string Refusal(string discordMessage)
		=> discordMessage.Contains("Missing \"redirect_uri\"", StringComparison.Ordinal)
			? $"Discord login was refused ({discordMessage}). Add {Redirect} under OAuth2 › Redirects in the Discord Developer Portal and click Save Changes."
			: $"Discord login was refused ({discordMessage}).";

	// Whether a scope string names every wanted permission; a null string (a token
	// stored without a scope) passes nothing.
	internal static bool HasScopes(string? scopes, params string[] wanted)
		=> !wanted.Except(scopes?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>()).Any();

	/// <summary>
	/// Sets _meId and _granted from Discord's answer; saves the tokens when Discord granted less
	/// than stored, or when they are new.
	/// </summary>
	private async Task<string> Auth(Tokens tokens, CancellationToken ct, bool isNew = false)
	{
		var got = await Request("AUTHENTICATE", new JsonObject { ["access_token"] = tokens.Access }, null, ct);
		_meId = JsonStr(got?["user"]?["id"]);
		// Whatever Discord says it granted; falls back to the stored scope.
		_granted = got?["scopes"] is JsonArray arr ? arr.Select(JsonStr).OfType<string>().ToArray() : tokens.Scope?.Split(' ') ?? [];
		// A stored scope that Discord no longer grants is replaced by what it granted.
		if (got?["scopes"] is JsonArray && (tokens.Scope?.Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? []).Except(_granted).Any())
			SaveTokens(tokens with { Scope = string.Join(' ', _granted) });
		else if (isNew && got is not null) SaveTokens(tokens);
		// The name shown for the user, falling back to "Discord".
		return got?["user"]?["global_name"]?.GetValue<string>() ?? got?["user"]?["username"]?.GetValue<string>() ?? "Discord";
	}

	// discord-token.json beside the config file.
	internal string TokenPath
	{
		get
		{
			var configPath = Path.GetFullPath(config.Path);
			var beside = Path.Combine(Path.GetDirectoryName(configPath) ?? AppPaths.ConfigDir, "discord-token.json");
			// Never the config file itself.
			return string.Equals(beside, configPath, StringComparison.OrdinalIgnoreCase) ? configPath + ".discord-token.json" : beside;
		}
	}

	/// <summary>
	/// Any read or parse failure gives null, as does a token stored for another client ID.
	/// </summary>
	private Tokens? LoadTokens(string clientId)
	{
		try
		{
			var t = JsonSerializer.Deserialize<Tokens>(File.ReadAllText(TokenPath));
			return t is not null && t.ClientId == clientId ? t : null;
		}
		catch { return null; }
	}

	/// <summary>
	/// Adds the client credentials to the form. Expiry is now plus expires_in, 3600 seconds when
	/// missing; no access token gives null.
	/// </summary>
	private async Task<Tokens?> Exchange(DiscordConfig cfg, Dictionary<string, string> form, CancellationToken ct, string? scope = null)
	{
		form["client_id"] = cfg.ClientId;
		form["client_secret"] = cfg.ClientSecret;
		using var http = TokenHttp();
		using var res = await http.PostAsync("https://discord.com/api/oauth2/token", new FormUrlEncodedContent(form), ct);
		// 400/401 mean the answer is no (revoked refresh, bad secret); anything else
		// is a failure and the caller keeps what it has.
		if (res.StatusCode is System.Net.HttpStatusCode.BadRequest or System.Net.HttpStatusCode.Unauthorized) return null;
		if (!res.IsSuccessStatusCode) throw new HttpRequestException($"Discord's token service answered HTTP {(int)res.StatusCode}");
		var body = await res.Content.ReadAsStringAsync(ct);
		var json = JsonNode.Parse(body);
		var t = new Tokens(cfg.ClientId, json?["access_token"]?.GetValue<string>() ?? "",
			json?["refresh_token"]?.GetValue<string>() ?? "",
			DateTimeOffset.UtcNow.ToUnixTimeSeconds() + (json?["expires_in"]?.GetValue<long>() ?? 3600),
			// A refresh answer may carry no scope; keep the granted permissions.
			JsonStr(json?["scope"]) ?? scope);
		return t.Access == "" ? null : t;
	}

	/// <summary>
	/// A failed save is only logged; the login still works for this connection.
	/// </summary>
	private void SaveTokens(Tokens t)
	{
		try
		{
			var path = TokenPath;
			Directory.CreateDirectory(Path.GetDirectoryName(path)!);
			// Private: contains a refresh token good for the Discord account.
			AppPaths.WriteAllTextPrivate(path, JsonSerializer.Serialize(t));
		}
		catch (Exception ex) { log.LogDebug(ex, "discord: could not save the login"); }
	}

	// Avatars and server icons from Discord's CDN: only those of people and servers
	// already known, with ids of digits and hashes of letters, digits and '_', so a
	// request can never leave its own path segment. Served as PNG.
	private static readonly HttpClient ImageHttp = new() { Timeout = TimeSpan.FromSeconds(10) };

	/// <summary>
	/// Takes the icon hash from an icon URL; a URL that does not match leaves the guild without an
	/// icon.
	/// </summary>
	[GeneratedRegex(@"/icons/\d+/([A-Za-z0-9_]{1,64})\.")]
	private static partial Regex IconUrl();

	// Discord's builds.
	internal static readonly (string, string)[] DiscordBuilds =
	[
		("Discord", "Discord"),
		("DiscordPTB", "DiscordPTB"),
		("DiscordCanary", "DiscordCanary"),
	];
	// How long a GET_CHANNEL of one room is given.
	private static readonly TimeSpan RoomWait = TimeSpan.FromSeconds(2);
	/// <summary>
	/// Only images of guilds and people in the current snapshot or in the chat cache are served.
	/// </summary>
	internal bool IsKnownImage(string kind, string id, string hash)
	{
		var snap = _snap;
		return kind switch
		{
			"guild" => snap.Channels.Any(c => c.GuildId == id && c.GuildIcon == hash),
			"user" => snap.Members.Any(m => m.Id == id && m.Avatar == hash)
				|| snap.Channels.Any(c => c.People?.Any(m => m.Id == id && m.Avatar == hash) == true)
				|| IsChatAuthor(id, hash),
			_ => false,
		};
	}

	/// <summary>
	/// Checks the kind, id and hash shapes, then that the image is known, then the cache; a
	/// download must succeed, be 1 to 524,288 bytes and have a MIME type PhotoFrame.MimeOf
	/// recognizes. Any check failing gives null.
	/// </summary>
	public async Task<(byte[] Bytes, string Mime)?> ImageAsync(string kind, string id, string hash, CancellationToken ct)
	{
		if (!config.Get().Discord.Enabled) return null;
		if (kind is not ("guild" or "user") || id.Length is 0 or > 24 || !id.All(char.IsAsciiDigit)
			|| hash.Length is 0 or > 64 || !hash.All(c => char.IsAsciiLetterOrDigit(c) || c == '_')) return null;
		if (!IsKnownImage(kind, id, hash)) return null;
		// The hash doubles as the cache key: Discord never reuses one for a different image.
		var key = $"{kind}/{id}/{hash}";
		if (_images.TryGetValue(key, out var cached)) return cached;
		try
		{
			using var res = await ImageHttp.GetAsync($"https://cdn.discordapp.com/{(kind == "guild" ? "icons" : "avatars")}/{id}/{hash}.png?size=64", ct);
			if (!res.IsSuccessStatusCode) return null;
			var bytes = await res.Content.ReadAsByteArrayAsync(ct);
			if (bytes.Length is 0 or > 524_288 || PhotoFrame.MimeOf(bytes) is not { } mime) return null;
			lock (_imageLock)
			{
				// Another request may have stored the same image while this one downloaded.
				if (_images.TryGetValue(key, out var stored)) return stored;
				// Example: with 8,300,000 bytes cached, a 100,000-byte image would pass 8,388,608,
				// so the cache is emptied and holds just the new image.
				if (_imageBytes + bytes.Length > ImageCacheLimit)
				{
					_images.Clear();
					_imageBytes = 0;
				}
				_images[key] = (bytes, mime);
				_imageBytes += bytes.Length;
				return (bytes, mime);
			}
		}
		catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException) { return null; }
	}

	// GET_GUILDS, then GET_CHANNELS per server: its voice and stage channels, and the
	// text channels the chat can read. False when a listing failed.
	private async Task<bool> RefreshVoiceChannels(CancellationToken ct)
	{
		var complete = true;
		try
		{
			var guilds = await Request("GET_GUILDS", null, null, ct);
			var list = guilds?["guilds"]?.AsArray() ?? new JsonArray();
			var seen = new HashSet<string>();
			log.LogDebug("discord: {N} servers reported", list.Count);
			foreach (var g in list.Take(60))
			{
				var gid = g?["id"]?.GetValue<string>(); var gname = g?["name"]?.GetValue<string>();
				// Channels carry no server icon, so the server's own is asked once.
				if (gid is not null)
				{
					seen.Add(gid);
					try
					{
					if (!_guildIcons.ContainsKey(gid))
					{
						var info = await Request("GET_GUILD", new JsonObject { ["guild_id"] = gid }, null, ct);
						var url = info?["icon_url"]?.GetValue<string>();
						_guildIcons[gid] = url is null || IconUrl().Match(url) is not { Success: true } m ? null : m.Groups[1].Value;
					}
					var icon = _guildIcons[gid];
					var got = await Request("GET_CHANNELS", new JsonObject { ["guild_id"] = gid }, null, ct);
					var chans = got?["channels"]?.AsArray() ?? new JsonArray();
					// Channel types 2 and 13; a channel without a name is shown by its id.
					_guildChannels[gid] = chans.Where(c => c?["type"]?.GetValue<int>() is 2 or 13 && c["id"] is not null)
						.Select(c => new DiscordChannel(c!["id"]!.GetValue<string>(), c["name"]?.GetValue<string>() ?? c["id"]!.GetValue<string>(), gname, gid, icon)).ToList(); // voice and stage channels
					KeepTextChannels(gid, chans.Where(c => c?["type"]?.GetValue<int>() is 0 or 5 && c["id"] is not null).Select(c => new DiscordChannel(c!["id"]!.GetValue<string>(), c["name"]?.GetValue<string>() ?? c["id"]!.GetValue<string>(), gname, gid, icon))); // text and announcement channels — the ones the chat can read
					}
					catch (Exception ex) when (ex is not OperationCanceledException)
					{ complete = false; log.LogDebug("discord: channels of {Guild} failed: {Msg}", gname, ex.Message); }
				}
			}
			if (seen.Count == 0) complete = false; // nothing answered: try again in ten seconds, not in sixty
		}
		catch (Exception ex) when (ex is not OperationCanceledException)
		{ complete = false; log.LogDebug("discord: listing servers failed: {Msg}", ex.Message); }
		return complete;
	}

	/// <summary>
	/// Only JSON strings give a value; a number or object gives null.
	/// </summary>
	private static string? JsonStr(JsonNode? node) => node is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
	// Every member of a room from GET_CHANNEL's voice_states.
	internal static List<DiscordMember> MembersOf(JsonNode? voiceStates)
		=> voiceStates is JsonArray arr ? arr.Select(v => new DiscordMember(
			JsonStr(v?["user"]?["id"]) ?? "",
			JsonStr(v?["nick"]) ?? JsonStr(v?["user"]?["global_name"]) ?? JsonStr(v?["user"]?["username"]) ?? "?",
			v?["voice_state"]?["mute"]?.GetValueKind() is System.Text.Json.JsonValueKind.True || v?["voice_state"]?["self_mute"]?.GetValueKind() is System.Text.Json.JsonValueKind.True,
			v?["voice_state"]?["deaf"]?.GetValueKind() is System.Text.Json.JsonValueKind.True || v?["voice_state"]?["self_deaf"]?.GetValueKind() is System.Text.Json.JsonValueKind.True,
			JsonStr(v?["user"]?["avatar"]))).ToList() : new();

	// The people in each wanted room, keyed by channel id; rooms nobody is in are left
	// out. A room that stopped being wanted is skipped, and a timeout ends the round.
	internal async Task<Dictionary<string, IReadOnlyList<DiscordMember>>> ReadRooms(IReadOnlyList<DiscordChannel> wanted, CancellationToken ct, TimeSpan? wait = null, Func<string, bool>? stillWanted = null)
	{
		var rooms = new Dictionary<string, IReadOnlyList<DiscordMember>>();
		foreach (var c in wanted)
		{
			if (ct.IsCancellationRequested) break;
			if (stillWanted?.Invoke(c.Id) == false) continue;
			try
			{
				var got = await Request("GET_CHANNEL", new JsonObject { ["channel_id"] = c.Id }, null, ct, wait ?? RoomWait);
				var people = MembersOf(got?["voice_states"]);
				if (people.Count > 0) rooms[c.Id] = people;
			}
			catch (TimeoutException) { break; }
			catch (Exception ex) when (ex is not OperationCanceledException)
			{ log.LogDebug("discord: people in {Channel}: {Msg}", c.Id, ex.Message); }
		}
		return rooms;
	}

	/// <summary>
	/// Only guilds and channels in the current snapshot are known.
	/// </summary>
	public bool Knows(string kind, string id)
	{
		var snap = _snap;
		return kind switch
		{
			"guild" => snap.Channels.Any(c => c.GuildId == id),
			"channel" => snap.Channels.Any(c => c.Id == id),
			_ => false,
		};
	}

	/// <summary>
	/// The only reader of the stream. Pings get a pong, pongs are ignored, dispatched events are
	/// routed by name, and any other frame with a known nonce completes its waiter.
	/// </summary>
	internal async Task ReadLoop(Stream io, CancellationToken ct)
	{
		lock (_lock) _closed = false;
		try
		{
			while (!ct.IsCancellationRequested)
			{
				var frame = await ReadFrame(io, ct);
				if (frame is null) break;
				var (op, msg) = frame.Value;
				if (op == 3)
				{
					// A ping is answered with a pong carrying the same body.
					await _send.WaitAsync(ct);
					try { await WriteFrame(io, 4, msg as JsonObject ?? new JsonObject(), ct); }
					finally { _send.Release(); }
					continue;
				}
				if (op == 4 || msg is not JsonObject e) continue;
				var evt = JsonStr(e["evt"]);
				var dispatch = JsonStr(e["cmd"]) == "DISPATCH";
				// Speaking events count only when dispatched; they skip the nonce matching below.
				if (dispatch && evt is "SPEAKING_START" or "SPEAKING_STOP")
				{
					ApplySpeaking(evt, e["data"]);
					continue;
				}
				if (evt == "SCREENSHARE_STATE_UPDATE" && dispatch) OnShareState(e["data"]);
				else if (evt == "MESSAGE_CREATE" && dispatch) OnChatMessage(e["data"]);
				else if (evt == "NOTIFICATION_CREATE")
				{
					// Newest first, at most 20 kept, and only while notifications are wanted.
					if (NotesNow() && e["data"] is JsonObject note)
					{
						var title = JsonStr(note["title"]) ?? "";
						var body = JsonStr(note["body"]) ?? JsonStr((note["message"] as JsonObject)?["content"]) ?? "";
						lock (_lock)
						{
							_notes.Insert(0, new DiscordNotification(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), title, body));
							if (_notes.Count > 20) _notes.RemoveAt(20);
						}
					}
				}
				else if (JsonStr(e["nonce"]) is { } nonce && _pending.TryRemove(nonce, out var waiter))
				{
					// An ERROR reply fails the waiter with Discord's message.
					if (evt == "ERROR") waiter.TrySetException(new Exception(JsonStr((e["data"] as JsonObject)?["message"]) ?? "Discord refused the request"));
					else waiter.TrySetResult(e["data"]?.DeepClone());
				}
			}
		}
		finally
		{
			// Runs however the reader stops, so an early end clears state and releases waiters
			// before RunConnection notices.
			_notesWanted = false;
			ClearShare();
			ClearChat();
			lock (_lock)
			{
				_closed = true;
				_notes.Clear();
				if (_snap.Connected) _snap = Empty(config.Get().Discord.Enabled ? "Discord is not running" : null);
			}
			foreach (var p in _pending.Values) p.TrySetResult(null);
		}
	}

	// One command and its reply, matched by nonce. stillValid is checked once the
	// connection is free, right before the command is sent.
	private async Task<JsonNode?> Request(string cmd, JsonObject? args, string? evt, CancellationToken ct, TimeSpan? wait = null, Func<bool>? stillValid = null)
	{
		var io = _io ?? throw new Exception("Discord is not connected");
		var id = Guid.NewGuid().ToString("N");
		var tcs = new TaskCompletionSource<JsonNode?>(TaskCreationOptions.RunContinuationsAsynchronously);
		_pending[id] = tcs;
		var msg = new JsonObject { ["cmd"] = cmd, ["nonce"] = id, ["args"] = args ?? new JsonObject() };
		if (evt is not null) msg["evt"] = evt;
		using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
		timeout.CancelAfter(wait ?? TimeSpan.FromSeconds(5));
		await using var registration = timeout.Token.Register(() =>
		{
			if (_pending.TryRemove(id, out var waiting)) waiting.TrySetException(new TimeoutException("Discord did not answer"));
		});
		try
		{
			await _send.WaitAsync(timeout.Token);
			try
			{
				// Checked after waiting for the stream, so the decision rests on the state at send
				// time.
				if (stillValid?.Invoke() == false) throw new StaleRequestException();
				await WriteFrame(io, 1, msg, timeout.Token);
			}
			finally { _send.Release(); }
			// After the connection ends the waiter gets null instead of an exception.
			return await tcs.Task;
		}
		catch (OperationCanceledException) when (!ct.IsCancellationRequested)
		{
			throw new TimeoutException("Discord did not answer");
		}
		finally { _pending.TryRemove(id, out _); }
	}

	// A poll's voice state only counts when no mute/deafen/input mode change was applied since it was read.
	internal void PublishPoll(int rev, bool muted, bool deafened, DiscordSnapshot snapshot)
	{
		lock (_lock)
		{
			if (_closed) return;
			_snap = rev == _voiceRev
				? snapshot with { Muted = muted, Deafened = deafened }
				: snapshot with { Muted = _snap.Muted, Deafened = _snap.Deafened, InputMode = _snap.InputMode, PttKey = _snap.PttKey };
		}
	}

	/// <summary>
	/// Other mode types give null; PttKey is true when a shortcut is set.
	/// </summary>
	internal static (string? Mode, bool PttKey) InputModeOf(JsonNode? vs)
	{
		if (vs?["mode"] is not JsonObject mode) return (null, false);
		var type = JsonStr(mode["type"]);
		return (type is "VOICE_ACTIVITY" or "PUSH_TO_TALK" ? type : null, mode["shortcut"] is JsonArray { Count: > 0 });
	}

	internal int VoiceRevision => Volatile.Read(ref _voiceRev);

	/// <summary>
	/// Control is checked before and after waiting for _act. Toggles flip the snapshot's value, and
	/// ApplyVoice applies Discord's reply at once instead of waiting for the next poll.
	/// </summary>
	public async Task<string?> ActAsync(string action, string? channel)
	{
		const string notAllowed = "controlling Discord is turned off in the widget's settings and in Settings › General › Discord";
		if (!ControlAllowed(config.Get(), action)) return notAllowed;
		await _act.WaitAsync();
		try
		{
			if (!ControlAllowed(config.Get(), action)) return notAllowed;
			var snap = _snap;
			if (!snap.Connected) return "Discord is not connected";
			switch (action)
			{
				case "mute":
					ApplyVoice(await Request("SET_VOICE_SETTINGS", new JsonObject { ["mute"] = !snap.Muted }, null, CancellationToken.None));
					break;
				case "deafen":
					ApplyVoice(await Request("SET_VOICE_SETTINGS", new JsonObject { ["deaf"] = !snap.Deafened }, null, CancellationToken.None));
					break;
				case "inputmode":
					if (snap.InputMode is null) return "Discord has not reported its input mode yet";
					ApplyVoice(await Request("SET_VOICE_SETTINGS",
						new JsonObject { ["mode"] = new JsonObject { ["type"] = snap.InputMode == "PUSH_TO_TALK" ? "VOICE_ACTIVITY" : "PUSH_TO_TALK" } },
						null, CancellationToken.None));
					break;
				case "leave":
					// A null channel id leaves the current voice channel.
					await Request("SELECT_VOICE_CHANNEL", new JsonObject { ["channel_id"] = null }, null, CancellationToken.None);
					break;
				case "join":
					// Only channels in the snapshot can be joined.
					if (string.IsNullOrEmpty(channel) || !snap.Channels.Any(c => c.Id == channel)) return "unknown action";
					await Request("SELECT_VOICE_CHANNEL", new JsonObject { ["channel_id"] = channel, ["force"] = true }, null, CancellationToken.None);
					break;
				default:
					return "unknown action";
			}
			log.LogInformation("discord: {Action} {Channel}", action, channel);
			return null;
		}
		catch (Exception ex) { return ex.Message; }
		finally { _act.Release(); }
	}

	/// <summary>
	/// Example: only a bar widget with control allows mute, deafen and leave, not join; a null
	/// action passes with it.
	/// </summary>
	public static bool ControlAllowed(AgentConfig cfg, string? action = null)
		=> cfg.Discord.AllowControl || WidgetControl(cfg) || (action is null || BarActions.Contains(action)) && BarControl(cfg);

	public static bool BarControl(AgentConfig cfg)
		=> cfg.Widgets(true).Any(w => w.Type == "discord-bar" && w.Bool("control") == true);

	public static bool WidgetControl(AgentConfig cfg)
		=> cfg.Widgets(true).Any(w => w.Type == "discord" && w.Bool("control") == true);

	/// <summary>
	/// Fields missing from the reply keep their old value; the revision bump makes a running poll
	/// keep these values.
	/// </summary>
	internal void ApplyVoice(JsonNode? vs)
	{
		if (vs is null) return;
		var (mode, pttKey) = InputModeOf(vs);
		lock (_lock)
		{
			var snap = _snap;
			_voiceRev++;
			_snap = snap with
			{
				Muted = vs["mute"]?.GetValue<bool>() ?? snap.Muted,
				Deafened = vs["deaf"]?.GetValue<bool>() ?? snap.Deafened,
				InputMode = mode ?? snap.InputMode,
				PttKey = mode is null ? snap.PttKey : pttKey,
			};
		}
	}

	private static string? IpcProcess(Stream io) => null;

	/// <summary>
	/// On Windows the named pipes discord-ipc-0 to 9 are tried, 500 ms each; elsewhere the Unix
	/// sockets from IpcSockets.
	/// </summary>
	private static async Task<Stream> OpenIpc(CancellationToken ct)
	{
		if (OperatingSystem.IsWindows())
		{
			for (var i = 0; i < 10; i++)
			{
				try
				{
					var pipe = new NamedPipeClientStream(".", $"discord-ipc-{i}", PipeDirection.InOut, PipeOptions.Asynchronous);
					await pipe.ConnectAsync(500, ct);
					return pipe;
				}
				catch (Exception ex) when (ex is TimeoutException or IOException) { }
			}
			throw new IOException("Discord is not running");
		}
		return await ConnectIpc(IpcSockets(Environment.GetEnvironmentVariable), ct);
	}

	// The first socket that answers. Outside a per-user runtime directory only a socket
	// owned by this user is trusted.
	internal static async Task<Stream> ConnectIpc(IEnumerable<(string Path, bool Private)> paths, CancellationToken ct, Func<string, CancellationToken, Task<long?>>? ownerOf = null)
	{
		ownerOf ??= SocketOwner;
		foreach (var (path, isPrivate) in paths)
		{
			if (!File.Exists(path)) continue;
			if (!isPrivate && await ownerOf(path, ct) != MyUid) continue;
			var sock = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.IP);
			try
			{
				await sock.ConnectAsync(new UnixDomainSocketEndPoint(path), ct);
				return new NetworkStream(sock, ownsSocket: true);
			}
			catch (Exception ex)
			{
				sock.Dispose();
				if (ex is not (IOException or SocketException)) throw;
			}
		}
		throw new IOException("Discord is not running");
	}

	/// <summary>
	/// With XDG_RUNTIME_DIR set, candidates under it and its app subdirectories are private;
	/// otherwise TMPDIR or /tmp is used and the owner is checked.
	/// </summary>
	internal static IEnumerable<(string Path, bool Private)> IpcSockets(Func<string, string?> env)
	{
		var runtime = env("XDG_RUNTIME_DIR");
		if (!string.IsNullOrEmpty(runtime))
		{
			// Native, Flatpak and Snap installs.
			string[] dirs = ["", "app/com.discordapp.Discord", "app/com.discordapp.DiscordCanary", "app/com.discordapp.DiscordPTB", "app/dev.vencord.Vesktop", "snap.discord", "snap.discord-canary", "snap.discord-ptb"];
			foreach (var dir in dirs)
				foreach (var path in SocketsIn(dir.Length == 0 ? runtime : Path.Combine(runtime, dir)))
					yield return (path, true);
		}
		else
		{
			var tmp = env("TMPDIR");
			foreach (var path in SocketsIn(string.IsNullOrEmpty(tmp) ? "/tmp" : tmp))
				yield return (path, false);
		}
	}

	/// <summary>
	/// discord-ipc-0 to discord-ipc-9 in the given directory.
	/// </summary>
	internal static IEnumerable<string> SocketsIn(string dir)
		=> Enumerable.Range(0, 10).Select(i => Path.Combine(dir, $"discord-ipc-{i}"));

	/// <summary>
	/// Uses stat -f %u on macOS and stat -c %u elsewhere; no stat, a failure or unreadable output
	/// gives null, which never equals MyUid.
	/// </summary>
	private static async Task<long?> SocketOwner(string path, CancellationToken ct)
	{
		var stat = Sh.Which("stat");
		if (stat is null) return null;
		var psi = new ProcessStartInfo(stat);
		foreach (var arg in OperatingSystem.IsMacOS() ? new[] { "-f", "%u", path } : new[] { "-c", "%u", path })
			psi.ArgumentList.Add(arg);
		var result = await ToolProcess.RunAsync(psi, TimeSpan.FromSeconds(2), ct);
		return result.ExitCode != 0 || !uint.TryParse(result.Output?.Trim(), out var uid) ? null : (long)uid;
	}

	// A frame: opcode and length as little-endian int32, then the JSON body.
	private static async Task WriteFrame(Stream io, int op, JsonObject body, CancellationToken ct)
	{
		var json = Encoding.UTF8.GetBytes(body.ToJsonString());
		var frame = new byte[8 + json.Length];
		BitConverter.TryWriteBytes(frame.AsSpan(0, 4), op);
		BitConverter.TryWriteBytes(frame.AsSpan(4, 4), json.Length);
		json.CopyTo(frame, 8);
		await io.WriteAsync(frame, ct);
		await io.FlushAsync(ct);
	}

	// Null at the end of the stream or on a close frame.
	private static async Task<(int Op, JsonNode? Body)?> ReadFrame(Stream io, CancellationToken ct)
	{
		var head = new byte[8];
		if (!await ReadExact(io, head, ct)) return null;
		var op = BitConverter.ToInt32(head, 0);
		var length = BitConverter.ToInt32(head, 4);
		if (length is < 0 or > 1_048_576) throw new IOException("Discord sent something unexpected");
		var body = new byte[length];
		if (!await ReadExact(io, body, ct)) return null;
		if (op == 2) return null;
		return (op, body.Length == 0 ? null : JsonNode.Parse(body));
	}

	/// <summary>
	/// False when the stream ends before the buffer is full.
	/// </summary>
	private static async Task<bool> ReadExact(Stream io, byte[] buf, CancellationToken ct)
	{
		var got = 0;
		while (got < buf.Length)
		{
			var n = await io.ReadAsync(buf.AsMemory(got), ct);
			if (n == 0) return false;
			got += n;
		}
		return true;
	}

	// Discord's builds, the connected one first.
	internal static IEnumerable<(string, string)> BuildsFor(string? connected)
		=> DiscordBuilds.OrderBy(b => string.Equals(b.Item1, connected, StringComparison.OrdinalIgnoreCase) ? 0 : 1);

	/// <summary>
	/// Listing apps and starting a share need a discord widget with control; ShareStateWanted also
	/// lets a bar widget see the state.
	/// </summary>
	internal static bool ShareWanted(AgentConfig cfg)
		=> cfg.Discord is { Enabled: true, ScreenShare: true } && WidgetControl(cfg);

	internal static bool ShareStateWanted(AgentConfig cfg)
		=> cfg.Discord is { Enabled: true, ScreenShare: true } && (WidgetControl(cfg) || BarControl(cfg));

	/// <summary>
	/// Both screen share scopes must be granted.
	/// </summary>
	private bool ShareGranted => !ShareScopes.Except(_granted).Any();

	private bool ShareOn => !_shareRefused && ShareGranted && config.Get().Discord is { Enabled: true, ScreenShare: true };

	private void ClearShare()
	{
		lock (_lock)
		{
			_sharing = null;
			_shareName = _sharePicked = null;
			_sharePid = null;
			_shareApps = new();
			_shareAppsAt = 0;
		}
	}

	/// <summary>
	/// Changes the subscription only when ShareOn differs from it. A timeout while subscribing
	/// resets the flag so the next poll tries again; another refusal parks screen share until
	/// reconnect. Errors while unsubscribing are ignored.
	/// </summary>
	internal async Task FollowShare(CancellationToken ct)
	{
		var on = ShareOn;
		if (on == _shareSubscribed) return;
		try
		{
			_shareSubscribed = on;
			if (!on) ClearShare();
			await Request(on ? "SUBSCRIBE" : "UNSUBSCRIBE", new JsonObject(), "SCREENSHARE_STATE_UPDATE", ct);
		}
		catch (TimeoutException) when (on) { _shareSubscribed = false; }
		catch (Exception ex) when (ex is not OperationCanceledException and not IOException)
		{
			if (!on) return;
			log.LogInformation("discord: the screen share state can't be followed ({Msg}); screen share stays off until Discord reconnects", ex.Message);
			_shareRefused = true;
			_shareSubscribed = false;
			ClearShare();
		}
	}

	/// <summary>
	/// A different pid forgets the name picked from the list; when Discord names no app, the name
	/// is taken from the offered list for the pid.
	/// </summary>
	internal void OnShareState(JsonNode? data)
	{
		if (!ShareOn || data is not JsonObject o || o["active"] is not JsonValue v || !v.TryGetValue<bool>(out var active)) return;
		lock (_lock)
		{
			_sharing = active;
			_shareName = active ? JsonStr((o["application"] as JsonObject)?["name"]) : null;
			var pid = active ? Pid(o["pid"]) : null;
			if (pid != _sharePid) _sharePicked = null;
			_sharePid = pid;
			if (active && _shareName is null)
				_sharePicked = _shareApps.FirstOrDefault(a => a.Pid == _sharePid)?.Name ?? _sharePicked;
		}
	}

	/// <summary>
	/// Accepts the pid as a number or as a string of digits.
	/// </summary>
	private static int? Pid(JsonNode? n)
	{
		if (n is not JsonValue v) return null;
		if (v.TryGetValue<int>(out var pid)) return pid;
		return v.TryGetValue<string>(out var s) && int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out pid) ? pid : null;
	}

	internal bool? Sharing
	{
		get { lock (_lock) return _sharing; }
	}

	// The applications that can be offered for sharing, by name. This process, session
	// zero processes, shell parts and windows without a title are skipped.
	internal static List<DiscordShareApp> RunningApps(int max = ShareAppsMax)
	{
		if (!OperatingSystem.IsWindows()) return new();
		var own = Environment.ProcessId;
		var all = new List<DiscordShareApp>();
		foreach (var proc in Process.GetProcesses())
		{
			using (proc)
				try
				{
					if (proc.Id == own || proc.SessionId == 0 || ShareSkip.Contains(proc.ProcessName)
						|| proc.MainWindowHandle == 0 || string.IsNullOrWhiteSpace(proc.MainWindowTitle)) continue;
					string? description = null;
					try { description = proc.MainModule?.FileVersionInfo.FileDescription; } catch { }
					// FileDescription first: it is the application's own name.
					all.Add(new DiscordShareApp(proc.Id,
						string.IsNullOrWhiteSpace(description) ? proc.ProcessName : description.Trim()));
				}
				// A process can vanish between GetProcesses() and reading it; one
				// failure must not lose the rest.
				catch { }
		}
		return all.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(a => a.Pid).Take(max).ToList();
	}

	/// <summary>
	/// Zero means never listed.
	/// </summary>
	private bool ShareAppsOld() => _shareAppsAt == 0 || Environment.TickCount64 - _shareAppsAt > ShareAppsCacheMs;

	// Whether pid is in the offered list, checked against a fresh list when the cached one is old.
	private bool ShareListed(int? pid)
	{
		string? name;
		bool old;
		lock (_lock)
		{
			name = _shareApps.FirstOrDefault(a => a.Pid == pid)?.Name;
			old = ShareAppsOld();
		}
		if (name is null || !old) return name is not null;
		var apps = ListApps();
		lock (_lock)
		{
			if (!ShareOn || !ShareWanted(config.Get())) return false;
			_shareApps = apps;
			_shareAppsAt = Environment.TickCount64;
			return apps.Any(a => a.Pid == pid && a.Name == name);
		}
	}

	/// <summary>
	/// The app list is built outside the lock, then config and connection are checked again before
	/// the result is stored.
	/// </summary>
	public object Share(bool apps)
	{
		if (!ShareStateWanted(config.Get())) return new { enabled = false };
		apps = apps && ShareWanted(config.Get());
		var snap = _snap;
		if (!snap.Connected || !ShareOn) return new { enabled = true, ready = false, refused = _shareRefused, error = snap.Error };
		bool old;
		lock (_lock) old = ShareAppsOld();
		var listed = apps && old ? ListApps() : null;
		lock (_lock)
		{
			if (!ShareStateWanted(config.Get())) return new { enabled = false };
			if (apps && !ShareWanted(config.Get()))
			{
				apps = false;
				listed = null;
			}
			if (!ShareOn || !_snap.Connected) return new { enabled = true, ready = false, refused = _shareRefused, error = _snap.Error };
			if (listed is not null)
			{
				_shareApps = listed;
				_shareAppsAt = Environment.TickCount64;
			}
			if (_sharing == true && _shareName is null)
				_sharePicked = _shareApps.FirstOrDefault(a => a.Pid == _sharePid)?.Name ?? _sharePicked;
			return new
			{
				enabled = true,
				ready = true,
				inCall = snap.ChannelId is not null,
				active = _sharing,
				name = apps ? _shareName ?? _sharePicked : null,
				apps = apps ? _shareApps.ToList() : null,
			};
		}
	}

	/// <summary>
	/// Stop is also allowed with only bar control. Blocked is checked again after listing and once
	/// more right before sending; a second concurrent call is answered "busy".
	/// </summary>
	public async Task<DiscordShareError?> ShareActAsync(string action, int? pid)
	{
		DiscordShareError? Blocked()
		{
			var cfg = config.Get();
			if (!WidgetControl(cfg) && (action != "stop" || !BarControl(cfg)))
				return new DiscordShareError("control", "controlling Discord is turned off in the widget's settings");
			if (!cfg.Discord.ScreenShare) return new DiscordShareError("off", "screen share is turned off");
			if (!ShareOn) return new DiscordShareError("notAllowed", "Discord has not allowed ZenreNo to share the screen");
			return null;
		}

		if (Blocked() is { } blocked) return blocked;
		if (!await _shareAct.WaitAsync(0)) return new DiscordShareError("busy", "another screen share action is running");
		try
		{
			var listed = action == "app" && ShareListed(pid);
			if (Blocked() is { } refused) return refused;
			var snap = _snap;
			if (!snap.Connected) return new DiscordShareError("failed", "Discord is not connected");
			if (action is not ("stop" or "pick" or "app")) return new DiscordShareError("failed", "unknown action");
			if (Sharing is not { } sharing) return new DiscordShareError("unknown", "Discord has not said yet whether you are sharing");
			if (action == "stop")
			{
				if (!sharing) return null;
				// Waits ShareStopSettle, or ShareStopWait when set, then re-reads the state; if
				// the share already ended, nothing is sent.
				await (ShareStopWait?.Invoke() ?? Task.Delay(ShareStopSettle));
				if (Sharing != true) return null;
			}
			else
			{
				if (snap.ChannelId is null) return new DiscordShareError("noCall", "join a voice channel first");
				if (sharing) return new DiscordShareError("sharing", "you are already sharing");
				if (action == "app" && !listed) return new DiscordShareError("gone", "this app is not in the list");
			}
			try
			{
				// TOGGLE_SCREENSHARE only when nothing changed meanwhile, or it would toggle the wrong way.
				await Request("TOGGLE_SCREENSHARE", action == "app" ? new JsonObject { ["pid"] = pid } : new JsonObject(), null, CancellationToken.None,
					stillValid: () => Blocked() is null && Sharing == sharing);
			}
			catch (StaleRequestException)
			{
				// The state changed before sending: the answer follows the new state.
				if (Blocked() is { } late) return late;
				return Sharing switch
				{
					true => new DiscordShareError("sharing", "you are already sharing"),
					false when action == "stop" => null,
					_ => new DiscordShareError("unknown", "Discord has not said yet whether you are sharing"),
				};
			}
			catch (TimeoutException)
			{
				// The state is unknown after a timeout, so it is cleared and FollowShare
				// subscribes again on the next poll; the rethrow becomes a "failed" answer.
				lock (_lock)
				{
					_sharing = null;
					_shareName = _sharePicked = null;
					_sharePid = null;
				}
				_shareSubscribed = false;
				throw;
			}
			log.LogInformation("discord: share {Action}", action);
			if (action == "stop")
				lock (_lock)
					if (_sharing == true) _sharing = null;
			if (action != "app") return null;
			// Discord says nothing when it can't share an app directly: wait a little for the share to start.
			var until = Environment.TickCount64 + (long)ShareStartWait.TotalMilliseconds;
			while (Sharing == false && Environment.TickCount64 < until) await Task.Delay(100);
			return Sharing == true ? null : new DiscordShareError("notDirect", "Discord can't share this app directly: use \"Choose on PC\"");
		}
		catch (Exception ex) { return new DiscordShareError("failed", ex.Message); }
		finally { _shareAct.Release(); }
	}

	// The scopes asked for on top of the base ones: screen share and chat, when turned on.
	internal static string[] ExtraScopes(DiscordConfig cfg)
		=> (cfg.ScreenShare ? ShareScopes : Array.Empty<string>()).Concat(cfg.Chat ? new[] { ChatScope } : Array.Empty<string>()).ToArray();

	/// <summary>
	/// A disconnected snapshot carrying error, with empty member, channel and notification lists.
	/// </summary>
	private static DiscordSnapshot Empty(string? error) => new(false, error, null, false, false, null, null, null, Array.Empty<DiscordMember>(), Array.Empty<DiscordChannel>(), Array.Empty<DiscordNotification>(), null, false);

	// A login that must not be asked for again until the settings change. Prompt: Discord's approval prompt was shown.
	private sealed class LoginRefusedException(string message, bool prompt = false) : Exception(message)
	{
		public bool Prompt { get; } = prompt;
	}

	/// <summary>
	/// Expires is in Unix seconds; Scope is space-separated and may be null for a token stored
	/// without one.
	/// </summary>
	private sealed record Tokens(string ClientId, string Access, string Refresh, long Expires, string? Scope = null);

	/// <summary>
	/// Thrown by Request when stillValid fails just before sending; nothing is written then.
	/// </summary>
	private sealed class StaleRequestException() : Exception("the state changed before the request was sent");
}
