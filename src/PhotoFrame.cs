namespace ZenreNo.Agent;

/// <summary>The photos widget's source: the pictures in a folder on this computer, or the images of
/// one Immich album (Settings › General, <see cref="PhotoFrameConfig"/>).</summary>
/// <remarks>
/// The list is made in the background and kept for 10 minutes, so <see cref="List"/> never waits
/// on a disk walk or the network. Photos are served by id only: a folder photo's id is a hash of its
/// path and stamp, and an Immich id must be in the current list, so no request names a file or an
/// asset of its own.
/// </remarks>
public sealed class PhotoFrame(ConfigStore config, ILogger<PhotoFrame> log)
{
    // ImmichClient bounds each request itself. Redirects are not followed, so the API key is never
    // sent on to another host.
    private static readonly HttpClient Http = new(new SocketsHttpHandler { AllowAutoRedirect = false })
        { Timeout = Timeout.InfiniteTimeSpan };
    private const int MaxPhotos = 5000;
    private const long MaxFileBytes = 12L << 20;
    private const long Never = long.MinValue / 2;
    private static readonly TimeSpan Refresh = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan Retry = TimeSpan.FromMinutes(1);
    private static readonly string[] Extensions = [".jpg", ".jpeg", ".png", ".webp", ".gif"];
    private const string NoServer = "Enter the address of your Immich server in Settings › General";

    private readonly ConfigStore _config = config;
    private readonly ILogger<PhotoFrame> _log = log;
    private readonly Lock _gate = new();
    // The source the list below was made from; see KeyOf.
    private string _key = "";
    private IReadOnlyList<string> _ids = Array.Empty<string>();
    // id -> file for a folder, id -> null for Immich.
    private Dictionary<string, string?> _photos = new();
    private string? _error;
    private long _listedAt = Never;
    private Task? _scan;

    /// <summary>The current photo ids, the reason there are none (or the last refresh failed), and
    /// whether a refresh is running.</summary>
    public (IReadOnlyList<string> Ids, string? Error, bool Scanning) List()
    {
        var cfg = _config.Get().Photos;
        var key = KeyOf(cfg);
        lock (_gate)
        {
            // Another source: the old list is dropped at once rather than shown under the new one.
            if (key != _key)
            {
                _key = key;
                _ids = Array.Empty<string>();
                _photos = new();
                _error = null;
                _listedAt = Never;
            }
            var wait = _error is not null && ImmichClient.IsTransient(_error) ? Retry : Refresh;
            if (_scan is null && Environment.TickCount64 - _listedAt >= (long)wait.TotalMilliseconds)
                _scan = Task.Run(() => Scan(cfg, key));
            return (_ids, _error, _scan is not null);
        }
    }

    /// <summary>A photo's bytes and type, or why not.</summary>
    public async Task<(byte[]? Bytes, string? Type, string? Error)> Get(string id, CancellationToken ct)
    {
        var cfg = _config.Get().Photos;
        string? path;
        lock (_gate)
        {
            if (_key != KeyOf(cfg) || !_photos.TryGetValue(id, out path)) return (null, null, "Unknown photo");
        }
        byte[] bytes;
        if (cfg.Source == PhotoFrameConfig.SourceImmich)
        {
            if (ImmichClient.ParseServer(cfg.ImmichUrl) is not { } server) return (null, null, NoServer);
            var (body, error) = await new ImmichClient(Http, server, cfg.ImmichKey ?? "").Preview(id, ct);
            if (body is null) return (null, null, error);
            bytes = body;
        }
        else
        {
            try
            {
                if (new FileInfo(path!).Length > MaxFileBytes) return (null, null, "The photo is too large");
                bytes = await File.ReadAllBytesAsync(path!, ct);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return (null, null, "The photo can't be read");
            }
        }
        return MimeOf(bytes) is { } type ? (bytes, type, null) : (null, null, "That file is not a photo");
    }

    /// <summary>The albums of the Immich server the settings page is filled in with, before they are saved.</summary>
    public async Task<(IReadOnlyList<ImmichAlbum>? Albums, string? Error)> ImmichAlbums(string url, string key, CancellationToken ct)
    {
        if (ImmichClient.ParseServer(url) is not { } server) return (null, NoServer);
        if (string.IsNullOrWhiteSpace(key)) return (null, "Enter an Immich API key");
        return await new ImmichClient(Http, server, key.Trim()).ListAlbums(ct);
    }

    /// <summary>Makes the next <see cref="List"/> read the source again.</summary>
    public void SettingsSaved()
    {
        lock (_gate) _listedAt = Never;
    }

    /// <summary>The image type the bytes start with: JPEG, PNG, GIF or WEBP, else null.</summary>
    public static string? MimeOf(byte[] b)
    {
        if (b.Length >= 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF) return "image/jpeg";
        if (b.Length >= 8 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G'
            && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A) return "image/png";
        if (b.Length >= 6 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F' && b[3] == '8'
            && b[4] is (byte)'7' or (byte)'9' && b[5] == 'a') return "image/gif";
        if (b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F'
            && b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P') return "image/webp";
        return null;
    }

    // Everything the list depends on. The key is represented by its tag, so the secret is not kept twice.
    private static string KeyOf(PhotoFrameConfig c) => c.Source == PhotoFrameConfig.SourceImmich
        ? string.Join("\n", c.Source, c.ImmichUrl, ImmichClient.KeyTag(c.ImmichKey ?? ""), c.ImmichAlbum)
        : string.Join("\n", c.Source, c.Folder, c.Subfolders);

    private async Task Scan(PhotoFrameConfig cfg, string key)
    {
        List<string> ids = [];
        Dictionary<string, string?> photos = new();
        string? error = null;
        try
        {
            if (cfg.Source == PhotoFrameConfig.SourceImmich)
            {
                if (ImmichClient.ParseServer(cfg.ImmichUrl) is not { } server) error = NoServer;
                else
                {
                    var (assets, err) = await new ImmichClient(Http, server, cfg.ImmichKey ?? "").AlbumAssets(cfg.ImmichAlbum, CancellationToken.None);
                    error = err;
                    foreach (var a in assets ?? []) { ids.Add(a.Id); photos[a.Id] = null; }
                }
            }
            else error = ScanFolder(cfg, ids, photos);
        }
        catch (Exception ex)
        {
            _log.LogWarning("photo list failed: {Msg}", ex.Message);
            error = "The photos could not be listed";
        }
        lock (_gate)
        {
            _scan = null;
            // A scan for a source that has since changed is thrown away.
            if (key != _key) return;
            _listedAt = Environment.TickCount64;
            _error = error;
            // A failed refresh keeps the photos it had; a source that answered replaces them.
            if (error is null || ids.Count > 0 || !ImmichClient.IsTransient(error))
            {
                _ids = ids;
                _photos = photos;
            }
        }
    }

    private static string? ScanFolder(PhotoFrameConfig cfg, List<string> ids, Dictionary<string, string?> photos)
    {
        if (string.IsNullOrWhiteSpace(cfg.Folder)) return "Choose a photo folder in Settings › General";
        var folder = cfg.Folder.Trim();
        if (!Directory.Exists(folder)) return "The photo folder can't be found";
        var walk = new EnumerationOptions
        {
            RecurseSubdirectories = cfg.Subfolders, IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
        };
        var files = new DirectoryInfo(folder).EnumerateFiles("*", walk)
            .Where(f => Extensions.Contains(f.Extension, StringComparer.OrdinalIgnoreCase))
            // The cap bounds the walk, so which photos a huge folder gives is the file system's order.
            .Take(MaxPhotos)
            .OrderBy(f => f.FullName, StringComparer.Ordinal);
        foreach (var f in files)
        {
            // The stamp is part of the id, so a replaced file is not served from the phone's cache.
            var id = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
                f.FullName + "\n" + f.LastWriteTimeUtc.Ticks + "\n" + f.Length)))[..16];
            if (photos.TryAdd(id, f.FullName)) ids.Add(id);
        }
        return ids.Count == 0 ? "There are no photos in that folder" : null;
    }
}
