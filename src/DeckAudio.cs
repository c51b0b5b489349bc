namespace ZenreNo.Agent;

/// <summary>The machine's sound as the deck sees it: its devices, the applications' sessions,
/// and the default device of each role ("output:1", "input:0", ...). Unavailable carries the
/// reason in Error.</summary>
public sealed record DeckAudio(
	bool Available,
	string? Error,
	IReadOnlyList<DeckDevice> Devices,
	IReadOnlyList<DeckSession> Sessions,
	IReadOnlyDictionary<string, string>? Defaults = null);

/// <summary>One output or input. Direction is "output" or "input"; Volume is 0..100 and Peak
/// the live level in 0..1.</summary>
public sealed record DeckDevice(
	string Id,
	string Name,
	string Direction,
	bool IsDefault,
	int Volume,
	bool Muted,
	double Peak,
	int Channels,
	bool CanControl);

/// <summary>One application's sound stream, on the device DeviceId. Pid 0 is a stream with no
/// known process.</summary>
public sealed record DeckSession(
	string Id,
	string Name,
	string? ProcessName,
	int Pid,
	bool Active,
	string? DeviceId,
	int Volume,
	bool Muted,
	double Peak);

/// <summary>One row the phone lists: a control, shortcut, power plan or MIDI port, with its
/// state, whether it can be used, and for a radio the key of its logo.</summary>
public sealed record DeckItem(
	string Id,
	string Label,
	string Kind,
	string? State,
	bool Available,
	string? LogoKey);

/// <summary>One media player the deck can drive.</summary>
public sealed record DeckMedia(
	string Id,
	string App,
	string Title,
	bool Playing,
	long PositionMs,
	long DurationMs,
	bool CanSeek,
	bool CanShuffle,
	bool Shuffle,
	bool CanRepeat,
	string Repeat);
