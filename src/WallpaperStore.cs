using System.Net;

namespace ZenreNo.Agent;

/// <summary>
/// The phone wallpaper the owner uploads from the settings page: one JPEG, kept as wallpaper.jpg in
/// the config directory. Changing it moves the config version, like a settings save.
/// </summary>
public sealed class WallpaperStore(string configDir)
{
    /// <summary>Largest accepted upload, in bytes.</summary>
    public const int MaxBytes = 8 * 1024 * 1024;

    private readonly string _path = Path.Combine(configDir, "wallpaper.jpg");
    private readonly Lock _gate = new();
    /// <summary>The stored wallpaper's revision, memoized so the file is not hashed on every lookup.</summary>
    private long? _revisionCache;

    /// <summary>The stored file, or null when there is no wallpaper.</summary>
    public string? FilePath => File.Exists(_path) ? _path : null;

    /// <summary>
    /// The wallpaper's revision: the first eight bytes of the SHA-256 of the content, or null when
    /// there is none.
    /// </summary>
    public long? Revision()
    {
        lock (_gate)
        {
            if (_revisionCache is { } cached) return cached;
            // A missing or unreadable file is not cached, so a later upload is found.
            return _revisionCache = Read() is { } found ? ContentRevision(found.Bytes) : null;
        }
    }

    public static long ContentRevision(byte[] bytes)
        => BitConverter.ToInt64(SHA256.HashData(bytes));

    /// <summary>The stored wallpaper and its content type, or null when there is none.</summary>
    public (byte[] Bytes, string ContentType)? Read()
    {
        lock (_gate)
        {
            // An unreadable file is reported as no wallpaper.
            try { return File.Exists(_path) ? (File.ReadAllBytes(_path), "image/jpeg") : null; }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
        }
    }

    /// <summary>
    /// Reads the body up to a hard bound of max+1 bytes, without trusting any length header: null
    /// signals oversize, which Save reports.
    /// </summary>
    public static async Task<byte[]?> ReadBounded(Stream body)
    {
        var ms = new MemoryStream();
        var buf = new byte[81920];
        int n;
        while ((n = await body.ReadAsync(buf)) > 0)
        {
            if (ms.Length + n > MaxBytes) return null;
            ms.Write(buf, 0, n);
        }
        return ms.ToArray();
    }

    /// <summary>Stores an upload, returning an error message (null on success).</summary>
    public string? Save(byte[]? bytes)
    {
        if (bytes == null) return $"The wallpaper is larger than {MaxBytes / (1024 * 1024)} MB";
        if (bytes.Length == 0) return "The file is empty";
        if (PhotoFrame.MimeOf(bytes) != "image/jpeg") return "The wallpaper must be a JPEG image";
        var temp = _path + ".tmp";
        lock (_gate)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // Written beside the target and moved over it, so Read never sees half a wallpaper.
                File.WriteAllBytes(temp, bytes);
                File.Move(temp, _path, overwrite: true);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                try { File.Delete(temp); } catch { }
                return "The wallpaper could not be saved: " + e.Message;
            }
            _revisionCache = ContentRevision(bytes);
        }
        return null;
    }

    /// <summary>Removes the wallpaper, returning an error message (null on success or when there was none).</summary>
    public string? Remove()
    {
        lock (_gate)
        {
            _revisionCache = null;
            try { File.Delete(_path); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                return "The wallpaper could not be removed: " + e.Message;
            }
        }
        return null;
    }

    /// <summary>
    /// The settings page's upload: refused with 409 when the config moved past
    /// <paramref name="expected"/>, else saved, answering the config's new version.
    /// </summary>
    public async Task<(HttpStatusCode Code, string? Error, long Revision)> SetFromRequestAsync(HttpRequest req, ConfigStore cfg, long expected)
    {
        // Checked before the body is read, so a stale upload is not read at all, and again under
        // the commit lock, since a settings save may land while the body is read.
        if (cfg.Version != expected) return (HttpStatusCode.Conflict, ConfigStore.Conflict, cfg.Version);
        var data = await ReadBounded(req.Body);
        lock (Program.IconCommit)
        {
            if (cfg.Version != expected) return (HttpStatusCode.Conflict, ConfigStore.Conflict, cfg.Version);
            var error = Save(data);
            if (error != null) return (HttpStatusCode.BadRequest, error, cfg.Version);
            cfg.Touch();
            return (HttpStatusCode.OK, null, cfg.Version);
        }
    }
}
