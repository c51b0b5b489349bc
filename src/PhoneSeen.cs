namespace ZenreNo.Agent;

public sealed record PhoneSeen(string Id, string Model, long LastSeen, string Via, string? WebView = null,
    PhoneViewport? Viewport = null);

public sealed record PhoneNotification(string Key, string App, string Package, string Title, string Text,
    string Category, long Time, byte[]? IconPng = null);

public sealed record PhoneViewport(int Width, int Height);

/// <summary>
/// Validates the icon a phone sent without ever decoding it as an image. Only the
/// signature and IHDR are read, and only to bound the bytes the browser will be
/// offered in the notification event.
/// </summary>
public static class NotificationIcon
{
    public const int MaxBytes = 32768;
    public const int MaxPixels = 256;

    /// <summary>Returns the icon, or null when it is missing, malformed or too large.</summary>
    public static byte[]? TryDecode(string? base64)
    {
        // The length is checked before decoding, so an oversized string is rejected without being
        // decoded.
        if (string.IsNullOrEmpty(base64) || base64.Length > 43698) return null;
        byte[] png;
        try { png = Convert.FromBase64String(base64); }
        catch (FormatException) { return null; }
        return IsSmallPng(png) ? png : null;
    }

    public static bool IsSmallPng(byte[] png)
    {
        // 33 bytes is the 8-byte signature plus a complete 25-byte IHDR chunk, so every read up to
        // offset 23 stays in bounds.
        if (png.Length < 33 || png.Length > MaxBytes) return false;
        ReadOnlySpan<byte> signature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
        if (!png.AsSpan(0, 8).SequenceEqual(signature)) return false;
        if (!png.AsSpan(12, 4).SequenceEqual("IHDR"u8)) return false;
        // Read big-endian. A top byte of 0x80 or more makes the value negative, and the range
        // check then rejects it.
        var width = png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];
        var height = png[20] << 24 | png[21] << 16 | png[22] << 8 | png[23];
        return width is >= 1 and <= MaxPixels && height is >= 1 and <= MaxPixels;
    }
}
