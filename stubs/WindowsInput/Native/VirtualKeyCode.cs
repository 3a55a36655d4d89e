// Stand-in for the InputSimulator package's WindowsInput.Native.VirtualKeyCode: the Win32 virtual-key codes.
namespace WindowsInput.Native;

/// <summary>
/// Win32 virtual-key codes, as SendInput and GetAsyncKeyState take them.
/// </summary>
public enum VirtualKeyCode : ushort
{
    RETURN = 0x0D,
    SHIFT = 0x10,
    CONTROL = 0x11,
    MENU = 0x12,
    VK_C = 0x43,
    VK_V = 0x56,
    LWIN = 0x5B,
    RWIN = 0x5C,
    LSHIFT = 0xA0,
    RSHIFT = 0xA1,
    LCONTROL = 0xA2,
    RCONTROL = 0xA3,
    LMENU = 0xA4,
    RMENU = 0xA5,
}
