namespace ZenreNo.Agent;

/// <summary>
/// Virtual microphone fed from the phone's audio, played into a virtual-cable endpoint.
/// </summary>
public sealed class PhoneMicConfig
{
    public bool Enabled { get; set; }
    public string Source { get; set; } = "mic-camcorder";
    public string Endpoint { get; set; } = "CABLE Input";
    public int LatencyMs { get; set; } = 50;
    /// <summary>
    /// The defaults keep MaxBufferMs at three times LatencyMs (150 against 50).
    /// </summary>
    public int MaxBufferMs { get; set; } = 150;
    public double Gain { get; set; } = 1.0;
    public string? ServerPath { get; set; }
    /// <summary>Start the stream muted.</summary>
    public bool StartMuted { get; set; }
}
