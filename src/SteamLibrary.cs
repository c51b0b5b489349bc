using System.Diagnostics;
using System.Globalization;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;

namespace ZenreNo.Agent;

/// <summary>
/// The Steam library: games installed on the user's own Steam, read from their own disk.
/// Launching goes through Steam's OWN steam:// handler, so Big Picture, controller layouts,
/// screen settings and guard prompts all apply exactly as on the TV. Cover art comes from
/// Steam's own artwork cache.
/// </summary>
public sealed class SteamLibrary
{
    private readonly ConfigStore _config;
    private readonly ILogger<SteamLibrary> _log;

    internal const int MinScanMs = 2000;
    internal const int LaunchWaitMs = 10000;
    internal const long MaxManifestBytes = 1048576L;
    internal const long MaxLocalConfigBytes = 33554432L;
    internal const long MaxRegistryBytes = 4194304L;
    internal const long MaxCoverBytes = 4194304L;

    /// <summary>
    /// Far enough in the past that the first age check always misses: the clock minus this is over
    /// 2^40 ms, far beyond the one-minute, two-second and five-minute limits.
    /// </summary>
    private const long Never = -(1L << 40);

    private readonly Lock _gate;
    private readonly SemaphoreSlim _scan;
    private string? _root;
    private long _rootAt;
    /// <summary>
    /// Always replaced as a whole, never changed in place, because Games() and Rescan hand this
    /// same list to callers.
    /// </summary>
    private List<SteamGame> _games;
    private long _scannedAt;
    private string? _error;
    /// <summary>
    /// Keyed by manifest path: write time, size and the parsed game. A null game is cached too, so
    /// a broken, oversized or tool manifest is not reread until it changes.
    /// </summary>
    private readonly Dictionary<string, (DateTime, long, SteamGame?)> _manifests;
    private (string, DateTime, long, List<string>)? _folders;
    private (string, DateTime, long, Dictionary<string, long>)? _localConfig;
    /// <summary>
    /// This cache and the manifest, folder and local config caches are only touched inside Scan,
    /// while the scan semaphore is held, so they need no lock.
    /// </summary>
    private readonly Dictionary<string, bool> _covers;
    private DateTime _coverStamp;
    private long _coversAt;
    private (string, DateTime, long, long)? _registryVdf;

    public SteamLibrary(ConfigStore config, ILogger<SteamLibrary> log)
    {
        _config = config;
        _log = log;
        _gate = new Lock();
        _scan = new SemaphoreSlim(1, 1);
        _rootAt = Never;
        _games = new List<SteamGame>();
        _scannedAt = Never;
        _manifests = new Dictionary<string, (DateTime, long, SteamGame?)>(PathComparer);
        _covers = new Dictionary<string, bool>();
        _coversAt = Never;
        FindRoot = () => DefaultRoot(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
        Clock = () => Environment.TickCount64;
        StartProcess = psi => { using var p = Process.Start(psi); };
        FolderExists = Directory.Exists;
    }

    /// <summary>Seams for the tests: where Steam is, which game is running, the clock,
    /// starting a process, and whether a library folder exists.</summary>
    internal Func<string?> FindRoot { get; init; }
    internal Func<string, long>? RunningAppId { get; init; }
    internal Func<long> Clock { get; init; }
    internal Action<ProcessStartInfo> StartProcess { get; init; }
    internal Func<string, bool> FolderExists { get; init; }

    /// <summary>How these filesystems compare path names: case-insensitive on Windows and
    /// macOS, case-sensitive elsewhere.</summary>
    private static StringComparer PathComparer =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    private static StringComparison PathComparison =>
        OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    /// <summary>Test seam: how many manifest files have been read from disk.</summary>
    internal int ManifestReads { get; private set; }

    /// <summary>True while any panel shows a Steam library widget.</summary>
    public bool Wanted() => _config.Get().Widgets(true).Any(w => w.Type == "steam-library");

    /// <summary>Launching needs the Steam library widget on the device's panel with
    /// allowLaunch turned on.</summary>
    public bool LaunchAllowed(string deviceId, string widget)
    {
        var found = PanelWidgets.Find(_config.Get(), deviceId, widget, "steam-library");
        return found?.Bool("allowLaunch") == true;
    }

    public SteamLibraryView View()
    {
        // With no Steam widget on any panel, nothing on disk is touched.
        if (!Wanted()) return new SteamLibraryView(false, false, null, null, Array.Empty<SteamGame>());
        var root = Root();
        if (root is null) return new SteamLibraryView(true, false, "Steam was not found on this computer", null, Array.Empty<SteamGame>());

        var games = Games();
        string? error;
        lock (_gate) error = _error;
        var running = (RunningAppId ?? ReadRunningAppId)(root);
        // Invariant digits, so the running id compares equal to the manifest ids shown beside it.
        string? runningId = running > 0 ? running.ToString(CultureInfo.InvariantCulture) : null;
        // Most recently played first; ties, such as games never played, fall back to name order.
        var sorted = games.OrderByDescending(g => g.LastPlayed).ThenBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
        return new SteamLibraryView(true, true, error, runningId, sorted);
    }

    /// <summary>Every game Steam has installed on this computer, for the editor's checklist.</summary>
    public IReadOnlyList<SteamPick> Installed() =>
        Root() is null ? new List<SteamPick>()
            : Games().OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase)
                .Select(g => new SteamPick(g.Id, g.Name)).ToList();

    /// <summary>Local artwork for one game, or null. The id must be one the library has
    /// indexed; nothing arbitrary from the request is ever joined into a path.</summary>
    public string? CoverPath(string id)
    {
        if (!IsAppId(id) || !Wanted()) return null;
        var root = Root();
        // The id must be in the indexed list as well as having the right shape, so only ids read
        // from manifests reach FindCover.
        if (root is null || !Games().Any(g => g.Id == id)) return null;
        return FindCover(root, id);
    }

    /// <summary>Starts an installed game through Steam's OWN handler - the same steam://
    /// URL a button on the computer would, so Big Picture, controller layouts, the screen's
    /// resolution and guard prompts all apply exactly as they do there.</summary>
    public LaunchError? Launch(string deviceId, string widget, string id)
    {
        if (!LaunchAllowed(deviceId, widget)) return Off;
        if (!IsAppId(id)) return new LaunchError("notinstalled", "That game is not installed");
        if (Root() is null) return new LaunchError("nosteam", "Steam was not found on this computer");

        // Rescan so the check uses the library as it is on disk right now.
        var fresh = Rescan(LaunchWaitMs, force: true);
        if (fresh is null) return new LaunchError("failed", "The Steam library is still being read");
        // Checked again because the forced rescan can wait up to ten seconds, and the widget
        // setting may have been turned off meanwhile.
        if (!LaunchAllowed(deviceId, widget)) return Off;
        var g = fresh.FirstOrDefault(x => x.Id == id);
        if (g is null) return new LaunchError("notinstalled", "That game is not installed");

        // The id is the canonical decimal of a digits-only id;
        // nothing else from the request reaches the command line.
        var url = "steam://rungameid/" + long.Parse(g.Id, NumberStyles.None, CultureInfo.InvariantCulture)
            .ToString(CultureInfo.InvariantCulture);
        // The id has at most ten digits, so the parse above never overflows a long; leading zeros
        // are dropped, so "0440" becomes 440.
        try
        {
            ProcessStartInfo psi;
            if (OperatingSystem.IsWindows())
                psi = new ProcessStartInfo { FileName = url, UseShellExecute = true };
            else
            {
                // No shell here: the URL goes in ArgumentList as one argument, so nothing in it is
                // split or interpreted.
                psi = new ProcessStartInfo(OperatingSystem.IsMacOS() ? "/usr/bin/open" : "xdg-open")
                    { UseShellExecute = false, CreateNoWindow = true };
                psi.ArgumentList.Add(url);
            }
            StartProcess(psi);
            _log.LogInformation("steam game started from the phone: app {Id}", g.Id);
            return null;
        }
        catch (Exception ex)
        {
            _log.LogWarning("could not start steam game {Id}: {Msg}", g.Id, ex.Message);
            return new LaunchError("failed", "Steam could not be started");
        }
    }

    /// <summary>A Steam app id is 1-10 ASCII digits. Everything the client sends is checked
    /// against the same shape - a value with any other content is simply never a library id.</summary>
    internal static bool IsAppId(string? id) =>
        id is { Length: > 0 and <= 10 } && id.All(char.IsAsciiDigit);

    public sealed record LaunchError(string Code, string Error);

    private static readonly LaunchError Off = new("off",
        "Turn on \"Let the phone start games\" in this Steam library widget's settings");

    /// <summary>Steam's own runtimes and redistributables, which are not games.</summary>
    private static readonly HashSet<string> Tools = new()
    {
        "228980", "1007", "1070560", "1391110", "1628350", "1493710", "2180100", "2348590", "250820", "1826330"
    };

    private static readonly string[] CoverNames =
        { "library_600x900.jpg", "library_600x900_2x.jpg", "library_capsule.jpg", "header.jpg" };

    // -- shared -----------------------------------------------------------------

    /// <summary>The Steam folder, looked up again at most once a minute.</summary>
    private string? Root()
    {
        lock (_gate)
        {
            // A missing Steam (null) is cached for the minute as well, so a fresh install shows up
            // within a minute.
            if (Clock() - _rootAt < 60000) return _root;
        }
        string? root;
        // Any failure while looking is treated as Steam not being found.
        try { root = FindRoot(); }
        catch { root = null; }
        lock (_gate)
        {
            _root = root;
            _rootAt = Clock();
        }
        return root;
    }

    /// <summary>The installed games; a recent scan is reused, and while another scan is
    /// running the last result is returned.</summary>
    private List<SteamGame> Games()
    {
        lock (_gate)
        {
            // Fast path without the semaphore: a result under two seconds old is reused.
            if (Clock() - _scannedAt < MinScanMs) return _games;
        }
        // A zero wait never blocks. If another scan is running, the last published list is
        // returned instead.
        var fresh = Rescan(0, force: false);
        if (fresh is not null) return fresh;
        lock (_gate) return _games;
    }

    /// <summary>Scans the library, waiting at most waitMs for a scan already running.
    /// Null when that wait ran out.</summary>
    private List<SteamGame>? Rescan(int waitMs, bool force)
    {
        // Only one scan runs at a time; waitMs 0 fails at once when one is running.
        if (!_scan.Wait(waitMs)) return null;
        try
        {
            if (!force)
            {
                // Checked again after getting the semaphore, since a scan that just finished makes
                // this one unnecessary. A forced rescan skips this.
                lock (_gate)
                {
                    if (Clock() - _scannedAt < MinScanMs) return _games;
                }
            }
            var root = Root();
            // With no Steam folder the list becomes empty and no error is reported.
            var games = new List<SteamGame>();
            string? error = null;
            if (root is not null)
            {
                try
                {
                    games = Scan(root);
                }
                catch (Exception ex)
                {
                    _log.LogDebug("steam library: {Msg}", ex.Message);
                    error = "The Steam library could not be read";
                    // A failed scan keeps the previous list but reports the error. The scan time
                    // is still stamped, so a failing library is retried at most every two seconds.
                    lock (_gate) games = _games;
                }
            }
            lock (_gate)
            {
                _games = games;
                _error = error;
                _scannedAt = Clock();
            }
            return games;
        }
        finally
        {
            _scan.Release();
        }
    }

    /// <summary>Reads every app manifest in every library folder. A manifest whose time and
    /// size are unchanged is not read again.</summary>
    private List<SteamGame> Scan(string root)
    {
        var lastPlayed = LastPlayedFromLocalConfig(root);
        var byId = new Dictionary<string, SteamGame>();
        var seen = new HashSet<string>(PathComparer);
        foreach (var folder in Folders(root))
        {
            var apps = Path.Combine(folder, "steamapps");
            if (!FolderExists(apps)) continue;
            List<string> files;
            try
            {
                files = Directory.EnumerateFiles(apps, "appmanifest_*.acf").ToList();
            }
            catch
            {
                continue;
            }
            foreach (var file in files)
            {
                seen.Add(file);
                SteamGame? game;
                try
                {
                    var info = new FileInfo(file);
                    // A manifest rewritten with the same time and size is not read again.
                    if (_manifests.TryGetValue(file, out var cached) && cached.Item1 == info.LastWriteTimeUtc && cached.Item2 == info.Length)
                        game = cached.Item3;
                    else
                    {
                        game = null;
                        // Manifests over 1 MiB (1048576 bytes) are never parsed; they are cached
                        // as null.
                        if (info.Length <= MaxManifestBytes)
                        {
                            game = ReadManifest(File.ReadAllText(file));
                            ManifestReads++;
                        }
                        _manifests[file] = (info.LastWriteTimeUtc, info.Length, game);
                    }
                }
                catch
                {
                    // Read failures are not cached, so the file is tried again next scan. It is
                    // already in seen, so any older cache entry is kept.
                    continue;
                }
                if (game is null) continue;
                // The later of the manifest time and the user's local config time wins.
                if (lastPlayed.TryGetValue(game.Id, out var played) && played > game.LastPlayed)
                    game = game with { LastPlayed = played };
                game = game with { Cover = HasCover(root, game.Id) };
                // The same id in two library folders: a ready copy replaces one that is not ready;
                // otherwise the first one found stays.
                if (!byId.TryGetValue(game.Id, out var other) || (other.State != "ready" && game.State == "ready"))
                    byId[game.Id] = game;
            }
        }
        // Cache entries for manifests not seen this scan are dropped. That includes those in
        // folders that vanished or could not be listed.
        foreach (var stale in _manifests.Keys.Where(k => !seen.Contains(k)).ToList())
            _manifests.Remove(stale);
        return byId.Values.ToList();
    }

    /// <summary>Whether a game has artwork; answers are kept until the artwork cache
    /// changes or five minutes pass.</summary>
    private bool HasCover(string root, string id)
    {
        DateTime stamp;
        try
        {
            stamp = Directory.GetLastWriteTimeUtc(Path.Combine(root, "appcache", "librarycache"));
        }
        catch
        {
            stamp = DateTime.MinValue;
        }
        var now = Clock();
        // The whole cover cache is cleared when the artwork folder's write time changes, or after
        // 300000 ms (five minutes). An unreadable folder time reads as DateTime.MinValue.
        if (stamp != _coverStamp || now - _coversAt > 300000)
        {
            _covers.Clear();
            _coverStamp = stamp;
            _coversAt = now;
        }
        if (!_covers.TryGetValue(id, out var has))
            _covers[id] = has = FindCover(root, id) is not null;
        return has;
    }

    /// <summary>The library folders Steam knows, always including its own folder.</summary>
    private List<string> Folders(string root)
    {
        var path = Path.Combine(root, "steamapps", "libraryfolders.vdf");
        // The copy under steamapps is preferred; the config copy is only used when it is absent.
        if (!File.Exists(path))
            path = Path.Combine(root, "config", "libraryfolders.vdf");
        try
        {
            var info = new FileInfo(path);
            // A missing file is not cached, so it is looked for again on every scan.
            if (!info.Exists) return new List<string> { root };
            if (_folders is { } cached && cached.Item1 == path && cached.Item2 == info.LastWriteTimeUtc && cached.Item3 == info.Length)
                return cached.Item4;
            // Over 1 MiB, only Steam's own folder is used, and that answer is cached until the
            // file changes.
            var folders = info.Length > MaxManifestBytes
                ? new List<string> { root }
                : LibraryFolders(root, File.ReadAllText(path));
            _folders = (path, info.LastWriteTimeUtc, info.Length, folders);
            return folders;
        }
        catch
        {
            return new List<string> { root };
        }
    }

    /// <summary>Last-played times from the most recently written user's local config.</summary>
    private Dictionary<string, long> LastPlayedFromLocalConfig(string root)
    {
        var path = LocalConfigPath(root);
        if (path is null) return new Dictionary<string, long>();
        try
        {
            var info = new FileInfo(path);
            if (_localConfig is { } cached && cached.Item1 == path && cached.Item2 == info.LastWriteTimeUtc && cached.Item3 == info.Length)
                return cached.Item4;
            // The local config may be up to 32 MiB (33554432 bytes).
            var played = info.Length <= MaxLocalConfigBytes
                ? LastPlayed(VdfNode.Parse(File.ReadAllText(path)))
                : new Dictionary<string, long>();
            _localConfig = (path, info.LastWriteTimeUtc, info.Length, played);
            return played;
        }
        catch
        {
            return new Dictionary<string, long>();
        }
    }

    // -- paths themselves --------------------------------------------------------

    /// <summary>The first usual Steam folder on this operating system that has a steamapps folder.</summary>
    internal static string? DefaultRoot(string home)
    {
        var candidates = new List<string>();
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                if (key?.GetValue("SteamPath") is string { Length: > 0 } steamPath)
                    candidates.Add(steamPath.Replace('/', '\\'));
            }
            catch
            {
            }
            foreach (var variable in new[] { "ProgramFiles(x86)", "ProgramFiles" })
            {
                var dir = Environment.GetEnvironmentVariable(variable);
                if (!string.IsNullOrEmpty(dir))
                    candidates.Add(Path.Combine(dir, "Steam"));
            }
        }
        else if (OperatingSystem.IsMacOS())
        {
            candidates.Add(Path.Combine(home, "Library", "Application Support", "Steam"));
        }
        else
        {
            candidates.Add(Path.Combine(home, ".steam", "steam"));
            candidates.Add(Path.Combine(home, ".local", "share", "Steam"));
            candidates.Add(Path.Combine(home, ".var", "app", "com.valvesoftware.Steam", ".local", "share", "Steam"));
            candidates.Add(Path.Combine(home, "snap", "steam", "common", ".local", "share", "Steam"));
        }
        return candidates.FirstOrDefault(c => Directory.Exists(Path.Combine(c, "steamapps")));
    }

    /// <summary>The folders listed in libraryfolders.vdf, after Steam's own folder, without duplicates.</summary>
    internal static List<string> LibraryFolders(string root, string libraryFoldersVdf)
    {
        var folders = new List<string> { root };
        var list = VdfNode.Parse(libraryFoldersVdf)["libraryfolders"];
        if (list is not null)
        {
            foreach (var (key, node) in list.Children)
            {
                // Only numbered entries are library folders. Each is either a plain path string or
                // a node with a "path" value.
                if (!key.All(char.IsAsciiDigit)) continue;
                var path = node.Value ?? node.Str("path");
                if (!string.IsNullOrWhiteSpace(path))
                    folders.Add(path);
            }
        }
        // Trailing separators are trimmed before removing duplicates, so "D:\Games\" and
        // "D:\Games" count once. Distinct keeps the first one, so Steam's own folder stays first.
        return folders.Select(f => f.TrimEnd('/', '\\')).Distinct(PathComparer).ToList();
    }

    /// <summary>One game from an app manifest, or null for a broken manifest or one of
    /// Steam's own tools and runtimes.</summary>
    internal static SteamGame? ReadManifest(string text)
    {
        var doc = VdfNode.Parse(text, out var ok);
        if (!ok) return null;
        var app = doc["AppState"];
        var id = app?.Str("appid");
        // IsAppId has ruled out null by the time Tools is checked, so id! below is sound.
        if (app is null || !IsAppId(id) || Tools.Contains(id!)) return null;
        var name = app.Str("name");
        if (string.IsNullOrWhiteSpace(name))
            name = "App " + id;
        if (name.StartsWith("Proton ", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Steamworks ", StringComparison.OrdinalIgnoreCase))
            return null;
        var (state, progress) = StateOf(app.Long("StateFlags"), app.Long("BytesToDownload"), app.Long("BytesDownloaded"));
        // Bytes to gigabytes with one decimal: 12345678901 bytes gives 12.3. Cover starts false;
        // Scan fills it in.
        return new SteamGame(id!, name, app.Long("LastPlayed"), Math.Round(app.Long("SizeOnDisk") / 1e9, 1), state, progress, false);
    }

    /// <summary>The install state from Steam's state flags, with the download progress
    /// while a game is not ready.</summary>
    internal static (string State, double? Progress) StateOf(long flags, long toDownload, long downloaded)
    {
        // No progress when nothing is due to download. Otherwise it is clamped to 0-1 and rounded
        // to three places: 750 of 1000 gives 0.75.
        double? progress = toDownload <= 0
            ? null
            : Math.Round(Math.Clamp((double)downloaded / toDownload, 0d, 1d), 3);
        // The checks run in this order, so flags matching more than one mask report the first
        // match. "ready" never carries progress.
        if ((flags & 0x800200) != 0) return ("paused", progress);
        if ((flags & 0x7F0500) != 0) return ("updating", progress);
        if ((flags & 2) != 0 || (flags & 4) == 0) return ("update", progress);
        return ("ready", null);
    }

    /// <summary>The localconfig.vdf written most recently among the users on this computer.</summary>
    internal static string? LocalConfigPath(string root)
    {
        var userdata = Path.Combine(root, "userdata");
        if (!Directory.Exists(userdata)) return null;
        try
        {
            // With several users, the config written most recently is the one used.
            return Directory.EnumerateDirectories(userdata)
                .Select(d => Path.Combine(d, "config", "localconfig.vdf"))
                .Where(f => File.Exists(f))
                .OrderByDescending(f => File.GetLastWriteTimeUtc(f))
                .FirstOrDefault();
        }
        catch
        {
            return null;
        }
    }

    internal static Dictionary<string, long> LastPlayed(VdfNode localConfig)
    {
        var apps = localConfig["UserLocalConfigStore"]?["Software"]?["Valve"]?["Steam"]?["apps"];
        var result = new Dictionary<string, long>();
        if (apps is null) return result;
        foreach (var (id, node) in apps.Children)
        {
            if (!IsAppId(id)) continue;
            var played = node.Long("LastPlayed");
            // Zero or negative times are left out, so they never replace a manifest's own time.
            if (played > 0)
                result[id] = played;
        }
        return result;
    }

    /// <summary>A cover image for the game from Steam's artwork cache, or null. Only
    /// regular files inside the cache are returned, never through a link.</summary>
    internal static string? FindCover(string root, string appId)
    {
        if (!IsAppId(appId)) return null;
        string cache;
        try
        {
            // Made absolute so SafeCover's prefix test compares like with like.
            cache = Path.GetFullPath(Path.Combine(root, "appcache", "librarycache"));
        }
        catch
        {
            return null;
        }
        if (!Directory.Exists(cache)) return null;

        var own = Path.Combine(cache, appId);
        // The per-game folder is searched only if it is not itself a link. The exact name is tried
        // first, then up to two levels down, skipping reparse points.
        if (Directory.Exists(own) && !IsLink(own))
        {
            var options = new EnumerationOptions
            {
                RecurseSubdirectories = true,
                MaxRecursionDepth = 2,
                IgnoreInaccessible = true,
                AttributesToSkip = FileAttributes.ReparsePoint,
                MatchCasing = MatchCasing.CaseInsensitive
            };
            foreach (var name in CoverNames)
            {
                var direct = Path.Combine(own, name);
                if (SafeCover(cache, direct)) return direct;
                try
                {
                    foreach (var found in Directory.EnumerateFiles(own, name, options))
                    {
                        if (SafeCover(cache, found)) return found;
                    }
                }
                catch
                {
                }
            }
        }
        // Fallback for flat files in the cache, for example "440_header.jpg".
        foreach (var name in CoverNames)
        {
            var flat = Path.Combine(cache, appId + "_" + name);
            if (SafeCover(cache, flat)) return flat;
        }
        return null;
    }

    /// <summary>A non-empty file of bounded size inside the cache, with no link on the way.</summary>
    internal static bool SafeCover(string cache, string file)
    {
        try
        {
            var full = Path.GetFullPath(file);
            var dir = Path.TrimEndingDirectorySeparator(Path.GetFullPath(cache));
            var prefix = dir + Path.DirectorySeparatorChar;
            // The trailing separator keeps a sibling such as "librarycache2" from passing as
            // inside the cache.
            if (!full.StartsWith(prefix, PathComparison)) return false;
            var info = new FileInfo(full);
            if (!info.Exists || info.Length == 0 || info.Length > MaxCoverBytes || IsLink(full)) return false;
            // Every folder from the file up to the cache itself is checked; a link anywhere on the
            // way rejects the file.
            for (var d = info.Directory; d is not null && d.FullName.Length >= dir.Length; d = d.Parent)
            {
                if (IsLink(d.FullName)) return false;
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Whether the path is a link or reparse point; anything unreadable counts as one.</summary>
    internal static bool IsLink(string path)
    {
        try
        {
            FileSystemInfo info = Directory.Exists(path) ? new DirectoryInfo(path) : new FileInfo(path);
            return (info.Attributes & FileAttributes.ReparsePoint) != 0 || info.LinkTarget is not null;
        }
        catch
        {
            // Failing closed here makes SafeCover and FindCover reject anything they cannot
            // inspect.
            return true;
        }
    }

    /// <summary>The running game: HKCU on Windows, Steam's own registry.vdf elsewhere.
    /// Zero when no game is running or it cannot be read.</summary>
    internal long ReadRunningAppId(string? root)
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
                // A missing key, or a value that is not an int, reads as no game running.
                return key?.GetValue("RunningAppID") is int id ? id : 0;
            }
            catch
            {
                return 0;
            }
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The home copy is tried before the one in the Steam folder. With no Steam folder the
        // empty entry is skipped.
        foreach (var file in new[] { Path.Combine(home, ".steam", "registry.vdf"), root is null ? "" : Path.Combine(root, "registry.vdf") })
        {
            if (file.Length == 0) continue;
            try
            {
                var info = new FileInfo(file);
                if (!info.Exists) continue;
                // Locked, unlike the scan caches, because View calls this outside the scan
                // semaphore.
                lock (_gate)
                {
                    if (_registryVdf is { } cached && cached.Item1 == file && cached.Item2 == info.LastWriteTimeUtc && cached.Item3 == info.Length)
                        return cached.Item4;
                }
                // Files over 4 MiB (4194304 bytes) are not parsed; they count as no game running,
                // and that is cached until the file changes.
                var id = info.Length <= MaxRegistryBytes ? RunningAppIdFromRegistryVdf(File.ReadAllText(file)) : 0L;
                lock (_gate)
                {
                    _registryVdf = (file, info.LastWriteTimeUtc, info.Length, id);
                }
                return id;
            }
            catch
            {
                continue;
            }
        }
        return 0;
    }

    internal static long RunningAppIdFromRegistryVdf(string text) =>
        VdfNode.Parse(text)["Registry"]?["HKCU"]?["Software"]?["Valve"]?["Steam"]?.Long("RunningAppID") ?? 0;
}
