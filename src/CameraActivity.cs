using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace ZenreNo.Agent;

/// <summary>Tracks Windows Camera Frame Server Monitor so privacy mode only targets active camera holders.</summary>
internal static class CameraActivity {
    /// <summary>
    /// Serializes first-time setup so only one monitor and callback are ever created.
    /// </summary>
    private static readonly Lock Gate = new();
    private static IMFSensorActivityMonitor? _monitor;
    private static Callback? _callback;
    private static bool _failed;
    /// <summary>
    /// The callback replaces this whole array and never changes it in place, so a reader that loads
    /// it once sees one consistent report.
    /// </summary>
    private static volatile int[] _streaming = [];

    [DllImport("mfplat.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int MFStartup(uint version, uint flags);

    [DllImport("mfsensorgroup.dll", SetLastError = false, ExactSpelling = true)]
    private static extern int MFCreateSensorActivityMonitor(
        IMFSensorActivitiesReportCallback callback,
        out IMFSensorActivityMonitor monitor);

    /// <summary>Process names with an active camera session, or null when the monitor is unavailable.</summary>
    public static List<string>? Streaming() {
        // Null means the monitor is unavailable, which callers can tell apart from an empty list
        // meaning no camera in use.
        if (!Start()) return null;
        var names = new List<string>();
        // The pids come from the last report. Names are resolved now, and a pid whose name can't
        // be resolved is dropped.
        foreach (var pid in _streaming) {
            var name = PrivacyMonitor.ProcessName(pid);
            if (name is not null) names.Add(name);
        }
        return PrivacyMonitor.Distinct(names);
    }

    private static bool Start() {
        using (Gate.EnterScope()) {
            // Failure is sticky: after one failed start, every later call returns false without
            // retrying.
            if (_monitor is not null || _failed) return !_failed;
            try {
                Marshal.ThrowExceptionForHR(MFStartup(0x00020070, 0)); // MF_VERSION (MF_SDK_VERSION << 16 | MF_API_VERSION), MFSTARTUP_FULL
                // The static field keeps the callback referenced from managed code for as long as
                // the monitor may call it.
                _callback = new Callback();
                Marshal.ThrowExceptionForHR(MFCreateSensorActivityMonitor(_callback, out var monitor));
                Marshal.ThrowExceptionForHR(monitor.Start());
                _monitor = monitor;
                return true;
            } catch (Exception ex) when (ex is COMException or DllNotFoundException
                or EntryPointNotFoundException or InvalidCastException) {
                _failed = true;
                // The monitor field stays null on this path, so only the failed flag records the
                // outcome.
                _callback = null;
                return false;
            }
        }
    }

    /// <summary>Process ids with an active streaming session in a sensor activity report.</summary>
    internal static int[] StreamingPids(IMFSensorActivitiesReport report) {
        // A set, so a process streaming from several cameras is listed once.
        var pids = new HashSet<int>();
        // A negative HRESULT means failure. A report that can't be counted yields no pids.
        if (report.GetCount(out var count) < 0) return [];
        for (uint i = 0; i < count; i++) {
            // One unreadable activity or process entry is skipped rather than discarding the whole
            // report.
            if (report.GetActivityReport(i, out var activity) < 0 || activity is null) continue;
            try {
                if (activity.GetProcessCount(out var processes) < 0) continue;
                for (uint p = 0; p < processes; p++) {
                    if (activity.GetProcessActivity(p, out var process) < 0 || process is null) continue;
                    try {
                        if (process.GetStreamingState(out var streaming) >= 0 && streaming
                            && process.GetProcessId(out var pid) >= 0)
                            pids.Add((int)pid);
                    } finally {
                        // Released in finally so every COM object is freed even when a later call
                        // on it fails.
                        Marshal.ReleaseComObject(process);
                    }
                }
            } finally {
                Marshal.ReleaseComObject(activity);
            }
        }
        return pids.ToArray();
    }

    [ComVisible(true)]
    private sealed class Callback : IMFSensorActivitiesReportCallback {
        public int OnActivitiesReport(IMFSensorActivitiesReport report) {
            try {
                // On a COMException the previous snapshot stays in place. S_OK is always returned,
                // and no exception crosses back into native code.
                _streaming = StreamingPids(report);
            } catch (COMException) { }
            return 0;
        }
    }

    /// <summary>
    /// PreserveSig returns HRESULTs instead of throwing. Method order must match the native vtable
    /// order, including methods that are never called.
    /// </summary>
    [ComImport]
    [Guid("683F7A5E-4A19-43CD-B1A9-DBF4AB3F7777")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSensorActivitiesReport {
        [PreserveSig]
        int GetCount(out uint count);
        [PreserveSig]
        int GetActivityReport(uint index, out IMFSensorActivityReport report);
        [PreserveSig]
        int GetActivityReportByDeviceName([MarshalAs(UnmanagedType.LPWStr)] string symbolicName,
            out IMFSensorActivityReport report);
    }

    [ComImport]
    [Guid("3E8C4BE1-A8C2-4528-90DE-2851BDE5FEAD")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSensorActivityReport {
        [PreserveSig]
        int GetFriendlyName(nint name, uint chars, out uint written);
        [PreserveSig]
        int GetSymbolicLink(nint link, uint chars, out uint written);
        [PreserveSig]
        int GetProcessCount(out uint count);
        [PreserveSig]
        int GetProcessActivity(uint index, out IMFSensorProcessActivity activity);
    }

    [ComImport]
    [Guid("39DC7F4A-B141-4719-813C-A7F46162A2B8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSensorProcessActivity {
        [PreserveSig]
        int GetProcessId(out uint pid);
        [PreserveSig]
        int GetStreamingState([MarshalAs(UnmanagedType.Bool)] out bool streaming);
        [PreserveSig]
        int GetStreamingMode(out int mode);
        [PreserveSig]
        int GetReportTime(out long fileTime);
    }

    [ComImport]
    [Guid("D0CEF145-B3F4-4340-A2E5-7A5080CA05CB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSensorActivityMonitor {
        [PreserveSig]
        int Start();
        [PreserveSig]
        int Stop();
    }

    [ComImport]
    [Guid("DE5072EE-DBE3-46DC-8A87-B6F631194751")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSensorActivitiesReportCallback {
        [PreserveSig]
        int OnActivitiesReport(IMFSensorActivitiesReport report);
    }
}
