/*
 * A low-level keyboard hook (WH_KEYBOARD_LL) for the whole desktop. Events arrive on the thread
 * that installed it, through its message loop; a handler that sets Handled swallows the key.
 */
using System.Runtime.InteropServices;
using ValroTra.Utilities.Win32;

namespace ValroTra.Utilities.Hooks;

public enum KeyboardMessage
{
    KeyDown = 0x0100,
    KeyUp = 0x0101,
    SystemKeyDown = 0x0104,
    SystemKeyUp = 0x0105,
}

public sealed class KeyboardHookEventArgs(KeyboardMessage message, uint virtualKeyCode) : EventArgs
{
    public KeyboardMessage Message { get; } = message;
    public uint VirtualKeyCode { get; } = virtualKeyCode;
    /// <summary>Set to keep the key from every other window.</summary>
    public bool Handled { get; set; }
}

public sealed class GlobalKeyboardHook : IDisposable
{
    private const int WH_KEYBOARD_LL = 13;
    private readonly NativeMethods.LowLevelHookProc _proc;
    private IntPtr _hook;

    public GlobalKeyboardHook() => _proc = HookProc;

    public event EventHandler<KeyboardHookEventArgs>? KeyboardEvent;

    /// <summary>Installs the hook on the calling thread, which must run a message loop.</summary>
    public void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _hook = NativeMethods.SetWindowsHookEx(WH_KEYBOARD_LL, _proc, NativeMethods.GetModuleHandle(null), 0);
        if (_hook == IntPtr.Zero) throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
    }

    public void Dispose()
    {
        if (_hook == IntPtr.Zero) return;
        NativeMethods.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
    }

    private IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code >= 0 && KeyboardEvent is { } handler)
        {
            // KBDLLHOOKSTRUCT starts with the virtual-key code.
            var args = new KeyboardHookEventArgs((KeyboardMessage)wParam.ToInt32(), (uint)Marshal.ReadInt32(lParam));
            handler(this, args);
            if (args.Handled) return new IntPtr(1);
        }
        return NativeMethods.CallNextHookEx(_hook, code, wParam, lParam);
    }
}
