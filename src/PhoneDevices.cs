namespace ZenreNo.Agent;

/// <summary>
/// Built-in actions that target a peripheral the HOST owns. The allowlist is
/// this class: any other builtin id is ignored.
/// </summary>
public static class PhoneDevices
{
    public const string MicCmd = "builtin:phone-mic";

    /// <summary>
    /// Null means the mic is not set up, and Run then throws.
    /// </summary>
    public static PhoneMic Mic { get; set; }
    public static bool IsCommand(string cmd) => cmd == MicCmd;

    /// <summary>Null when the mic isn't set up or is off, so the panel can show that.</summary>
    public static bool? MicOn => Mic is { Enabled: true } m ? m.State == "live" && !m.Muted : null;

    /// <summary>
    /// Ids other than MicCmd return silently; the mic id with the mic off throws.
    /// </summary>
    public static void Run(string cmd, string args)
    {
        if (cmd != MicCmd) return; // fail closed on any id this host doesn't provide
        if (Mic is not { Enabled: true }) throw new InvalidOperationException("the phone mic is off in the agent's settings");
        // Null args become empty, and case and surrounding spaces are ignored.
        switch ((args ?? "").Trim().ToLowerInvariant())
        {
            case "mute": Mic.SetMuted(true); break;
            case "unmute": Mic.SetMuted(false); break;
            default: Mic.Toggle(); break; // anything else toggles
        }
    }
}
