using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace ZenreNo.Agent;

/// <summary>
/// Carries the iPhone app's connection over USB. iOS has no adb reverse: the app listens on
/// <see cref="DevicePort"/> on the phone, and this service reaches it through usbmuxd (the
/// Apple Mobile Device service on Windows), then pipes each connection to the agent's Wi-Fi
/// port on loopback. The app speaks the same TLS with the same token as over Wi-Fi, so the
/// bridge runs only when that port really listens.
/// One spare connection waits on each phone; when the app starts using it, the next is opened.
/// </summary>
public sealed class IosUsbBridge : BackgroundService
{
    /// <summary>The port the iPhone app listens on, on the phone.</summary>
    public const int DevicePort = 8765;
    /// <summary>Connections one phone may hold open at once, the spare included.</summary>
    public const int MaxConnections = 16;

    readonly ConfigStore _config;
    readonly int? _lanPort;
    readonly ILogger<IosUsbBridge> _log;
    readonly Dictionary<int, CancellationTokenSource> _phones = new();
    string? _lastProblem;
    int _tag;

    public IosUsbBridge(ConfigStore config, int? lanPort, ILogger<IosUsbBridge> log)
    {
        _config = config;
        _lanPort = lanPort;
        _log = log;
    }

    /// <summary>The iPhones attached over USB right now, by usbmuxd device id.</summary>
    public int[] Devices { get { lock (_phones) return _phones.Keys.ToArray(); } }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        if (_lanPort is null)
        {
            _log.LogInformation("iPhone over USB is off: it needs the Wi-Fi listener, which is not open");
            return;
        }
        while (!ct.IsCancellationRequested)
        {
            try
            {
                await ListenAsync(ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is SocketException or IOException or InvalidDataException or System.Xml.XmlException)
            {
                // usbmuxd missing (no iTunes / Apple devices app, no usbmuxd package) is normal:
                // logged once per kind of failure.
                if (_lastProblem != ex.Message) _log.LogInformation("usbmuxd: {Problem}", ex.Message);
                _lastProblem = ex.Message;
            }
            finally
            {
                lock (_phones)
                {
                    foreach (var cts in _phones.Values) cts.Cancel();
                    _phones.Clear();
                }
            }
            await Task.Delay(TimeSpan.FromSeconds(5), ct);
        }
    }

    /// <summary>Follows usbmuxd's attach and detach notices until it closes.</summary>
    async Task ListenAsync(CancellationToken ct)
    {
        using var mux = await OpenMuxAsync(ct);
        var stream = new NetworkStream(mux, ownsSocket: false);
        await SendAsync(stream, Request("Listen"), ct);
        if (await ReadAsync(stream, ct) is var reply && Number(reply, "Number") is not 0)
            throw new IOException("usbmuxd refused to list devices");
        _lastProblem = null;
        while (true)
        {
            var message = await ReadAsync(stream, ct);
            var type = Text(message, "MessageType");
            if (Number(message, "DeviceID") is not int id) continue;
            if (type == "Attached" && Text(Value(message, "Properties"), "ConnectionType") is null or "USB")
            {
                CancellationTokenSource phone;
                lock (_phones)
                {
                    if (_phones.ContainsKey(id)) continue;
                    _phones[id] = phone = CancellationTokenSource.CreateLinkedTokenSource(ct);
                }
                _log.LogInformation("iPhone {Serial} attached over USB", Text(Value(message, "Properties"), "SerialNumber") ?? id.ToString());
                _ = Task.Run(() => ServePhoneAsync(id, phone.Token), CancellationToken.None);
            }
            else if (type == "Detached")
            {
                lock (_phones)
                {
                    if (_phones.Remove(id, out var phone)) phone.Cancel();
                }
            }
        }
    }

    /// <summary>Keeps one spare connection open to the app and pipes every used one to the agent.</summary>
    async Task ServePhoneAsync(int device, CancellationToken ct)
    {
        var open = 0;
        while (!ct.IsCancellationRequested)
        {
            Socket? tunnel = null;
            try
            {
                // Wi-Fi switched off since start: the app's token no longer opens anything.
                if (!_config.Get().Lan.Enabled || Volatile.Read(ref open) >= MaxConnections) { await Task.Delay(500, ct); continue; }
                tunnel = await ConnectAsync(device, DevicePort, ct);
                if (tunnel is null) { await Task.Delay(TimeSpan.FromSeconds(2), ct); continue; }   // the app is not listening
                var first = new byte[16 * 1024];
                var n = await tunnel.ReceiveAsync(first, SocketFlags.None, ct);
                if (n == 0) { tunnel.Dispose(); await Task.Delay(1000, ct); continue; }
                Interlocked.Increment(ref open);
                var used = tunnel;
                tunnel = null;
                _ = Task.Run(async () =>
                {
                    try { await PipeAsync(used, first.AsMemory(0, n), ct); }
                    finally { Interlocked.Decrement(ref open); }
                }, CancellationToken.None);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                tunnel?.Dispose();
                return;
            }
            catch (Exception ex) when (ex is SocketException or IOException or InvalidDataException or System.Xml.XmlException)
            {
                tunnel?.Dispose();
                await Task.Delay(TimeSpan.FromSeconds(2), ct);
            }
        }
    }

    /// <summary>Both ways until either side closes, starting with what the phone already sent.</summary>
    async Task PipeAsync(Socket tunnel, ReadOnlyMemory<byte> first, CancellationToken ct)
    {
        using (tunnel)
        using (var agent = new TcpClient())
        {
            try
            {
                await agent.ConnectAsync(IPAddress.Loopback, _lanPort!.Value, ct);
                var agentStream = agent.GetStream();
                var phoneStream = new NetworkStream(tunnel, ownsSocket: false);
                await agentStream.WriteAsync(first, ct);
                using var done = CancellationTokenSource.CreateLinkedTokenSource(ct);
                var up = phoneStream.CopyToAsync(agentStream, done.Token);
                var down = agentStream.CopyToAsync(phoneStream, done.Token);
                await Task.WhenAny(up, down);
                done.Cancel();
            }
            catch (Exception ex) when (ex is SocketException or IOException or OperationCanceledException) { }
        }
    }

    /// <summary>A raw connection to a port on the phone, or null when nothing listens there.</summary>
    async Task<Socket?> ConnectAsync(int device, int port, CancellationToken ct)
    {
        var mux = await OpenMuxAsync(ct);
        try
        {
            var stream = new NetworkStream(mux, ownsSocket: false);
            var request = Request("Connect");
            request.Add(new XElement("key", "DeviceID"), new XElement("integer", device));
            // usbmuxd takes the port in network byte order, read as a little-endian number.
            request.Add(new XElement("key", "PortNumber"), new XElement("integer", (int)BinaryPrimitives.ReverseEndianness((ushort)port)));
            await SendAsync(stream, request, ct);
            if (Number(await ReadAsync(stream, ct), "Number") is 0) return mux;
            mux.Dispose();
            return null;
        }
        catch
        {
            mux.Dispose();
            throw;
        }
    }

    /// <summary>
    /// USBMUXD_SOCKET_ADDRESS ("UNIX:/path" or "host:port", as libimobiledevice reads it) wins;
    /// otherwise TCP 27015 on Windows and /var/run/usbmuxd elsewhere.
    /// </summary>
    internal static EndPoint MuxEndpoint(string? setting)
    {
        if (!string.IsNullOrWhiteSpace(setting))
        {
            var s = setting.Trim();
            if (s.StartsWith("UNIX:", StringComparison.OrdinalIgnoreCase)) return new UnixDomainSocketEndPoint(s[5..]);
            if (IPEndPoint.TryParse(s, out var ip) && ip.Port != 0) return ip;
        }
        return OperatingSystem.IsWindows()
            ? new IPEndPoint(IPAddress.Loopback, 27015)
            : new UnixDomainSocketEndPoint("/var/run/usbmuxd");
    }

    static async Task<Socket> OpenMuxAsync(CancellationToken ct)
    {
        var endpoint = MuxEndpoint(Environment.GetEnvironmentVariable("USBMUXD_SOCKET_ADDRESS"));
        var socket = endpoint is UnixDomainSocketEndPoint
            ? new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified)
            : new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
        try
        {
            await socket.ConnectAsync(endpoint, ct);
            return socket;
        }
        catch
        {
            socket.Dispose();
            throw;
        }
    }

    static XElement Request(string type) => new("dict",
        new XElement("key", "MessageType"), new XElement("string", type),
        new XElement("key", "ClientVersionString"), new XElement("string", "zenreno-agent"),
        new XElement("key", "ProgName"), new XElement("string", "zenreno-agent"),
        new XElement("key", "kLibUSBMuxVersion"), new XElement("integer", 3));

    /// <summary>A 16-byte little-endian header (length, version 1, type 8 = plist, tag), then the plist.</summary>
    async Task SendAsync(Stream stream, XElement dict, CancellationToken ct)
    {
        var body = System.Text.Encoding.UTF8.GetBytes(
            "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n<plist version=\"1.0\">" + dict.ToString(SaveOptions.DisableFormatting) + "</plist>\n");
        var packet = new byte[16 + body.Length];
        BinaryPrimitives.WriteUInt32LittleEndian(packet, (uint)packet.Length);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(8), 8);
        BinaryPrimitives.WriteUInt32LittleEndian(packet.AsSpan(12), (uint)Interlocked.Increment(ref _tag));
        body.CopyTo(packet, 16);
        await stream.WriteAsync(packet, ct);
    }

    static async Task<XElement> ReadAsync(Stream stream, CancellationToken ct)
    {
        var header = new byte[16];
        await stream.ReadExactlyAsync(header, ct);
        var length = BinaryPrimitives.ReadUInt32LittleEndian(header);
        if (length is < 16 or > 1 << 20) throw new InvalidDataException($"usbmuxd message of {length} bytes");
        var body = new byte[length - 16];
        await stream.ReadExactlyAsync(body, ct);
        // Apple's plists carry a DOCTYPE; it is skipped, never fetched.
        using var reader = System.Xml.XmlReader.Create(new MemoryStream(body),
            new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Ignore, XmlResolver = null });
        return XDocument.Load(reader).Root?.Element("dict")
            ?? throw new InvalidDataException("usbmuxd sent no plist dictionary");
    }

    /// <summary>The value element after &lt;key&gt;name&lt;/key&gt; in a plist dict.</summary>
    static XElement? Value(XElement? dict, string name) =>
        dict?.Elements("key").FirstOrDefault(k => k.Value == name)?.ElementsAfterSelf().FirstOrDefault();

    static string? Text(XElement? dict, string name) => Value(dict, name)?.Value;

    static int? Number(XElement? dict, string name) =>
        Value(dict, name) is { Name.LocalName: "integer" } v && int.TryParse(v.Value, out var n) ? n : null;
}
