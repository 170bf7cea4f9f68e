using System.Runtime.InteropServices;
using AIdesk.Shared;

namespace AIdesk.Session;

/// <summary>Applies the guest's control events on the host with SendInput.</summary>
internal static class Input
{
    private const uint Move = 0x0001, LeftDown = 0x0002, LeftUp = 0x0004, RightDown = 0x0008, RightUp = 0x0010,
        MiddleDown = 0x0020, MiddleUp = 0x0040, Wheel = 0x0800, HWheel = 0x1000, Absolute = 0x8000;
    private const uint KeyUp = 0x0002, ExtendedKey = 0x0001;

    /// <summary>Mouse events only with mouse permission, key events only with keyboard permission.</summary>
    public static void Apply(ControlEvent e, PermState perm)
    {
        if (e.A == "key") { if (perm.Keyboard) Key(e.Vk, e.Down); return; }
        if (!perm.Mouse) return;
        // Absolute coordinates 0..65535 span the primary screen, the one that is captured.
        int x = (int)(Math.Clamp(e.X, 0, 1) * 65535), y = (int)(Math.Clamp(e.Y, 0, 1) * 65535);
        switch (e.A)
        {
            case "move": Mouse(x, y, Move | Absolute, 0); break;
            case "down" or "up":
                bool down = e.A == "down";
                uint button = e.Button switch
                {
                    "right" => down ? RightDown : RightUp,
                    "middle" => down ? MiddleDown : MiddleUp,
                    _ => down ? LeftDown : LeftUp,
                };
                Mouse(x, y, Move | Absolute | button, 0);
                break;
            case "scroll":   // browser-normalized: positive Dy scrolls down, Windows' wheel is positive up
                if (e.Dy != 0) Mouse(0, 0, Wheel, -e.Dy);
                if (e.Dx != 0) Mouse(0, 0, HWheel, e.Dx);
                break;
        }
    }

    private static void Mouse(int x, int y, uint flags, int data) =>
        Send(new INPUT { Type = 0, U = new InputUnion { Mouse = new MOUSEINPUT { X = x, Y = y, Data = data, Flags = flags } } });

    private static void Key(int vk, bool down)
    {
        // Navigation keys, the right Ctrl/Alt, the Windows keys and numpad divide are extended keys.
        bool extended = vk is >= 0x21 and <= 0x2E or 0x5B or 0x5C or 0x6F or 0xA3 or 0xA5;
        uint flags = (down ? 0 : KeyUp) | (extended ? ExtendedKey : 0);
        Send(new INPUT { Type = 1, U = new InputUnion { Key = new KEYBDINPUT { Vk = (ushort)vk, Flags = flags } } });
    }

    private static void Send(INPUT input) => SendInput(1, [input], Marshal.SizeOf<INPUT>());

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint Type; public InputUnion U; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT Mouse; [FieldOffset(0)] public KEYBDINPUT Key; }

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int X, Y, Data; public uint Flags, Time; public IntPtr ExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort Vk, Scan; public uint Flags, Time; public IntPtr ExtraInfo; }

    [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint count, INPUT[] inputs, int size);
}
