using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace ZenreNo.Agent;

/// <summary>
/// Probes and sets the macOS **default audio output** device via CoreAudio, and
/// reads the physical display's own volume via m1ddc.
/// </summary>
internal static class MacAudioProbe
{
    const string CoreAudio = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    const uint Global = 0x676C6F62;          // 'glob'
    const uint Output = 0x6F757470;          // 'outp'
    const uint DefaultOutput = 0x644F7574;   // 'dOut'
    const uint Name = 0x6C6E616D;            // 'lnam'
    const uint Volume = 0x766F6C6D;          // 'volm'
    const uint Mute = 0x6D757465;            // 'mute'
    const uint VirtualMain = 0x766D7663;     // 'vmvc'

    /// <summary>
    /// The field order and sequential layout must match the native property address of three 32-bit
    /// values.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Address
    {
        public uint Selector;
        public uint Scope;
        public uint Element;
        public Address(uint selector, uint scope, uint element)
        {
            Selector = selector;
            Scope = scope;
            Element = element;
        }
    }

    /// <summary>
    /// These entry points share one native function and differ only in the out type, so the size
    /// passed must match that type.
    /// </summary>
    [DllImport(CoreAudio, EntryPoint = "AudioObjectGetPropertyData")]
    static extern int GetUInt(uint id, ref Address address, uint qualifierSize, nint qualifier,
        ref uint size, out uint value);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectGetPropertyData")]
    static extern int GetFloat(uint id, ref Address address, uint qualifierSize, nint qualifier,
        ref uint size, out float value);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectGetPropertyData")]
    static extern int GetPointer(uint id, ref Address address, uint qualifierSize, nint qualifier,
        ref uint size, out nint value);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectSetPropertyData")]
    static extern int SetFloat(uint id, ref Address address, uint qualifierSize, nint qualifier,
        uint size, ref float value);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectSetPropertyData")]
    static extern int SetUInt(uint id, ref Address address, uint qualifierSize, nint qualifier,
        uint size, ref uint value);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectIsPropertySettable")]
    static extern int IsSettable(uint id, ref Address address, out byte settable);

    [DllImport(CoreAudio, EntryPoint = "AudioObjectHasProperty")]
    static extern byte HasProperty(uint id, ref Address address);

    [DllImport(CoreFoundation, EntryPoint = "CFStringGetCString")]
    [return: MarshalAs(UnmanagedType.I1)]
    static extern bool CFStringGetCString(nint value, byte[] buffer, nint bufferSize, uint encoding);

    [DllImport(CoreFoundation, EntryPoint = "CFRelease")]
    static extern void CFRelease(nint value);

    static uint? UInt(uint id, uint selector, uint scope, uint element)
    {
        var address = new Address(selector, scope, element);
        uint size = sizeof(uint);
        // Any nonzero OSStatus becomes null.
        return GetUInt(id, ref address, 0, 0, ref size, out var value) == 0 ? value : null;
    }

    static float? Float(uint id, uint selector, uint scope, uint element)
    {
        var address = new Address(selector, scope, element);
        uint size = sizeof(float);
        // A non-finite reading is treated like a failed read.
        return GetFloat(id, ref address, 0, 0, ref size, out var value) == 0 && float.IsFinite(value)
            ? value
            : null;
    }

    static bool WriteFloat(uint device, uint selector, uint element, float value)
    {
        var address = new Address(selector, Output, element);
        return SetFloat(device, ref address, 0, 0, sizeof(float), ref value) == 0;
    }

    static bool WriteUInt(uint device, uint selector, uint element, uint value)
    {
        var address = new Address(selector, Output, element);
        return SetUInt(device, ref address, 0, 0, sizeof(uint), ref value) == 0;
    }

    /// <summary>Set the default output device level.
    /// Prefer the virtual-main control, then the main volume scalar.
    /// Returns the Mac-reported level, or null when unavailable.</summary>
    public static int? SetVolume(int level)
    {
        if (!OperatingSystem.IsMacOS())
            return null;
        try
        {
            // Object 1 is the CoreAudio system object. A missing device or id 0 means there is no
            // default output.
            var device = UInt(1, DefaultOutput, Global, 0);
            if (!device.HasValue || device.Value == 0)
                return null;
            // The request is clamped to 0–100 and then mapped to 0–1, so 150 becomes 1.0 and 37
            // becomes 0.37.
            var target = Math.Clamp(level, 0, 100) / 100f;
            // The main volume is tried only when the virtual-main write fails.
            var written = WriteFloat(device.Value, VirtualMain, 0, target) ||
                WriteFloat(device.Value, Volume, 0, target);
            var effective = Math.Clamp(level, 0, 100);
            if (!written)
            {
                // Native stereo routes often expose no master scalar, but each
                // output channel still has one. Raise the current route as a
                // group to reach the target; the return value below reports the
                // achieved average, including a configured left/right balance.
                var current = new[] { Float(device.Value, Volume, Output, 1), Float(device.Value, Volume, Output, 2) };
                var targets = ScaleChannels(current.Where(c => c.HasValue).Select(c => c!.Value).ToArray(), target);
                // The targets array holds only the readable channels, in element order, so the
                // index advances only when a channel is actually written.
                var next = 0;
                bool? WriteChannel(uint element) =>
                    current[element - 1].HasValue ? WriteFloat(device.Value, Volume, element, targets[next++]) : null;
                written = AllWritten([
                    WriteChannel(1),
                    WriteChannel(2)
                ]);
                // This reports the computed per-channel targets, not a re-read from the device.
                effective = EffectiveLevel(targets);
            }
            // The mute is only touched after a level write succeeded. If clearing it fails, the
            // call returns null even though the level already changed.
            if (written)
                written = Unmuted(UInt(device.Value, Mute, Output, 0),
                    Exists(device.Value, Mute, 0), () => WriteUInt(device.Value, Mute, 0, 0));
            return written ? effective : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>A forced mute defeats the slider, so clear it once a write
    /// went through. A mute that reads 0 needs nothing; one that reads set is
    /// cleared. An unreadable mute is only fine when the device has none.</summary>
    internal static bool Unmuted(uint? muted, bool? exists, Func<bool> clear) =>
        muted.HasValue ? muted == 0 || clear() : exists == false;

    /// <summary>A mono source must see equal left/right targets. For an arbitrary
    /// unequal route, scale it together and distribute clipped headroom.</summary>
    internal static float[] ScaleChannels(float[] current, float target)
    {
        if (current.Length == 0)
            return [];
        // The average decides the scale, so the left/right balance is kept. For example, [0.2,
        // 0.8] toward 0.9 scales by 1.8 to [0.36, 1.0] after clipping, and the first pass then
        // gives [0.8, 1.0], which averages 0.9.
        var average = current.Average();
        // When every channel is at zero there is no balance to keep and no factor to divide by, so
        // each channel gets the target.
        if (average <= 0)
            return current.Select(_ => target).ToArray();
        var factor = target / average;
        var levels = current.Select(c => Math.Clamp(c * factor, 0, 1)).ToArray();
        // Each pass either meets the target or pins at least one more channel at 1, so one pass
        // per channel is enough.
        for (var pass = 0; pass < levels.Length; pass++)
        {
            var missing = target * levels.Length - levels.Sum();
            var open = levels.Count(level => level < 1);
            // The tolerance absorbs float rounding, and when every channel is at 1 the target
            // cannot be reached.
            if (missing <= 1e-6f || open == 0)
                break;
            for (var index = 0; index < levels.Length; index++)
                if (levels[index] < 1)
                    levels[index] = Math.Min(1, levels[index] + missing / open);
        }
        return levels;
    }

    /// <summary>
    /// An empty set reports 0.
    /// </summary>
    internal static int EffectiveLevel(float[] written) =>
        written.Length == 0 ? 0 : (int)Math.Round(Math.Clamp(written.Average(), 0, 1) * 100);

    static bool Exists(uint device, uint selector, uint element)
    {
        var address = new Address(selector, Output, element);
        return HasProperty(device, ref address) != 0;
    }

    internal static bool AllWritten(IEnumerable<bool?> results)
    {
        // Channels that were never attempted are ignored. [true, null] counts as written, and
        // [null, null] does not.
        var present = results.Where(r => r.HasValue).ToArray();
        return present.Length > 0 && present.All(r => r!.Value);
    }

    /// <summary>Flip the master mute. false when no controllable output exists.</summary>
    public static bool ToggleMute()
    {
        if (!OperatingSystem.IsMacOS())
            return false;
        try
        {
            var device = UInt(1, DefaultOutput, Global, 0);
            if (!device.HasValue || device.Value == 0)
                return false;
            var current = UInt(device.Value, Mute, Output, 0);
            // An unreadable mute is reported as failure and nothing is written.
            if (!current.HasValue)
                return false;
            return WriteUInt(device.Value, Mute, 0, current.Value == 0 ? 1u : 0u);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>A device that cannot write volume and mute cannot honor
    /// the panel.</summary>
    public static bool CanControl(uint device)
    {
        bool Writable(uint selector, uint element)
        {
            var address = new Address(selector, Output, element);
            return IsSettable(device, ref address, out var settable) == 0 && settable != 0;
        }

        // A device with no master scalar still honours the panel through its
        // per-channel volume.
        var volume = Writable(Volume, 0) || Writable(Volume, 1) || Writable(Volume, 2);
        // Control also requires a settable mute on the main element.
        return volume && Writable(Mute, 0);
    }

    static string DeviceName(uint device)
    {
        var address = new Address(Name, Global, 0);
        uint size = (uint)IntPtr.Size;
        var got = GetPointer(device, ref address, 0, 0, ref size, out var value);
        if (got != 0 || value == 0)
            return null;
        try
        {
            var buffer = new byte[512];
            // 0x08000100 is the UTF-8 CFString encoding. The call fails, giving null, when the
            // name plus its NUL does not fit in 512 bytes.
            if (!CFStringGetCString(value, buffer, buffer.Length, 0x08000100))
                return null;
            // Cut at the NUL; decoding the whole buffer would keep the bytes
            // that follow it.
            var end = Array.IndexOf(buffer, (byte)0);
            return end < 0 ? null : Encoding.UTF8.GetString(buffer, 0, end);
        }
        finally
        {
            // The string is released on every path once it has been obtained, including when
            // conversion fails.
            CFRelease(value);
        }
    }

    /// <summary>The hardware-reported default output, or null when unavailable.</summary>
    public static (uint Id, string Name, int? Volume, bool? Muted)? SelectedOutput()
    {
        if (!OperatingSystem.IsMacOS())
            return null;
        try
        {
            var device = UInt(1, DefaultOutput, Global, 0);
            if (!device.HasValue || device.Value == 0)
                return null;
            var scalar = Float(device.Value, VirtualMain, Output, 0) ??
                Float(device.Value, Volume, Output, 0);
            if (!scalar.HasValue)
            {
                // Per-channel devices have no readable main element; the route
                // level is its channels' mean.
                var channels = new[] { Float(device.Value, Volume, Output, 1), Float(device.Value, Volume, Output, 2) }
                    .Where(value => value.HasValue).Select(value => value!.Value).ToArray();
                if (channels.Length > 0)
                    scalar = channels.Average();
            }
            var muted = UInt(device.Value, Mute, Output, 0);
            // An unnamed device reports an empty name. A level of 0.456 reports 46.
            return (device.Value, DeviceName(device.Value) ?? "", scalar is { } s ? (int?)Math.Round(Math.Clamp(s, 0, 1) * 100) : null,
                muted.HasValue ? (bool?)(muted.Value != 0) : null);
        }
        catch
        {
            return null;
        }
    }

    static uint _displayDevice;
    static int? _displayIndex;
    static long _displayAt;
    static string _displayName = "";

    /// <summary>The physical display's own hardware volume, as a 0–100
    /// percentage, via DDC/CI — the same m1ddc "display volume" OSD value.
    /// Null when m1ddc is missing or none of the connected displays match.</summary>
    public static int? DisplayVolume(uint device, string name)
    {
        // Find the display by name in m1ddc's list and cache its index per
        // CoreAudio device for 30 seconds.
        if (string.IsNullOrWhiteSpace(name) || Sh.Which("m1ddc") is null)
            return null;
        // A lookup is redone when the device or name changes or after 30 seconds. A failed match
        // is also kept for that long.
        if (_displayDevice != device || _displayName != name || Environment.TickCount64 - _displayAt > 30000)
        {
            _displayDevice = device;
            _displayName = name;
            _displayAt = Environment.TickCount64;
            _displayIndex = null;
            var list = Sh.RunWithTimeout(5000, "m1ddc", ["display", "list"]);
            if (list is not null)
                foreach (var row in list.Split('\n'))
                {
                    // The lazy name group stops at the first " (", and the first matching row
                    // wins.
                    var match = Regex.Match(row, @"^\[(\d+)\] (.+?) \(");
                    if (match.Success && string.Equals(match.Groups[2].Value.Trim(), name.Trim(), StringComparison.OrdinalIgnoreCase) &&
                        int.TryParse(match.Groups[1].Value, out var listed))
                    {
                        _displayIndex = listed;
                        break;
                    }
                }
        }
        if (_displayIndex is null)
            return null;
        var index = _displayIndex.Value;
        // These two runs happen on every call and are not cached, each bounded by 3 seconds.
        var vol = Sh.RunWithTimeout(3000, "m1ddc", ["display", index.ToString(), "get", "volume"])?.Trim();
        var max = Sh.RunWithTimeout(3000, "m1ddc", ["display", index.ToString(), "max", "volume"])?.Trim();
        // A zero or negative maximum would make the ratio meaningless or divide by zero.
        if (!int.TryParse(vol, out var cur) || !int.TryParse(max, out var m) || m <= 0)
            return null;
        // For example, 30 of 60 gives 50. A reading above the maximum is clamped to 100.
        return (int)Math.Round(Math.Clamp(1.0 * cur / m, 0, 1) * 100);
    }
}
