using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ZenreNo.Agent;

/// <summary>The pure parts of the notifier app bundle that <see cref="MacAppNotifier"/>
/// builds: the request it reads on stdin, the version that decides a rebuild, the
/// iconset and Info.plist, and the checks on its folder and tools.</summary>
internal static class NotifierBundle
{
    public const string BundleId = "net.zennotec.zenreno.notifier";

    /// <summary>Every entry iconutil expects in an .iconset folder, with its edge in pixels.</summary>
    public static readonly (string Name, int Px)[] IconsetSizes =
    [
        ("icon_16x16.png", 16), ("icon_16x16@2x.png", 32),
        ("icon_32x32.png", 32), ("icon_32x32@2x.png", 64),
        ("icon_128x128.png", 128), ("icon_128x128@2x.png", 256),
        ("icon_256x256.png", 256), ("icon_256x256@2x.png", 512),
        ("icon_512x512.png", 512), ("icon_512x512@2x.png", 1024),
    ];

    /// <summary>One notification for the notifier's stdin. The icon goes as base64; a
    /// replace id lets a later notification take the place of an earlier one.</summary>
    public static string RequestJson(string title, string? subtitle, string? body, byte[]? iconPng, string? replaceId) =>
        JsonSerializer.Serialize(new
        {
            title,
            subtitle = subtitle ?? "",
            body = body ?? "",
            icon = iconPng is { Length: > 0 } ? Convert.ToBase64String(iconPng) : null,
            id = string.IsNullOrEmpty(replaceId) ? null : replaceId,
        });

    /// <summary>Changes whenever the source or the icon does, so an agent update that
    /// brings either rebuilds the bundle.</summary>
    public static string Version(string source, byte[] icon)
    {
        using var sha = SHA256.Create();
        var src = Encoding.UTF8.GetBytes(source);
        sha.TransformBlock(src, 0, src.Length, null, 0);
        sha.TransformFinalBlock(icon, 0, icon.Length);
        return Convert.ToHexString(sha.Hash!, 0, 8).ToLowerInvariant();
    }

    /// <summary>No one but the owner may write into the folder. On Windows, which has
    /// no such mode, it always counts as safe.</summary>
    public static bool DirectoryIsSafe(string dir)
    {
        if (OperatingSystem.IsWindows()) return true;
        var mode = File.GetUnixFileMode(dir);
        return (mode & (UnixFileMode.GroupWrite | UnixFileMode.OtherWrite)) == 0;
    }

    public static string InfoPlist(string version) =>
        $"""
        <?xml version="1.0" encoding="UTF-8"?>
        <!DOCTYPE plist PUBLIC "-//Apple//DTD PLIST 1.0//EN" "http://www.apple.com/DTDs/PropertyList-1.0.dtd">
        <plist version="1.0">
        <dict>
          <key>CFBundleIdentifier</key><string>{BundleId}</string>
          <key>CFBundleName</key><string>ZenreNo</string>
          <key>CFBundleDisplayName</key><string>ZenreNo</string>
          <key>CFBundleExecutable</key><string>ZenreNoNotifier</string>
          <key>CFBundleIconFile</key><string>ZenreNo</string>
          <key>CFBundlePackageType</key><string>APPL</string>
          <key>CFBundleShortVersionString</key><string>1.0</string>
          <key>CFBundleVersion</key><string>{version}</string>
          <key>LSMinimumSystemVersion</key><string>11.0</string>
          <key>LSUIElement</key><true/>
        </dict>
        </plist>

        """;

    /// <summary>The swiftc inside the developer folder xcode-select reports: Xcode's
    /// toolchain or the command line tools. Null when neither has one.</summary>
    public static string? FindSwiftc(Func<string?> developerDir, Func<string, bool> exists)
    {
        var dir = developerDir();
        if (string.IsNullOrEmpty(dir)) return null;
        return new[]
        {
            Path.Combine(dir, "Toolchains", "XcodeDefault.xctoolchain", "usr", "bin", "swiftc"),
            Path.Combine(dir, "usr", "bin", "swiftc"),
        }.FirstOrDefault(exists);
    }

    /// <summary>The biggest PNG image stored in an .ico file (a width byte of 0 means
    /// 256); null when the file holds no PNG or is malformed.</summary>
    public static byte[]? LargestPng(byte[] ico)
    {
        if (ico.Length < 6 || BitConverter.ToUInt16(ico, 0) != 0 || BitConverter.ToUInt16(ico, 2) != 1) return null;
        int count = BitConverter.ToUInt16(ico, 4);
        byte[]? best = null;
        var bestPx = -1;
        for (var i = 0; i < count; i++)
        {
            var entry = 6 + i * 16;
            if (entry + 16 > ico.Length) return null;
            var px = ico[entry] == 0 ? 256 : ico[entry];
            var size = BitConverter.ToInt32(ico, entry + 8);
            var offset = BitConverter.ToInt32(ico, entry + 12);
            if (size < 8 || offset < 0 || (long)offset + size > ico.Length) continue;
            var isPng = ico.AsSpan(offset, 8).SequenceEqual(PngMagic);
            if (isPng && px > bestPx) { bestPx = px; best = ico.AsSpan(offset, size).ToArray(); }
        }
        return best;
    }

    private static readonly byte[] PngMagic = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
}
