using System.Diagnostics;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace ZenreNo.Agent;

/// <summary>
/// Games ZenreNo finds outside Steam, whose programs are then started from
/// the phone. They come from two places. The first is what the Epic, EA, GOG,
/// Ubisoft and Rockstar launchers saved, read from their files and the
/// registry and never by running those launchers. On Linux, Heroic's and
/// Lutris's records are used instead. The second is what lies in a fixed
/// disk's own game folders with a program of its own.
/// <para>Looked for only while a Steam library widget is configured. Steam's
/// own games are left out, because they belong to Steam's lists.</para>
/// </summary>
public sealed partial class OtherGames(ConfigStore config, ILogger<OtherGames> log, GameCovers? covers = null)
{
  /// <summary>
  /// Drive, GOG, EA and Rockstar games always have an Exe, and Heroic and Lutris games only a Url.
  /// Launch uses the Url whenever one is set.
  /// </summary>
  internal sealed record Found(string Id, string Name, string Source, string Dir, string? Exe, string? Url);

  /// <summary>How often the launchers and the disks are read again, how soon
  /// a failed or partial read is retried, and how far a disk is walked: the
  /// folders looked at are capped per disk and per game, so one huge folder
  /// cannot hold up a whole pass.</summary>
  internal const int RescanMs = 600000;
  internal const int DriveRescanMs = 3600000;
  internal const int RetryMs = 60000;
  internal const int MaxGamesPerFolder = 200;
  internal const int MaxFilesPerGame = 2000;
  /// <summary>
  /// The starting folder is level 0, so folders down to three levels below it are opened.
  /// </summary>
  internal const int MaxDepth = 3;
  internal const int MaxFoldersPerGame = 400;
  internal const int MaxFoldersPerDrive = 20000;

  private const string TrustedInstaller = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
  private const string AuthenticatedUsers = "S-1-5-11";
  /// <summary>
  /// Judge weighs only these rights bits, and an allow rule that holds none of them is ignored.
  /// </summary>
  internal const long ReplaceRights = 1343029318L;
  /// <summary>
  /// These are the only bits that Authenticated Users may hold at a drive root.
  /// </summary>
  internal const long RootCreateRights = 65542L;
  private const int MaxRecordBytes = 16777216;
  internal const int LutrisTimeoutMs = 15000;
  private const string HeroicFlatpak = "com.heroicgameslauncher.hgl";
  private const string LutrisFlatpak = "net.lutris.Lutris";

  /// <summary>
  /// Reparse points such as links and junctions, and system-marked entries, are never listed or
  /// entered. Unreadable folders are skipped instead of throwing.
  /// </summary>
  private static readonly EnumerationOptions Walk = new()
  {
    AttributesToSkip = FileAttributes.System | FileAttributes.ReparsePoint,
    IgnoreInaccessible = true,
    MatchCasing = MatchCasing.CaseInsensitive,
  };

  private readonly Lock _gate = new();
  private List<Found> _found = [];
  private Dictionary<string, string[]> _names = [];
  /// <summary>
  /// This starts far in the past so the first request always scans. TickCount64 counts from boot,
  /// so a start of 0 would make an empty list look fresh for the first ten minutes after boot. 1L
  /// &lt;&lt; 40 ms is about 34 years.
  /// </summary>
  private long _scannedAt = -(1L << 40);
  private List<Found> _onDrives = [];
  private long _drivesAt = -(1L << 40);
  /// <summary>
  /// For the same reason, Clock() &lt; _retryAt stays false until a failed pass sets a real retry
  /// time.
  /// </summary>
  private long _retryAt = -(1L << 40);
  private List<Found> _lastLaunchers = [];
  /// <summary>
  /// This is set once and never cleared. Only the first scan is ever waited for, and every later
  /// scan runs behind the last answer.
  /// </summary>
  private long? _firstDeadline;
  private int _looks;
  private Task? _scanning;
  /// <summary>
  /// _looks is changed under the lock, so reads made outside it go through Volatile.
  /// </summary>
  internal int Looks => Volatile.Read(ref _looks);

  /// <summary>Overridable so a test can stand up the time and the launchers
  /// instead of their being taken from the machine it runs on.</summary>
  internal Func<long> Clock { get; init; } = () => Environment.TickCount64;

  internal Func<IEnumerable<Found>> Launchers { get; init; } = DefaultLaunchers;

  /// <summary>Overridable so a test can see what would be started without
  /// starting it.</summary>
  internal Action<ProcessStartInfo> StartProcess { get; init; } = psi =>
  {
    // Disposing frees only the handle, and the started program keeps running. Process.Start can
    // return null for a shell start, which using allows.
    using (Process.Start(psi)) { }
  };

  /// <summary>How long requests wait for the first scan's answer. The wait
  /// ends at one fixed moment, counted from when the first scan began. Every
  /// later request gets the last answer at once.</summary>
  internal int FirstWaitMs { get; init; } = 8000;

  /// <summary>Overridable for the same reason as the launchers. By default it
  /// holds the games on the fixed, ready drives on Windows and none
  /// elsewhere.</summary>
  internal Func<IEnumerable<Found>> Disks { get; init; } = () => OperatingSystem.IsWindows()
    ? FromDrives(DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed && d.IsReady).Select(d => d.RootDirectory.FullName))
    : [];

  /// <summary>A picture for a game that has no cover: its executable's own
  /// icon, taken the way every shortcut's icon is, else null.</summary>
  internal Func<string, byte[]?> ReadIcon { get; init; } = exe =>
    ShortcutIcons.Icon(new Shortcut { Id = "game", Cmd = exe });

  private bool Wanted() => config.Get().Widgets(true)
    .Any(w => w.Type == "steam-library");

  /// <summary>Art is fetched only when there is a cover cache and the
  /// configuration asks for covers.</summary>
  private bool CoversWanted() => covers is not null && GameCovers.WantedBy(config.Get());

  /// <summary>Whether the Steam library widget that asked refuses to let the
  /// phone start the games found outside Steam. A widget that cannot be found
  /// refuses.</summary>
  internal SteamLibrary.LaunchError? LaunchRefused(string deviceId, string widget)
  {
    var w = PanelWidgets.Find(config.Get(), deviceId, widget, "steam-library");
    // Both switches must be exactly true. A missing setting counts as off.
    if (w is not null && w.Bool("allowLaunch") == true)
      return w.Bool("allowLaunchOthers") != true ? LaunchOff : null;
    return StartingOff;
  }

  /// <summary>The games found, sorted by name. Each one lists the shortcuts
  /// that start it. When covers are wanted, a cover is asked for every game,
  /// and a game whose cover is already cached is marked as having one.</summary>
  public IReadOnlyList<OtherGame> List()
  {
    var found = Games();
    if (found.Count == 0) return []; // not looked for on this widget, or nothing there
    var programs = config.Get().Shortcuts
      .Where(s => ShortcutIcons.LooksLikeFilePath(s.Cmd))
      .Select(s => (s.Id, File: s.Cmd.Trim().Trim('"')))
      .ToList();
    var games = found.OrderBy(g => g.Name, StringComparer.OrdinalIgnoreCase).ToList();
    var art = CoversWanted();
    // The cache is asked with every name a game goes by, as gathered by the
    // last scan, or with its listed name when the scan gathered none.
    if (art)
    {
      Dictionary<string, string[]> names;
      // Refresh swaps in a new dictionary and never edits the held one, so this snapshot can be
      // read after the lock is released.
      lock (_gate) names = _names;
      covers!.Want(games.Select(g => (g.Id, names.GetValueOrDefault(g.Id) ?? [g.Name])));
    }
    // A cached cover counts as a picture even when there is no program. Otherwise only a game with
    // a program has one, its icon.
    return games.Select(g => art && covers!.CoverFile(g.Id) is not null ?
        new OtherGame(g.Id, g.Name, g.Source, true, StartedBy(g, programs), true) :
        new OtherGame(g.Id, g.Name, g.Source, g.Exe is not null, StartedBy(g, programs), false)).ToList();
  }

  /// <summary>The shortcuts that start one of the games found outside Steam:
  /// those whose file lies under the game's folder.</summary>
  internal static IReadOnlyList<string> StartedBy(Found game, IEnumerable<(string Id, string File)> programs)
  {
    // Norm ends the folder with a backslash, so "C:\Game" does not claim "C:\Games2\run.exe": the
    // test is made against "C:\Game\".
    var dir = Norm(game.Dir);
    return programs
      .Where(p => Norm(p.File).StartsWith(dir, StringComparison.OrdinalIgnoreCase))
      .Select(p => p.Id).Distinct().ToList();
  }

  private List<Found> Games()
  {
    // Delegates compare by target and method, so this holds only while Launchers is the default. A
    // test that replaces it runs on any system.
    if (!OperatingSystem.IsWindows()
      && !OperatingSystem.IsLinux()
      && Launchers == (Func<IEnumerable<Found>>)DefaultLaunchers)
      return []; // not a kind of computer these are found on
    if (!Wanted()) return []; // nothing on this screen asks for them, so nothing walks the disks
    Task scan;
    long deadline;
    lock (_gate)
    {
      // A fresh answer goes out at once. So does the last answer while a failed
      // read waits for its retry. A scan already under way is joined rather than
      // started again.
      if (Clock() - _scannedAt < RescanMs || Clock() < _retryAt) return _found;
      // Under the lock only one Refresh runs at a time. Refresh clears _scanning under the same
      // lock when it ends, so the next stale request starts a new one.
      scan = _scanning ??= Task.Run(Refresh);
      // The deadline is pinned when the first scan begins. Whoever arrives after
      // it reads the last list at once.
      deadline = _firstDeadline ??= Environment.TickCount64 + FirstWaitMs;
    }
    // The wait is zero once the deadline has passed, and the caller then gets whatever list is
    // held, which is empty if the first scan has not finished. The value never exceeds
    // FirstWaitMs, so the int cast below cannot overflow.
    var wait = Math.Max(0, deadline - Environment.TickCount64);
    // Refresh catches its own failures, so this wait only ends or times out and never throws for a
    // failed scan.
    if (wait > 0) scan.Wait((int)wait);
    lock (_gate) return _found;
  }

  private void Refresh()
  {
    List<Found>? games = null;
    var shortAnswer = false;
    var names = new Dictionary<string, string[]>();
    try
    {
      List<Found>? onDisk;
      // The last disk walk is reused for an hour.
      lock (_gate) onDisk = Clock() - _drivesAt < DriveRescanMs ? _onDrives : null;
      if (onDisk is null)
      {
        // The disks are walked at most once an hour, while the launchers are
        // read on every pass.
        onDisk = Disks().ToList();
        // The time is stamped after the walk, so the hour counts from when the walk ended.
        lock (_gate) { _onDrives = onDisk; _drivesAt = Clock(); }
      }
      List<Found> launchers;
      try
      {
        launchers = Launchers().ToList();
        // ToList sits inside the try, so a lazily built list that fails while being read is caught
        // here and not later in Scan.
        lock (_gate) _lastLaunchers = launchers;
      }
      catch (PartialLaunchers partial)
      {
        // One launcher's records could not be read but another's were: the heard
        // sources are kept, and the silent one stands on the copy the agent held.
        // The answer is trusted only until the retry, so the read is made again
        // soon.
        log.LogWarning("could not read one launcher's games; its last ones are kept");
        shortAnswer = true;
        // These include the failing launcher's last good list, or nothing for it if it was never
        // read.
        launchers = partial.Games.ToList();
        lock (_gate) _lastLaunchers = launchers;
      }
      catch (Exception ex)
      {
        // The last answer from the launchers stands until the retry, and what the
        // disks say still goes through.
        log.LogWarning("could not read the launchers' games: {Msg}", ex.Message);
        shortAnswer = true;
        // This is empty if no read has ever succeeded.
        lock (_gate) launchers = _lastLaunchers;
      }
      // Launchers go first, so when a launcher's record and a disk folder name the same or nested
      // folders, the launcher's entry is the one kept.
      games = Scan(launchers, onDisk);
      // Every name a game might go by is kept for the cover cache to search
      // with. The cache itself decides which name is best.
      if (covers is not null)
        foreach (var g in games) names[g.Id] = GameCovers.NamesOf(g.Name,
          // Epic's manifests already give the game's proper name.
          g.Source == "epic" ? null : GameCovers.ProductName(g.Exe));
    }
    catch (Exception ex)
    {
      log.LogWarning("could not look for other games: {Msg}", ex.Message);
    }
    lock (_gate)
    {
      // games is null only when the pass itself failed, for example when the disk walk threw. The
      // previous list and names then stay.
      if (games is not null) { _found = games; _names = names; }
      // An answer that failed or came back partial is still delivered. It is
      // trusted only until the retry.
      if (games is not null && !shortAnswer) _scannedAt = Clock();
      else _retryAt = Clock() + RetryMs;
      _scanning = null;
      // This counts finished passes, whether they succeeded or not.
      _looks++;
    }
  }

  /// <summary>What the phone is told when the widget does not let it start
  /// these games.</summary>
  internal static readonly SteamLibrary.LaunchError StartingOff = new("off",
    "Turn on \"Let the phone start games\" in this Game library widget's settings");
  internal static readonly SteamLibrary.LaunchError LaunchOff = new("othersoff",
    "Turn on \"Let the phone start the games found outside Steam\" in this " +
    "Game library widget's settings");

  internal static readonly SteamLibrary.LaunchError Unprotected = new("unsafe",
    "That game's folder can be changed by other accounts on this computer, so it is not started from the phone");

  /// <summary>The launchers' games and the disks' games merged, with the
  /// launchers' games first. A game whose folder is inside another kept game's
  /// folder, or contains one, is dropped. So is anything in a Steam library,
  /// because Steam's own lists already have it.</summary>
  /// <returns>The games that were kept.</returns>
  internal static List<Found> Scan(IEnumerable<Found> launchers, IEnumerable<Found> others)
  {
    var kept = new List<string>();
    var list = new List<Found>();
    foreach (var g in launchers.Concat(others))
    {
      var dir = Norm(g.Dir);
      // Norm always ends with a backslash, so a length of 1 means an empty or unreadable folder,
      // which Norm turns into "\". The two-way prefix test drops duplicates as well as nesting.
      // Once "D:\Games\Star\" is kept, a later "D:\Games\Star\Extra\" or "D:\Games\" is dropped.
      if (dir.Length <= 1 || dir.Contains(@"\steamapps\", StringComparison.OrdinalIgnoreCase)
        || kept.Any(d => d.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
          || dir.StartsWith(d, StringComparison.OrdinalIgnoreCase))) continue;
      kept.Add(dir);
      list.Add(g);
    }
    return list;
  }

  // Gives at most max entries. A listing that fails, at its start or partway
  // through, just ends there.
  internal static IEnumerable<string> Entries(Func<IEnumerable<string>> listing, int max)
  {
    IEnumerator<string> e;
    // A listing that throws at its start, for example on a folder that is gone, gives nothing.
    try { e = listing().GetEnumerator(); } catch { yield break; }
    // The enumerator is disposed even when the caller stops before max.
    using (e)
      for (var n = 0; n < max; n++)
      {
        string name;
        // C# allows no yield return inside a try that has a catch, so only MoveNext and Current
        // are guarded and the item is yielded outside it. A listing that throws partway through
        // gives what it had so far and does not fail the whole walk.
        try { if (!e.MoveNext()) yield break; name = e.Current; }
        catch { yield break; }
        yield return name;
      }
  }

  private static IEnumerable<string> Folders(string dir, int max) =>
    Entries(() => Directory.EnumerateDirectories(dir, "*", Walk), max);

  /// <summary>Folders that hold games rather than being one: they are walked
  /// into.</summary>
  private static readonly HashSet<string> Holders = new(StringComparer.OrdinalIgnoreCase)
  {
    // The words used for a folder of games, in the languages Windows uses.
    "Games", "Jogos", "Juegos", "Jeux", "Spiele", "Giochi", "Gry", "Игры",
    "Program Files", "Program Files (x86)", "XboxGames",
    "Epic Games", "GOG Games", "GOG Galaxy", "Origin Games", "EA Games",
    "Electronic Arts", "Rockstar Games", "Ubisoft", "Ubisoft Game Launcher",
    "Riot Games", "Battle.net", "Blizzard Entertainment", "Bethesda.net Launcher",
    "Amazon Games",
  };

  private static readonly HashSet<string> NotGames = new(StringComparer.OrdinalIgnoreCase)
  {
    // The system's own folders.
    "Windows", "ProgramData", "Users", "$Recycle.Bin", "System Volume Information",
    "Recovery", "PerfLogs", "MSOCache", "Intel", "AMD", "NVIDIA", "NVIDIA Corporation",
    "Common Files", "WindowsApps", "Microsoft", "Windows Defender", "dotnet",
    // Launchers and their helpers, kept beside the games but not games themselves.
    "Steam", "SteamLibrary", "Launcher", "EA Desktop", "EA app", "Origin",
    "Social Club", "Epic Games Launcher", "Epic Online Services", "DirectXRedist",
    "GalaxyClient", "Battle.net Launcher",
    // Folders of data and tools, not games of their own.
    "cache", "data", "locales", "logs", "node_modules", "site-packages",
    "Python", "Git", "Java", "Windows.old", "inetpub",
  };

  /// <summary>A launcher's own folder whose games lie in a "games" folder
  /// inside it.</summary>
  private static readonly HashSet<string> LauncherHomes = new(StringComparer.OrdinalIgnoreCase) { "Ubisoft Game Launcher" };

  /// <summary>Files that cannot be anything but a game's own.</summary>
  private static readonly string[] SureFiles =
  [
    "steam_api.dll", "steam_api64.dll", "unityplayer.dll",
    "gameuxinstallhelper.dll", "amd_ags_x64.dll", "mss32.dll", "mss64.dll",
    "physxloader.dll",
    "xlive.dll", "eossdk-win64-shipping.dll", "eossdk-win32-shipping.dll",
  ];

  private static readonly string[] SureStarts = ["bink", "uplay_r", "upc_r", "nvphysx", "galaxy64", "galaxy.dll"];

  private static readonly HashSet<string> SureExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".rpf", ".bik", ".bk2", ".vpk", ".ucas", ".utoc", ".forge", ".bsa", ".ba2", ".ggpk", ".asi",
      ".gcf", ".usm" };

  /// <summary>Things a game's files bear more witness than a name but that
  /// something else's folder can hold too - two different ones are needed.</summary>
  private static readonly string[] MaybeFiles = ["xinput1_3.dll", "d3dx9_43.dll", "d3dx9_42.dll", "openal32.dll",
    "fmod.dll", "fmod64.dll", "fmodex.dll", "fmodex64.dll", "fmodstudio.dll"];

  private static readonly string[] MaybeStarts = ["eaanticheat", "easyanticheat", "battleye"];

  private static readonly HashSet<string> MaybeExtensions = new(StringComparer.OrdinalIgnoreCase) { ".toc", ".sb", ".wad" };

  /// <summary>Words and word beginnings in a program's name that mark it as a
  /// helper rather than the game.</summary>
  private static readonly HashSet<string> HelperWords = new(StringComparer.Ordinal)
  {
    "setup", "redist", "vcredist", "directx", "report", "reporter", "helper", "patch", "patcher",
    "anticheat", "eac", "battleye", "beservice", "cleanup", "dotnet", "touchup", "cef", "cefprocess",
    "activation", "register", "uploader", "benchmark", "config", "configurator", "settings", "server",
    "dedicated", "unity", "ue4", "ue5", "subprocess", "error", "debug", "debugger", "tool", "tools",
    "editor", "7z", "unrar", "physx", "oalinst", "nvidia", "browser", "encoder", "profiler", "viewer",
    "securom",
  };

  private static readonly string[] HelperStems =
  [
    "unins", "uninstall", "install", "updat", "autoupdat", "prereq", "dxsetup", "dxwebsetup", "diagnos",
    "crashhandl", "crashreport", "crashsend", "crashpad", "crashdump", "crashupload", "bugreport", "errorreport",
  ];

  /// <summary>The last games each launcher gave, kept for a read that fails.</summary>
  private static readonly Dictionary<string, List<Found>> LastBySource = new();

  /// <summary>
  /// These are the local system, the administrators group and TrustedInstaller.
  /// </summary>
  private static readonly HashSet<string> TrustedSids = new() { "S-1-5-18", "S-1-5-32-544", TrustedInstaller };

  /// <summary>Whether a folder holds a game's own files under the folder of
  /// its program: one sure sign, or two different weaker ones. A source
  /// checkout is never a game.</summary>
  internal static bool LooksLikeAGame(string dir, string exeDir, Budget? budget = null)
  {
    budget ??= new Budget(MaxFoldersPerGame);
    if (budget.Spent) return false;
    // A .git file, as a linked worktree or submodule has, counts the same as a .git folder.
    if (Directory.Exists(Path.Combine(dir, ".git")) || File.Exists(Path.Combine(dir, ".git"))) return false;
    var sure = 0;
    var seen = 0;
    var maybe = new HashSet<string>();
    var exeRoot = Norm(exeDir);
    foreach (var file in Files(dir, 0, budget))
    {
      // At most 4000 files are weighed in all, whatever the folder budget allows.
      if (++seen > 4000) break;
      var path = file.Replace('/', '\\');
      // Files yields a HEAD entry for every .git folder it meets, so a checkout anywhere within
      // MaxDepth rejects the whole folder.
      if (path.Contains(@"\.git\", StringComparison.OrdinalIgnoreCase)) return false;
      // Only files under the program's own folder count. exeRoot ends in a backslash, so a sibling
      // "Bin2" beside "Bin" is not counted.
      if (!path.StartsWith(exeRoot, StringComparison.OrdinalIgnoreCase)) continue;
      // The name is lower-cased because SureFiles, SureStarts and MaybeFiles are matched ordinally
      // against lower-case entries.
      var name = path[(path.LastIndexOf('\\') + 1)..].ToLowerInvariant();
      if (SureFiles.Contains(name) || SureStarts.Any(s => name.StartsWith(s, StringComparison.Ordinal))
        || name.EndsWith("gdf.dll", StringComparison.Ordinal) || SureExtensions.Contains(Path.GetExtension(name)))
        sure++;
      else if (MaybeFiles.Contains(name)) maybe.Add(name);
      else if (MaybeStarts.FirstOrDefault(s => name.StartsWith(s, StringComparison.Ordinal)) is { } start) maybe.Add(start);
      else if (MaybeExtensions.Contains(Path.GetExtension(name))) maybe.Add(Path.GetExtension(name));
    }
    return sure > 0 || maybe.Count > 1;
  }

  private static IEnumerable<string> Files(string dir, int depth, Budget budget)
  {
    // Each folder opened costs one from the budget, drawn before its files are listed.
    if (!budget.Take()) yield break;
    foreach (var file in Entries(() => Directory.EnumerateFiles(dir, "*", Walk), 4000)) yield return file;
    if (depth >= MaxDepth) yield break;
    foreach (var sub in Folders(dir, MaxFoldersPerGame))
    {
      var name = Path.GetFileName(sub);
      if (name.Equals("site-packages", StringComparison.OrdinalIgnoreCase)
        || name.Equals("node_modules", StringComparison.OrdinalIgnoreCase)) continue;
      if (name.Equals(".git", StringComparison.OrdinalIgnoreCase))
      {
        // Only the name is yielded, without opening the folder or checking that the file exists,
        // so LooksLikeAGame sees "\.git\" in it.
        yield return Path.Combine(sub, "HEAD");
        continue;
      }
      if (budget.Spent) break;
      foreach (var file in Files(sub, depth + 1, budget)) yield return file;
    }
  }

  private static string Norm(string dir)
  {
    string full;
    try { full = Path.GetFullPath(dir); } catch { full = dir; }
    // Both "C:\Games" and "C:\Games\" become "C:\Games\", and '/' becomes '\', so prefix tests
    // always compare whole folder names. A path that GetFullPath rejects is kept as given.
    return full.Replace('/', '\\').TrimEnd('\\') + "\\";
  }

  /// <summary>
  /// The path is lower-cased after Norm, so case, '/' and a trailing separator do not change the
  /// id. Cover and Launch check for the "x:" prefix, which is followed by 16 hex characters, 64
  /// bits of the SHA-256.
  /// </summary>
  internal static string IdOf(string where) =>
    "x:" + Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(Norm(where).ToLowerInvariant())))[..16];

  private static Found? Game(string dir, Budget? budget = null)
  {
    var name = Path.GetFileName(dir.TrimEnd('\\', '/'));
    if (name.StartsWith('.') || name.StartsWith('$') || name.StartsWith('_')) return null;
    return PickExe(dir, name, budget) is { } exe ? new Found(IdOf(dir), name, "drive", dir, exe, null) : null;
  }

  /// <summary>A launcher's named program, if it is an .exe that really lies
  /// under the game's folder, with no link on the way.</summary>
  internal static string? ProgramIn(string dir, string? file)
  {
    if (string.IsNullOrWhiteSpace(file)) return null;
    try
    {
      // Path.Combine returns file alone when file is rooted, and GetFullPath resolves "..". A
      // program named outside the folder is therefore caught by the prefix test that follows.
      var path = Path.GetFullPath(Path.Combine(dir, file.Trim().Trim('"')));
      return path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
        && Norm(path).StartsWith(Norm(Path.GetFullPath(dir)), StringComparison.OrdinalIgnoreCase)
        && !LinkBelow(dir, path) && File.Exists(path) ? path : null;
    }
    catch { return null; }
  }

  /// <summary>Whether any step from the folder down to the program is a link.
  /// A path that cannot be read counts as one.</summary>
  internal static bool LinkBelow(string dir, string exe)
  {
    try
    {
      var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir));
      var file = Path.GetFullPath(exe);
      // A path that is not under the folder is reported as having no link. Callers test
      // containment themselves.
      if (Norm(file).Length <= Norm(root).Length
        || !Norm(file).StartsWith(Norm(root), StringComparison.OrdinalIgnoreCase)) return false;
      var at = root;
      // Every step below the folder is tested, the program included. The folder itself is not,
      // because Usable covers it.
      foreach (var part in file[root.Length..].Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
        StringSplitOptions.RemoveEmptyEntries))
      {
        at = Path.Combine(at, part);
        if (SteamLibrary.IsLink(at)) return true;
      }
      return false;
    }
    catch { return true; }
  }

  /// <summary>Whether a folder is on this machine's own fixed disk: never a
  /// network share, and on Windows a drive letter of a fixed drive.</summary>
  internal static bool Local(string dir, Func<string, DriveType>? driveType = null)
  {
    if (string.IsNullOrWhiteSpace(dir)) return false;
    var path = dir.Trim();
    // These are rejected first because "\\server\share" and "//server/share" are fully qualified
    // and would pass the next test.
    if (path.Length >= 2 && path[0] is '/' or '\\' && path[1] is '/' or '\\') return false;
    if (!Path.IsPathFullyQualified(path)) return false;
    // Outside Windows, any absolute path counts as local.
    if (!OperatingSystem.IsWindows()) return true;
    // A drive-letter form such as "D:\" is required here. "\\?\" forms were already refused above.
    if (path.Length < 3 || !char.IsAsciiLetter(path[0]) || path[1] != ':') return false;
    try
    {
      return (driveType ?? (root => new DriveInfo(root).DriveType))(path[0] + @":\") == DriveType.Fixed;
    }
    catch { return false; }
  }

  /// <summary>Whether a launcher's folder may be listed: local, existing, and
  /// reached without any link on the way.</summary>
  internal static bool Usable(string dir, Func<string, bool>? isLink = null)
  {
    if (!Local(dir)) return false;
    isLink ??= SteamLibrary.IsLink;
    try
    {
      var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(dir.Trim()));
      // Outside Windows, only the final folder is tested for a link.
      if (!OperatingSystem.IsWindows()) return !isLink(full) && Directory.Exists(full);
      var root = Path.GetPathRoot(full);
      // A bare drive root such as "D:\" is never usable as a game folder.
      if (string.IsNullOrEmpty(root) || full.Length <= root.Length) return false;
      var at = root;
      // Every folder from just below the drive root down is tested. The root itself is not.
      foreach (var part in full[root.Length..].Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries))
      {
        at = Path.Combine(at, part);
        if (isLink(at)) return false;
      }
      return Directory.Exists(full);
    }
    catch { return false; }
  }

  /// <summary>Whether a program is an installer, updater, crash reporter or
  /// another helper rather than the game itself.</summary>
  internal static bool NotTheGame(string file)
  {
    file = file.Replace('/', '\\');
    if (file.Contains(@"\_CommonRedist\", StringComparison.OrdinalIgnoreCase)
      || file.Contains(@"\Redist\", StringComparison.OrdinalIgnoreCase)
      || file.Contains(@"\__Installer\", StringComparison.OrdinalIgnoreCase)) return true;
    var parts = NameParts(Path.GetFileNameWithoutExtension(file[(file.LastIndexOf('\\') + 1)..]));
    for (var i = 0; i < parts.Count; i++)
    {
      var run = "";
      // Runs join up to three neighbouring parts, because NameParts splits the words helpers are
      // named by. "UE4Editor" becomes "ue", "4", "editor", and "ue" + "4" gives the helper word
      // "ue4".
      for (var j = i; j < parts.Count && j < i + 3; j++)
      {
        run += parts[j];
        // HelperWords must match a whole run, while HelperStems only need to match its start.
        // "CrashReportClient" gives the run "crashreport", which a stem matches.
        if (HelperWords.Contains(run) || HelperStems.Any(s => run.StartsWith(s, StringComparison.Ordinal))) return true;
      }
    }
    return false;
  }

  /// <summary>A program's name in lower-case parts, split at punctuation, at
  /// digits and at capitals.</summary>
  internal static List<string> NameParts(string name)
  {
    var parts = new List<string>();
    var sb = new StringBuilder();
    void Flush()
    {
      if (sb.Length > 0) { parts.Add(sb.ToString()); sb.Clear(); }
    }
    for (var i = 0; i < name.Length; i++)
    {
      var c = name[i];
      if (!char.IsLetterOrDigit(c)) { Flush(); continue; }
      if (sb.Length > 0)
      {
        var prev = name[i - 1];
        // A name is split at a digit boundary, at a lower-to-upper change, and before the last
        // capital of a run of capitals that a lower-case letter follows. So "DXSetup" gives "dx"
        // and "setup".
        if (char.IsDigit(c) != char.IsDigit(prev)
          || char.IsUpper(c) && char.IsLower(prev)
          || char.IsUpper(c) && char.IsUpper(prev) && i + 1 < name.Length && char.IsLower(name[i + 1]))
          Flush();
      }
      sb.Append(char.ToLowerInvariant(c));
    }
    Flush();
    return parts;
  }

  /// <summary>The program most likely to be the game. A program scores higher
  /// when its name shares the game's words and when it is larger, and lower
  /// when it lies deeper in the folders.</summary>
  internal static string? PickExe(string dir, string name, Budget? budget = null)
  {
    var words = Words(name);
    (string File, double Score)? best = null;
    var seen = 0;
    foreach (var (file, depth) in Programs(dir, 0, budget ?? new Budget(MaxFoldersPerGame)))
    {
      if (++seen > MaxFilesPerGame) break;
      if (NotTheGame(file)) continue;
      long size;
      try { size = new FileInfo(file).Length; } catch { continue; }
      var own = Words(Path.GetFileNameWithoutExtension(file));
      var match = words.Count == 0 ? 0d : (double)words.Count(own.Contains) / words.Count;
      var joined = string.Concat(words);
      // This catches a program named by the game's words run together. "Star Forge 2" has the
      // words "star", "forge" and "2", and "StarForge2.exe" shares only one of them. Its own words
      // joined still contain "starforge2", so the match becomes 1. Joined names of two letters or
      // fewer are not tried.
      if (joined.Length > 2 && string.Concat(own).Contains(joined, StringComparison.Ordinal)) match = Math.Max(match, 1d);
      // A full name match is worth 10 points, as much as ten powers of ten in file size. A
      // matching 50 MB program at depth 1 scores 10 + 7.7 - 0.5 = 17.2, while an unmatched 500 MB
      // one at the top scores 8.7. Math.Max keeps an empty file from giving log10(0).
      var score = match * 10 + Math.Log10(Math.Max(size, 1)) - depth * 0.5;
      // The test is strictly greater, so a tie keeps the program found first. A folder's own
      // programs come before those in its subfolders.
      if (best is null || score > best.Value.Score) best = (file, score);
    }
    return best?.File;
  }

  private static IEnumerable<(string File, int Depth)> Programs(string dir, int depth, Budget budget)
  {
    if (!budget.Take()) yield break;
    foreach (var file in Entries(() => Directory.EnumerateFiles(dir, "*.exe", Walk), MaxFilesPerGame))
      yield return (file, depth);
    if (depth >= MaxDepth) yield break;
    foreach (var sub in Folders(dir, MaxFoldersPerGame))
    {
      if (budget.Spent) break;
      foreach (var found in Programs(sub, depth + 1, budget)) yield return found;
    }
  }

  /// <summary>A name in lower-case runs of letters and runs of digits.</summary>
  internal static List<string> Words(string name)
  {
    var words = new List<string>();
    var sb = new StringBuilder();
    void Flush()
    {
      if (sb.Length > 0) { words.Add(sb.ToString()); sb.Clear(); }
    }
    foreach (var c in name.ToLowerInvariant())
    {
      if (char.IsLetter(c))
      {
        if (sb.Length > 0 && char.IsDigit(sb[^1])) Flush();
        sb.Append(c);
      }
      else if (char.IsDigit(c))
      {
        if (sb.Length > 0 && !char.IsDigit(sb[^1])) Flush();
        sb.Append(c);
      }
      else Flush();
    }
    Flush();
    return words;
  }

  /// <summary>The games in Epic's manifests. Each game is started through
  /// Epic's own address, or through its program when the address cannot be
  /// built.</summary>
  internal static IEnumerable<Found> FromEpic(string manifests, Func<string, bool>? isLink = null)
  {
    List<string> files;
    // Only a missing folder means there are no Epic games. Any other failure surfaces while
    // Collect reads the list, so Epic is treated as failed and its last games are kept.
    try { files = Directory.EnumerateFiles(manifests, "*.item").ToList(); }
    catch (DirectoryNotFoundException) { yield break; }
    foreach (var file in files)
    {
      Found? game = null;
      try
      {
        // Manifests over 1 MiB are skipped unread.
        if (new FileInfo(file).Length > 1048576) continue;
        using var doc = JsonDocument.Parse(File.ReadAllText(file));
        var r = doc.RootElement;
        string? Str(string k) =>
          r.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        var categories = r.TryGetProperty("AppCategories", out var cats) && cats.ValueKind == JsonValueKind.Array
          ? cats.EnumerateArray().Select(x => x.GetString()).ToList()
          : new List<string?>();
        if (!categories.Contains("games") || Str("DisplayName") is not { Length: > 0 } name
          || Str("InstallLocation") is not { Length: > 0 } dir) continue;
        if (!Usable(dir, isLink)) continue;
        var launch = ProgramIn(dir, Str("LaunchExecutable"));
        var exe = launch is not null && !NotTheGame(launch) ? launch : null;
        string? url = null;
        // Every part must be made of ASCII letters, digits, '-', '.' or '_', so each goes into the
        // address as it stands. "%3A" is the escaped colon that joins them.
        if (Str("CatalogNamespace") is { } ns && Str("CatalogItemId") is { } item && Str("AppName") is { } app
          && new[] { ns, item, app }.All(x => x.Length > 0
            && x.All(ch => char.IsAsciiLetterOrDigit(ch) || ch is '-' or '.' or '_')))
          url = $"com.epicgames.launcher://apps/{ns}%3A{item}%3A{app}?action=launch&silent=true";
        // A game with neither a program nor an address cannot be started, so it is not listed.
        if (exe is null && url is null) continue;
        game = new Found(IdOf(dir), name, "epic", dir, exe, url);
      }
      catch { }
      if (game is not null) yield return game;
    }
  }

  /// <summary>The games a launcher recorded in the registry, one key per
  /// game.</summary>
  internal static IEnumerable<Found> FromKeys(string source, IEnumerable<Key> keys, Func<string, bool>? isLink = null)
  {
    foreach (var key in keys)
    {
      switch (source)
      {
        case "gog":
        {
          if (key.Value("path") is not { Length: > 0 } dir || key.Value("gameName") is not { Length: > 0 } name
            || !Usable(dir, isLink)) continue;
          var listed = ProgramIn(dir, key.Value("exe"));
          // A listed helper, or a listed program that is missing, outside the folder or reached
          // through a link, falls back to picking one from the folder.
          var exe = listed is not null && !NotTheGame(listed) ? listed : PickExe(dir, name);
          if (exe is null) continue;
          yield return new Found(IdOf(dir), name, "gog", dir, exe, null);
          break;
        }
        case "ubisoft":
        {
          // The key name goes into the uplay address as it stands, so only all-digit names are
          // used.
          if (key.Value("InstallDir") is not { Length: > 0 } dir || !key.Name.All(char.IsAsciiDigit)
            || !Usable(dir, isLink)) continue;
          var name = Path.GetFileName(dir.TrimEnd('/', '\\'));
          // The program may be null. The game is still started through its address.
          yield return new Found(IdOf(dir), name, "ubisoft", dir, PickExe(dir, name), "uplay://launch/" + key.Name + "/0");
          break;
        }
        case "ea" or "rockstar":
        {
          // The first of these values present is used. Keys matches value names ignoring case.
          var dir = key.Value("Install Dir") ?? key.Value("InstallFolder") ?? key.Value("InstallDir");
          if (dir is not { Length: > 0 } || key.Name.Contains("Launcher", StringComparison.OrdinalIgnoreCase)
            || key.Name.Contains("Social Club", StringComparison.OrdinalIgnoreCase) || !Usable(dir, isLink)) continue;
          // The key's name becomes the game's name, and a game is listed only if a program is
          // found for it.
          if (PickExe(dir, key.Name) is { } exe) yield return new Found(IdOf(dir), key.Name, source, dir, exe, null);
          break;
        }
      }
    }
  }

  private static IEnumerable<Found> DefaultLaunchers()
  {
    if (OperatingSystem.IsLinux()) return Collect(LinuxLaunchers());
    if (!OperatingSystem.IsWindows()) return [];
    var data = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    return Collect(
    [
      ("epic", () => FromEpic(Path.Combine(data, "Epic", "EpicGamesLauncher", "Data", "Manifests"))),
      ("ea", () => FromKeys("ea", Keys(@"SOFTWARE\WOW6432Node\EA Games"))),
      ("gog", () => FromKeys("gog", Keys(@"SOFTWARE\WOW6432Node\GOG.com\Games"))),
      ("ubisoft", () => FromKeys("ubisoft", Keys(@"SOFTWARE\WOW6432Node\Ubisoft\Launcher\Installs"))),
      ("rockstar", () => FromKeys("rockstar", Keys(@"SOFTWARE\WOW6432Node\Rockstar Games"))),
    ]);
  }

  /// <summary>Every launcher's games. A launcher that cannot be read gives its
  /// last games instead, and the whole answer then comes back as
  /// PartialLaunchers.</summary>
  private static IEnumerable<Found> Collect((string Source, Func<IEnumerable<Found>> Read)[] sources)
  {
    var all = new List<Found>();
    var failed = false;
    foreach (var (source, read) in sources)
    {
      List<Found> games;
      try
      {
        games = read().ToList();
        // LastBySource is shared by every OtherGames, so it is locked.
        lock (LastBySource) LastBySource[source] = games;
      }
      catch (Exception)
      {
        failed = true;
        // The failed launcher contributes its last good list, or nothing if it has never been
        // read.
        lock (LastBySource) games = LastBySource.GetValueOrDefault(source) ?? [];
      }
      all.AddRange(games);
    }
    // This is thrown only after every launcher has been tried, so one failure does not hide the
    // others' games.
    if (failed) throw new PartialLaunchers(all);
    return all;
  }

  private static List<Key> Keys(string path)
  {
    var keys = new List<Key>();
    if (!OperatingSystem.IsWindows()) return keys;
    using var root = Registry.LocalMachine.OpenSubKey(path);
    if (root is null) return keys;
    foreach (var name in root.GetSubKeyNames())
    {
      using var sub = root.OpenSubKey(name);
      if (sub is null) continue;
      var values = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);
      // The values are copied out so each key can be closed as soon as it is read.
      foreach (var valueName in sub.GetValueNames()) values[valueName] = sub.GetValue(valueName)?.ToString();
      keys.Add(new Key(name, k => values.TryGetValue(k, out var value) ? value : null));
    }
    return keys;
  }

  /// <summary>A game's picture: its cached cover when covers are wanted, else
  /// its program's icon.</summary>
  public (byte[], string)? Cover(string id)
  {
    // The id is checked before Games, which may wait for a scan.
    if (id is null || !id.StartsWith("x:", StringComparison.Ordinal)) return null;
    var game = Games().FirstOrDefault(x => x.Id == id);
    if (game is null) return null;
    if (CoversWanted() && covers!.CoverFile(id) is { } file)
    {
      // The file is served as image/jpeg whatever it holds. If it cannot be read, the icon is used
      // instead.
      try { return (File.ReadAllBytes(file), "image/jpeg"); }
      catch { }
    }
    // The folder and the link check are made again here, because the folder may have changed since
    // it was listed.
    if (game.Exe is null || !Usable(game.Dir) || LinkBelow(game.Dir, game.Exe)) return null;
    return ReadIcon(game.Exe) is { } icon ? (icon, "image/png") : null;
  }

  public SteamLibrary.LaunchError? Launch(string deviceId, string widget, string id)
  {
    var refused = LaunchRefused(deviceId, widget);
    if (refused is not null) return refused;
    if (id is null || !id.StartsWith("x:", StringComparison.Ordinal)) return new("notinstalled", "That game is not installed");
    var game = Games().FirstOrDefault(x => x.Id == id);
    // Looking the game up may have waited for a scan, so the widget's setting
    // is read again.
    refused = LaunchRefused(deviceId, widget);
    if (refused is not null) return refused;
    if (game is null) return new("notinstalled", "That game is not installed");
    string? exe = null;
    if (game.Url is not null)
    {
      // A game started through its launcher's address only needs its folder to still be local and
      // free of links, because the launcher starts the program itself.
      if (!Usable(game.Dir)) return new("notinstalled", "That game is not installed");
    }
    else
    {
      if (game.Exe is null) return new("notinstalled", "That game is not installed");
      // The whole chain is checked at the moment of the start, not when the game
      // was listed: a folder taken over or a link put in its place in between is
      // caught here.
      var halt = Unsafe(game.Dir, game.Exe);
      if (halt is "missing") return new("notinstalled", "That game is not installed");
      if (halt is not null)
      {
        log.LogWarning("not starting {Name} from the phone: its program {Why}", game.Name, halt);
        return Unprotected;
      }
      exe = Path.GetFullPath(game.Exe);
    }
    try
    {
      var start = game.Url is null
        ? new ProcessStartInfo { FileName = exe, WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = true }
        : UrlStart(game.Url, game.Source);
      StartProcess(start);
      log.LogInformation("game started from the phone: {Name} ({Source})", game.Name, game.Source);
      return null;
    }
    catch (Exception ex)
    {
      log.LogWarning("could not start {Name}: {Msg}", game.Name, ex.Message);
      return new("failed", "The game could not be started");
    }
  }

  /// <summary>Why a game's program must not be started, or null. The reasons
  /// are that it is missing, that it is reached through a link, or on Windows
  /// that it or any folder above it is owned by, or can be changed by, another
  /// account.</summary>
  internal static string? Unsafe(string dir, string exe)
  {
    string file, root;
    try
    {
      file = Path.GetFullPath(exe);
      root = Path.GetFullPath(dir);
    }
    catch { return "missing"; }
    // A file that is not an .exe, or is not under the folder, is answered as missing, so the phone
    // is told the game is not installed.
    if (!file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
      || !Norm(file).StartsWith(Norm(root), StringComparison.OrdinalIgnoreCase)) return "missing";
    var chain = new List<string> { file };
    // On Windows every folder up to the drive root joins the chain, so a folder above the game
    // that others can change also stops the start. Elsewhere the chain ends at the game folder.
    for (var d = Path.GetDirectoryName(file); d is not null; d = Path.GetDirectoryName(d))
    {
      if (!Norm(d).StartsWith(Norm(root), StringComparison.OrdinalIgnoreCase) && !OperatingSystem.IsWindows()) break;
      chain.Add(d);
    }
    // The chain is walked from the top down and stops at the first folder that is gone or is a
    // link. chain[0], the program, is checked after.
    for (var i = chain.Count - 1; i >= 1; i--)
    {
      if (!Directory.Exists(chain[i])) return "missing";
      if (SteamLibrary.IsLink(chain[i])) return "is reached through a link";
    }
    if (!File.Exists(file)) return "missing";
    if (SteamLibrary.IsLink(file)) return "is reached through a link";
    if (OperatingSystem.IsWindows())
    {
      // The running account is trusted alongside the system and administrators.
      var me = WindowsIdentity.GetCurrent().User?.Value;
      if (me is null) return "permissions could not be read";
      foreach (var path in chain)
        if (Permissions(path, me) is { } why) return why;
    }
    return null;
  }

  [SupportedOSPlatform("windows")]
  private static string? Permissions(string path, string me)
  {
    try
    {
      FileSystemSecurity security = Directory.Exists(path)
        ? new DirectoryInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner)
        : new FileInfo(path).GetAccessControl(AccessControlSections.Access | AccessControlSections.Owner);
      if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier owner)
        return "permissions could not be read";
      // The rights are cast to uint first so a right with the top bit set stays positive when
      // widened to long. Rules that only pass to children are marked, and Judge skips them,
      // because each path in the chain is judged by its own rules.
      var allows = security.GetAccessRules(true, true, typeof(SecurityIdentifier))
        .Cast<FileSystemAccessRule>()
        .Where(r => r.AccessControlType == AccessControlType.Allow)
        .Select(r => new Allow(r.IdentityReference.Value, (uint)r.FileSystemRights,
          r.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)))
        .ToList();
      var root = Path.GetPathRoot(path);
      // Only a drive root gets the create-folders allowance in Judge.
      var isRoot = root is not null && Norm(root).Equals(Norm(path), StringComparison.OrdinalIgnoreCase);
      return Judge(owner.Value, allows, isRoot, me);
    }
    catch { return "permissions could not be read"; }
  }

  /// <summary>Whether a path is owned and changeable only by this account,
  /// the system and administrators. At a drive's root, signed-in users may
  /// still create folders.</summary>
  internal static string? Judge(string owner, IEnumerable<Allow> allows, bool root, string me)
  {
    bool Trusted(string sid) => sid == me || TrustedSids.Contains(sid);
    if (!Trusted(owner)) return "is owned by another account";
    foreach (var allow in allows)
    {
      // Only rights within ReplaceRights count. A rule that grants none of them is passed over.
      var rights = allow.Rights & ReplaceRights;
      if (rights == 0 || Trusted(allow.Sid) || allow.InheritOnly) continue;
      // At a root, Authenticated Users may hold only rights within RootCreateRights. Any further
      // right counts as other accounts being able to change the path.
      if (root && allow.Sid == AuthenticatedUsers && (rights & ~RootCreateRights) == 0) continue;
      return "can be changed by other accounts";
    }
    return null;
  }

  private static (string Source, Func<IEnumerable<Found>> Read)[] LinuxLaunchers()
  {
    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    // An empty XDG_CONFIG_HOME counts as unset.
    var configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME") is { Length: > 0 } xdg
      ? xdg : Path.Combine(home, ".config");
    var native = Path.Combine(configHome, "heroic");
    var flatpak = Path.Combine(home, ".var", "app", HeroicFlatpak, "config", "heroic");
    // Native and flatpak records are both read, under separate sources, so UrlStart knows which
    // program to run.
    return
    [
      ("heroic", () => FromHeroic(native).Concat(FromHeroic(flatpak, flatpak: true))),
      ("lutris", () => RunLutris() is { } lutris ? FromLutris(lutris.Json, flatpak: lutris.Flatpak) : []),
    ];
  }

  /// <summary>The Epic and GOG games Heroic installed, each started through
  /// Heroic's own address.</summary>
  internal static IEnumerable<Found> FromHeroic(string dir, Func<string, bool>? isLink = null, bool flatpak = false)
  {
    var source = flatpak ? "heroic-flatpak" : "heroic";
    var games = new List<Found>();
    // A missing record means nothing is installed. A record that is too large or does not parse
    // throws, and Collect keeps Heroic's last games.
    if (Record(Path.Combine(dir, "legendaryConfig", "legendary", "installed.json")) is { } legendary)
    {
      using var doc = JsonDocument.Parse(legendary);
      // A wrong shape is thrown, not read as empty, so a damaged file does not wipe the list.
      if (doc.RootElement.ValueKind != JsonValueKind.Object)
        throw new InvalidDataException("Legendary's installed.json is not an object");
      foreach (var entry in doc.RootElement.EnumerateObject())
      {
        var game = entry.Value;
        if (game.ValueKind != JsonValueKind.Object || Flag(game, "is_dlc")) continue;
        var app = Text(game, "app_name") ?? entry.Name;
        // The name must be 1 to 128 characters of A-Z, a-z, digits, '_', '.' or '-'. The GOG name
        // also goes into a file name in GogName.
        if (!LauncherId().IsMatch(app)) continue;
        if (Text(game, "install_path") is not { Length: > 0 } path || !Usable(path, isLink)) continue;
        var title = Text(game, "title") is { Length: > 0 } t ? t : Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        games.Add(new Found(IdOf(path), title, source, path, null, HeroicUrl(app, "legendary")));
      }
    }
    if (Record(Path.Combine(dir, "gog_store", "installed.json")) is { } gog)
    {
      using var doc = JsonDocument.Parse(gog);
      if (doc.RootElement.ValueKind != JsonValueKind.Object)
        throw new InvalidDataException("Heroic's GOG installed.json is not an object");
      var listed = doc.RootElement.TryGetProperty("installed", out var installed);
      if (listed && installed.ValueKind != JsonValueKind.Array)
        throw new InvalidDataException("Heroic's GOG \"installed\" is not a list");
      if (listed)
        foreach (var game in installed.EnumerateArray())
        {
          if (game.ValueKind != JsonValueKind.Object || Flag(game, "is_dlc")) continue;
          if (Text(game, "appName") is not { } app || !LauncherId().IsMatch(app)) continue;
          if (Text(game, "install_path") is not { Length: > 0 } path || !Usable(path, isLink)) continue;
          games.Add(new Found(IdOf(path), GogName(path, app), source, path, null, HeroicUrl(app, "gog")));
        }
    }
    return games;
  }

  internal static string HeroicUrl(string app, string runner) =>
    "heroic://launch?appName=" + Uri.EscapeDataString(app) + "&runner=" + runner;

  private static string GogName(string dir, string app)
  {
    try
    {
      // app has passed LauncherId and holds no separator, so the .info file is looked for only
      // inside the game folder.
      var info = Path.Combine(dir, "goggame-" + app + ".info");
      if (File.Exists(info) && new FileInfo(info).Length < 1048576)
      {
        using var doc = JsonDocument.Parse(File.ReadAllText(info));
        if (doc.RootElement.ValueKind == JsonValueKind.Object && Text(doc.RootElement, "name") is { Length: > 0 } name)
          return name;
      }
    }
    catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException) { }
    // The folder's name is used when there is no readable .info or it gives no name. Other
    // failures propagate.
    return Path.GetFileName(Path.TrimEndingDirectorySeparator(dir));
  }

  /// <summary>The games in Lutris's list, leaving out Steam's. Each one is
  /// started through Lutris's own address.</summary>
  internal static IEnumerable<Found> FromLutris(string? json, Func<string, bool>? isLink = null, bool flatpak = false)
  {
    if (json is null) return [];
    var source = flatpak ? "lutris-flatpak" : "lutris";
    // Lutris's output may carry text before its JSON, so parsing starts at the first '['. Output
    // with no '[' counts as a failure, not an empty list.
    var start = json.IndexOf('[');
    if (start < 0) throw new InvalidDataException("Lutris did not list its games");
    var games = new List<Found>();
    using var doc = JsonDocument.Parse(json[start..]);
    foreach (var game in doc.RootElement.EnumerateArray())
    {
      // Only positive whole ids are used, because the id goes into the address. Games run through
      // Steam are left to Steam's lists.
      if (game.ValueKind != JsonValueKind.Object || !game.TryGetProperty("id", out var idValue)
        || !idValue.TryGetInt64(out var id) || id <= 0
        || string.Equals(Text(game, "runner"), "steam", StringComparison.OrdinalIgnoreCase)) continue;
      if (Text(game, "name") is not { Length: > 0 } name) continue;
      if (Text(game, "directory") is not { Length: > 0 } dir || !Usable(dir, isLink)) continue;
      games.Add(new Found(IdOf(dir), name, source, dir, null, $"lutris:rungameid/{id}"));
    }
    return games;
  }

  private static (string Json, bool Flatpak)? RunLutris()
  {
    // The native lutris is preferred over the flatpak one.
    var command = LutrisCommand(false) ?? LutrisCommand(true);
    if (command is null) return null;
    // No answer is thrown, not read as no games, so Collect keeps Lutris's last list.
    var output = Sh.RunWithTimeout(LutrisTimeoutMs, command[0], [.. command[1..], "--list-games", "--installed", "--json"])
      ?? throw new IOException("lutris did not answer");
    // This is true when the chosen command is not the native lutris, that is, when it is the
    // flatpak one.
    return (output, command[0] != Sh.Which("lutris"));
  }

  private static string[]? LutrisCommand(bool flatpak)
  {
    if (!flatpak) return Sh.Which("lutris") is { } lutris ? [lutris] : null;
    var runner = Sh.Which("flatpak");
    if (runner is null || !FlatpakInstalled(LutrisFlatpak)) return null;
    return [runner, "run", "--command=lutris", LutrisFlatpak];
  }

  private static bool FlatpakInstalled(string app)
  {
    var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
    // Both the system-wide and the per-user flatpak installs are checked.
    return File.Exists(Path.Combine("/var/lib/flatpak/exports/share/applications", app + ".desktop"))
      || File.Exists(Path.Combine(home, ".local", "share", "flatpak", "exports", "share", "applications", app + ".desktop"));
  }

  /// <summary>How a launcher's address is opened. Windows passes it to the
  /// shell. On Linux it is handed, as an argument, to the launcher that
  /// recorded the game, and to xdg-open otherwise.</summary>
  internal static ProcessStartInfo UrlStart(string url, string? source = null, Func<string, string?>? which = null)
  {
    if (!OperatingSystem.IsLinux()) return new ProcessStartInfo { FileName = url, UseShellExecute = true };
    which ??= Sh.Which;
    // Native Heroic, and any launcher whose program is not found, is opened through xdg-open.
    string[] command = source switch
    {
      "heroic-flatpak" when which("flatpak") is { } f => [f, "run", HeroicFlatpak],
      "lutris-flatpak" when which("flatpak") is { } f => [f, "run", LutrisFlatpak],
      "lutris" when which("lutris") is { } l => [l],
      _ => ["xdg-open"],
    };
    // With no shell, and the address added as its own argument, it is passed as one word and never
    // split or read by a shell.
    var start = new ProcessStartInfo(command[0]) { UseShellExecute = false, WorkingDirectory = AppPaths.NeutralCwd };
    foreach (var arg in command[1..]) start.ArgumentList.Add(arg);
    start.ArgumentList.Add(url);
    return start;
  }

  private static string? Record(string path)
  {
    try
    {
      // FileShare.ReadWrite lets the file be read while its launcher holds it open for writing.
      using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
      // A file that is too large throws, so the source counts as failed and not as empty.
      if (stream.Length > MaxRecordBytes) throw new InvalidDataException("a launcher record is too large: " + path);
      using var reader = new StreamReader(stream);
      return reader.ReadToEnd();
    }
    catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException)
    {
      // A missing file or folder means the launcher recorded nothing.
      return null;
    }
  }

  private static string? Text(JsonElement e, string key) =>
    e.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

  /// <summary>
  /// Only a JSON true counts. A string "true" does not.
  /// </summary>
  private static bool Flag(JsonElement e, string key) =>
    e.TryGetProperty(key, out var value) && value.ValueKind == JsonValueKind.True;

  [GeneratedRegex("^[A-Za-z0-9_.-]{1,128}$")]
  private static partial Regex LauncherId();

  /// <summary>The games lying in the drives' own folders. Each drive's walk is
  /// capped, and so is each game's.</summary>
  internal static IEnumerable<Found> FromDrives(IEnumerable<string> roots)
  {
    foreach (var root in roots)
    {
      var drive = new Budget(MaxFoldersPerDrive);
      var candidates = new List<string>();
      Candidates(root, 0, drive, candidates);
      foreach (var dir in candidates)
      {
        // Once a drive's budget is spent, its remaining candidates are skipped.
        if (drive.Spent) break;
        // Each game draws on its own 400 and on the drive's budget at once. Game and
        // LooksLikeAGame share this one budget, so both walks together open at most 400 folders.
        var budget = new Budget(MaxFoldersPerGame, drive);
        var game = Game(dir, budget);
        // Exe is never null here, because Game returns a game only when a program was picked.
        if (game is null || !LooksLikeAGame(dir, Path.GetDirectoryName(game.Exe)!, budget)) continue;
        yield return game;
      }
    }
  }

  private static void Candidates(string dir, int level, Budget drive, List<string> candidates)
  {
    if (!drive.Take()) return;
    // At most 200 subfolders of any one folder are considered.
    foreach (var sub in Folders(dir, MaxGamesPerFolder))
    {
      var name = Path.GetFileName(sub);
      if (NotGames.Contains(name) || name.StartsWith('.') || name.StartsWith('$')
        || name.Contains("cache", StringComparison.OrdinalIgnoreCase)
        || name.Contains("venv", StringComparison.OrdinalIgnoreCase)
        || name.Contains("conda", StringComparison.OrdinalIgnoreCase)) continue;
      // A launcher home is not a game: only its "games" folder is walked, and not when that folder
      // is a link. A holder is walked only while level is below MaxDepth. At MaxDepth it becomes a
      // candidate itself.
      if (LauncherHomes.Contains(name))
      {
        var games = Path.Combine(sub, "games");
        if (level < MaxDepth && Directory.Exists(games) && !SteamLibrary.IsLink(games))
          Candidates(games, level + 1, drive, candidates);
      }
      else if (Holders.Contains(name) && level < MaxDepth) Candidates(sub, level + 1, drive, candidates);
      else candidates.Add(sub);
    }
  }

  /// <summary>How many folders may still be opened. When a drive's budget is
  /// given, it is drawn on too.</summary>
  internal sealed class Budget(int folders, Budget? drive = null)
  {
    private int _left = folders;

    /// <summary>
    /// The budget is spent when either this count or the drive's is used up.
    /// </summary>
    public bool Spent => _left <= 0 || (drive?.Spent ?? false);

    public bool Take()
    {
      // The drive is drawn on first. When the drive is spent, the game's own count is not touched
      // and nothing more is opened.
      if (_left <= 0 || drive?.Take() == false) return false;
      _left--;
      return true;
    }
  }

  internal sealed record Key(string Name, Func<string, string?> Value);

  /// <summary>
  /// The exception carries the whole answer, including the failing launchers' last lists, so the
  /// caller can still deliver it.
  /// </summary>
  internal sealed class PartialLaunchers(List<Found> games) : Exception("a launcher's records could not be read")
  {
    public List<Found> Games { get; } = games;
  }

  internal readonly record struct Allow(string Sid, long Rights, bool InheritOnly);
}
