using System.Runtime.InteropServices;

namespace ZenreNo.Agent;

// Win32 key tap for machine-wide media and volume keys.
public static class Keys
{
    public const byte VK_VOLUME_MUTE = 0xAD;
    public const byte VK_MEDIA_PLAY_PAUSE = 0xB3;

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte vk, byte scan, uint flags, nuint extra);

    public static void Tap(byte vk)
    {
        // Sends down then up; without the key-up event the key would stay held machine-wide.
        keybd_event(vk, 0, 0, 0);
        keybd_event(vk, 0, 0x2, 0);   // KEYEVENTF_KEYUP
    }
}
