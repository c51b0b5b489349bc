using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ZenreNo.Agent;

/// <summary>
/// A row kept by normalizing has a trimmed Topic that passes ValidFilter and a trimmed Key that no
/// earlier kept row uses. Field is cut to 128 characters and Unit to 16.
/// </summary>
public sealed class MqttSubscription
{
    /// <summary>An MQTT filter, with + and #.</summary>
    public string Topic { get; set; }
    /// <summary>The push-store key the payload lands under.</summary>
    public string Key { get; set; }
    public string Field { get; set; }
    public string Unit { get; set; }
}

/// <summary>
/// One thing an MQTT panel may control, and how. The publish is never attacker-chosen: it comes from here.
///
/// <para><b>Button</b> sends <c>Payload</c> once. <b>Toggle</b> sends <c>Payload</c> or <c>PayloadOff</c>,
/// whichever the state in <c>StateKey</c> calls for. <b>Slider</b> sends <c>Payload</c> with <c>{value}</c>
/// in it, in <c>Range</c>.</para>
///
/// <para><c>AskFirst</c> defaults to true.</para>
/// </summary>
public sealed class MqttAction
{
    public const string Button = "button";
    public const string Toggle = "toggle";
    public const string Slider = "slider";
    public string Id { get; set; }
    public string Name { get; set; }
    public string Topic { get; set; }
    public string Payload { get; set; }
    public int Qos { get; set; }
    public bool Retain { get; set; }
    public string Kind { get; set; } = Button;
    public bool AskFirst { get; set; } = true;
    /// <remarks>Toggle only. Sent when the state is on.</remarks>
    public string PayloadOff { get; set; }
    /// <remarks>Toggle, slider. A key in this agent's push store.</remarks>
    public string StateKey { get; set; }
    /// <remarks>Slider only: where the target is <i>allowed</i> to go.</remarks>
    public ShortcutValue Range { get; set; }
}

public sealed class MqttConfig
{
    public bool Enabled { get; set; }
    public string Host { get; set; }
    public bool Tls { get; set; }
    public string CaFile { get; set; }
    public string PinnedFingerprint { get; set; }
    public string ClientId { get; set; }
    public string Username { get; set; }
    public string Password { get; set; }
    public int Port { get; set; } = 1883;
    /// <remarks>TCP or WebSocket.</remarks>
    public string Transport { get; set; } = Tcp;
    /// <remarks>For the WebSocket transport only: the path the broker serves MQTT on.</remarks>
    public string WebSocketPath { get; set; } = "/mqtt";
    public int KeepAliveSec { get; set; } = 60;
    public bool CleanSession { get; set; } = true;
    public string WillTopic { get; set; }
    public string WillPayload { get; set; }
    public int WillQos { get; set; }
    public bool WillRetain { get; set; }
    public List<MqttSubscription> Subscriptions { get; set; } = [];
    public List<MqttAction> Actions { get; set; } = [];
    /// <summary>
    /// Normalized turns any Transport other than "websocket" (in any case) into "tcp", so nothing
    /// else reaches the rest of the agent.
    /// </summary>
    public const string Tcp = "tcp";
    public const string WebSocket = "websocket";

    public const int MaxSubscriptions = 32;
    public const int MaxActions = 32;

    /// <remarks>The longest payload, password or CA file path kept.</remarks>
    public const int MaxMessage = 1024;

    [System.Text.Json.Serialization.JsonIgnore]
    public bool Configured => Enabled && Host is { Length: > 0 };

    /// <summary>
    /// Repairs the instance in place and returns it, or a new default for null. Bad values fall
    /// back to defaults or are dropped, never reported.
    /// </summary>
    internal static MqttConfig Normalized(MqttConfig c)
    {
        c ??= new MqttConfig();
        var host = c.Host?.Trim() ?? "";
        // 253 is the longest DNS name. A longer host is cut, not refused.
        c.Host = host.Length == 0 ? null : host.Length > 253 ? host[..253] : host;
        // An out-of-range port is reset, not clamped: 70000 becomes 1883, even when Tls is on.
        c.Port = c.Port is >= 1 and <= 65535 ? c.Port : 1883;
        c.Transport = string.Equals(c.Transport?.Trim(), WebSocket, StringComparison.OrdinalIgnoreCase) ? WebSocket : Tcp;
        var path = c.WebSocketPath?.Trim() ?? "";
        if (path.Length == 0) path = "/mqtt";
        // "mqtt" becomes "/mqtt". A path that still breaks the rules below is replaced whole, not
        // trimmed.
        if (!path.StartsWith('/')) path = "/" + path;
        c.WebSocketPath = path.Length <= 200 && !path.Any(ch => char.IsControl(ch) || ch is ' ' or '#' or '?' or '\\')
            ? path : "/mqtt";
        c.CaFile = Clean(c.CaFile, MaxMessage);
        c.PinnedFingerprint = CleanFingerprint(c.PinnedFingerprint);
        c.ClientId = Clean(c.ClientId, 128);
        c.Username = Clean(c.Username, 256);
        // Unlike the other fields, the password is neither trimmed nor stripped of control
        // characters, so its spaces count.
        c.Password = string.IsNullOrEmpty(c.Password) ? null :
            c.Password.Length > MaxMessage ? c.Password[..MaxMessage] : c.Password;
        // Zero or negative means the default. Anything else is clamped: 1 becomes 5, 3600 becomes
        // 600.
        c.KeepAliveSec = c.KeepAliveSec <= 0 ? 60 : Math.Clamp(c.KeepAliveSec, 5, 600);
        var will = Clean(c.WillTopic, 256);
        c.WillTopic = will is null || will.Any(ch => ch is '\0' or '#' or '+') ? null : will;
        // Depends on WillTopic being settled above. A dropped will topic also drops the payload
        // and, below, the retain flag.
        c.WillPayload = c.WillTopic is null || string.IsNullOrEmpty(c.WillPayload) ? null :
            c.WillPayload.Length > MaxMessage ? c.WillPayload[..MaxMessage] : c.WillPayload;
        c.WillQos = Math.Clamp(c.WillQos, 0, 2);
        if (c.WillTopic is null) c.WillRetain = false;
        c.Subscriptions = NormalizedSubscriptions(c.Subscriptions);
        c.Actions = NormalizedActions(c.Actions);
        return c;
    }

    /// <remarks>Whole-or-skip for one action, as for the subscriptions.</remarks>
    private static List<MqttAction> NormalizedActions(List<MqttAction> list)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<MqttAction>();
        foreach (var raw in list ?? [])
        {
            // Only kept rows count toward the cap, so invalid rows do not use up slots. Valid rows
            // past 32 are dropped silently.
            if (kept.Count >= MaxActions) break;
            var id = raw?.Id?.Trim();
            if (id is null || !PushStore.ValidKey(id)) continue;
            var topic = raw.Topic?.Trim();
            if (topic is null || !ValidTopic(topic)) continue;
            // Case-folded, so "Toggle" becomes "toggle". Unknown kinds fall to the default branch
            // and are skipped.
            var kind = (raw.Kind ?? MqttAction.Button).Trim().ToLowerInvariant();
            // An oversized payload skips the whole action instead of being cut, unlike the
            // password and the will payload. The raw lengths are checked before Message turns
            // empty into null.
            if (raw.Payload?.Length > MaxMessage || raw.PayloadOff?.Length > MaxMessage) continue;
            var payload = Message(raw.Payload) ?? "";
            var state = raw.StateKey?.Trim();
            // A blank state key counts as no state key, not as an invalid one.
            if (state is not null && state.Length == 0) state = null;
            if (state is not null && !PushStore.ValidKey(state)) continue;

            var a = new MqttAction
            {
                Id = id, Name = Clean(raw.Name, 64) ?? id, Kind = kind, Topic = topic,
                Payload = payload, Qos = Math.Clamp(raw.Qos, 0, 2), Retain = raw.Retain, AskFirst = raw.AskFirst,
            };
            switch (kind)
            {
                case MqttAction.Toggle:
                    // A toggle needs both messages non-empty and a state key to choose between
                    // them.
                    if (payload.Length == 0 || Message(raw.PayloadOff) is not { Length: > 0 } off || state is null) continue;
                    a.PayloadOff = off;
                    a.StateKey = state;
                    break;
                case MqttAction.Slider:
                    // A slider's state key is optional. Its range and the {value} placeholder are
                    // not.
                    if (raw.Range is null || !payload.Contains("{value}", StringComparison.Ordinal)) continue;
                    a.Range = ShortcutValues.Range(raw.Range);
                    a.StateKey = state;
                    break;
                case MqttAction.Button:
                    break;
                default:
                    continue;
            }
            // The id is claimed only after every check passes. An invalid row therefore never
            // blocks a later valid row with the same id, and the first valid one wins.
            if (seen.Add(id)) kept.Add(a);
        }
        return kept;
    }

    /// <remarks>A button may send an empty message. Empty is written as absent.</remarks>
    private static string Message(string text) => string.IsNullOrEmpty(text) ? null : text;

    /// <summary>A topic a device may publish to: no wildcards (those are a filter), no
    /// control characters, and no $-topic.</summary>
    internal static bool ValidTopic(string topic)
    {
        // Topics starting with $ are reserved for the broker in MQTT.
        if (topic.Length is 0 or > 256 || topic.StartsWith('$')) return false;
        return !topic.Any(ch => char.IsControl(ch) || ch is '#' or '+');
    }

    /// <remarks>Whole-or-skip per row: a bad filter, a bad key or a repeated key is dropped rather than reported.</remarks>
    private static List<MqttSubscription> NormalizedSubscriptions(List<MqttSubscription> list)
    {
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var kept = new List<MqttSubscription>();
        foreach (var raw in list ?? [])
        {
            if (kept.Count >= MaxSubscriptions) break;
            var topic = raw?.Topic?.Trim();
            var key = raw?.Key?.Trim();
            // seen.Add runs last in the chain, so only a row that is otherwise valid claims its
            // key.
            if (topic is null || !ValidFilter(topic) || key is null || !PushStore.ValidKey(key) || !seen.Add(key))
                continue;
            kept.Add(new MqttSubscription { Topic = topic, Key = key, Field = Clean(raw.Field, 128), Unit = Clean(raw.Unit, 16) });
        }
        return kept;
    }

    /// <summary>An MQTT filter: "#" alone and "+" alone are wildcards; a level may not mix them with
    /// other text; "#" only at the end. A shared subscription ($share/) is refused.</summary>
    internal static bool ValidFilter(string filter)
    {
        if (filter is { Length: 0 or > 256 } || filter.Any(char.IsControl)) return false;
        // Ordinal, so only the lowercase "$share/" prefix is refused.
        if (filter.StartsWith("$share/", StringComparison.Ordinal)) return false;
        var levels = filter.Split('/');
        for (var i = 0; i < levels.Length; i++)
        {
            var level = levels[i];
            // "a/#" passes. "#/a" and "a#" fail.
            if (level.Contains('#') && (level != "#" || i != levels.Length - 1)) return false;
            // "a/+/b" passes and "a+/b" fails. Empty levels, as in "a//b", are allowed.
            if (level.Contains('+') && level != "+") return false;
        }
        return true;
    }

    /// <summary>A broker host: a DNS name or an address, or null.</summary>
    internal static string CleanHost(string host)
    {
        var text = host?.Trim() ?? "";
        // "[::1]" becomes "::1" before the checks.
        if (text.StartsWith('[') && text.EndsWith(']')) text = text[1..^1];
        if (text.Length is 0 or > 253 || text.Any(ch => char.IsControl(ch) || ch is ' ' or '#' or '/' or '?' or '@' or '[' or '\\' or ']'))
            return null;
        // Any colon means the text must parse as an IP address. So "host:1883" is refused, not
        // split into a host and a port.
        if (text.Contains(':') ? !IPAddress.TryParse(text, out _) : Uri.CheckHostName(text) == UriHostNameType.Unknown)
            return null;
        return text;
    }

    /// <summary>A SHA-256 fingerprint as 64 lowercase hex digits, or null for anything that is not one.</summary>
    internal static string CleanFingerprint(string text)
    {
        var digits = new string((text ?? "")
            .Where(ch => ch is not (' ' or '-' or ':')).ToArray()).ToLowerInvariant();
        return digits.Length == 64 && digits.All(Uri.IsHexDigit) ? digits : null;
    }

    private static string Clean(string text, int max)
    {
        // Control characters are removed from anywhere in the text, not just the ends, before
        // trimming.
        var cleaned = new string((text ?? "").Where(ch => !char.IsControl(ch)).ToArray()).Trim();
        return cleaned.Length == 0 ? null : cleaned.Length > max ? cleaned[..max] : cleaned;
    }

    /// <remarks>The password is never sent out; what goes in its place says whether there is one.</remarks>
    internal static void Redact(JsonObject config)
    {
        if (config["mqtt"] is not JsonObject mqtt) return;
        // Only a non-empty string counts. Any other JSON value reports passwordSet false.
        var had = mqtt["password"] is JsonValue v && v.TryGetValue<string>(out var password) && password.Length > 0;
        mqtt.Remove("password");
        mqtt["passwordSet"] = (JsonNode)had;
    }

    /// <remarks>An absent password means keep the one already there, but only where the other
    /// fields still name the same broker. See <see cref="SameBroker"/>.</remarks>
    internal static bool KeepPassword(AgentConfig proposed, MqttConfig stored)
    {
        var mqtt = proposed?.Mqtt;
        // An explicit password always wins, and with no stored password there is nothing to keep.
        if (mqtt is null || mqtt.Password is not null || stored.Password is null || !SameBroker(mqtt, stored))
            return false;
        mqtt.Password = stored.Password;
        return true;
    }

    /// <summary>Whether two configurations send a credential to the same place: host, port, user,
    /// transport, WebSocket path and TLS, compared after normalizing.</summary>
    internal static bool SameBroker(MqttConfig a, MqttConfig b)
    {
        (string, int, string, string, string, bool) K(MqttConfig c)
        {
            // Compared the way the agent reads them, so the same broker written two ways still counts as
            // the same one.
            var n = Normalized(new MqttConfig
            {
                Host = c.Host, Port = c.Port, Username = c.Username,
                Transport = c.Transport, WebSocketPath = c.WebSocketPath, Tls = c.Tls,
            });
            // The copies are normalized, so the configurations passed in are left unchanged.
            return (n.Host, n.Port, n.Username, n.Transport, n.WebSocketPath, n.Tls);
        }
        // Tuple equality is ordinal, so "Broker" and "broker" count as different hosts and the
        // password is not carried over.
        return K(a) == K(b);
    }

    /// <summary>The configuration a connection test uses: the proposal normalized, with an absent password
    /// taken from the stored one where <see cref="SameBroker"/> holds, and enabled.</summary>
    internal static MqttConfig ForTest(MqttConfig sent, MqttConfig stored)
    {
        // Read before normalizing, since Normalized turns "" into null. An explicit empty password
        // therefore tests with no password instead of the stored one.
        var absent = sent.Password is null;
        var c = Normalized(sent);
        if (absent && SameBroker(c, stored)) c.Password = stored.Password;
        // Forced on so a disabled proposal can still be tested; Configured needs Enabled.
        c.Enabled = true;
        return c;
    }
}

public sealed record MqttStatus(string State, long? LastMessageAt = null, string? ErrorKind = null);

public sealed record MqttTestResult(bool Ok, string? ErrorKind = null);
