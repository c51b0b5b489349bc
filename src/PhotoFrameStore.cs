/*
 * Settings for the screen-off photo frame: which of two sources supplies photos, a local folder or
 * an Immich album, plus each source's fields, and the request that lists Immich albums.
 */
namespace ZenreNo.Agent;

/// <summary>Where the screen-off photo frame gets its photos from.</summary>
public sealed class PhotoFrameConfig
{
    public const string SourceFolder = "folder";
    public const string SourceImmich = "immich";

    /// <summary>
    /// A fresh config starts on the folder source.
    /// </summary>
    public string Source { get; set; } = SourceFolder;
    public string Folder { get; set; } = "";
    public bool Subfolders { get; set; } = true;
    public string ImmichUrl { get; set; } = "";
    public string ImmichKey { get; set; } = "";
    public string ImmichAlbum { get; set; } = "";
    public string ImmichAlbumName { get; set; } = "";
}

public sealed record ImmichAlbumsRequest(string Url, string Key);
