using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace ZenreNo.Agent;

/// <summary>
/// Wires the phone back to agent behaviour: clipboard and notifications.
/// </summary>
public sealed class BridgeConfig
{
    /// <summary>Receive the phone's clipboard and type it at the PC cursor.</summary>
    public bool Clipboard { get; set; }
    /// <summary>Form the phone's pushed notifications into a user toast.</summary>
    public bool Notifications { get; set; }
    /// <summary>Copy the ones that carry a code to the PC clipboard too.</summary>
    public bool CopyCodes { get; set; }

    /// <summary>Whether code-bearing pushes actually reach the clipboard: the user's choice, and notifications being on at all.</summary>
    [JsonIgnore] public bool CodesActive => CopyCodes && Notifications;

    /// <summary>Honoured on macOS only.</summary>
    public static bool PlatformHasBridge => RuntimeInformation.IsOSPlatform(OSPlatform.OSX);
}
