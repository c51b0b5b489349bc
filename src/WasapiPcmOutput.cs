/*
 * Plays 16-bit PCM from a shared jitter buffer through a WASAPI playback endpoint, chosen as the
 * first active one whose friendly name contains the given text, ignoring case. The constructor
 * opens that endpoint in shared, event-driven mode, registers itself as the wave source and starts
 * playback, after which WASAPI pulls audio through Read. A playback stop or Dispose sets Faulted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace ZenreNo.Agent;

// Render into a WASAPI playback endpoint.
internal sealed class WasapiPcmOutput : IPcmOutput, IWaveProvider
{
    private readonly WasapiOut _out;
    private readonly MMDevice _device;
    private readonly PcmJitterBuffer _buffer;
    private volatile bool _faulted;

    public string DeviceName { get; }
    public WaveFormat WaveFormat { get; } = new(ScrcpyAudio.SampleRate, 16, ScrcpyAudio.Channels);
    public bool Faulted => _faulted;

    public WasapiPcmOutput(string name, int latencyMs, PcmJitterBuffer buffer)
    {
        _buffer = buffer;
        MMDevice? match;
        using var enumerator = new MMDeviceEnumerator();
        List<MMDevice> outputs = enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        match = outputs.FirstOrDefault(d => d.FriendlyName.Contains(name, System.StringComparison.OrdinalIgnoreCase));
        // Every unchosen endpoint is released here; when nothing matched, match is null, so all
        // are disposed before the throw below.
        foreach (MMDevice other in outputs.Where(d => !ReferenceEquals(d, match))) other.Dispose();
        _device = match ?? throw new System.IO.IOException($"no active playback device named like \"{name}\"");
        try
        {
            DeviceName = _device.FriendlyName;
            _out = new WasapiOut(_device, AudioClientShareMode.Shared, useEventSync: true, latencyMs);
        }
        catch
        {
            _device.Dispose();
            throw;
        }
        // Any stop, including one caused by Dispose, marks the output faulted for callers polling
        // Faulted.
        _out.PlaybackStopped += (_, _) => _faulted = true;
        try
        {
            _out.Init(this);
            _out.Play();
        }
        catch
        {
            _out.Dispose();
            _device.Dispose();
            throw;
        }
    }

    public int Read(Span<byte> buffer)
    {
        _buffer.Read(buffer);
        // Always reports a full buffer, whatever the jitter buffer held, so playback never sees
        // end of stream.
        return buffer.Length;
    }

    public static IReadOnlyList<string> PlaybackDeviceNames()
    {
        using var enumerator = new MMDeviceEnumerator();
        var names = new List<string>();
        foreach (var d in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
        {
            // Each endpoint is released right after its name is read.
            using (d) names.Add(d.FriendlyName);
        }
        return names;
    }

    public void Dispose()
    {
        // Set first so Faulted holds even if Stop raises no event; each step swallows its own
        // exception so later steps still run.
        _faulted = true;
        try
        {
            _out.Stop();
        }
        catch
        {
        }
        try
        {
            _out.Dispose();
        }
        catch
        {
        }
        try
        {
            _device.Dispose();
        }
        catch
        {
        }
    }
}
