namespace ZenreNo.Agent;

/// <summary>A connected display the app can set the brightness of. Brightness is null
/// where no level is known.</summary>
public sealed record DeckMonitor(
	string Id,
	string Name,
	int? Brightness,
	int Width,
	int Height,
	int Hz);
