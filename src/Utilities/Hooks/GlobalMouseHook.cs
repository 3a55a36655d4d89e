/*
 * A low-level mouse hook (WH_MOUSE_LL) for the whole desktop that reports each mouse message
 * with its screen point in physical pixels. It only listens; input always passes on.
 */
using System.Runtime.InteropServices;
using ValroTra.Utilities.Win32;

namespace ValroTra.Utilities.Hooks;

public enum MouseMessage
{
    WM_MOUSEMOVE = 0x0200,
    WM_LBUTTONDOWN = 0x0201,
    WM_LBUTTONUP = 0x0202,
    WM_RBUTTONDOWN = 0x0204,
    WM_RBUTTONUP = 0x0205,
    WM_MBUTTONDOWN = 0x0207,
    WM_MBUTTONUP = 0x0208,
    WM_MOUSEWHEEL = 0x020A,
    WM_XBUTTONDOWN = 0x020B,
    WM_XBUTTONUP = 0x020C,
    WM_MOUSEHWHEEL = 0x020E,
}

public readonly record struct MouseRawInfo(MouseMessage Message, int X, int Y);

public sealed class GlobalMouseHook : IDisposable
{
    private const int WH_MOUSE_LL = 14;
    private readonly NativeMethods.LowLevelHookProc _proc;
    private IntPtr _hook;

    public GlobalMouseHook() => _proc = HookProc;

    public event Action<MouseRawInfo>? MouseRawEvent;

    /// <summary>Installs the hook on the calling thread, which must run a message loop.</summary>
    public void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _hook = NativeMethods.SetWindowsHookEx(WH_MOUSE_LL, _proc, NativeMethods.GetModuleHandle(null), 0);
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
        if (code >= 0 && MouseRawEvent is { } handler)
        {
            // MSLLHOOKSTRUCT starts with the point.
            var point = Marshal.PtrToStructure<POINT>(lParam);
            handler(new MouseRawInfo((MouseMessage)wParam.ToInt32(), point.X, point.Y));
        }
        return NativeMethods.CallNextHookEx(_hook, code, wParam, lParam);
    }
}
