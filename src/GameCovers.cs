using System.Globalization;
using System.Text;
using System.Text.Json;

namespace ZenreNo.Agent;

/// Box art for the library tiles. Serial and best-effort: Steam has no cover
/// <i>endpoint</i>, but every game's art is one fixed address by app id, so
/// we find the id from the store <i>search</i> — the same query, the same
/// answer for every PC by construction — and take the published art at that
/// id. A name that matches nothing just keeps the placeholder, so a game that
/// isn't on the store isn't refetched until <see cref="RetryMissing"/> is up.
public sealed class GameCovers : IDisposable
{
    internal const string SearchUrl = "https://store.steampowered.com/api/storesearch/";
    internal const string ArtUrl = "https://shared.steamstatic.com/store_item_assets/steam/apps/{0}/library_600x900.jpg";
    internal const long MaxArtBytes = 4 * 1024 * 1024;
    internal const int PauseMs = 1500;
    internal const long FirstBackoffMs = 60_000;
    internal const long MaxBackoffMs = 1_800_000;
    internal const long FirstGameRetryMs = 3_600_000;
    internal const long MaxGameRetryMs = 86_400_000;
    internal static readonly TimeSpan RetryMissing = TimeSpan.FromDays(7);

    private readonly ILogger<GameCovers> _log;
    private readonly HttpClient _http;
    private readonly string _dir;
    private readonly Func<DateTimeOffset> _now;
    private readonly Func<bool> _wanted;
    private readonly int _pauseMs;
    private readonly Lock _gate = new();
    private Dictionary<string, Entry> _index;
    private readonly Queue<(string Key, string[] Names)> _queue = new();
    private readonly HashSet<string> _queued = [];
    private readonly Dictionary<string, (int Failures, long Until)> _gameFailures = [];
    private int _failures;
    private long _quietUntil;
    private bool _sweepPending;
    private Task _worker;

    internal static bool WantedBy(AgentConfig c) =>
        c.Widgets(true).Any(w => w.Type == "steam-library" && w.Bool("storeCovers") == true);

    public GameCovers(ILogger<GameCovers> log, HttpMessageHandler handler = null, string dir = null,
        Func<DateTimeOffset> now = null, int pauseMs = PauseMs, Func<bool> wanted = null)
    {
        _log = log;
        _dir = dir ?? Path.Combine(AppPaths.LocalDir, "game-covers");
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _wanted = wanted ?? (() => true);
        _pauseMs = pauseMs;
        // A fresh connection every ten minutes, and no redirect is followed.
        handler ??= new SocketsHttpHandler
        {
            PooledConnectionLifetime = TimeSpan.FromMinutes(10),
            AllowAutoRedirect = false,
        };
        _http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(15),
            MaxResponseContentBufferSize = MaxArtBytes,
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd($"ZenreNo/{AppPaths.Version} (+https://github.com/veltarel/zenreno)");
        _index = ReadIndex();
    }

    public void Dispose() => _http.Dispose();

    private string IndexPath => Path.Combine(_dir, "index.json");

    private Dictionary<string, Entry> ReadIndex()
    {
        try
        {
            // The real index stays a few kilobytes, so leave a large one alone
            // and read only a normal one; the next save rewrites it.
            if (File.Exists(IndexPath) && new FileInfo(IndexPath).Length < MaxArtBytes)
                return JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(IndexPath)) ?? [];
        }
        catch { }
        return [];
    }

    private void SaveIndex()
    {
        try
        {
            Directory.CreateDirectory(_dir);
            if (SteamLibrary.IsLink(_dir) || File.Exists(IndexPath) && SteamLibrary.IsLink(IndexPath)) return;
            string json;
            // Only the serializing is under the lock; the disk write happens outside it.
            lock (_gate) json = JsonSerializer.Serialize(_index);
            // Writing a temporary file and moving it over the index means a reader never sees a
            // half-written file.
            var tmp = IndexPath + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, IndexPath, overwrite: true);
        }
        catch (Exception ex) { _log.LogDebug("could not save the game covers index: {Msg}", ex.Message); }
    }

    /// The cached art for a game, or null while there is none, which the
    /// library then draws as the empty card.
    public string CoverFile(string key)
    {
        long app;
        // The id is read under the lock; the file checks run outside it.
        lock (_gate)
            if (!_index.TryGetValue(key, out var e) || e.App <= 0) return null;
            else app = e.App;
        // A link standing where the picture or the folder should be is never
        // followed.
        var path = ArtPath(app);
        return File.Exists(path) && !SteamLibrary.IsLink(path) && !SteamLibrary.IsLink(_dir) ? path : null;
    }

    private string ArtPath(long app) => Path.Combine(_dir, app.ToString(CultureInfo.InvariantCulture) + ".jpg");

    private long NowMs() => _now().ToUnixTimeMilliseconds();

    /// Remember these games and pick up their art one at a time, as far as the
    /// backoff allows. A game that already has fresh art, or was already here,
    /// costs nothing.
    public void Want(IEnumerable<(string Key, string[] Names)> games)
    {
        var all = games.ToList();
        bool prune;
        lock (_gate)
        {
            // Pruning happens even during a backoff, so art for games no longer shown is still
            // dropped.
            prune = Prune(all.Select(g => g.Key).ToHashSet(StringComparer.Ordinal));
            var now = NowMs();
            if (_quietUntil <= now)
            {
                var seconds = now / 1000;
                foreach (var (key, names) in all)
                {
                    // A game with no usable names is never fetched; one already in the queue is
                    // not queued twice.
                    if (names.Length == 0 || _queued.Contains(key)) continue;
                    if (_gameFailures.TryGetValue(key, out var wait) && wait.Until > now) continue;
                    if (_index.TryGetValue(key, out var e))
                    {
                        // A found game keeps its art while the file is there;
                        // a missing one is retried after a week.
                        if (e.App > 0 ? File.Exists(ArtPath(e.App)) : seconds - e.At < RetryMissing.TotalSeconds) continue;
                    }
                    _queue.Enqueue((key, names));
                    _queued.Add(key);
                }
                if (_queue.Count > 0 && _worker == null) _worker = Task.Run(Work);
            }
        }
        if (!prune) return;
        // A game we stop showing drops its art too, or the files would only
        // ever pile up.
        SaveIndex();
        DropUnusedArt();
    }

    /// Stop holding a game that no library shows any more. Called under
    /// <see cref="_gate"/>.
    private bool Prune(HashSet<string> keep)
    {
        // Failure records for games no longer shown go too, so the dictionary tracks only the
        // current list.
        foreach (var k in _gameFailures.Keys.Where(k => !keep.Contains(k)).ToList()) _gameFailures.Remove(k);
        var gone = _index.Keys.Where(k => !keep.Contains(k)).ToList();
        foreach (var k in gone) _index.Remove(k);
        return gone.Count > 0;
    }

    /// Any picture no game still points at is gone. Only a file named by a
    /// whole-number app id is ever touched, and one that still has a game here
    /// is kept. While the worker is busy the sweep waits;
    /// <see cref="_sweepPending"/> carries the need to <see cref="Work"/>,
    /// which runs it when it goes idle.
    private void DropUnusedArt()
    {
        try
        {
            lock (_gate)
            {
                // The flag is set before the busy check, so a sweep refused here is still run by
                // Work when it goes idle.
                _sweepPending = true;
                if (_queue.Count > 0 || _worker != null) return;
            }
            if (!Directory.Exists(_dir) || SteamLibrary.IsLink(_dir))
            {
                lock (_gate) _sweepPending = false;
                return;
            }
            HashSet<string> keep;
            lock (_gate)
                keep = _index.Values.Where(e => e.App > 0)
                    .Select(e => Path.GetFileName(ArtPath(e.App))).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // The listing is taken in full before any delete, and reparse points are skipped.
            foreach (var f in Directory.EnumerateFiles(_dir, "*.jpg", new EnumerationOptions { AttributesToSkip = FileAttributes.ReparsePoint }).ToList())
            {
                var name = Path.GetFileName(f);
                // Names are compared case-insensitively, and anything not named only by ASCII
                // digits, like index.json.tmp or a user's own picture, is left alone.
                if (keep.Contains(name) || !Path.GetFileNameWithoutExtension(name).All(char.IsAsciiDigit)) continue;
                // The worker may have started and be about to save a picture.
                // Check before each file and stop then; the worker sweeps
                // again when it goes idle.
                lock (_gate)
                    if (_queue.Count > 0 || _worker != null) return;
                File.Delete(f);
            }
            lock (_gate) _sweepPending = false;
        }
        catch (Exception ex) { _log.LogDebug("could not drop old game covers: {Msg}", ex.Message); }
    }

    /// When the worker has finished its pass, so the tests wait for this
    /// instead of hoping a fixed wait is long enough on a slow machine.
    internal Task Idle() { lock (_gate) return _worker ?? Task.CompletedTask; }

    /// How long any pass and every picture are held off, for the tests.
    internal long PausedFor() { lock (_gate) return Math.Max(0, _quietUntil - NowMs()); }

    private async Task Work()
    {
        while (true)
        {
            // Going idle and deciding the final sweep happen under one lock
            // with the enqueuer.
            bool sweep = false;
            (string Key, string[] Names) next;
            lock (_gate)
            {
                if (_queue.Count == 0)
                {
                    // Clearing the worker and reading the sweep flag under the same lock Want and
                    // DropUnusedArt use means a Want that lands after this starts a fresh worker,
                    // and a sweep request is never lost between the two.
                    _worker = null;
                    sweep = _sweepPending;
                    next = ("", []);
                }
                else next = _queue.Dequeue();
            }
            if (next.Key.Length == 0)
            {
                if (sweep) DropUnusedArt();
                return;
            }
            long app = 0;
            // A failure is noted, not retried here, so Steam gets room to
            // recover.
            var failed = false;
            try { app = await LookUp(next.Names); }
            catch (CoversOffException)
            {
                // Turned off between the game list and this game's turn here.
                bool sweepNow;
                lock (_gate)
                {
                    // Nothing in the queue is kept; a later Want while covers are on again refills
                    // it.
                    _queue.Clear(); _queued.Clear(); _worker = null;
                    sweepNow = _sweepPending;
                }
                if (sweepNow) DropUnusedArt();
                break;
            }
            catch (Exception ex)
            {
                failed = true;
                _log.LogInformation("game cover lookup failed: {Msg}", ex.Message);
                lock (_gate)
                {
                    var now = NowMs();
                    // This game waits longer with each failure in a row, and
                    // every game waits out the store's backoff.
                    var tries = Math.Min((_gameFailures.TryGetValue(next.Key, out var g) ? g.Failures : 0) + 1, 16);
                    // The per-game wait doubles from one hour: 1h, 2h, 4h, 8h, 16h, then 32h is
                    // held to the 24h cap. Capping tries at 16 keeps the shift at 15 or less, so
                    // 3,600,000 << 15 (about 1.2e11) stays well inside a long.
                    _gameFailures[next.Key] = (tries, now + Math.Min(FirstGameRetryMs << (tries - 1), MaxGameRetryMs));
                    _failures = Math.Min(_failures + 1, 16);
                    // The store-wide backoff runs 60s, 120s, 240s, 480s, 960s; the sixth failure
                    // in a row would give 1,920s and is held to 30 minutes.
                    var backoff = Math.Min(FirstBackoffMs << (_failures - 1), MaxBackoffMs);
                    // The store said how long it wants, so take its word when
                    // that is longer than our own backoff.
                    if (ex is StoreRefusedException refused && refused.RetryAfter is { } wait)
                        backoff = Math.Max((long)wait.TotalMilliseconds, backoff);
                    // Max, so a longer quiet already set by an earlier refusal is never shortened.
                    _quietUntil = Math.Max(_quietUntil, now + backoff);
                    // The rest of the pass is dropped. Want enqueues nothing while the quiet
                    // lasts, so those games come back on the first Want after it ends.
                    _queue.Clear();
                    _queued.Clear();
                }
            }
            if (!failed)
            {
                lock (_gate)
                {
                    _queued.Remove(next.Key);
                    // A miss is stored too, as app 0 with the current time, so it is not searched
                    // again until RetryMissing has passed.
                    _index[next.Key] = new(app, _now().ToUnixTimeSeconds());
                    _gameFailures.Remove(next.Key);
                    // Any success ends the run of store failures, so the next one backs off from
                    // 60s again.
                    _failures = 0;
                }
                SaveIndex();
                _log.LogDebug("game cover: {Names} -> {App}", string.Join(" | ", next.Names), app);
            }
            // A pause between games as well as between names, so a long library is fetched slowly.
            if (_pauseMs > 0) await Task.Delay(_pauseMs);
        }
    }

    /// The refusal for a failed response, carrying the wait the store asked
    /// for when it gave a positive one.
    private static StoreRefusedException Refused(HttpResponseMessage res)
    {
        // Retry-After can be a delta or an absolute date; the date becomes time from now, and a
        // wait of zero or less is treated as none.
        var wait = res.Headers.RetryAfter?.Delta ?? (res.Headers.RetryAfter?.Date is { } at ? (TimeSpan?)(at - DateTimeOffset.UtcNow) : null);
        return new((int)res.StatusCode, wait is { Ticks: > 0 } ? wait : null);
    }

    /// One GET, but re-reads the setting first, so a turned-off store is
    /// never asked again behind work it had already started.
    private async Task<HttpResponseMessage> Get(string url)
    {
        // Checked before every request, including each name and each art candidate, so turning
        // covers off stops the pass at the next request.
        if (!_wanted()) throw new CoversOffException();
        return await _http.GetAsync(url);
    }

    /// Steam's own search, tried with each name in turn; the app id whose art
    /// was saved, or 0 when none was.
    private async Task<long> LookUp(string[] names)
    {
        foreach (var name in names)
        {
            var url = SearchUrl + "?term=" + Uri.EscapeDataString(name) + "&cc=us&l=en";
            using var res = await Get(url);
            // An error is not a miss: it backs off and retries later.
            if (!res.IsSuccessStatusCode) throw Refused(res);
            var body = await res.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(body);
            // A reply without an items array counts as no hit for this name, and the next name is
            // tried.
            if (!doc.RootElement.TryGetProperty("items", out var items) || items.ValueKind != JsonValueKind.Array) continue;
            var found = new List<(long Id, int Match)>();
            foreach (var item in items.EnumerateArray())
            {
                // Only positive whole-number ids.
                if (!item.TryGetProperty("id", out var idEl) || !idEl.TryGetInt64(out var id) || id <= 0) continue;
                // The search also returns other kinds of items; a game's
                // art is never under those ids, so skip them. An item that
                // does not say is a game, and the name check still covers it.
                if (item.TryGetProperty("type", out var typeEl) && typeEl.GetString() is { } type && type != "app") continue;
                if (!item.TryGetProperty("name", out var nameEl) || nameEl.GetString() is not { } result) continue;
                var m = Match(name, result);
                if (m > 0) found.Add((id, m));
            }
            // Closer matches first; equal ones keep the store's own order.
            foreach (var (id, _) in found.OrderByDescending(h => h.Match))
            {
                // The first candidate whose art downloads wins.
                if (await SaveArt(id)) return id;
            }
            if (_pauseMs > 0) await Task.Delay(_pauseMs);
        }
        return 0;
    }

    private async Task<bool> SaveArt(long app)
    {
        using var res = await Get(string.Format(CultureInfo.InvariantCulture, ArtUrl, app));
        // The art host throttles too, so 429/5xx and backpressure back off the
        // same way; any other failure is just a miss.
        if (res.Headers.RetryAfter != null || res.StatusCode == System.Net.HttpStatusCode.TooManyRequests ||
            (int)res.StatusCode >= 500) throw Refused(res);
        // With redirects off, a 3xx or 404 here is a miss, and the next candidate is tried.
        if (!res.IsSuccessStatusCode || res.Content.Headers.ContentType?.MediaType != "image/jpeg") return false;
        var buf = await res.Content.ReadAsByteArrayAsync();
        var len = buf.Length;
        // Too small, too large, or without the JPEG magic is a miss.
        if (len < 1024 || len > MaxArtBytes || buf[0] != 0xFF || buf[1] != 0xD8) return false;
        Directory.CreateDirectory(_dir);
        var path = ArtPath(app);
        // Don't scribble through a link planted where the cache files go.
        if (SteamLibrary.IsLink(_dir) || File.Exists(path) && SteamLibrary.IsLink(path))
            throw new IOException("the game covers folder or file is a link");
        await File.WriteAllBytesAsync(path, buf);
        return true;
    }

    // Words that name the edition rather than the game, ignored when
    // comparing titles.
    private static readonly HashSet<string> EditionWords = ["the", "complete", "definitive", "edition", "remastered",
        "enhanced", "deluxe", "ultimate", "gold", "standard", "goty", "game", "of", "year", "collection",
        "director", "s", "cut", "tm", "r"];

    // The same game in plain digits and in Roman numerals must match. Roman
    // numerals only up to ten.
    private static readonly Dictionary<string, string> Roman = new() { ["ii"] = "2", ["iii"] = "3", ["iv"] = "4",
        ["v"] = "5", ["vi"] = "6", ["vii"] = "7", ["viii"] = "8", ["ix"] = "9", ["x"] = "10" };

    /// The name's words, lower-cased with accents and punctuation dropped.
    internal static List<string> Words(string name)
    {
        var lettered = new StringBuilder();
        // FormD splits an accented letter into the base letter and a combining mark, so "Pokémon"
        // becomes "pokemon".
        var decomposed = name.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposed.Length; i++)
        {
            var ch = decomposed[i];
            // An accent is its own combining character after the letter it
            // marks; the letter stands alone and is kept, the accent dropped.
            if (CharUnicodeInfo.GetUnicodeCategory(ch) == UnicodeCategory.NonSpacingMark) continue;
            // Every other character becomes a space, so "Half-Life" gives the words "half" and
            // "life".
            lettered.Append(char.IsLetterOrDigit(ch) ? char.ToLowerInvariant(ch) : ' ');
        }
        // OtherGames.Words does the splitting, the same the library's
        // exclusion applies.
        return OtherGames.Words(lettered.ToString()).Select(w => Roman.GetValueOrDefault(w, w)).Where(w => w.Length > 0).ToList();
    }

    /// Does the store's title look like this one? <see cref="Match"/> is the
    /// same answer as a number.
    internal static bool Matches(string name, string result) => Match(name, result) > 0;

    /// How closely the store's title names our game: 0 is no match, 1 is our
    /// title before a subtitle (after a colon, a dash or " - "), 2 is the
    /// same title.
    internal static int Match(string name, string result)
    {
        // Sets ignore word order and repeats, and edition words are dropped: "Star Quest 2"
        // against "Star Quest II Deluxe Edition" gives 2.
        HashSet<string> Core(string n) => Words(n).Where(w => !EditionWords.Contains(w)).ToHashSet();
        var ours = Core(name);
        // A name made only of edition words matches nothing.
        if (ours.Count == 0) return 0;
        if (ours.SetEquals(Core(result))) return 2;
        // Only a colon, en dash or em dash cuts the title; a plain hyphen cuts only as " - ", so
        // "Half-Life" stays whole. "Star Quest 2" against "Star Quest II: The Return" gives 1.
        var cut = result.IndexOfAny([':', '–', '—']);
        var head = cut > 0 ? cut : result.IndexOf(" - ", StringComparison.Ordinal);
        return head > 0 && ours.SetEquals(Core(result[..head])) ? 1 : 0;
    }

    /// The names the fetch tries, in order: the game's own product name where
    /// it gives a useful one, then the folder name itself unless it says the
    /// same. Names without any words are dropped.
    internal static string[] NamesOf(string folderName, string productName)
    {
        var names = new List<string>();
        if (productName is { } p && UsefulProduct(p)) names.Add(p.Trim());
        // The folder name is added unless it has the same words, in the same order, as a name
        // already listed.
        if (!names.Any(n => Words(n).SequenceEqual(Words(folderName)))) names.Add(folderName);
        // The result can be empty; Want then skips the game.
        return names.Where(n => Words(n).Count > 0).ToArray();
    }

    private static bool UsefulProduct(string p)
    {
        var w = Words(p);
        string[] vendorOnly = ["windows", "microsoft", "unity", "unreal", "engine", "launcher", "setup",
            "installer", "bootstrap", "game", "application", "player", "client"];
        // The product name is used only if it is at most 80 characters, is not a single vendor
        // word like "Launcher", and contains no engine or launcher word anywhere, so "Unity
        // Player" is dropped.
        return w.Count > 0 && p.Length <= 80 &&
            (w.Count != 1 || !vendorOnly.Contains(w[0])) && !w.Any(x => x is "windows" or "unreal" or "unity" or "launcher" or "bootstrapper");
    }

    /// The executable's self-described product name, where it gives one.
    /// Null off Windows, when the file cannot be read, and where the file has
    /// no name of its own.
    internal static string ProductName(string exe)
    {
        if (exe == null || !OperatingSystem.IsWindows()) return null;
        try { return System.Diagnostics.FileVersionInfo.GetVersionInfo(exe).ProductName; }
        catch { return null; }
    }

    internal sealed record Entry(long App, long At);
    private sealed class CoversOffException() : Exception("Covers from the Steam store were turned off");

    internal sealed class StoreRefusedException(int statusCode, TimeSpan? retryAfter) :
        HttpRequestException($"The Steam store refused the request ({statusCode})", null, (System.Net.HttpStatusCode)statusCode)
    { public TimeSpan? RetryAfter { get; } = retryAfter; }
}
