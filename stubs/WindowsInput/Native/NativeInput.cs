// Stand-in part of the InputSimulator package: the user32 SendInput call and its structures.
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace WindowsInput.Native;

internal static class NativeInput
{
    private const uint InputKeyboard = 1;
    private const uint KeyEventFKeyUp = 0x0002;
    private const uint KeyEventFUnicode = 0x0004;
    private const uint KeyEventFExtendedKey = 0x0001;

    [StructLayout(LayoutKind.Sequential)]
    internal struct KEYBDINPUT
    {
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    // The union is as large as its largest member, MOUSEINPUT, so the keyboard member is padded
    // to that size.
    [StructLayout(LayoutKind.Explicit)]
    internal struct InputUnion
    {
        [FieldOffset(0)] public KEYBDINPUT ki;
        [FieldOffset(0)] private MouseInputSize _mouse;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInputSize
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct INPUT
    {
        public uint type;
        public InputUnion u;
    }

    internal static INPUT Key(VirtualKeyCode key, bool keyUp)
    {
        var flags = keyUp ? KeyEventFKeyUp : 0;
        if (IsExtendedKey(key))
        {
            flags |= KeyEventFExtendedKey;
        }

        return new INPUT { type = InputKeyboard, u = new InputUnion { ki = new KEYBDINPUT { wVk = (ushort)key, dwFlags = flags } } };
    }

    internal static INPUT Unicode(char c, bool keyUp)
    {
        var flags = KeyEventFUnicode | (keyUp ? KeyEventFKeyUp : 0);
        return new INPUT { type = InputKeyboard, u = new InputUnion { ki = new KEYBDINPUT { wScan = c, dwFlags = flags } } };
    }

    /// <summary>
    /// Throws when Windows accepted fewer events than were sent, e.g. when another desktop or a
    /// higher-integrity window has the input.
    /// </summary>
    internal static void Send(INPUT[] inputs)
    {
        var sent = SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<INPUT>());
        if (sent != inputs.Length)
        {
            throw new Win32Exception(Marshal.GetLastPInvokeError(), "SendInput was blocked.");
        }
    }

    private static bool IsExtendedKey(VirtualKeyCode key) => key is VirtualKeyCode.RCONTROL or VirtualKeyCode.RMENU
        or VirtualKeyCode.LWIN or VirtualKeyCode.RWIN;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, [In] INPUT[] inputs, int size);
}
