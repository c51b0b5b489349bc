using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

/// <summary>
/// The agent's settings file: loaded once, read through <see cref="Get"/>, and replaced whole by
/// <see cref="Save"/>. Every change moves <see cref="Version"/>, which pages send back in
/// X-Config-Version so a save made from a stale page is refused, and pokes the state stream.
/// </summary>
public sealed class ConfigStore
{
    /// <summary>The exact text callers compare with to answer a stale save with 409.</summary>
    internal const string Conflict =
        "The settings were changed in another tab or window after this one loaded them. Reload the page to see them; the changes made here were not saved.";

    public static readonly JsonSerializerOptions ReadOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        ReadCommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    public static readonly JsonSerializerOptions WriteOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
    };

    private readonly Lock _gate = new();
    private AgentConfig _current;
    private long _version;
    private bool _generated;

    public ConfigStore(string path)
    {
        Path = System.IO.Path.GetFullPath(path);
        _current = Load(Path, out _generated);
        // Starts from the clock, so a page loaded before a restart never matches by chance.
        _version = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    public string Path { get; }
    /// <summary>The folder beside the config, where the agent keeps its own data files.</summary>
    public string DataDir => System.IO.Path.GetDirectoryName(Path) ?? AppPaths.ConfigDir;
    public long Version => Interlocked.Read(ref _version);
    public string VersionText => Version.ToString(System.Globalization.CultureInfo.InvariantCulture);

    public AgentConfig Get() => Volatile.Read(ref _current);

    /// <summary>True when the page sent a version and it is not the current one.</summary>
    public bool VersionConflict(string? header) =>
        !string.IsNullOrWhiteSpace(header) && header.Trim() != VersionText;

    /// <summary>Marks a change kept outside the file (an icon, the wallpaper).</summary>
    public void Touch()
    {
        Interlocked.Increment(ref _version);
        StateSignal.Poke();
    }

    /// <summary>Replaces the settings. Returns null when saved, else the reason; a save against
    /// a version other than <paramref name="expected"/> changes nothing.</summary>
    public string? Save(string json, long? expected, out long revision)
    {
        lock (_gate)
        {
            revision = Version;
            if (expected is { } e && e != revision) return Conflict;
            AgentConfig? next;
            try { next = JsonSerializer.Deserialize<AgentConfig>(json, ReadOpts); }
            catch (JsonException ex) { return "The settings are not valid: " + ex.Message; }
            if (next == null) return "The settings are not valid: expected an object";
            Normalized(next);
            try { Write(next); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return "The settings could not be written: " + ex.Message;
            }
            Volatile.Write(ref _current, next);
            revision = Interlocked.Increment(ref _version);
        }
        StateSignal.Poke();
        return null;
    }

    /// <summary>Writes back what loading generated, so it stays the same across restarts.</summary>
    public void PersistGenerated()
    {
        lock (_gate)
        {
            if (!_generated) return;
            Write(_current);
            _generated = false;
        }
    }

    /// <summary>Keeps the stored Steam Web API key when the page sent none (it is never sent to
    /// other pages). True when the proposed config was changed.</summary>
    public static bool PreserveSteamApiKey(AgentConfig? proposed, string? stored)
    {
        if (proposed?.Steam is not { } steam || steam.ApiKey != null || string.IsNullOrEmpty(stored)) return false;
        steam.ApiKey = stored;
        return true;
    }

    private void Write(AgentConfig config)
    {
        Directory.CreateDirectory(DataDir);
        if (File.Exists(Path)) AppPaths.CopyPrivate(Path, Path + ".bak");
        var temp = Path + ".tmp";
        AppPaths.WriteAllTextPrivate(temp, JsonSerializer.Serialize(config, WriteOpts));
        File.Move(temp, Path, overwrite: true);
        AppPaths.RestrictConfig(Path);
    }

    /// <summary>Repairs, in place, what reaches the rest of the agent only cleaned: the MQTT
    /// settings and the display's, each page's and each widget's appearance.</summary>
    private static AgentConfig Normalized(AgentConfig config)
    {
        config.Mqtt = MqttConfig.Normalized(config.Mqtt);
        config.Display.Appearance?.Normalize();
        foreach (var page in config.Pages)
        {
            page.Appearance?.Normalize();
            foreach (var widget in page.Widgets ?? []) widget.Appearance?.Normalize(widget: true);
        }
        return config;
    }

    private static AgentConfig Load(string path, out bool generated)
    {
        AgentConfig? config = null;
        foreach (var candidate in new[] { path, path + ".bak" })
        {
            try { config = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(candidate), ReadOpts); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
            if (config != null) break;
        }
        config = Normalized(config ?? new AgentConfig());
        // The phone's Wi-Fi key is made on first load and kept from then on.
        generated = string.IsNullOrEmpty(config.Lan.Token);
        if (generated) config.Lan.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        return config;
    }
}
