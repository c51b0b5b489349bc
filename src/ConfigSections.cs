namespace ZenreNo.Agent;

/// <summary>The camera widget's sources: snapshot or MJPEG URLs polled at their own rate.</summary>
public sealed class CameraConfig
{
    public List<CameraSource> Sources { get; set; } = new();
}

public sealed class CameraSource
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    /// <summary>Frames a second the phone asks for.</summary>
    public double Fps { get; set; } = 1;
}

/// <summary>Which coding tools' usage limits the quota widgets show.</summary>
public sealed class CodexBarConfig
{
    public List<string> Providers { get; set; } = new();
}

/// <summary>The llama-swap server whose models the widget lists.</summary>
public sealed class LlamaSwapConfig
{
    public string? Url { get; set; }
    public int RefreshSeconds { get; set; } = 60;
}

/// <summary>The control deck: its configured actions, audio profiles and the integrations they use.</summary>
public sealed class ControlDeckConfig
{
    public List<DeckAction> Actions { get; set; } = new();
    public List<DeckProfile> Profiles { get; set; } = new();
    public bool AllowPower { get; set; }
    public bool AllowListening { get; set; }
    public bool LinuxListening { get; set; }
    public string? ListenDevice { get; set; }
    public bool LinuxLevels { get; set; } = true;
    public bool AllowOnlineRadioLogos { get; set; }
    public string? MixerExecutable { get; set; }
    public string? MixerLibrary { get; set; }
    public string? PlexUrl { get; set; }
    public string? PlexToken { get; set; }
    public string? PlexPlayerUrl { get; set; }
    public string? SpotifyClientId { get; set; }
    public string? SpotifyToken { get; set; }
}

/// <summary>One configured deck button: what it does (Kind) and on what (Target, Argument, Device).</summary>
public sealed record DeckAction
{
    public string Id { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Label { get; set; } = "";
    public string Target { get; set; } = "";
    public string? Argument { get; set; }
    public string? Device { get; set; }
    public int Value { get; set; }
    public bool Enabled { get; set; } = true;
}

/// <summary>A saved audio setup: default devices by role, levels, and controls run after it.</summary>
public sealed record DeckProfile
{
    public string Id { get; set; } = "";
    public string Label { get; set; } = "";
    public Dictionary<string, string> Defaults { get; set; } = new();
    public List<DeckLevel> Levels { get; set; } = new();
    public string? Output { get; set; }
    public string? Input { get; set; }
    public List<string> Actions { get; set; } = new();
}

/// <summary>One level in a profile: a device, session or application (Kind) at a volume and mute.</summary>
public sealed record DeckLevel(string Kind, string Id, int? Volume, bool? Muted);
