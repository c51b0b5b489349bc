using System.IO;

namespace ZenreNo.Agent;

// An id the name table doesn't know falls back to the program's file name, taken from
// the part of the id before '!'.
internal static class MediaAppName
{
    internal static string Friendly(string id)
    {
        // The first match wins, so order matters: an id containing both "spotify" and "media"
        // gives Spotify.
        var l = id.ToLowerInvariant();
        if (l.Contains("applemusic")) return "Apple Music";
        if (l.Contains("spotify")) return "Spotify";
        if (l.Contains("chrome")) return "Chrome";
        if (l.Contains("firefox") || l.Contains("308046b0af4a39cb")) return "Firefox";
        if (l.Contains("msedge")) return "Edge";
        if (l.Contains("zune") || l.Contains("media")) return "Media Player";
        if (l.Contains("vlc")) return "VLC";
        // With no '!' the whole id is used, e.g. "C:\x\foo.exe" gives "foo".
        return Path.GetFileNameWithoutExtension(id.Split('!')[0]);
    }
}
