// Stand-in for the InputSimulator package's WindowsInput.Native.VirtualKeyCode: the Win32 virtual-key codes.
namespace WindowsInput.Native;

/// <summary>
/// Win32 virtual-key codes, as SendInput and GetAsyncKeyState take them.
/// </summary>
public enum VirtualKeyCode : ushort
{
    BACK = 0x08,
    TAB = 0x09,
    RETURN = 0x0D,
    SHIFT = 0x10,
    CONTROL = 0x11,
    MENU = 0x12,
    ESCAPE = 0x1B,
    SPACE = 0x20,
    END = 0x23,
    HOME = 0x24,
    LEFT = 0x25,
    UP = 0x26,
    RIGHT = 0x27,
    DOWN = 0x28,
    INSERT = 0x2D,
    DELETE = 0x2E,
    VK_A = 0x41,
    VK_C = 0x43,
    VK_V = 0x56,
    VK_X = 0x58,
    VK_Z = 0x5A,
    LWIN = 0x5B,
    RWIN = 0x5C,
    LSHIFT = 0xA0,
    RSHIFT = 0xA1,
    LCONTROL = 0xA2,
    RCONTROL = 0xA3,
    LMENU = 0xA4,
    RMENU = 0xA5,
}
