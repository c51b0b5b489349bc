using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

/// <summary>The native side's answer to a verb that promises an effect. A rejection
/// carries its reason, so a refused verb reaches the app as a failure with a message.</summary>
public sealed record DeckResult(
	bool Ok,
	string? Error = null,
	string? Lease = null,
	// Statuses returned together with the verdict, left out when there are none.
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Mics = null,
	[property: JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] string? Camera = null);

/// One block of captured audio: its rate, channel count, bit depth, the encoding of
/// its data, and the data itself.
public sealed record DeckAudioPacket(
	int Rate,
	int Channels,
	int Bits,
	string Encoding,
	string Data);

/// <summary>Everything the app drives on the machine itself.</summary>
interface IDeckNative : IDisposable
{
	DeckAudio Audio();
	/// <summary>Whether a capture device is muted, read from the current audio snapshot;
	/// null where no such input device is known.</summary>
	bool? MicrophoneMuted(string id) => Audio().Devices.FirstOrDefault(d => d.Id == id && d.Direction == "input")?.Muted;
	/// <summary>
	/// Null volume or muted leaves that setting unchanged only if the implementation treats it so.
	/// </summary>
	bool Device(string id, int? volume, bool? muted, int? channel = null);
	bool Session(string id, int? volume, bool? muted = null);
	bool DefaultDevice(string id, int? role = null);
	/// Whether this platform can route one application's sound to a device of its choice.
	bool CanRouteApplications => false;
	/// Routes one application's sound to a device of its choice; null where that
	/// cannot be done.
	int? RouteApplication(string application, string deviceId, CancellationToken ct = default) => null;
	IReadOnlyList<DeckMonitor> Monitors();
	bool Brightness(string id, int value);
	void WantLevels()
	{ }
	/// <summary>
	/// With no separate level source, levels are the full audio snapshot. WantLevels and DropLevels
	/// do nothing by default.
	/// </summary>
	DeckAudio Levels() => Audio();
	void DropLevels()
	{ }
	/// <summary>
	/// The default ignores the flag and returns the same list as Monitors().
	/// </summary>
	IReadOnlyList<DeckMonitor> Monitors(bool brightness) => Monitors();
	IReadOnlyList<DeckItem> PowerPlans();
	Task<bool> PlatformAction(string kind, string target, string argument, int value, CancellationToken ct);
	Task<IReadOnlyList<DeckMedia>> Media(CancellationToken ct);
	Task<bool> MediaAction(string id, string action, long value, CancellationToken ct);

	/// The state an action would act on; the default answers null.
	string? ActionState(DeckAction action) => null;

	/// A media press together with whether the session was already playing before it.
	/// Only a play/pause press looks the session up first; a failed lookup counts as not playing.
	async Task<(bool Ok, bool WasPlaying)> MediaActionWithState(string id, string action, long value, CancellationToken ct)
	{
		var playing = false;
		if (action == "playpause")
			try
			{
				var players = await Media(ct);
				// An id with no matching session counts as not playing.
				playing = players.FirstOrDefault(p => p.Id == id)?.Playing ?? false;
			}
			catch (OperationCanceledException) when (ct.IsCancellationRequested)
			{
				// Only a cancellation the caller asked for escapes. Any other lookup failure,
				// including a cancellation from elsewhere, is swallowed so the press still goes
				// ahead.
				throw;
			}
			catch
			{ }
		// The press runs even when the lookup failed. WasPlaying then stays false.
		return (await MediaAction(id, action, value, ct), playing);
	}

	/// Pauses whatever is playing right now. The base pauses nothing and reports false.
	Task<bool> PauseCurrentMedia(CancellationToken ct) => Task.FromResult(false);
	/// Plays one sound file on a device at a volume.
	void Play(string id, string file, string device, int volume);
	/// Stops the sound with this id.
	void StopSound(string id);
	/// Raised with a sound's id when it ends; the base never raises it.
	event Action<string>? SoundStopped
	{
		// These accessors drop the handler, so subscribing keeps no reference and the event never
		// fires.
		add { }
		remove { }
	}
	IReadOnlyList<DeckItem> MidiPorts();
	void Midi(int port, string message, int value);

	/// -- Listen to this PC ---------------------------------------------------------
	/// One stream of the default output's captured blocks; ends when the app
	/// closes the connection.
	IAsyncEnumerable<DeckAudioPacket> Listen(CancellationToken ct);
	/// The same stream from a named output, empty being the default output. The base
	/// knows only the default, so any named output is reported as unavailable.
	IAsyncEnumerable<DeckAudioPacket> Listen(string device, CancellationToken ct)
		=> string.IsNullOrEmpty(device) ? Listen(ct) : throw new ListenDeviceUnavailableException();
}

/// Runs a step that starts listening; when a named output was chosen, any failure other
/// than a cancellation becomes a ListenDeviceUnavailableException.
static class ListenStartup
{
	public static T Step<T>(string device, Func<T> step)
	{
		// With no named output, failures from the default output propagate unchanged. A
		// cancellation always passes through as it is.
		try
		{
			return step();
		}
		catch (Exception e) when (device is not (null or "") && e is not OperationCanceledException)
		{
			// The original failure is kept as the inner exception.
			throw new ListenDeviceUnavailableException(e);
		}
	}
}

/// The failure raised when the output chosen for listening cannot be used.
public sealed class ListenDeviceUnavailableException(Exception? inner = null)
	: Exception("The output chosen for Listen to PC audio is not available", inner);
