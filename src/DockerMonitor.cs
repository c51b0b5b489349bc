using System.IO.Pipes;
using System.Net.Sockets;
using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>One container as the docker widget shows it.</summary>
public sealed record DockerContainer(string Id, string Name, string Image, string State, string Status);

/// <summary>The engine's containers, or why there are none: Error is set when the engine could not be reached.</summary>
public sealed record DockerSnapshot(bool Available, string? Error, IReadOnlyList<DockerContainer> Containers);

/// <summary>
/// Docker containers through the Engine API, reached where the docker CLI reaches it: DOCKER_HOST (unix://, tcp://,
/// npipe://), else /var/run/docker.sock (the docker_engine pipe on Windows). A snapshot is kept for five seconds;
/// the background loop keeps it fresh while a docker widget is on the layout. Start, stop and restart need the
/// widget's allowControl option, which a missing value counts as on.
/// </summary>
public sealed class DockerMonitor : BackgroundService
{
    const long FreshMs = 5000;
    static readonly string[] Actions = ["start", "stop", "restart"];
    readonly ConfigStore? _config;
    readonly ILogger<DockerMonitor> _log;
    readonly HttpClient _http;
    volatile DockerSnapshot? _snap;
    long _snapAt;

    public DockerMonitor(ILogger<DockerMonitor> log, ConfigStore? config = null)
    {
        _log = log;
        _config = config;
        var local = OperatingSystem.IsWindows() ? "npipe:////./pipe/docker_engine" : "unix:///var/run/docker.sock";
        var host = Environment.GetEnvironmentVariable("DOCKER_HOST") is { Length: > 0 } h ? h : local;
        if (!Uri.TryCreate(host, UriKind.Absolute, out var uri))
        {
            log.LogWarning("DOCKER_HOST {Host} is not an address; Docker is looked for at {Local}", host, local);
            uri = new Uri(local);
        }
        _http = Client(uri);
    }

    /// <summary>An HttpClient whose connections go to the engine's socket or pipe; tcp hosts are plain HTTP.</summary>
    static HttpClient Client(Uri uri)
    {
        var handler = new SocketsHttpHandler();
        if (uri.Scheme == "unix")
            handler.ConnectCallback = async (_, ct) =>
            {
                var socket = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
                try { await socket.ConnectAsync(new UnixDomainSocketEndPoint(uri.AbsolutePath), ct); }
                catch { socket.Dispose(); throw; }
                return new NetworkStream(socket, ownsSocket: true);
            };
        else if (uri.Scheme == "npipe")
            handler.ConnectCallback = async (_, ct) =>
            {
                // npipe:////./pipe/docker_engine names the pipe docker_engine on this machine.
                var pipe = new NamedPipeClientStream(".", uri.AbsolutePath.Split('/').Last(), PipeDirection.InOut, PipeOptions.Asynchronous);
                try { await pipe.ConnectAsync(ct); }
                catch { await pipe.DisposeAsync(); throw; }
                return pipe;
            };
        var baseAddress = uri.Scheme == "tcp" ? new Uri($"http://{uri.Authority}/") : new Uri("http://docker/");
        return new HttpClient(handler) { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(10) };
    }

    /// <summary>Whether the settings let the phone start, stop and restart containers.</summary>
    public bool ControlAllowed()
        => _config?.Get().Widgets(true).Any(w => w.Type == "docker" && w.Bool("allowControl") != false) ?? false;

    /// <summary>Every container, running or not, the engine's running ones first.</summary>
    public async Task<DockerSnapshot> SnapshotAsync(CancellationToken ct)
    {
        if (_snap is { } snap && Environment.TickCount64 - Volatile.Read(ref _snapAt) < FreshMs) return snap;
        return await RefreshAsync(ct);
    }

    async Task<DockerSnapshot> RefreshAsync(CancellationToken ct)
    {
        DockerSnapshot snap;
        try
        {
            using var doc = JsonDocument.Parse(await _http.GetStringAsync("containers/json?all=1", ct));
            snap = new DockerSnapshot(true, null, doc.RootElement.EnumerateArray().Select(Container)
                .OrderBy(c => c.State != "running").ThenBy(c => c.Name, StringComparer.OrdinalIgnoreCase).ToList());
        }
        // InvalidOperationException: an answer that is JSON but not a list.
        catch (Exception ex) when (ex is HttpRequestException or IOException or TimeoutException or JsonException
                                       or InvalidOperationException or TaskCanceledException && !ct.IsCancellationRequested)
        {
            snap = new DockerSnapshot(false, "Docker is not reachable: " + ex.Message, []);
        }
        _snap = snap;
        Volatile.Write(ref _snapAt, Environment.TickCount64);
        return snap;
    }

    static DockerContainer Container(JsonElement c)
    {
        string Str(string name) => c.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        var id = Str("Id");
        // Names come with the engine's leading slash: "/web".
        var name = c.TryGetProperty("Names", out var names) && names.ValueKind == JsonValueKind.Array && names.GetArrayLength() > 0
            ? names[0].GetString()?.TrimStart('/') ?? id : id;
        return new DockerContainer(id.Length > 12 ? id[..12] : id, name, Str("Image"), Str("State"), Str("Status"));
    }

    /// <summary>Starts, stops or restarts a container by id or name; the error text, or null when it was done.</summary>
    public async Task<string?> ActAsync(string id, string action)
    {
        if (!Actions.Contains(action)) return $"unknown action '{action}'";
        if (!ControlAllowed()) return "Controlling containers is disabled in the settings";
        try
        {
            using var res = await _http.PostAsync($"containers/{Uri.EscapeDataString(id)}/{action}", null);
            // 304: already started or stopped, which is what was asked.
            if (res.IsSuccessStatusCode || res.StatusCode == System.Net.HttpStatusCode.NotModified)
            {
                _snap = null;
                return null;
            }
            var body = await res.Content.ReadAsStringAsync();
            try { return JsonDocument.Parse(body).RootElement.GetProperty("message").GetString() ?? $"Docker answered {(int)res.StatusCode}"; }
            catch { return $"Docker answered {(int)res.StatusCode}"; }
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException)
        {
            _log.LogInformation("docker {Action} {Id}: {Msg}", action, id, ex.Message);
            return "Docker is not reachable: " + ex.Message;
        }
    }

    protected override async Task ExecuteAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            if (_config?.Get().Widgets(true).Any(w => w.Type == "docker") == true) await RefreshAsync(ct);
            await Task.Delay(TimeSpan.FromMilliseconds(FreshMs), ct);
        }
    }
}
