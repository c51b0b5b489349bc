using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using MQTTnet;
using MQTTnet.Packets;

namespace ZenreNo.Agent;

// What the broker's publishes do with the wall. The agent subscribes to the listed topics and
// writes each arriving payload, read as each matching subscription's reading, into the push store
// under that subscription's key.
//
// A broker that republishes a message as fast as the callback returns would turn every publish
// into a store write, so a key keeps a slot holding only its latest waiting value and the time it
// was last written. A value arriving more than a second after the last write goes out at once;
// one arriving sooner waits in the slot until a flush finds it due. The callback has no await in
// it, and a payload that is itself too large is ignored before it is decoded.
// It keeps nothing on disk.
internal sealed class MqttFeed(
    IReadOnlyList<MqttSubscription> subscriptions,
    PushStore push,
    ILogger log)
{
    /// <summary>
    /// Milliseconds, compared against differences of Environment.TickCount64.
    /// </summary>
    internal const long IntervalMs = 1000;

    /// <summary>
    /// Guards the slots, the stopped flag and the refusal flag; Write is only ever reached with it
    /// held.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly Dictionary<string, Slot> _slots = [];
    private IReadOnlyList<MqttSubscription> subs = subscriptions;
    private PushStore push = push;
    private ILogger log = log;
    private bool _refusedLogged;
    private bool _stopped;

    // Throws on invalid bytes, so a payload that is not UTF-8 is dropped by the catch in Receive.
    private static readonly System.Text.UTF8Encoding Strict = new(false, true);

    /// <summary>
    /// Any failure while decoding or offering, such as bytes that are not UTF-8, drops this one
    /// message and nothing else.
    /// </summary>
    public void Receive(string topic, System.Buffers.ReadOnlySequence<byte> payload)
    {
        try
        {
            // No payload this widget renders is this long, and the running cost of this callback
            // is what its size buys.
            if (payload.Length > 65536) return;
            string? text = null;
            foreach (var sub in subs)
            {
                if (MqttTopicFilterComparer.Compare(topic, sub.Topic)
                    != MqttTopicFilterCompareResult.IsMatch) continue;
                // Decoded once, and only when some subscription matches; several subscriptions
                // sharing a topic each read the same text.
                text ??= Strict.GetString(payload);
                if (ValueOf(text, sub) is { } value) Offer(sub.Key, value);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// With all set, every waiting value is written whatever its last write; a slot with nothing
    /// waiting is skipped either way.
    /// </summary>
    public void Flush(bool all = false)
    {
        lock (_lock)
        {
            if (_stopped) return;
            foreach (var (key, slot) in _slots)
            {
                if (slot.Waiting is not { } value) continue;
                if (all || Due(slot)) Write(key, slot, value);
            }
        }
    }

    /// <summary>
    /// A slot never written is due at once. TickCount64 never goes back, so after a write at 5000 a
    /// value at 5999 waits and one at 6000 goes out.
    /// </summary>
    private static bool Due(Slot slot) =>
        slot.WrittenAt is not { } written || Environment.TickCount64 - written >= IntervalMs;

    // After this, neither arriving messages nor flushes write anything into the store.
    public void Stop()
    {
        lock (_lock) _stopped = true;
    }

    // Writes the value at once when the key's last write is a second old or more; otherwise it
    // waits in the slot, replacing any value already waiting there.
    private void Offer(string key, JsonElement value)
    {
        lock (_lock)
        {
            if (_stopped) return;
            // Keys come only from subscriptions, so there is at most one slot per subscription
            // key, and none is ever removed.
            if (!_slots.TryGetValue(key, out var slot)) _slots[key] = slot = new();
            if (Due(slot)) Write(key, slot, value);
            else slot.Waiting = value;
        }
    }

    private void Write(string key, Slot slot, JsonElement value)
    {
        // Cleared and stamped before the store answers, so a refused value still counts as this
        // second's write and is not offered again.
        slot.Waiting = null;
        slot.WrittenAt = Environment.TickCount64;
        if (push.Set(key, value) is not null && !_refusedLogged)
        {
            // One refusal is worth a line; a reading in the wrong form arrives often after that.
            _refusedLogged = true;
            log.LogInformation("mqtt: a value was not stored (the push store refused it)");
        }
    }

    private sealed class Slot
    {
        public long? WrittenAt;
        public JsonElement? Waiting;
    }

    // What a payload means as this subscription's reading: the subscription's own field path
    // (dot-separated, numeric segments indexing an array) reads into a JSON payload, which then
    // keeps the form it had there; any other text is parsed as the push store parses a value; and
    // with a unit, a string or number reading becomes an object holding the value and the unit.
    // Null is a payload this subscription does not use.
    internal static JsonElement? ValueOf(string payload, MqttSubscription s)
    {
        string v = payload.Trim();
        // A blank or whitespace-only payload is no reading.
        if (v.Length == 0) return null;
        JsonElement element;
        if (!string.IsNullOrEmpty(s.Field))
        {
            if (!TryJson(v, out JsonElement root)) return null;
            var here = root;
            foreach (var segment in s.Field.Split('.'))
            {
                // Numeric segments index only arrays; inside an object a segment is a property
                // name, so "a.0" there reads a property named "0".
                if (here.ValueKind == JsonValueKind.Object && here.TryGetProperty(segment, out var child))
                    here = child;
                else if (here.ValueKind == JsonValueKind.Array && int.TryParse(segment, out var index)
                         && index >= 0 && index < here.GetArrayLength())
                    here = here[index];
                else return null;
            }
            // A path ending at JSON null counts as a payload this subscription does not use.
            if (here.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null) return null;
            element = here;
        }
        else
        {
            // A payload that is a JSON document without a field path keeps that form; anything
            // else is parsed as a plain value.
            element = v[0] is '[' or '{' && TryJson(v, out var document) ? document : PushStore.ParseValue(v);
        }
        if (s.Unit is { Length: > 0 } unit && element.ValueKind is JsonValueKind.String or JsonValueKind.Number)
            element = JsonSerializer.SerializeToElement(new { value = element, unit });
        return element;
    }

    private static bool TryJson(string text, out JsonElement element)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            // The document is disposed on return, so the root is cloned to outlive it.
            element = document.RootElement.Clone();
            return true;
        }
        catch (JsonException)
        {
            element = default;
            return false;
        }
    }
}
