using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace ZenreNo.Agent;

/// <summary>
/// The phone as the computer's trackpad: a WebSocket on /api/trackpad that carries one JSON
/// message per gesture, {"t":"move","dx":..,"dy":..}, {"t":"click","b":"left|right|middle","n":2},
/// {"t":"down"|"up","b":..} for dragging and {"t":"scroll","dx":..,"dy":..} in wheel notches.
/// Linux moves the pointer through xdotool, macOS through CoreGraphics events, Windows through
/// SendInput.
/// </summary>
public static class TrackpadHandler
{
    private const int MaxMessage = 4096;

    public static async Task HandleEndpoint(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }
        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var buffer = new byte[MaxMessage];
        var ct = ctx.RequestAborted;
        try
        {
            while (ws.State == WebSocketState.Open)
            {
                var length = 0;
                ValueWebSocketReceiveResult r;
                do
                {
                    r = await ws.ReceiveAsync(buffer.AsMemory(length), ct);
                    length += r.Count;
                } while (!r.EndOfMessage && length < buffer.Length);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
                    break;
                }
                if (!r.EndOfMessage)
                {
                    await ws.CloseAsync(WebSocketCloseStatus.MessageTooBig, "message too long", CancellationToken.None);
                    break;
                }
                // A message that is not a gesture is skipped; the pad keeps going.
                try { Apply(JsonDocument.Parse(buffer.AsMemory(0, length)).RootElement); }
                catch (JsonException) { }
            }
        }
        catch (OperationCanceledException) { }
        catch (WebSocketException) { /* the phone went away */ }
    }

    /// <summary>Carries out one gesture; false when it is unknown or the system refused it.</summary>
    internal static bool Apply(JsonElement m)
    {
        int Int(string name) => m.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number
            ? (int)Math.Clamp(Math.Round(v.GetDouble()), -10_000, 10_000) : 0;
        var button = m.TryGetProperty("b", out var b) && b.ValueKind == JsonValueKind.String ? b.GetString() : "left";
        if (button is not ("left" or "right" or "middle")) return false;
        var t = m.TryGetProperty("t", out var tv) && tv.ValueKind == JsonValueKind.String ? tv.GetString() : null;
        return t switch
        {
            "move" => Move(Int("dx"), Int("dy")),
            "click" => Click(button, Math.Clamp(Int("n"), 1, 3)),
            "down" => Button(button, true),
            "up" => Button(button, false),
            "scroll" => Scroll(Int("dx"), Int("dy")),
            _ => false,
        };
    }

    private static string XButton(string button) => button switch { "right" => "3", "middle" => "2", _ => "1" };

    private static bool Move(int dx, int dy)
    {
        if (dx == 0 && dy == 0) return true;
        if (OperatingSystem.IsWindows()) return Send(Mouse(dx, dy, MoveFlag, 0));
        if (OperatingSystem.IsMacOS())
        {
            var at = Cursor();
            return Post(MouseMoved, at.X + dx, at.Y + dy, 0);
        }
        // "--" lets a negative step through as a number.
        return Sh.Run("xdotool", "mousemove_relative", "--", dx.ToString(), dy.ToString()) != null;
    }

    private static bool Click(string button, int times)
    {
        if (OperatingSystem.IsLinux())
            return Sh.Run("xdotool", "click", "--repeat", times.ToString(), XButton(button)) != null;
        for (var i = 0; i < times; i++)
            if (!Button(button, true) || !Button(button, false)) return false;
        return true;
    }

    private static bool Button(string button, bool down)
    {
        if (OperatingSystem.IsWindows())
            return Send(Mouse(0, 0, button switch
            {
                "right" => down ? 0x0008u : 0x0010u, "middle" => down ? 0x0020u : 0x0040u, _ => down ? 0x0002u : 0x0004u,
            }, 0));
        if (OperatingSystem.IsMacOS())
        {
            var at = Cursor();
            var type = button switch
            {
                "right" => down ? 3u : 4u, "middle" => down ? 25u : 26u, _ => down ? 1u : 2u,
            };
            return Post(type, at.X, at.Y, button switch { "right" => 1u, "middle" => 2u, _ => 0u });
        }
        return Sh.Run("xdotool", down ? "mousedown" : "mouseup", XButton(button)) != null;
    }

    private static bool Scroll(int dx, int dy)
    {
        if (dx == 0 && dy == 0) return true;
        // Positive dy scrolls the content down, as a finger moving up does.
        if (OperatingSystem.IsWindows())
            return (dy == 0 || Send(Mouse(0, 0, WheelFlag, -dy * 120))) && (dx == 0 || Send(Mouse(0, 0, HWheelFlag, dx * 120)));
        if (OperatingSystem.IsMacOS())
        {
            var e = CGEventCreateScrollWheelEvent2(0, 1 /* line */, 2, -dy, -dx, 0);
            if (e == 0) return false;
            CGEventPost(0, e);
            CFRelease(e);
            return true;
        }
        // X buttons 4/5 scroll up/down and 6/7 left/right, one notch per click.
        var ok = dy == 0 || Sh.Run("xdotool", "click", "--repeat", Math.Min(Math.Abs(dy), 50).ToString(), dy > 0 ? "5" : "4") != null;
        return ok && (dx == 0 || Sh.Run("xdotool", "click", "--repeat", Math.Min(Math.Abs(dx), 50).ToString(), dx > 0 ? "7" : "6") != null);
    }

    // ── Windows: SendInput ──

    private const uint MoveFlag = 0x0001, WheelFlag = 0x0800, HWheelFlag = 0x1000;

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput { public int Dx; public int Dy; public int Data; public uint Flags; public uint Time; public nint Extra; }

    [StructLayout(LayoutKind.Explicit, Size = 40)]
    private struct Input { [FieldOffset(0)] public uint Type; [FieldOffset(8)] public MouseInput Mi; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    private static Input Mouse(int dx, int dy, uint flags, int data) =>
        new() { Type = 0 /* INPUT_MOUSE */, Mi = new MouseInput { Dx = dx, Dy = dy, Flags = flags, Data = data } };

    private static bool Send(Input input) => SendInput(1, [input], Marshal.SizeOf<Input>()) == 1;

    // ── macOS: CoreGraphics events ──

    private const uint MouseMoved = 5;
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";

    [StructLayout(LayoutKind.Sequential)]
    private struct CGPoint { public double X; public double Y; }

    [DllImport(CoreGraphics)] private static extern nint CGEventCreate(nint source);
    [DllImport(CoreGraphics)] private static extern CGPoint CGEventGetLocation(nint e);
    [DllImport(CoreGraphics)] private static extern nint CGEventCreateMouseEvent(nint source, uint type, CGPoint at, uint button);
    [DllImport(CoreGraphics)] private static extern nint CGEventCreateScrollWheelEvent2(nint source, uint units, uint count, int wheel1, int wheel2, int wheel3);
    [DllImport(CoreGraphics)] private static extern void CGEventPost(uint tap, nint e);
    [DllImport("/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation")] private static extern void CFRelease(nint o);

    private static CGPoint Cursor()
    {
        var e = CGEventCreate(0);
        if (e == 0) return default;
        var at = CGEventGetLocation(e);
        CFRelease(e);
        return at;
    }

    private static bool Post(uint type, double x, double y, uint button)
    {
        var e = CGEventCreateMouseEvent(0, type, new CGPoint { X = x, Y = y }, button);
        if (e == 0) return false;
        CGEventPost(0 /* kCGHIDEventTap */, e);
        CFRelease(e);
        return true;
    }
}
