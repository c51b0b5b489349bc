/*
 * Helpers behind the agent's HTTP routes: they inspect raw settings JSON for LAN conflicts, commit
 * shortcut icon uploads against a config version, give pairing details to a phone that presents a
 * valid code, run shortcuts on request from a phone, and assemble the status snapshot. The icon
 * upload checks the shortcut and config version before reading the body, then checks both again
 * under the static IconCommit lock before saving. A settings change made during the upload
 * therefore ends in a 409 or 404. Status pulls every monitor and store from the service provider
 * on each call. AddPoller lets those monitors be injected and hosted as one instance.
 */
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using ZenreNo.Agent;

public partial class Program
{
    /// <summary>
    /// Sent with status 409 whenever VersionConflict reports that the caller's configVersion is out
    /// of date.
    /// </summary>
    private const string StaleSettings = "The settings were changed in another tab or window after this one loaded them. Reload the page to see them; the changes made here were not saved.";
    private const string UnknownShortcut = "Unknown shortcut (save it once first)";
    /// <summary>
    /// HintOrGeneric looks for this exact text inside a failure string with an ordinal comparison,
    /// so the text must match what the failure reports word for word.
    /// </summary>
    private const string AccessibilityHint = "macOS refused: allow ZenreNoAgent in System Settings › Privacy & Security › Accessibility. If it is already listed, remove it there with − and add it again";

    /// <summary>
    /// Static, so one lock covers all requests. It serializes the recheck, save and Touch steps of
    /// icon uploads.
    /// </summary>
    internal static readonly Lock IconCommit = new();

    /// <summary>
    /// Parses leniently, skipping comments and allowing trailing commas. Malformed JSON or a root
    /// that is not an object yields false instead of throwing.
    /// </summary>
    internal static bool LanPortCollidesWithLocal(string json, int localPort)
    {
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            var collides = false;
            foreach (var section in doc.RootElement.EnumerateObject())
            {
                if (!section.Name.Equals("lan", StringComparison.OrdinalIgnoreCase)) continue;
                // A "lan" key can appear more than once under different casing. Each occurrence
                // resets the result, so the last one decides.
                collides = false;
                if (section.Value.ValueKind != JsonValueKind.Object) continue;
                var enabled = false;
                // A missing port, or one that does not fit an int, falls back to 8766.
                var port = 8766;
                foreach (var field in section.Value.EnumerateObject())
                {
                    if (field.Name.Equals("enabled", StringComparison.OrdinalIgnoreCase)
                        && field.Value.ValueKind is JsonValueKind.True or JsonValueKind.False)
                    {
                        enabled = field.Value.GetBoolean();
                        continue;
                    }
                    if (field.Name.Equals("port", StringComparison.OrdinalIgnoreCase)
                        && field.Value.ValueKind == JsonValueKind.Number
                        && field.Value.TryGetInt32(out var value))
                    {
                        // The port is clamped before comparing. For example, "port": 80 becomes
                        // 1024 and collides when localPort is 1024.
                        port = Math.Clamp(value, 1024, 65535);
                    }
                }
                // A disabled section never collides. With enabled true, port 8766 and localPort
                // 8766, the result is true.
                collides = enabled && port == localPort;
            }
            return collides;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the last "lan" section counts, because each occurrence clears both tokens. Parse
    /// failures yield false.
    /// </summary>
    internal static bool LanKeysShared(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true });
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            string? token = null;
            string? webhookToken = null;
            foreach (var section in doc.RootElement.EnumerateObject())
            {
                if (!section.Name.Equals("lan", StringComparison.OrdinalIgnoreCase)) continue;
                webhookToken = null;
                token = null;
                if (section.Value.ValueKind != JsonValueKind.Object) continue;
                foreach (var field in section.Value.EnumerateObject())
                {
                    // A value that is not a string counts as absent, so a numeric token never
                    // matches.
                    var text = field.Value.ValueKind != JsonValueKind.String ? null : field.Value.GetString();
                    if (field.Name.Equals("token", StringComparison.OrdinalIgnoreCase))
                        token = text;
                    else if (field.Name.Equals("webhookToken", StringComparison.OrdinalIgnoreCase))
                        webhookToken = text;
                }
            }
            // The comparison is ordinal and case-sensitive. Two blank or missing tokens are not
            // reported as shared.
            return !string.IsNullOrWhiteSpace(token) && string.Equals(token, webhookToken, StringComparison.Ordinal);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    internal static async Task<IResult> UploadShortcutIconAsync(string id, string configVersion, Stream body, string contentType, ConfigStore cfg, ShortcutIconUploads icons)
    {
        if (!cfg.Get().Shortcuts.Any(s => s.Id == id))
            return Results.NotFound(new { error = UnknownShortcut });
        // These checks run before the body is read, so an unknown or stale request is rejected
        // without consuming the upload.
        if (cfg.VersionConflict(configVersion))
            return Results.Json(new { error = StaleSettings }, statusCode: 409);

        // The bounded read happens outside the lock, so a slow upload does not block other
        // commits.
        var bytes = await ShortcutIconUploads.ReadBounded(body);
        lock (IconCommit)
        {
            // Rechecked under the lock because the settings may have changed while the body was
            // being read.
            if (cfg.VersionConflict(configVersion))
                return Results.Json(new { error = StaleSettings }, statusCode: 409);
            if (!cfg.Get().Shortcuts.Any(s => s.Id == id))
                return Results.NotFound(new { error = UnknownShortcut });

            var saveError = icons.Save(id, contentType, bytes);
            if (saveError != null)
                return Results.BadRequest(new { error = saveError });

            // If the shortcut disappeared during Save, Cleanup receives a callback that lists the
            // current shortcut ids. The reply then distinguishes a stale version (409) from a
            // missing shortcut (404).
            if (!cfg.Get().Shortcuts.Any(s => s.Id == id))
            {
                icons.Cleanup(() => cfg.Get().Shortcuts.Select(s => s.Id));
                return cfg.VersionConflict(configVersion)
                    ? Results.Json(new { error = StaleSettings }, statusCode: 409)
                    : Results.NotFound(new { error = UnknownShortcut });
            }

            // Touch runs before VersionText is read, so the client receives the version that
            // follows this change.
            cfg.Touch();
            return Results.Ok(new { version = cfg.VersionText });
        }
    }

    internal static async Task<IResult> ClaimPairingAsync(HttpRequest req, ConfigStore cfg, PairingCodes codes, X509Certificate2? lanCert, int lanPort, ILogger log)
    {
        // A request without a Content-Length passes this check, because null > 1024 is false in
        // C#. ReadClaimCodeAsync handles the body from there.
        if (!cfg.Get().Lan.Enabled || lanCert == null || req.ContentLength > 1024)
            return Results.StatusCode(403);

        var code = await PairingCodes.ReadClaimCodeAsync(req);
        // Lan is read again after the await, and Enabled is rechecked, because LAN may have been
        // turned off while the code was being read.
        var lan = cfg.Get().Lan;
        // Claim receives the current time in Unix milliseconds along with the code. A null code,
        // or a claim that fails, returns 403.
        if (!lan.Enabled || code == null || !codes.Claim(code, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()))
            return Results.StatusCode(403);

        // The model header is logged as sent; when it is absent it renders as an empty string.
        log.LogInformation("phone paired over Wi-Fi ({Model})", req.Headers["X-ZenreNo-Model"].ToString());
        // A successful claim hands over the LAN token, the certificate fingerprint, local
        // addresses and MAC addresses in a single response.
        return Results.Json(new
        {
            enabled = true,
            pc = Environment.MachineName,
            port = lanPort,
            token = lan.Token,
            fingerprint = Lan.Fingerprint(lanCert),
            hosts = Lan.Addresses(),
            macs = WakeOnLan.LocalMacs(),
        });
    }

    /// <summary>
    /// Returns 400 or 429 for a rejected value, 200 when Shortcuts.Run returns null, and a problem
    /// response carrying HintOrGeneric text otherwise.
    /// </summary>
    internal static IResult RunShortcutForPhone(AgentConfig cfg, string id, ILogger log, PushStore push, AudioControl audio, bool hold = false, string? value = null, ValueRateGate? gate = null)
    {
        CheckedValue? checkedValue = null;
        if (value != null)
        {
            var shortcut = cfg.Shortcuts.FirstOrDefault(s => s.Id == id);
            // A value sent with an unknown id skips every check here and reaches Shortcuts.Run
            // with a null checkedValue.
            if (shortcut != null)
            {
                if (hold)
                    return Results.BadRequest(new { error = "A long press takes no value." });
                var error = ShortcutValues.Check(shortcut, value, out checkedValue);
                if (error != null)
                    return Results.BadRequest(new { error });
                // Uses ValueRateGate.Shared when no gate is passed. A token is taken only after
                // the value has passed Check.
                if (!(gate ?? ValueRateGate.Shared).TryTake(id))
                    return Results.Json(new { error = "At most 4 values a second for one shortcut." }, statusCode: 429);
            }
        }

        var failure = Shortcuts.Run(cfg, id, log, push, audio, hold, checkedValue);
        if (failure == null)
            return Results.Ok();
        return Results.Problem(HintOrGeneric(failure));
    }

    // Only the accessibility hint reaches the phone; any other failure text stays in the agent log.
    internal static string HintOrGeneric(string error)
    {
        if (!error.Contains(AccessibilityHint, StringComparison.Ordinal))
            return "The shortcut failed. The agent log on the computer has the details.";
        return AccessibilityHint;
    }

    /// <summary>
    /// Events are included only when ev is given; Since(ev) supplies them, otherwise the list is
    /// empty.
    /// </summary>
    internal static object Status(IServiceProvider sp, long? ev, bool includeAndroid = true)
    {
        var updates = sp.GetRequiredService<UpdateService>();
        var events = sp.GetRequiredService<PushStore>();
        var status = updates.Status(includeAndroid);
        // update is null when there is no status or when neither the app nor the agent has an
        // update flagged.
        var updateToPush = status is null || (!status.AppUpdate && !status.AgentUpdate)
            ? null
            : new { latest = status.Latest, app = status.AppUpdate, agent = status.AgentUpdate };
        var pushedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var pcName = Environment.MachineName;
        var systemOs = AppPaths.Os;
        var revision = sp.GetRequiredService<ConfigStore>().Version.ToString();
        var storeVersion = events.Version;
        var storeSeq = events.Seq;
        IReadOnlyList<PanelEvent> pushedEvents = Array.Empty<PanelEvent>();
        if (ev != null)
        {
            pushedEvents = events.Since(ev.Value);
        }
        var system = sp.GetRequiredService<SystemMonitor>().Snapshot();
        var controlDeck = sp.GetRequiredService<ControlDeck>();
        var media = controlDeck.EffectiveMedia(sp.GetRequiredService<MediaMonitor>().Peek());
        var vol = sp.GetRequiredService<AudioControl>().Snapshot();
        var connection = sp.GetRequiredService<PingMonitor>().Snapshot();
        var activeRules = sp.GetRequiredService<RuleEngine>().Active();
        var pausedUntil = sp.GetRequiredService<RuleEngine>().PausedUntil();
        var privacy = sp.GetRequiredService<PrivacyMonitor>().Snapshot();
        var obs = sp.GetRequiredService<ObsMonitor>().Snapshot();
        // obs reports its flags only while connected; otherwise the field is null.
        var obsState = obs is not null && obs.Connected ? new { obs.Streaming, obs.Recording, obs.RecordPaused } : null;
        var stateValues = Shortcuts.States(sp.GetRequiredService<ConfigStore>().Get(), events, sp.GetRequiredService<AudioControl>());
        var cycles = Shortcuts.CycleStates(sp.GetRequiredService<ConfigStore>().Get());
        var phone = sp.GetRequiredService<PhoneMic>().PhoneState();
        return new
        {
            update = updateToPush,
            ts = pushedAt,
            host = pcName,
            os = systemOs,
            cfgVersion = revision,
            pushVersion = storeVersion,
            evSeq = storeSeq,
            events = pushedEvents,
            pc = system,
            media,
            audio = vol,
            ping = connection,
            rules = activeRules,
            rulesPaused = pausedUntil,
            privacy,
            obs = obsState,
            toggles = stateValues,
            cycles,
            phoneMic = phone,
        };
    }

    /// <summary>
    /// Registers T once as a singleton. The hosted-service factory resolves that same instance, so
    /// the object the host starts is the one other services receive by injection.
    /// </summary>
    internal static void AddPoller<T>(IServiceCollection s) where T : class, IHostedService
    {
        s.AddSingleton<T>();
        s.AddHostedService<T>(sp => sp.GetRequiredService<T>());
    }
}
