namespace ZenreNo.Agent;

/// <summary>
/// A game from another installed game catalogue.
/// </summary>
public sealed record OtherGame(string Id, string Name, string Source,
    bool Cover,
    IReadOnlyList<string> Shortcuts, bool Art = false)
{
    /// <summary>Catalogue key.</summary>
    public string Id { get; init; } = Id;

    /// <summary>Displayed name.</summary>
    public string Name { get; init; } = Name;

    /// <summary>The catalogue the game comes from.</summary>
    public string Source { get; init; } = Source;

    /// <summary>True when the source has a cover image.</summary>
    public bool Cover { get; init; } = Cover;
    /// <summary>True when the source has background art.</summary>
    public bool Art { get; init; } = Art;

    /// <summary>Shortcut names for this game.</summary>
    public IReadOnlyList<string> Shortcuts { get; init; } = Shortcuts;
}
