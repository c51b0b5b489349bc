using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Text.Json;

namespace ZenreNo.Agent;

// One-button set-up of the phone mic: check that a virtual cable is present, fetch and
// verify the scrcpy server unless a verified copy already exists, then switch the mic on.
// The cable driver is never installed here; the user is pointed to it.
public static class PhoneDeviceSetup
{
    public const string ServerUrl = "https://github.com/Genymobile/scrcpy/releases/download/v5.0.1/scrcpy-server-v5.0.1",
        ServerFileName = "scrcpy-server-5.0.1",
        CableUrl = "https://vb-audio.com/Cable/";
    /// <summary>
    /// 2 × 1024 × 1024 = 2,097,152 bytes; exactly this size is accepted.
    /// </summary>
    public const int MaxServerBytes = 2 * 1024 * 1024;

    public sealed record Result(bool Ok, string Message, string Version = null);

    // The reply is bounded both by its declared length and by what actually arrives,
    // and the whole transfer by one minute, so a stalled link cannot hang the set-up.
    public static async Task<byte[]> DownloadAsync(HttpClient http, string url, CancellationToken ct)
    {
        // Linked, so the caller's cancellation still applies. ct is replaced so that every await
        // below shares the one-minute limit.
        using var bounded = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bounded.CancelAfter(TimeSpan.FromMinutes(1));
        ct = bounded.Token;
        using var res = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        // A missing Content-Length compares false, so only the streamed check below applies.
        if (res.Content.Headers.ContentLength > MaxServerBytes) throw new InvalidDataException("the download is larger than scrcpy-server");
        using var body = await res.Content.ReadAsStreamAsync(ct);
        using var kept = new MemoryStream();
        var chunk = new byte[64 * 1024];
        int n;
        while ((n = await body.ReadAsync(chunk, ct)) > 0)
        {
            // Checked before writing, so the buffer never grows past the cap.
            if (kept.Length + n > MaxServerBytes) throw new InvalidDataException("the download is larger than scrcpy-server");
            kept.Write(chunk, 0, n);
        }
        return kept.ToArray();
    }

    // Beside the agent's config file, never the working directory.
    public static string ManagedServerPath(ConfigStore cfg)
        => Path.Combine(Path.GetDirectoryName(cfg.Path) ?? AppPaths.NeutralCwd, ServerFileName);

    public static Task<Result> SetupMicAsync(ConfigStore cfg,
        Func<IReadOnlyList<string>> playbackDevices,
        Func<string, CancellationToken, Task<byte[]>> download, CancellationToken ct)
        => SetupMicAsync(cfg, playbackDevices, download, "764eb6f79811d5211fe9df341120882ba9994c7a61b897d7bf3fb662e53bc536", ct);

    // sha256 pins the exact released server jar.
    internal static async Task<Result> SetupMicAsync(ConfigStore cfg,
        Func<IReadOnlyList<string>> playbackDevices,
        Func<string, CancellationToken, Task<byte[]>> download, string sha256, CancellationToken ct)
    {
        // Read before any await. A config edited during the download then makes the save fail
        // instead of being overwritten.
        long version = cfg.Version; // the one save below still checks it
        var current = cfg.Get().PhoneMic;
        // A blank endpoint falls back to the default from a fresh PhoneMicConfig.
        var endpoint = string.IsNullOrWhiteSpace(current.Endpoint) ? new PhoneMicConfig().Endpoint : current.Endpoint;
        // First, before downloading anything: without the cable there is nothing to feed.
        if (!playbackDevices().Any(d => d.Contains(endpoint, StringComparison.OrdinalIgnoreCase)))
            return new Result(false, $"No playback device named like \"{endpoint}\". Install a virtual cable such as VB-CABLE ({CableUrl}), restart the computer, then press Set up again.");

        // Candidates in order: the configured path, the managed path beside the config, then a
        // copy next to the binary. Each existing file is fully hashed, and the first match wins.
        string usable = new[] { current.ServerPath,
                ManagedServerPath(cfg), Path.Combine(AppContext.BaseDirectory, "scrcpy-server") }
            .FirstOrDefault(p => !string.IsNullOrWhiteSpace(p) && File.Exists(p) && Sha256Of(p) == sha256);
        // Kept when the configured path is the copy that verified.
        string serverPath = current.ServerPath;
        if (usable is null)
        {
            byte[] got;
            try { got = await download(ServerUrl, ct); }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            { return new Result(false, "Could not download scrcpy-server 5.0.1 from GitHub: " + ex.Message); }
            // Verified before anything touches disk.
            if (Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(got)) != sha256)
                return new Result(false, "The downloaded scrcpy-server is not the official 5.0.1 (SHA-256 differs); nothing was kept.");
            string target = ManagedServerPath(cfg);
            // Written under .part and then moved, so the managed path only ever holds a complete
            // verified file; overwrite replaces an older copy.
            string tmp = target + ".part";
            await File.WriteAllBytesAsync(tmp, got, ct);
            File.Move(tmp, target, overwrite: true);
            serverPath = null; // empty = use the default managed path
        }
        else if (usable != current.ServerPath)
        {
            // Another copy passed the check; the configured path is dropped.
            serverPath = null; // empty = the default lookup
        }

        return Save(cfg, version, x => { x.PhoneMic.Enabled = true; x.PhoneMic.ServerPath = serverPath; },
            "Phone mic is on. Connect the phone through adb (USB or Android's wireless debugging); apps pick the cable's other end (for VB-CABLE: CABLE Output) as their microphone.");
    }

    // The active playback endpoints' names; the phone mic plays into one only on Windows.
    public static IReadOnlyList<string> PlaybackDevices() => OperatingSystem.IsWindows() ? WasapiPcmOutput.PlaybackDeviceNames() : [];
    /// <summary>
    /// Lowercase hex, the same form as the pinned hash.
    /// </summary>
    static string Sha256Of(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(fs));
    }

    // Round-trips the live config through the schema, applies the change and saves it
    // against the version read before, so a concurrent edit is not overwritten.
    static Result Save(ConfigStore cfg, long version, Action<AgentConfig> change, string message)
    {
        // The round trip builds a separate object, so change never mutates what cfg.Get()
        // returned.
        var document = JsonSerializer.Deserialize<AgentConfig>(
            JsonSerializer.Serialize(cfg.Get(), ConfigStore.WriteOpts), ConfigStore.WriteOpts);
        change(document);
        string err = cfg.Save(JsonSerializer.Serialize(document, ConfigStore.WriteOpts), version, out long newVersion);
        // Invariant culture keeps the version digits independent of locale.
        return err is null ? new Result(true, message, newVersion.ToString(CultureInfo.InvariantCulture)) : new Result(false, err);
    }
}
