using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace ZenreNo.Agent;

/// <summary>The phone icon in the macOS menu bar, made with AppKit through the
/// Objective-C runtime. <see cref="Run"/> owns the main thread's event loop until the
/// app ends.</summary>
internal static unsafe class MacMenuBar
{
    private const string AppKit = "/System/Library/Frameworks/AppKit.framework/AppKit";

    /// <summary>One menu line. The title is read again each time the loop refreshes;
    /// a line without a click is shown greyed out.</summary>
    public sealed record Entry(Func<string> Title, Action? Click);

    private static Action?[] s_actions = [];
    private static ILogger? s_log;

    [DllImport("libc")] private static extern int pthread_main_np();

    /// <summary>The icon belongs to the app bundle started on the Mac itself: not to a
    /// copy run from a terminal, nor one started over SSH, nor with --no-menubar.</summary>
    public static bool Wanted(string[] args, bool runningInBundle, Func<string, string?> env) =>
        OperatingSystem.IsMacOS() && runningInBundle && !args.Contains("--no-menubar")
        && string.IsNullOrEmpty(env("SSH_CONNECTION"));

    /// <summary>AppKit must load, and the icon can only live on the main thread.</summary>
    public static bool CanRun() =>
        OperatingSystem.IsMacOS() && NativeLibrary.TryLoad(AppKit, out _) && pthread_main_np() == 1;

    public static IReadOnlyList<Entry> Entries(AdbReverse adb, UpdateService update, IHostApplicationLifetime lifetime,
        string settingsUrl, string configDir) =>
    [
        new(() => adb.Connected ? "Phone: " + adb.Devices : "Phone: not connected over USB", null),
        new(() => "Show the Panel on the Phone", () => _ = adb.OpenPanelAsync()),
        new(() => update.Status(false) is { AgentUpdate: true, Latest: { } v } ? $"Update to {v}…" : "Check for Updates",
            () => _ = update.Status(false)?.AgentUpdate == true
                ? update.ApplyAsync(lifetime.ApplicationStopping)
                : update.CheckAsync(lifetime.ApplicationStopping)),
        new(() => "Settings: " + settingsUrl, null),
        new(() => "Open the Settings Folder", () => Open(configDir)),
    ];

    /// <summary>Shows the icon and runs the event loop until the host has ended or is
    /// stopping. The menu ends with the settings and Quit.</summary>
    public static void Run(IReadOnlyList<Entry> entries, Func<bool> done, CancellationToken stopping,
        Action stop, Action openSettings, ILogger log)
    {
        s_log = log;
        NativeLibrary.Load(AppKit);
        var app = ObjC.Send(ObjC.Class("NSApplication"), ObjC.Sel("sharedApplication"));
        // Accessory: a menu bar item only, no Dock icon.
        ObjC.Send(app, ObjC.Sel("setActivationPolicy:"), 1L);
        ObjC.Send(app, ObjC.Sel("finishLaunching"));

        var target = ObjC.Send(ObjC.Send(TargetClass(), ObjC.Sel("alloc")), ObjC.Sel("init"));
        var bar = ObjC.Send(ObjC.Class("NSStatusBar"), ObjC.Sel("systemStatusBar"));
        // -1 is NSVariableStatusItemLength.
        var item = ObjC.Send(ObjC.Send(bar, ObjC.Sel("statusItemWithLength:"), -1.0), ObjC.Sel("retain"));
        var button = ObjC.Send(item, ObjC.Sel("button"));
        var image = ObjC.Send(ObjC.Class("NSImage"), ObjC.Sel("imageWithSystemSymbolName:accessibilityDescription:"),
            ObjC.Str("iphone"), ObjC.Str("ZenreNo"));
        if (image != IntPtr.Zero) ObjC.Send(button, ObjC.Sel("setImage:"), image);
        else ObjC.Send(button, ObjC.Sel("setTitle:"), ObjC.Str("ZenreNo"));

        var actions = new List<Action?>(entries.Select(e => e.Click)) { openSettings, stop };
        s_actions = actions.ToArray();
        var menu = ObjC.Send(ObjC.Send(ObjC.Class("NSMenu"), ObjC.Sel("alloc")), ObjC.Sel("init"));
        ObjC.Send(menu, ObjC.Sel("setAutoenablesItems:"), 0L);
        var items = new IntPtr[entries.Count];
        for (var i = 0; i < entries.Count; i++)
            items[i] = AddItem(menu, target, entries[i].Title(), i, entries[i].Click is not null);
        ObjC.Send(menu, ObjC.Sel("addItem:"), ObjC.Send(ObjC.Class("NSMenuItem"), ObjC.Sel("separatorItem")));
        AddItem(menu, target, "Open Settings…", entries.Count, true);
        AddItem(menu, target, "Quit ZenreNo", entries.Count + 1, true);
        ObjC.Send(item, ObjC.Sel("setMenu:"), menu);

        var mode = ObjC.Send(ObjC.Str("kCFRunLoopDefaultMode"), ObjC.Sel("retain"));
        var refreshed = 0L;
        try
        {
            while (!done() && !stopping.IsCancellationRequested)
            {
                ObjC.Pooled(() =>
                {
                    var until = ObjC.Send(ObjC.Class("NSDate"), ObjC.Sel("dateWithTimeIntervalSinceNow:"), 0.25);
                    var ev = ObjC.Send(app, ObjC.Sel("nextEventMatchingMask:untilDate:inMode:dequeue:"),
                        ulong.MaxValue, until, mode, true);
                    if (ev != IntPtr.Zero) ObjC.Send(app, ObjC.Sel("sendEvent:"), ev);
                    // Titles follow the phone and update state once a second.
                    if (Environment.TickCount64 - refreshed >= 1000)
                    {
                        refreshed = Environment.TickCount64;
                        for (var i = 0; i < entries.Count; i++)
                            ObjC.Send(items[i], ObjC.Sel("setTitle:"), ObjC.Str(SafeTitle(entries[i])));
                    }
                    return 0;
                });
            }
        }
        finally
        {
            ObjC.Send(bar, ObjC.Sel("removeStatusItem:"), item);
            ObjC.Send(item, ObjC.Sel("release"));
        }
    }

    public static void OpenUrl(string url) => Open(url);

    private static void Open(string what)
    {
        try { Process.Start(new ProcessStartInfo("/usr/bin/open") { ArgumentList = { what }, UseShellExecute = false })?.Dispose(); }
        catch (Exception e) { s_log?.LogWarning("could not open {What}: {Msg}", what, e.Message); }
    }

    private static string SafeTitle(Entry e)
    {
        try { return e.Title(); }
        catch { return "…"; }
    }

    private static IntPtr AddItem(IntPtr menu, IntPtr target, string title, int tag, bool enabled)
    {
        var mi = ObjC.Send(ObjC.Send(ObjC.Class("NSMenuItem"), ObjC.Sel("alloc")),
            ObjC.Sel("initWithTitle:action:keyEquivalent:"), ObjC.Str(title), ObjC.Sel("click:"), ObjC.Str(""));
        ObjC.Send(mi, ObjC.Sel("setTarget:"), target);
        ObjC.Send(mi, ObjC.Sel("setTag:"), (long)tag);
        ObjC.Send(mi, ObjC.Sel("setEnabled:"), enabled ? 1L : 0L);
        ObjC.Send(menu, ObjC.Sel("addItem:"), mi);
        return mi;
    }

    private static IntPtr s_targetClass;

    /// <summary>An NSObject subclass whose click: runs the action at the sender's tag.</summary>
    private static IntPtr TargetClass()
    {
        if (s_targetClass != IntPtr.Zero) return s_targetClass;
        var cls = ObjC.objc_allocateClassPair(ObjC.Class("NSObject"), "ZenreNoMenuTarget", IntPtr.Zero);
        delegate* unmanaged<IntPtr, IntPtr, IntPtr, void> click = &Click;
        ObjC.class_addMethod(cls, ObjC.Sel("click:"), (IntPtr)click, "v@:@");
        ObjC.objc_registerClassPair(cls);
        return s_targetClass = cls;
    }

    [UnmanagedCallersOnly]
    private static void Click(IntPtr self, IntPtr sel, IntPtr sender)
    {
        try
        {
            var tag = ObjC.SendLong(sender, ObjC.Sel("tag"));
            if (tag >= 0 && tag < s_actions.Length) s_actions[tag]?.Invoke();
        }
        catch (Exception e) { s_log?.LogWarning("menu bar action failed: {Msg}", e.Message); }
    }
}
