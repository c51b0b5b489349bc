namespace ZenreNo.Agent;

/// <summary>One Immich album with its id, name and count.</summary>
public sealed record ImmichAlbum(string Id, string Name, int Count);
