using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>What a panel may send, where allowed, and how that is decided.</summary>
/// <remarks>An action goes through only where an MQTT widget that may control lists it.</remarks>
public static class MqttActions
{
    private static readonly Refusal NotAllowed = new(403, "not-allowed", "This action is not on an MQTT widget that may control it.");
    private static readonly Refusal TakesNoValue = new(400, "value", "This action takes no value.");
    private static readonly Refusal NeedsValue = new(400, "value", "This action needs a value.");
    private static readonly Refusal StateUnknown = new(409, "state-unknown", "The state of this toggle is not known yet.");
    private static readonly Refusal NotConnected = new(409, "not-connected", "MQTT is not connected.");
    private static readonly Refusal NotTaken = new(502, "refused", "The broker did not take the message.");
    private static readonly Refusal TooFast = new(429, "rate", "At most 4 messages a second for one action.");

    /// <remarks>Distinct, whitespace-trimmed, NOT case-folded.</remarks>
    internal static IEnumerable<string> Listed(WidgetConfig w) =>
        (w.Str("actions") ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.Ordinal);

    /// <summary>
    /// A missing "control" setting counts as no.
    /// </summary>
    private static bool Controls(WidgetConfig w) => w.Type == "mqtt" && w.Bool("control") == true;

    /// <remarks>The allowed set is read at press time, never cached.</remarks>
    internal static bool Allowed(AgentConfig cfg, string deviceId, string widget, string id)
    {
        var w = PanelWidgets.Find(cfg, deviceId, widget, "mqtt");
        // Ids match case-sensitively, so "Lamp" does not allow "lamp".
        return w is not null && Controls(w) && Listed(w).Contains(id, StringComparer.Ordinal);
    }

    /// <remarks>What GET /state shows a panel; recomputed for every request.</remarks>
    internal static object ForPhone(MqttConfig mqtt, IEnumerable<WidgetConfig> widgets)
    {
        // Shape only, never the targets.
        var wanted = widgets.Where(Controls).SelectMany(Listed).ToHashSet(StringComparer.Ordinal);
        // Ids that a widget lists but the config lacks are dropped silently. Topic and payloads
        // are left out.
        var actions = mqtt.Actions.Where(a => wanted.Contains(a.Id))
            .Select(a => new
            {
                id = a.Id, name = a.Name, kind = a.Kind, askFirst = a.AskFirst, stateKey = a.StateKey,
                range = a.Range is { } r ? new { min = r.Min, max = r.Max, step = r.Step } : null,
            }).ToList();
        // Null rather than an empty list when no action applies.
        return actions.Count > 0 ? actions : null;
    }

    /// <summary>What is sent, from the current state.</summary>
    /// <remarks>The payload is never built from what the panel sent. A slider's only contribution is the
    /// number, clamped to the action's range.</remarks>
    internal static (string Payload, Refusal Refusal) PayloadFor(MqttAction a, string value, PushStore push)
    {
        if (a.Kind == MqttAction.Slider)
        {
            if (value is null) return (null, NeedsValue);
            var problem = ShortcutValues.Clamp(a.Range, value, out var clamped);
            // A non-null result from Clamp is the refusal text. Otherwise the clamped number
            // replaces every {value}.
            return problem is not null ? (null, new Refusal(400, "value", problem))
                : (a.Payload.Replace("{value}", clamped, StringComparison.Ordinal), null);
        }
        // Only null means no value, so an empty string is refused too.
        if (value is not null) return (null, TakesNoValue);
        if (a.Kind == MqttAction.Toggle)
        {
            var state = push?.Get(a.StateKey);
            // With no reading yet the request is refused, rather than guessing which message flips
            // the state.
            return state is null ? (null, StateUnknown) : (Shortcuts.DataIsOn(state.Data) ? a.PayloadOff : a.Payload, null);
        }
        return (a.Payload, null);
    }

    /// <summary>Runs one action a panel pressed.</summary>
    /// <remarks>Checked in an order a panel can act on: allowed, then the missing piece of this action's kind
    /// (a slider's value, a toggle's reading), then the rate, and only then whether a connection exists.</remarks>
    public static async Task<Refusal> RunAsync(AgentConfig cfg, string deviceId, string widget, string id, string value, PushStore push,
        Func<MqttAction, string, CancellationToken, Task<MqttPublishResult>> publish, ValueRateGate gate, CancellationToken ct)
    {
        // The lookup is case-sensitive and takes the first match. Normalizing leaves ids unique.
        if (!Allowed(cfg, deviceId, widget, id)
            || cfg.Mqtt.Actions.FirstOrDefault(a => a.Id == id) is not { } action)
            return NotAllowed;
        var (payload, refusal) = PayloadFor(action, value, push);
        if (refusal is not null) return refusal;
        // Keyed by action id alone, so every device and widget shares one allowance. Refused
        // requests spend none, but a publish that finds no connection does.
        if (!gate.TryTake("mqtt:" + id)) return TooFast;
        // Any other result is reported as a broker refusal (502).
        return await publish(action, payload, ct) switch
        {
            MqttPublishResult.Sent => null,
            MqttPublishResult.NotConnected => NotConnected,
            _ => NotTaken,
        };
    }

    public sealed record Refusal(int Status, string Code, string Error);
}
