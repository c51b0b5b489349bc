/*
 * Reports which apps are capturing microphone audio and which cameras are active on macOS, by
 * calling CoreAudio, CoreMediaIO and CoreFoundation through P/Invoke. Read gathers a microphone
 * list and a camera list independently. For the microphone it first names each per-process audio
 * object flagged as running input, and falls back to a device scan only when that process list
 * cannot be sized. Cameras come from the CoreMediaIO device list. Every native buffer is allocated
 * per call and freed in a finally block, and each CoreFoundation string read is released after
 * copying.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenreNo.Agent;

internal static class MacPrivacyProbe
{
    /// <summary>
    /// Absolute framework paths let DllImport load the system libraries directly.
    /// </summary>
    const string CoreAudio = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    const string CoreMediaIO = "/System/Library/Frameworks/CoreMediaIO.framework/CoreMediaIO";
    const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";
    /// <summary>
    /// Selector and scope codes used to build Address values; Global is the scope of every query
    /// except channel counting.
    /// </summary>
    const uint Global = 0x676C6F62, Input = 0x696E7074, Devices = 0x64657623;
    const uint ProcessList = 0x70727323, ProcessPid = 0x70706964, ProcessBundleId = 0x70626964;
    const uint ProcessRunningInput = 0x70697269, RunningSomewhere = 0x676F6E65;
    const uint StreamConfiguration = 0x736C6179, Name = 0x6C6E616D;
    const uint AudioSystemObject = 1, MediaSystemObject = 1;
    const uint Utf8 = 0x08000100;

    /// <summary>
    /// Sequential layout keeps the three uints in selector, scope, element order, 12 bytes, for the
    /// native calls that read the address by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Address(uint selector, uint scope, uint element)
    {
        public uint Selector = selector, Scope = scope, Element = element;
    }

    [DllImport(CoreAudio)] static extern int AudioObjectGetPropertyDataSize(uint id, ref Address address,
        uint qualifierSize, nint qualifier, out uint size);
    [DllImport(CoreAudio)] static extern int AudioObjectGetPropertyData(uint id, ref Address address,
        uint qualifierSize, nint qualifier, ref uint size, nint data);
    [DllImport(CoreMediaIO)] static extern int CMIOObjectGetPropertyDataSize(uint id, ref Address address,
        uint qualifierSize, nint qualifier, out uint size);
    [DllImport(CoreMediaIO)]
    static extern int CMIOObjectGetPropertyData(uint id, ref Address address, uint qualifierSize,
        nint qualifier, uint size, out uint used, nint data);
    [DllImport(CoreFoundation)][return: MarshalAs(UnmanagedType.I1)]
    static extern bool CFStringGetCString(nint value, byte[] buffer, nint bufferSize, uint encoding);
    [DllImport(CoreFoundation)] static extern void CFRelease(nint value);

    public static (List<string> Microphone, List<string> Camera) Read() =>
        (Microphone(), Camera());

    static List<string> Microphone()
    {
        // A non-null result, even an empty one, is final: empty means nothing is capturing.
        if (CapturingProcesses() is { } apps) return apps;
        var found = new List<string>();
        // A device counts only if it is running somewhere, has input channels and has no output
        // channels; the first match ends the loop, so at most one generic "microphone" entry is
        // returned.
        foreach (var device in Objects(AudioSystemObject, Devices))
            if (Value(device, RunningSomewhere) == 1 && HasInputChannels(device)
                && !HasOutputChannels(device)) { found.Add("microphone"); break; }
        return found;
    }

    static List<string>? CapturingProcesses()
    {
        var address = new Address(ProcessList, Global, 0);
        // The size call only probes whether the process list exists; Objects queries it again.
        if (AudioObjectGetPropertyDataSize(AudioSystemObject, ref address, 0, 0, out var size) != 0)
            return null;
        // The agent's own process is excluded by pid; a null pid never equals self, so it is kept
        // and named from its bundle id.
        var found = new List<string>(); var self = Environment.ProcessId;
        foreach (var process in Objects(AudioSystemObject, ProcessList))
        {
            // A failed read is treated as not capturing.
            if ((Value(process, ProcessRunningInput) ?? 0) == 0) continue;
            var pid = (int?)Value(process, ProcessPid);
            if (pid != self) found.Add(AppName(pid, Text(process, ProcessBundleId)));
        }
        // Several process objects can resolve to the same name, so duplicates are removed
        // case-insensitively.
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    static List<string> Camera()
    {
        var found = new List<string>();
        var address = new Address(Devices, Global, 0);
        if (CMIOObjectGetPropertyDataSize(MediaSystemObject, ref address, 0, 0, out var size) != 0 || size == 0)
            return found;
        var data = Marshal.AllocHGlobal((int)size);
        try
        {
            if (CMIOObjectGetPropertyData(MediaSystemObject, ref address, 0, 0, size, out var used, data) != 0)
                return found;
            // Clamping keeps the loop inside the allocated buffer; each id is 4 bytes, so 12 used
            // bytes give 3 devices.
            used = Math.Min(used, size);
            for (var i = 0; i < used / 4; i++)
            {
                var device = (uint)Marshal.ReadInt32(data, i * 4);
                // A null value fails the lifted comparison and skips the device; a device without
                // a readable name is reported as "camera".
                if (MediaValue(device, RunningSomewhere) > 0) found.Add(MediaText(device, Name) ?? "camera");
            }
        }
        finally { Marshal.FreeHGlobal(data); }
        return found.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    static string AppName(int? pid, string? bundleId)
    {
        // A null pid fails the lifted comparison, skipping the lookup.
        if (pid > 0)
        {
            try
            {
                using var process = Process.GetProcessById(pid.Value);
                if (process.ProcessName is { Length: > 0 } name) return name;
            }
            catch { }
        }
        // "com.example.Recorder" gives "Recorder"; with no dot LastIndexOf returns -1, so the
        // slice starts at 0 and keeps the whole id.
        return bundleId is { Length: > 0 } ? bundleId[(bundleId.LastIndexOf('.') + 1)..] : "microphone";
    }

    /// <summary>
    /// The data call can shrink size to the bytes written, so the array follows it; 20 bytes give 5
    /// ids, and integer division drops any partial trailing id.
    /// </summary>
    static uint[] Objects(uint owner, uint selector)
    {
        var address = new Address(selector, Global, 0);
        if (AudioObjectGetPropertyDataSize(owner, ref address, 0, 0, out var size) != 0 || size < 4)
            return [];
        var data = Marshal.AllocHGlobal((int)size);
        try
        {
            if (AudioObjectGetPropertyData(owner, ref address, 0, 0, ref size, data) != 0) return [];
            var values = new uint[size / 4];
            for (var i = 0; i < values.Length; i++) values[i] = (uint)Marshal.ReadInt32(data, i * 4);
            return values;
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// A failed call yields null, which callers treat as false or zero.
    /// </summary>
    static uint? Value(uint id, uint selector)
    {
        var address = new Address(selector, Global, 0);
        uint size = 4;
        var data = Marshal.AllocHGlobal(4);
        try { return AudioObjectGetPropertyData(id, ref address, 0, 0, ref size, data) == 0 ?
            (uint)Marshal.ReadInt32(data) : null; }
        finally { Marshal.FreeHGlobal(data); }
    }

    static string? Text(uint id, uint selector)
    {
        var address = new Address(selector, Global, 0);
        // The property holds a CFString reference, so a pointer-sized buffer is read; CfString
        // releases that reference.
        uint size = (uint)IntPtr.Size;
        var data = Marshal.AllocHGlobal(IntPtr.Size);
        try
        {
            return AudioObjectGetPropertyData(id, ref address, 0, 0, ref size, data) != 0 ? null
                : CfString(Marshal.ReadIntPtr(data));
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// Same as Value but through CoreMediaIO, which takes the size by value and reports the bytes
    /// used separately; that count is discarded.
    /// </summary>
    static uint? MediaValue(uint id, uint selector)
    {
        var address = new Address(selector, Global, 0);
        var data = Marshal.AllocHGlobal(4);
        try { return CMIOObjectGetPropertyData(id, ref address, 0, 0, 4, out _, data) == 0 ?
            (uint)Marshal.ReadInt32(data) : null; }
        finally { Marshal.FreeHGlobal(data); }
    }

    static string? MediaText(uint id, uint selector)
    {
        var address = new Address(selector, Global, 0);
        var data = Marshal.AllocHGlobal(IntPtr.Size);
        try
        {
            if (CMIOObjectGetPropertyData(id, ref address, 0, 0,
                    (uint)IntPtr.Size, out _, data) != 0) return null;
            return CfString(Marshal.ReadIntPtr(data));
        }
        finally { Marshal.FreeHGlobal(data); }
    }

    /// <summary>
    /// Copies into a 512-byte buffer; a string that does not fit makes the conversion fail and
    /// yields null. The text ends at the first zero byte. The reference is released even on
    /// failure, so callers must not use it afterwards.
    /// </summary>
    static string? CfString(nint value)
    {
        if (value == 0) return null;
        try
        {
            var bytes = new byte[512];
            return CFStringGetCString(value, bytes, bytes.Length, Utf8)
                ? Encoding.UTF8.GetString(bytes, 0, Array.IndexOf(bytes, (byte)0)) : null;
        }
        finally { CFRelease(value); }
    }
    static bool HasInputChannels(uint device) => Channels(device, Input) > 0;
    /// <summary>
    /// Same count as HasInputChannels, for the scope code passed here.
    /// </summary>
    static bool HasOutputChannels(uint device) => Channels(device, 0x6F757470) > 0;
    /// <summary>
    /// Sums channel counts across all buffers of the stream configuration for one scope; any
    /// failure gives 0.
    /// </summary>
    static uint Channels(uint device, uint scope)
    {
        var address = new Address(StreamConfiguration, scope, 0);
        if (AudioObjectGetPropertyDataSize(device, ref address, 0, 0, out var size) != 0 || size < 4)
            return 0;
        var data = Marshal.AllocHGlobal((int)size);
        try
        {
            if (AudioObjectGetPropertyData(device, ref address, 0, 0, ref size, data) != 0) return 0;
            // The buffer count sits at offset 0 and entries start at offset 8, 16 bytes each, with
            // the channel count first; the count is clamped to what size holds, so size 40 with a
            // header of 3 reads 2 entries, at offsets 8 and 24.
            var count = Math.Min((uint)Marshal.ReadInt32(data),
                size >= 8 ? (size - 8) / 16 : 0);
            uint channels = 0;
            for (var i = 0; i < count; i++)
                channels += (uint)Marshal.ReadInt32(data, 8 + i * 16);
            return channels;
        }
        finally { Marshal.FreeHGlobal(data); }
    }
}
