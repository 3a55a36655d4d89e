/*
 * Listens for the shell's full-screen notice on the pet window. The window is registered as an
 * application desktop toolbar that reserves no screen edge, which is enough for the shell to send
 * ABN_FULLSCREENAPP through the callback message whenever a full-screen window opens or closes on
 * the window's monitor. The registration is removed on Dispose.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Interop;

namespace ValroTra.Clipboard.Pet;

internal sealed class ClipboardPetFullScreenMonitor : IDisposable
{
    private const uint AbmNew = 0x00000000;
    private const uint AbmRemove = 0x00000001;
    private const int AbnFullScreenApp = 0x00000002;

    private readonly nint _handle;
    private readonly HwndSource? _source;
    private readonly uint _callbackMessage;
    private bool _registered;

    internal ClipboardPetFullScreenMonitor(ClipboardPetWindow petWindow)
    {
        ArgumentNullException.ThrowIfNull(petWindow);
        _handle = new WindowInteropHelper(petWindow).EnsureHandle();
        _source = HwndSource.FromHwnd(_handle);
        _callbackMessage = RegisterWindowMessage("ValroTra.ClipboardPet.AppBarNotify");
        if (_source is null || _callbackMessage == 0)
        {
            return;
        }

        _source.AddHook(WindowMessageHook);
        var data = CreateData();
        data.uCallbackMessage = _callbackMessage;
        _registered = SHAppBarMessage(AbmNew, ref data) != 0;
    }

    /// <summary>
    /// Raised on the window's thread when the shell's full-screen notice changes.
    /// </summary>
    internal event EventHandler? StateChanged;

    /// <summary>
    /// The last notice of the shell: true while it reports a full-screen window on this monitor.
    /// </summary>
    internal bool ShellReportsFullScreen { get; private set; }

    public void Dispose()
    {
        _source?.RemoveHook(WindowMessageHook);
        if (!_registered)
        {
            return;
        }

        _registered = false;
        var data = CreateData();
        SHAppBarMessage(AbmRemove, ref data);
    }

    private nint WindowMessageHook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        if ((uint)message != _callbackMessage || wParam.ToInt64() != AbnFullScreenApp)
        {
            return nint.Zero;
        }

        var isFullScreen = lParam != nint.Zero;
        if (isFullScreen != ShellReportsFullScreen)
        {
            ShellReportsFullScreen = isFullScreen;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }

        return nint.Zero;
    }

    private AppBarData CreateData()
    {
        return new AppBarData
        {
            cbSize = (uint)Marshal.SizeOf<AppBarData>(),
            hWnd = _handle
        };
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct AppBarData
    {
        public uint cbSize;
        public nint hWnd;
        public uint uCallbackMessage;
        public uint uEdge;
        public int left;
        public int top;
        public int right;
        public int bottom;
        public nint lParam;
    }

    [DllImport("shell32.dll")]
    private static extern nuint SHAppBarMessage(uint dwMessage, ref AppBarData pData);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern uint RegisterWindowMessage(string lpString);
}
