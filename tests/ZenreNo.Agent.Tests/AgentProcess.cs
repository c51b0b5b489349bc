using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace ZenreNo.Agent.Tests;

/// <summary>The agent itself, started as the program is started (`--config FILE --port N`), with its
/// home, config and data folders in a temporary folder, and stopped again at the end.</summary>
public sealed class AgentProcess : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _log = new();
    public string Home { get; }
    public string ConfigPath { get; }
    public int Port { get; }
    public HttpClient Http { get; }

    public AgentProcess(string? configJson = null, string[]? extraArgs = null, IDictionary<string, string>? env = null)
    {
        Home = Directory.CreateTempSubdirectory("zenreno-agent-").FullName;
        ConfigPath = Path.Combine(Home, "config.json");
        File.WriteAllText(ConfigPath, configJson ?? "{}");
        Port = FreePort();
        _process = Start(Home, ["--config", ConfigPath, "--port", Port.ToString(), .. extraArgs ?? []], env, _log);
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/"), Timeout = TimeSpan.FromSeconds(30) };
        var until = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            if (_process.HasExited) throw new InvalidOperationException("the agent exited: " + Log);
            try { if (Http.GetAsync("api/latency").Result.IsSuccessStatusCode) break; }
            catch (AggregateException) { }
            if (DateTime.UtcNow > until) throw new TimeoutException("the agent did not start: " + Log);
            Thread.Sleep(200);
        }
    }

    public string Log { get { lock (_log) return _log.ToString(); } }

    /// <summary>Saves the settings as the settings page does: read them with their version,
    /// change them, put them back against that version.</summary>
    public async Task<HttpResponseMessage> SaveSettings(Action<JsonObject> change)
    {
        var get = await Http.GetAsync("api/settings");
        var settings = JsonNode.Parse(await get.Content.ReadAsStringAsync())!.AsObject();
        change(settings);
        var put = new HttpRequestMessage(HttpMethod.Put, "api/settings") { Content = new StringContent(settings.ToJsonString(), Encoding.UTF8, "application/json") };
        put.Headers.Add("X-Config-Version", get.Headers.GetValues("X-Config-Version").Single());
        return await Http.SendAsync(put);
    }

    /// <summary>Starts the agent's own program with these arguments and a home folder, its working
    /// folder. The ping widget's host is set to this machine in the config it is given, written
    /// when it is missing; without one (a first run) the agent runs in a network namespace of its
    /// own, so the default public host is never reached.</summary>
    public static Process Start(string home, string[] args, IDictionary<string, string>? env = null, StringBuilder? log = null)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            WorkingDirectory = home,
        };
        var configAt = Array.IndexOf(args, "--config");
        if (configAt >= 0 && configAt + 1 < args.Length) PingHere(Path.Combine(home, args[configAt + 1]));
        else if (configAt < 0)
        {
            psi.FileName = "unshare";
            foreach (var a in new[] { "-n", "sh", "-c", "ip link set lo up && exec \"$@\"", "sh", "dotnet" }) psi.ArgumentList.Add(a);
        }
        psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ZenreNoAgent.dll"));
        foreach (var a in args) psi.ArgumentList.Add(a);
        psi.Environment["HOME"] = home;
        psi.Environment["XDG_CONFIG_HOME"] = Path.Combine(home, ".config");
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        var p = Process.Start(psi)!;
        log ??= new StringBuilder();
        p.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        p.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        return p;
    }

    private static void PingHere(string configPath)
    {
        var config = File.Exists(configPath) ? JsonNode.Parse(File.ReadAllText(configPath))!.AsObject() : new JsonObject();
        if (config["ping"] is not JsonObject ping) config["ping"] = ping = new JsonObject();
        ping["host"] ??= "127.0.0.1";
        File.WriteAllText(configPath, config.ToJsonString());
    }

    /// <summary>The work tree, found from this source file, so build output kept elsewhere
    /// (--artifacts-path) still finds stubs/.</summary>
    public static readonly string Repo = RepoOf();

    private static string RepoOf([System.Runtime.CompilerServices.CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "..", ".."));

    public static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public void Dispose()
    {
        Http.Dispose();
        try { _process.Kill(entireProcessTree: true); _process.WaitForExit(10_000); } catch (InvalidOperationException) { }
        _process.Dispose();
        try { Directory.Delete(Home, true); } catch (IOException) { }
    }
}
