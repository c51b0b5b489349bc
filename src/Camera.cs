namespace ZenreNo.Agent;

/// <summary>
/// What stopping the virtual camera did.
/// </summary>
public enum VirtualCameraStop { Stopped, AlreadyOff, NotConnected, Failed }

/// <summary>
/// One running camera writer.
/// </summary>
internal interface ICameraRun : IDisposable
{
    bool HasEnded { get; }

    string? LastError { get; }
}

/// <summary>
/// An audio output that PCM packets are written to.
/// </summary>
public interface IPcmOutput : IDisposable
{
    /// <summary>The output device's name, when it has one.</summary>
    string? DeviceName { get; }

    /// <summary>Whether the output has failed.</summary>
    bool Faulted { get; }
}

/// <summary>
/// The virtual camera, as far as stopping it goes.
/// </summary>
internal interface IVirtualCamera
{
    /// <summary>
    /// AlreadyOff and NotConnected are kept apart from Failed. That way a caller can tell a camera
    /// that was already off from one that could not be reached.
    /// </summary>
    Task<VirtualCameraStop> StopVirtualCamAsync(CancellationToken ct);
}

/// <summary>
/// Something that can be prepared ahead of its first use.
/// </summary>
internal interface IWarmable
{
    void Warm();
}
