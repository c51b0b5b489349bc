namespace ZenreNo.Agent;

/// <summary>The camera widget's frames. Each configured source (a JPEG snapshot URL or an MJPEG
/// stream) is read only while a phone asks for it, and at most at the source's frame rate; every
/// phone asking shares the one latest frame.</summary>
public sealed class CameraFeeds(ConfigStore config, ILogger<CameraFeeds> log)
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly TimeSpan ReadTimeout = TimeSpan.FromSeconds(10);
    private const int MaxFrameBytes = 8 << 20;
    /// <summary>A frame older than this is not shown: the camera is reported as it is instead.</summary>
    private const long StaleMs = 30_000;
    private const long Never = long.MinValue / 2;

    private sealed class Feed(string url)
    {
        public readonly string Url = url;
        public byte[]? Jpeg;
        public long Seq;
        public long FrameAt = Never;
        public long FetchedAt = Never;
        public string? Error;
        public bool Fetching;
        // The last frame each phone was given.
        public readonly Dictionary<string, long> Seen = new();
    }

    private readonly ConfigStore _config = config;
    private readonly ILogger<CameraFeeds> _log = log;
    private readonly Lock _gate = new();
    private readonly Dictionary<string, Feed> _feeds = new();

    /// <summary>
    /// The latest frame of camera <paramref name="id"/> for one phone: 200 with the JPEG, 204 when
    /// that phone already has the latest frame (unless <paramref name="fresh"/>, as when the widget
    /// has just been shown), else a state: 404 "unknown", 202 "connecting" or 502 "offline".
    /// </summary>
    public (int Status, byte[]? Jpeg, string? State) Frame(string device, string id, bool fresh)
    {
        var src = _config.Get().Cameras.Sources.FirstOrDefault(s => s.Id == id);
        if (src is null || string.IsNullOrWhiteSpace(src.Url)) return (404, null, "unknown");
        var now = Environment.TickCount64;
        lock (_gate)
        {
            if (!_feeds.TryGetValue(id, out var feed) || feed.Url != src.Url) _feeds[id] = feed = new Feed(src.Url);
            // The source is read again once a frame period has passed since the last read ended.
            var period = (long)(1000 / (src.Fps > 0 ? Math.Min(src.Fps, 30) : 1));
            if (!feed.Fetching && (fresh || now - feed.FetchedAt >= period))
            {
                feed.Fetching = true;
                _ = Task.Run(() => Fetch(feed));
            }
            if (feed.Jpeg is null || now - feed.FrameAt > StaleMs)
                return feed.Error is null ? (202, null, "connecting") : (502, null, "offline");
            if (!fresh && feed.Seen.TryGetValue(device, out var seen) && seen == feed.Seq) return (204, null, null);
            // The header is the phone's own word, so the map is bounded rather than trusted.
            if (feed.Seen.Count >= 64 && !feed.Seen.ContainsKey(device)) feed.Seen.Clear();
            feed.Seen[device] = feed.Seq;
            return (200, feed.Jpeg, null);
        }
    }

    /// <summary>Forgets the frames of cameras removed or pointed elsewhere by a settings save.</summary>
    public void SettingsSaved()
    {
        var sources = _config.Get().Cameras.Sources;
        lock (_gate)
        {
            foreach (var (id, feed) in _feeds.ToList())
                if (!sources.Any(s => s.Id == id && s.Url == feed.Url)) _feeds.Remove(id);
        }
    }

    private async Task Fetch(Feed feed)
    {
        byte[]? jpeg = null;
        string? error = null;
        try { jpeg = await ReadFrame(feed.Url); }
        catch (Exception ex)
        {
            error = ex is OperationCanceledException ? "the camera didn't answer in time" : ex.Message;
        }
        lock (_gate)
        {
            feed.Fetching = false;
            feed.FetchedAt = Environment.TickCount64;
            // Logged once when a working camera fails, not on every read while it is down.
            if (error is not null && feed.Error is null) _log.LogWarning("camera {Url}: {Error}", feed.Url, error);
            feed.Error = error;
            if (jpeg is null) return;
            feed.Jpeg = jpeg;
            feed.Seq++;
            feed.FrameAt = feed.FetchedAt;
        }
    }

    /// <summary>One JPEG from the source: the whole body of a snapshot URL, or the first complete
    /// frame of an MJPEG (multipart) stream, whose connection is then closed.</summary>
    internal static async Task<byte[]> ReadFrame(string url)
    {
        using var limit = new CancellationTokenSource(ReadTimeout);
        using var res = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, limit.Token);
        res.EnsureSuccessStatusCode();
        var stream = res.Content.Headers.ContentType?.MediaType?.StartsWith("multipart/", StringComparison.OrdinalIgnoreCase) == true;
        await using var body = await res.Content.ReadAsStreamAsync(limit.Token);
        var buf = new byte[64 * 1024];
        var len = 0;
        while (true)
        {
            if (len == buf.Length)
            {
                if (buf.Length >= MaxFrameBytes) throw new InvalidDataException("the frame is too large");
                Array.Resize(ref buf, Math.Min(buf.Length * 2, MaxFrameBytes));
            }
            var n = await body.ReadAsync(buf.AsMemory(len), limit.Token);
            if (n == 0) break;
            len += n;
            if (stream && FirstJpeg(buf.AsSpan(0, len)) is { } frame) return frame;
        }
        if (stream) throw new InvalidDataException("the stream ended before a whole frame");
        if (len < 3 || buf[0] != 0xFF || buf[1] != 0xD8 || buf[2] != 0xFF) throw new InvalidDataException("the camera did not send a JPEG");
        return buf[..len];
    }

    /// <summary>The first complete JPEG in the bytes, or null while it is incomplete.</summary>
    internal static byte[]? FirstJpeg(ReadOnlySpan<byte> b)
    {
        var start = b.IndexOf([(byte)0xFF, (byte)0xD8, (byte)0xFF]);
        if (start < 0) return null;
        // Segments up to the scan carry their own length; inside a scan a 0xFF is followed by 0x00
        // (a stuffed byte) or a restart marker, so the first other marker ends the scan. Walking the
        // segments rather than looking for the end marker skips an EXIF thumbnail's own one.
        var i = start + 2;
        while (i + 1 < b.Length)
        {
            if (b[i] != 0xFF) throw new InvalidDataException("the stream has a broken frame");
            var m = b[i + 1];
            if (m == 0xFF) { i++; continue; }
            if (m == 0xD9) return b[start..(i + 2)].ToArray();
            if (m is 0x01 or (>= 0xD0 and <= 0xD7)) { i += 2; continue; }
            if (i + 3 >= b.Length) return null;
            i += 2 + (b[i + 2] << 8 | b[i + 3]);
            if (m != 0xDA) continue;
            while (i + 1 < b.Length && !(b[i] == 0xFF && b[i + 1] != 0x00 && b[i + 1] is not (>= 0xD0 and <= 0xD7))) i++;
        }
        return null;
    }
}
