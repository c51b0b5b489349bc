/*
 * Exercises ConfigStore on a config.json in a temporary folder. It checks loading the bundled
 * Linux default and persisting its generated LAN token with owner-only mode, and version-checked
 * saves that reject stale or malformed text. It also checks the lenient converters in ReadOpts,
 * and carrying a stored Steam API key into a proposed config that has none.
 */
using System.Text.Json;
using ZenreNo.Agent;

namespace ZenreNo.Agent.Tests;

public sealed class ConfigTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own folder, and Dispose deletes
    /// it with its contents.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("zenreno-config-").FullName;
    private string ConfigPath => Path.Combine(_dir, "config.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void The_default_config_loads_and_its_generated_key_is_kept_private()
    {
        using (var resource = AppPaths.Resource("config.default.linux.json")!)
        using (var file = File.Create(ConfigPath)) resource.CopyTo(file);
        var store = new ConfigStore(ConfigPath);
        Assert.NotEmpty(store.Get().Pages);
        var token = store.Get().Lan.Token;
        Assert.False(string.IsNullOrEmpty(token));
        // The token Get produced must be written out with mode 0600, so a second store on the same
        // path reads back the same token.
        store.PersistGenerated();
        Assert.Equal(UnixFileMode.UserRead | UnixFileMode.UserWrite, File.GetUnixFileMode(ConfigPath));
        Assert.Equal(token, new ConfigStore(ConfigPath).Get().Lan.Token);
    }

    [Fact]
    public void A_save_reads_back_and_moves_the_version()
    {
        var store = new ConfigStore(ConfigPath);
        var before = store.Version;
        var config = store.Get();
        config.Stocks = ["AAPL"];
        // A null return from Save means success; the new revision comes back through the out
        // parameter, and Version must then equal it.
        Assert.Null(store.Save(JsonSerializer.Serialize(config, ConfigStore.WriteOpts), before, out var revision));
        Assert.NotEqual(before, revision);
        Assert.Equal(revision, store.Version);
        Assert.Equal(["AAPL"], new ConfigStore(ConfigPath).Get().Stocks);
    }

    [Fact]
    public void A_stale_or_invalid_save_is_refused_and_changes_nothing()
    {
        var store = new ConfigStore(ConfigPath);
        store.PersistGenerated();
        var text = File.ReadAllText(ConfigPath);
        var version = store.Version;
        var json = JsonSerializer.Serialize(store.Get(), ConfigStore.WriteOpts);

        // version - 1 plays a page that loaded older settings. Stale, malformed and literal null
        // input are all refused, and neither the file text nor Version moves.
        Assert.Equal(ConfigStore.Conflict, store.Save(json, version - 1, out _));
        Assert.StartsWith("The settings are not valid", store.Save("{ not json", version, out _));
        Assert.StartsWith("The settings are not valid", store.Save("null", version, out _));
        Assert.Equal(text, File.ReadAllText(ConfigPath));
        Assert.Equal(version, store.Version);
        // VersionConflict compares the header text, so any number but the current version is a
        // conflict.
        Assert.True(store.VersionConflict((version + 1).ToString()));
        Assert.False(store.VersionConflict(store.VersionText));
    }

    [Fact]
    public void The_converters_read_old_and_odd_values_as_their_defaults()
    {
        var config = JsonSerializer.Deserialize<AgentConfig>("""
            { "claude": { "answerQuestions": "true" }, "batteries": true, "llamaSwap": null,
              "display": { "hour12": true }, "weather": { "unit": "kelvin", "model": "Best Match!" },
              "pages": [ { "id": "p", "widgets": [ { "id": "w", "type": "clock", "landscapeHidden": false } ] } ] }
            """, ConfigStore.ReadOpts)!;
        // Each odd value falls back. A string for a bool gives false, and a bool for an object
        // gives defaults. Null gives the default (60 s refresh), true is read as the text "true",
        // kelvin becomes celsius, an unknown model becomes empty, and false LandscapeHidden reads
        // as null.
        Assert.False(config.Claude.AnswerQuestions);
        Assert.False(config.Batteries.Corsair);
        Assert.Equal(60, config.LlamaSwap.RefreshSeconds);
        Assert.Equal("true", config.Display.Hour12);
        Assert.Equal("celsius", config.Weather.Unit);
        Assert.Equal("", config.Weather.Model);
        Assert.Null(config.Pages[0].Widgets![0].LandscapeHidden);
    }

    [Fact]
    public void A_missing_api_key_is_kept_from_the_stored_config()
    {
        var proposed = new AgentConfig();
        Assert.True(ConfigStore.PreserveSteamApiKey(proposed, "stored"));
        Assert.Equal("stored", proposed.Steam.ApiKey);
        proposed.Steam.ApiKey = "new";
        Assert.False(ConfigStore.PreserveSteamApiKey(proposed, "stored"));
        Assert.Equal("new", proposed.Steam.ApiKey);
    }
}
