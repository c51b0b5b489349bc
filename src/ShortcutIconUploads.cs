using System.Security.Cryptography;
using System.Xml;

namespace ZenreNo.Agent;

/// <summary>
/// Icon uploads managed by the owner from the UI, one image per shortcut id.
/// They live in their own directory, by default "icons" under the config directory.
/// </summary>
public sealed class ShortcutIconUploads
{
    /// <summary>Largest accepted upload, in bytes.</summary>
    public const int MaxBytes = 512 * 1024;

    /// <summary>Stable content type -> extension mapping.</summary>
    private static readonly Dictionary<string, string> ExtensionByContentType =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["image/png"] = ".png",
            ["image/webp"] = ".webp",
            ["image/svg+xml"] = ".svg",
        };

    private readonly string _dir;
    private readonly Lock _gate = new();
    /// <summary>
    /// Content-derived revision per uploaded icon id, memoized so the file is
    /// not read and hashed again on every lookup.
    /// </summary>
    private readonly Dictionary<string, long> _revisionCache = new();

    /// <summary>
    /// Constructs the store rooted at the config directory, or at the given directory.
    /// </summary>
    public ShortcutIconUploads(string? iconsDir = null) =>
        _dir = iconsDir ?? Path.Combine(AppPaths.ConfigDir, "icons");

    /// <summary>
    /// True when an upload exists for the id.
    /// </summary>
    public bool Exists(string id) => ExtensionByContentType.Values
        .Any(ext => File.Exists(PathFor(id, ext)));

    /// <summary>
    /// Icon revision: the first eight bytes of the SHA-256 of the content,
    /// or null when no image is uploaded for the id.
    /// </summary>
    public long? Revision(string id)
    {
        lock (_gate)
        {
            // A cached entry is returned without checking the file, so every path that changes
            // files must also update or drop the entry.
            if (_revisionCache.TryGetValue(id, out long cached))
                return cached;
            var hit = Read(id);
            // A missing or unreadable icon is not cached, so a later upload is found.
            if (hit is not { } found)
                return null;
            return _revisionCache[id] = ContentRevision(found.Bytes);
        }
    }

    private static long ContentRevision(byte[] bytes)
        => BitConverter.ToInt64(SHA256.HashData(bytes));

    /// <summary>
    /// The stored icon and its content type, or null when none is uploaded.
    /// </summary>
    public (byte[] Bytes, string ContentType)? Read(string id)
    {
        lock (_gate)
        {
            // The first extension with an existing file wins. Save leaves at most one file per id.
            foreach (var (contentType, ext) in ExtensionByContentType)
            {
                var path = PathFor(id, ext);
                if (File.Exists(path))
                {
                    // An unreadable file is reported as no icon.
                    try { return (File.ReadAllBytes(path), contentType); }
                    catch { return null; }
                }
            }
            return null;
        }
    }

    /// <summary>
    /// Reads the body up to a hard bound of max+1 bytes, without trusting any
    /// length header: null signals oversize, which Save reports.
    /// </summary>
    public static async Task<byte[]?> ReadBounded(Stream body)
    {
        // One byte beyond MaxBytes lets an oversize body be told apart from one of exactly
        // MaxBytes. Here that is 524289 bytes, so a 524288-byte body fits and a 524289-byte body
        // returns null.
        var buf = new byte[MaxBytes + 1];
        int total = 0;
        while (true)
        {
            // While total is at most MaxBytes at least one byte of room remains, so a zero result
            // here only ever means end of stream.
            int n = await body.ReadAsync(buf.AsMemory(total, buf.Length - total));
            if (n <= 0)
                return buf[..total];
            total += n;
            if (total > MaxBytes)
                return null;
        }
    }

    /// <summary>
    /// Stores an upload, returning an error message (null on success):
    /// only known image content types, and the bytes must actually look
    /// like that format (svg must parse as xml with an svg root).
    /// </summary>
    public string? Save(string id, string? contentType, byte[]? bytes)
    {
        // Null comes from ReadBounded on oversize; the message shows 512 KB.
        if (bytes == null)
            return $"The icon is larger than {MaxBytes / 1024} KB";
        if (bytes.Length == 0)
            return "The file is empty";

        // Parameters such as "; charset=utf-8" are dropped, and a null type becomes "", which maps
        // to no extension.
        string mime = contentType?.Split(';')[0].Trim() ?? "";
        if (!ExtensionByContentType.TryGetValue(mime, out string? ext))
            return "Only PNG, WEBP or SVG icons are supported";
        if (!LooksValid(ext, bytes))
            return "That does not look like a valid " + ext[1..].ToUpperInvariant() + " file";

        Directory.CreateDirectory(_dir);
        string path = PathFor(id, ext);
        string temp = path + ".tmp";
        lock (_gate)
        {
            try
            {
                File.WriteAllBytes(temp, bytes);
                // The bytes are written beside the target and then moved over it, so Read never
                // sees a partly written icon.
                File.Move(temp, path, overwrite: true);
            }
            finally
            {
                try { File.Delete(temp); } catch { }
            }
            // Other image types are removed only after the new file is in place, so the id keeps
            // an image if the write fails.
            RemoveLocked(id, exceptExtension: ext);
            // A previous upload of another image type that could not be deleted
            // would leave two images for the id: drop the new file and report it.
            bool stranded = ExtensionByContentType.Values.Any(other =>
                other != ext && File.Exists(PathFor(id, other)));
            if (stranded)
            {
                // Only the older icon is left, which keeps one image per id.
                try { File.Delete(path); } catch { }
                return "The previous icon is in use and could not be replaced. Try again in a moment.";
            }
            // The revision comes from the bytes in memory, so the new file is not read back.
            _revisionCache[id] = ContentRevision(bytes);
        }
        return null;
    }

    /// <summary>
    /// Removes the id's uploaded icon, if any.
    /// </summary>
    public void Remove(string id)
    {
        lock (_gate)
        {
            RemoveLocked(id);
            _revisionCache.Remove(id);
        }
    }

    /// <summary>
    /// Removes every image type uploaded for the id except the given one; must run inside the store lock.
    /// </summary>
    private void RemoveLocked(string id, string? exceptExtension = null)
    {
        foreach (string ext in ExtensionByContentType.Values)
            if (ext != exceptExtension)
                try { File.Delete(PathFor(id, ext)); } catch { }
    }

    /// <summary>
    /// Removes icon uploads whose ids are no longer among the live ids.
    /// </summary>
    public void Cleanup(Func<IEnumerable<string>> liveIds)
    {
        if (!Directory.Exists(_dir))
            return;
        lock (_gate)
        {
            // Live ids are fetched inside the lock, mapped to their stored names and compared
            // ordinally against the stored file names.
            var live = new HashSet<string>(liveIds().Select(SafeName), StringComparer.Ordinal);
            try
            {
                foreach (string path in Directory.EnumerateFiles(_dir))
                {
                    // Temporary files are skipped so a concurrent Save keeps its file.
                    if (path.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase))
                        continue;                               // an in-flight upload
                    string id = Path.GetFileNameWithoutExtension(path);
                    if (!live.Contains(id))
                    {
                        try { File.Delete(path); } catch { }
                        foreach (string key in _revisionCache.Keys.Where(k => SafeName(k) == id).ToList())
                            _revisionCache.Remove(key);
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>
    /// Stored file for an id and extension; the raw id never goes into a file name (SafeName strips anything surprising).
    /// </summary>
    private string PathFor(string id, string ext)
        => Path.Combine(_dir, SafeName(id) + ext);

    /// <summary>
    /// File-name-safe form of an id: letters, digits, '-' and '_' stay, all else becomes '_'.
    /// </summary>
    private static string SafeName(string id) =>
        new(id.Select(c => char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_').ToArray());

    /// <summary>
    /// Quick signature check that the bytes really are the claimed image format.
    /// </summary>
    private static bool LooksValid(string ext, byte[] b) => ext switch
    {
        ".png" => b.Length >= 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E &&
                  b[3] == 0x47 && b[4] == 0x0D && b[5] == 0x0A && b[6] == 0x1A && b[7] == 0x0A,
        ".webp" => b.Length >= 12 && b[0] == 'R' && b[1] == 'I' && b[2] == 'F' && b[3] == 'F' &&
                   b[8] == 'W' && b[9] == 'E' && b[10] == 'B' && b[11] == 'P',
        ".svg" => IsSvg(b),
        _ => false,
    };

    /// <summary>
    /// True when payload parses as well formed xml with svg root element, walking to the end catches truncated bytes.
    /// </summary>
    private static bool IsSvg(byte[] bytes)
    {
        try
        {
            using var stream = new MemoryStream(bytes, writable: false);
            // DTDs are skipped and no external resource is resolved while parsing.
            using var xml = XmlReader.Create(stream, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Ignore,
                XmlResolver = null,
            });
            // MoveToContent skips the declaration, comments and whitespace. The root must be svg
            // with no namespace or the SVG namespace.
            if (xml.MoveToContent() != XmlNodeType.Element ||
                xml.LocalName != "svg" ||
                (xml.NamespaceURI != "" && xml.NamespaceURI != "http://www.w3.org/2000/svg"))
                return false;
            // Reading to the end makes truncated or malformed content throw XmlException, which
            // means invalid.
            while (xml.Read())
            {
            }
            return true;
        }
        catch (XmlException)
        {
            return false;
        }
    }
}
