using System.Diagnostics;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Hosting;
using MQTTnet;
using MQTTnet.Protocol;

namespace ZenreNo.Agent;

/// <summary>Why a connection attempt failed, as the status and the log line name
/// it. The kinds never carry the broker's refusal text or the local exception's
/// message.</summary>
internal sealed class MqttFailure(string kind) : Exception(kind)
{
    public string Kind { get; } = kind;
}

/// <summary>Holds the control session with the configured broker.
///
/// Off until the configuration is complete. Then it connects, waits, and connects
/// again if the session drops or the configuration changes, doubling its wait up to
/// a minute.
///
/// One live session at a time. The connection is replaced only when a setting that
/// changes who we are or where we are changes. Actions are left out of that, so
/// editing them takes effect without a reconnect.
///
/// The live client is published with the signature it was made for, in one reference
/// swap, so a reader can never pair one connection with another one's signature.</summary>
public sealed class MqttConnection(
    ConfigStore config, ILogger<MqttConnection> log, PushStore? push = null) : BackgroundService
{
    /// <summary>
    /// Lets tests shorten the first backoff wait and the time after which a connection counts as
    /// stable.
    /// </summary>
    internal MqttConnection(ConfigStore config, ILogger<MqttConnection> log, TimeSpan firstWait,
        TimeSpan stableAfter, PushStore? push = null) : this(config, log, push)
    {
        _firstWait = firstWait;
        _stableAfter = stableAfter;
    }

    public const string Off = "off", Connecting = "connecting", Connected = "connected", Error = "error";

    /// <summary>
    /// Also bounds every subscribe, unsubscribe and publish.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);

    // A test connects on its own short-lived client while the session runs. Serialised
    // so two presses of "Test connection" cannot run at once; a second one queues
    // instead of failing.
    private static readonly SemaphoreSlim TestGate = new(1, 1);

    public MqttStatus Status
    {
        get
        {
            // 0 means no message has arrived on the current connection.
            var last = Interlocked.Read(ref _lastMessage);
            return _status with { LastMessageAt = last > 0 ? last : null };
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        var first = _firstWait;
        var wait = first;
        string? lastKind = null;
        string? previous = null;
        while (!ct.IsCancellationRequested)
        {
            var cfg = config.Get().Mqtt;
            if (!cfg.Configured)
            {
                _status = new MqttStatus(Off);
                // Starting from scratch means a later configuration begins with the shortest wait
                // and logs its first failure again.
                wait = first; lastKind = null; previous = null;
                // A null signature means the pause never ends early; the loop checks the
                // configuration every 2 seconds.
                await Pause(TimeSpan.FromSeconds(2), null, ct);
                continue;
            }
            var signature = Signature(cfg);
            if (signature != previous)
            {
                // New settings get a fresh backoff and a fresh log line, whatever the old ones
                // did.
                wait = first; lastKind = null; previous = signature;
            }
            try
            {
                await RunAsync(cfg, signature, ct, () =>
                {
                    // Logs at once only when no failure has been logged since the last success.
                    if (lastKind == null)
                        log.LogInformation("mqtt: connected");
                }, () =>
                {
                    // After logged failures, "connected" is logged only once the connection has
                    // been held for _stableAfter, so a connection that keeps dropping straight
                    // away adds no line each time.
                    if (lastKind != null)
                        log.LogInformation("mqtt: connected");
                    wait = first;
                    lastKind = null;
                });
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                var kind = e is MqttFailure mf ? mf.Kind : "other";
                _status = new MqttStatus(Error, ErrorKind: kind);
                // A failure of the same kind as the last one is not logged again.
                if (kind != lastKind) log.LogInformation("mqtt: connection failed ({Kind})", kind);
                lastKind = kind;
                var changed = await Pause(wait, signature, ct);
                // With the default 5 s start the waits run 5, 10, 20, 40, 60, 60 s; a
                // configuration change during the wait starts again at 5 s.
                wait = changed ? first : TimeSpan.FromSeconds(Math.Min(wait.TotalSeconds * 2, 60));
            }
        }
        _status = new MqttStatus(Off);
    }

    /// <returns>true if the configuration changed while waiting</returns>
    private async Task<bool> Pause(TimeSpan time, string? signature, CancellationToken ct)
    {
        try
        {
            var left = time;
            while (left > TimeSpan.Zero)
            {
                // Checked every 500 ms, so new settings cut the wait short; the wait is rounded up
                // to whole steps, so 1.2 s becomes three steps, 1.5 s.
                if (signature != null && Signature(config.Get().Mqtt) != signature) return true;
                await Task.Delay(TimeSpan.FromMilliseconds(500), ct);
                left -= TimeSpan.FromMilliseconds(500);
            }
        }
        catch (OperationCanceledException) { }
        return false;
    }

    private async Task RunAsync(MqttConfig cfg, string signature, CancellationToken ct,
        Action connected, Action held)
    {
        Interlocked.Exchange(ref _lastMessage, 0);
        _status = new MqttStatus(Connecting);
        var lost = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // Without a push store nothing is subscribed, and filters remembered from earlier
        // connections on the same session are unsubscribed.
        var subscriptions = push == null ? [] : cfg.Subscriptions;
        var feed = push == null ? null : new MqttFeed(subscriptions, push, log);
        using var client = await OpenAsync(cfg, "", ct, attach: c =>
        {
            // Attached before the CONNECT is sent, so a drop during the handshake
            // cannot be missed.
            c.DisconnectedAsync += _ => { lost.TrySetResult(); return Task.CompletedTask; };
            c.ApplicationMessageReceivedAsync += e =>
            {
                // Written with Interlocked because Status reads it from other threads.
                Interlocked.Exchange(ref _lastMessage, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                feed?.Receive(e.ApplicationMessage.Topic, e.ApplicationMessage.Payload);
                return Task.CompletedTask;
            };
        });
        var since = Stopwatch.StartNew();
        var holding = false;
        var dropped = false;
        try
        {
            try
            {
                // Duplicate topics are subscribed once, compared ordinally.
                var wanted = subscriptions.Select(s => s.Topic).Distinct(StringComparer.Ordinal).ToList();
                var session = SessionOf(cfg);
                // UnsubscribeAsync reads _filters, so it must first hold this session's remembered
                // list.
                _filters = _filtersBySession.GetValueOrDefault(session) ?? [];
                // A clean session leaves nothing for the broker to remove.
                var stale = cfg.CleanSession
                    ? []
                    : await UnsubscribeAsync(client, wanted, ct);
                // Filters that failed to unsubscribe stay on the list, so the next connection on
                // this session tries again.
                _filters = [.. wanted, .. stale];
                _filtersBySession[session] = _filters;
                if (wanted.Count > 0)
                    await SubscribeAsync(client, wanted, ct);
                // Published only after subscribing, together with the signature it was made for,
                // so PublishAsync can see when the settings have moved on.
                _live = new Live(client, signature);
                _status = new MqttStatus(Connected);
                connected();
                while (!ct.IsCancellationRequested && !lost.Task.IsCompleted && Signature(config.Get().Mqtt) == signature)
                {
                    // The connection has been held long enough to count as working, so the
                    // next failure starts the wait from the beginning again.
                    if (!holding && since.Elapsed >= _stableAfter)
                    {
                        holding = true;
                        held();
                    }
                    // Wakes at once on a drop, otherwise once a second to check the settings and
                    // flush the feed.
                    await Task.WhenAny(lost.Task, Task.Delay(1000, ct));
                    if (ct.IsCancellationRequested || Signature(config.Get().Mqtt) != signature) break;
                    feed?.Flush(false);
                }
                // Only a drop under unchanged settings is a failure; a settings change or shutdown
                // returns normally, and the outer loop reconnects at once.
                dropped = lost.Task.IsCompleted && !ct.IsCancellationRequested
                    && Signature(config.Get().Mqtt) == signature;
            }
            catch (OperationCanceledException) { }
        }
        finally
        {
            // Cleared before closing, so PublishAsync stops handing out this client.
            _live = null;
            if (dropped) feed?.Flush(true);
            feed?.Stop();
            // Closing gets at most 2 s and its errors are ignored.
            if (client.IsConnected)
                using (var closing = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    try { await client.DisconnectAsync(new MqttClientDisconnectOptions(), closing.Token); }
                    catch { }
        }
        // A drop then goes through the same backoff as a failed connect.
        if (dropped && !ct.IsCancellationRequested) throw new MqttFailure("other");
    }

    private async Task<List<string>> UnsubscribeAsync(IMqttClient client, List<string> wanted, CancellationToken ct)
    {
        var stale = _filters.Where(f => !wanted.Contains(f, StringComparer.Ordinal)).ToList();
        if (stale.Count == 0) return [];
        var options = new MqttClientUnsubscribeOptionsBuilder();
        foreach (var topic in stale) options.WithTopicFilter(topic);
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectTimeout);
        try
        {
            await client.UnsubscribeAsync(options.Build(), timeout.Token);
            return [];
        }
        // Filters that could not be removed stay remembered, so the next connection tries again.
        catch (Exception) when (!ct.IsCancellationRequested) { return stale; }
    }

    /// <summary>Subscribes to the given topics; refusals are logged, and a broker that does
    /// not answer in time counts as a timeout.</summary>
    private async Task SubscribeAsync(IMqttClient client, List<string> topics, CancellationToken ct)
    {
        var options = new MqttClientSubscribeOptionsBuilder();
        foreach (var topic in topics)
            options.WithTopicFilter(f => f.WithTopic(topic).WithQualityOfServiceLevel(MqttQualityOfServiceLevel.AtMostOnce));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectTimeout);
        MqttClientSubscribeResult result;
        try { result = await client.SubscribeAsync(options.Build(), timeout.Token); }
        catch (Exception e) when ((e is OperationCanceledException or MQTTnet.Exceptions.MqttCommunicationTimedOutException) && !ct.IsCancellationRequested)
        {
            // A broker that answers CONNECT and then stays silent on SUBSCRIBE would otherwise
            // hold the session on "connecting" forever; timing out here retries under the same
            // backoff as any other failed attempt.
            throw new MqttFailure("timeout");
        }
        // In MQTT, subscribe codes from UnspecifiedError upward are refusals; lower codes are
        // granted QoS levels.
        var refused = result.Items.Count(i => i.ResultCode >= MqttClientSubscribeResultCode.UnspecifiedError);
        if (refused > 0)
            log.LogInformation("mqtt: the broker refused {Count} of {Total} subscriptions", refused, result.Items.Count);
    }

    /// <summary>Everything that decides who we are and where we are, so that a
    /// change to any of it is a new connection. Actions are left out: they are
    /// read from the configuration when they are used.</summary>
    private static string Signature(MqttConfig c)
    {
        // Every serialized setting is part of the signature, so a property added to MqttConfig
        // triggers a reconnect by default; only a property serialized as "Actions" is left out.
        var node = JsonSerializer.SerializeToNode(c)!.AsObject();
        node.Remove("Actions");
        return node.ToJsonString();
    }

    /// <summary>Publishes one payload for an action on the connected control session.</summary>
    public async Task<MqttPublishResult> PublishAsync(MqttAction action, string payload, CancellationToken ct)
    {
        var session = _live;
        // A client made for older settings is not used even while still connected; the loop
        // replaces it shortly.
        if (session is not { Client.IsConnected: true } || session.Signature != Signature(config.Get().Mqtt))
            return MqttPublishResult.NotConnected;
        var message = new MqttApplicationMessageBuilder()
            .WithTopic(action.Topic)
            .WithPayload(payload)
            .WithQualityOfServiceLevel((MqttQualityOfServiceLevel)action.Qos)
            .WithRetainFlag(action.Retain)
            .Build();
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(ConnectTimeout);
        try
        {
            var result = await session.Client.PublishAsync(message, timeout.Token);
            return result.IsSuccess ? MqttPublishResult.Sent : MqttPublishResult.Refused;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception e) when (e is ObjectDisposedException or MQTTnet.Exceptions.MqttClientNotConnectedException)
        {
            // The session went away while publishing.
            return MqttPublishResult.NotConnected;
        }
        catch (Exception) { return MqttPublishResult.Refused; }
    }

    /// <summary>Connects exactly as the session does, then reports how that went.
    /// On its own client id, so a test cannot take the live session off itself,
    /// and never subscribed, so it cannot inherit the configured topics. The
    /// connection is closed again; only one test runs at a time, and a second
    /// one is queued rather than refused.</summary>
    public static async Task<MqttTestResult> TestAsync(MqttConfig cfg, CancellationToken ct)
    {
        // Answered without taking the gate.
        if (cfg.Host == null) return new MqttTestResult(false, "config");
        await TestGate.WaitAsync(ct);
        try
        {
            // The "-test" suffix keeps the test's client id apart from the session's.
            using var client = await OpenAsync(cfg, "-test", ct);
            if (client.IsConnected)
                using (var closing = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    try { await client.DisconnectAsync(new MqttClientDisconnectOptions(), closing.Token); }
                    catch { }
            // Success means the broker accepted the CONNECT.
            return new MqttTestResult(true);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (MqttFailure f) { return new MqttTestResult(false, f.Kind); }
        finally
        {
            TestGate.Release();
        }
    }

    /// <summary>One connection with the given suffix on its client id. Every failure comes
    /// out as an MqttFailure, or as cancellation when the caller cancelled.</summary>
    internal static async Task<IMqttClient> OpenAsync(MqttConfig cfg, string idSuffix, CancellationToken ct,
        Action<IMqttClient>? attach = null)
    {
        if (MqttConfig.CleanHost(cfg.Host) == null) throw new MqttFailure("config");
        // Built before the client, so a CA file that cannot be loaded fails as "config" with no
        // client to dispose.
        var trust = new MqttTrust(cfg);
        var client = new MqttClientFactory().CreateMqttClient();
        try
        {
            // Handlers go on before ConnectAsync, while nothing is connected yet.
            attach?.Invoke(client);
            // The broker must answer within ConnectTimeout.
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(ConnectTimeout);
            var result = await client.ConnectAsync(Options(cfg, idSuffix, trust), timeout.Token);
            if (result.ResultCode != MqttClientConnectResultCode.Success)
                throw new MqttFailure(KindOf(result.ResultCode));
            return client;
        }
        catch (Exception e)
        {
            client.Dispose();
            // The caller's cancellation wins over any failure kind; cancellation by our own
            // timeout becomes "timeout".
            if (ct.IsCancellationRequested) throw new OperationCanceledException(ct);
            throw new MqttFailure(KindOf(e, trust.Rejected));
        }
    }

    internal static MqttClientOptions Options(MqttConfig cfg, string idSuffix, MqttTrust trust)
    {
        var id = ClientIdOf(cfg);
        var o = new MqttClientOptionsBuilder()
            .WithProtocolVersion(MQTTnet.Formatter.MqttProtocolVersion.V311)
            .WithClientId(id + idSuffix)
            .WithCleanSession(cfg.CleanSession)
            .WithKeepAlivePeriod(TimeSpan.FromSeconds(cfg.KeepAliveSec))
            // The CONNECT, and with it the whole connection attempt, must be over within
            // ConnectTimeout.
            .WithTimeout(ConnectTimeout);
        if (cfg.Username is { } user)
            o.WithCredentials(user, cfg.Password ?? "");
        if (cfg.WillTopic is { } willTopic)
            o.WithWillTopic(willTopic)
                .WithWillPayload(cfg.WillPayload ?? "")
                .WithWillRetain(cfg.WillRetain)
                .WithWillQualityOfServiceLevel((MqttQualityOfServiceLevel)cfg.WillQos);
        var host = MqttConfig.CleanHost(cfg.Host)!;
        if (cfg.Transport == "websocket")
        {
            // An IPv6 literal has to be bracketed in a URI.
            var authority = host.Contains(':') ? "[" + host + "]" : host;
            o.WithWebSocketServer(w => w.WithUri((cfg.Tls ? "wss" : "ws") + "://" + authority + ":"
                + cfg.Port + cfg.WebSocketPath));
        }
        else
            o.WithTcpServer(host, cfg.Port);
        if (cfg.Tls)
            // A fingerprint pin or a CA list replaces the operating system's trust
            // store, it does not add to it.
            o.WithTlsOptions(t => t.UseTls(true).WithCertificateValidationHandler(trust.Validate));
        return o.Build();
    }

    internal static string KindOf(MqttClientConnectResultCode code) => code switch
    {
        MqttClientConnectResultCode.BadUserNameOrPassword
            or MqttClientConnectResultCode.NotAuthorized
            or MqttClientConnectResultCode.Banned
            or MqttClientConnectResultCode.BadAuthenticationMethod => "auth",
        MqttClientConnectResultCode.UnspecifiedError
            or MqttClientConnectResultCode.ServerBusy
            or MqttClientConnectResultCode.ServerUnavailable => "other",
        _ => "protocol",
    };

    internal static string KindOf(Exception ex, bool certificateRefused)
    {
        // Checked first: once Validate has refused the certificate, the handshake failure can
        // surface as any exception.
        if (certificateRefused) return "tls";
        // The whole inner-exception chain is searched for these kinds before any is read as a
        // protocol failure.
        for (var e = ex; e != null; e = e.InnerException)
        {
            if (e is MqttFailure f) return f.Kind;
            if (e is AuthenticationException) return "tls";
            if (e is SocketException se) return se.SocketErrorCode switch
            {
                SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData => "dns",
                SocketError.ConnectionRefused => "refused",
                SocketError.TimedOut => "timeout",
                _ => "other",
            };
            if (e is MQTTnet.Exceptions.MqttCommunicationTimedOutException or TimeoutException or OperationCanceledException)
                return "timeout";
        }
        // The CONNECT did not come back the way it should have: the port is answering, but not as
        // an MQTT broker does.
        for (var e = ex; e != null; e = e.InnerException)
            if (e is MQTTnet.Exceptions.MqttProtocolViolationException or System.Net.WebSockets.WebSocketException)
                return "protocol";
        return "other";
    }

    /// <summary>The configured client id, or one derived from the machine name. A test runs
    /// without the session, so it is computed rather than read off it.</summary>
    private static string ClientIdOf(MqttConfig cfg) =>
        cfg.ClientId ?? "zenreno-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            Environment.MachineName))).Substring(0, 8).ToLowerInvariant();

    /// <summary>Everything that identifies the broker's session for us, so a remembered filter
    /// list belongs to the session it was subscribed on.</summary>
    private static string SessionOf(MqttConfig c) => JsonSerializer.Serialize(
        new { c.Host, c.Port, c.Transport, c.WebSocketPath, c.Tls, c.Username, ClientId = ClientIdOf(c) });

    private readonly TimeSpan _firstWait = TimeSpan.FromSeconds(5);
    private readonly TimeSpan _stableAfter = TimeSpan.FromSeconds(60);

    private volatile Live? _live;
    private volatile MqttStatus _status = new(Off);
    private long _lastMessage;
    // The filters subscribed per broker session, so a reconnect only unsubscribes what that
    // session still holds.
    private readonly Dictionary<string, List<string>> _filtersBySession = [];
    private List<string> _filters = [];

    /// <summary>The connected client and the configuration signature it was made for.</summary>
    private sealed record Live(IMqttClient Client, string Signature);
}
