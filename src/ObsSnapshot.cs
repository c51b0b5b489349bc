namespace ZenreNo.Agent;

// What OBS is doing right now.
//
// MicMuted is null when the mic state is not known.
public sealed record ObsSnapshot(
    bool Connected, string Error,
    bool Streaming, long StreamMs,
    bool Recording, bool RecordPaused, long RecordMs,
    string Scene, IReadOnlyList<string> Scenes,
    bool? MicMuted, string MicName);
