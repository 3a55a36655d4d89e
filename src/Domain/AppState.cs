/*
 * What the program knows about the desktop around it: the foreground window (through a WinEvent
 * hook on EVENT_SYSTEM_FOREGROUND) and the clipboard (through a clipboard-format listener on a
 * message-only window). Each monitor runs while someone holds a lease or has started it; the
 * leases are counted by SharedMonitorLifetime on the thread MonitorThreadInvoker captured when
 * the monitor was first asked for, and that thread's message loop delivers the events.
 */
using System.Diagnostics;
using System.Windows.Interop;
using ValroTra.Utilities.Win32;

namespace ValroTra.Domain;

public static class AppState
{
    private const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    private const uint WINEVENT_OUTOFCONTEXT = 0x0000;
    private const int WM_CLIPBOARDUPDATE = 0x031D;
    private static readonly IntPtr HWND_MESSAGE = new(-3);

    private static readonly object Gate = new();
    private static readonly uint CurrentProcessId = (uint)Environment.ProcessId;
    private static SharedMonitorLifetime? _foregroundLifetime;
    private static SharedMonitorLifetime? _clipboardLifetime;
    /// <summary>Kept in a field so the hook's callback outlives every garbage collection.</summary>
    private static NativeMethods.WinEventProc? _foregroundProc;
    private static IntPtr _foregroundHook;
    private static HwndSource? _clipboardWindow;
    private static uint _clipboardSequenceNumber;

    /// <summary>Raised on the monitor's thread when another window comes to the front.</summary>
    public static event EventHandler<ForegroundWindowChangedEventArgs>? ForegroundWindowChanged;

    /// <summary>Raised on the monitor's thread when the clipboard's content changed.</summary>
    public static event EventHandler? ClipboardChanged;

    public static ForegroundWindowInfo CurrentWindow { get; private set; } = ForegroundWindowInfo.Empty;

    /// <summary>The last foreground window that belongs to another process.</summary>
    public static ForegroundWindowInfo LastExternalWindow { get; private set; } = ForegroundWindowInfo.Empty;

    /// <summary>The window that was in front before the current one.</summary>
    public static IntPtr LastForegroundHwnd { get; private set; }

    public static IntPtr LastExternalHwnd => LastExternalWindow.Handle;

    public static string CurrentExePath => CurrentWindow.ExePath;

    /// <summary>The clipboard's sequence number as of the last change the listener saw.</summary>
    public static uint ClipboardSequenceNumber => Volatile.Read(ref _clipboardSequenceNumber);

    public static IDisposable AcquireForegroundMonitoring(bool refreshImmediately = false)
        => GetLifetime(ref _foregroundLifetime, StartForeground, StopForeground).Acquire(refreshImmediately);

    public static IDisposable AcquireClipboardMonitoring()
        => GetLifetime(ref _clipboardLifetime, StartClipboard, StopClipboard).Acquire(false);

    /// <summary>Reads the foreground window now and, when it changed, records it and raises the event.</summary>
    public static void RefreshForeground() => OnForeground(NativeMethods.GetForegroundWindow());

    private static SharedMonitorLifetime GetLifetime(ref SharedMonitorLifetime? lifetime, Action<bool> start, Action stop)
    {
        lock (Gate)
        {
            return lifetime ??= new SharedMonitorLifetime(MonitorThreadInvoker.Capture(), start, stop);
        }
    }

    private static void StartForeground(bool refreshImmediately)
    {
        if (_foregroundHook == IntPtr.Zero)
        {
            _foregroundProc ??= (_, _, hWnd, _, _, _, _) => OnForeground(hWnd);
            _foregroundHook = NativeMethods.SetWinEventHook(EVENT_SYSTEM_FOREGROUND, EVENT_SYSTEM_FOREGROUND,
                IntPtr.Zero, _foregroundProc, 0, 0, WINEVENT_OUTOFCONTEXT);
            if (_foregroundHook == IntPtr.Zero)
                throw new InvalidOperationException("无法监听前台窗口变化。");
        }
        if (refreshImmediately) RefreshForeground();
    }

    private static void StopForeground()
    {
        if (_foregroundHook == IntPtr.Zero) return;
        NativeMethods.UnhookWinEvent(_foregroundHook);
        _foregroundHook = IntPtr.Zero;
    }

    private static void StartClipboard(bool refreshImmediately)
    {
        if (_clipboardWindow != null) return;
        var window = new HwndSource(new HwndSourceParameters("ValroTra.ClipboardListener")
        {
            ParentWindow = HWND_MESSAGE,
            WindowStyle = 0,
        });
        if (!NativeMethods.AddClipboardFormatListener(window.Handle))
        {
            window.Dispose();
            throw new InvalidOperationException("无法监听剪贴板变化。");
        }
        window.AddHook(ClipboardWindowProc);
        Volatile.Write(ref _clipboardSequenceNumber, NativeMethods.GetClipboardSequenceNumber());
        _clipboardWindow = window;
    }

    private static void StopClipboard()
    {
        var window = _clipboardWindow;
        if (window == null) return;
        _clipboardWindow = null;
        NativeMethods.RemoveClipboardFormatListener(window.Handle);
        window.RemoveHook(ClipboardWindowProc);
        window.Dispose();
    }

    private static IntPtr ClipboardWindowProc(IntPtr hWnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WM_CLIPBOARDUPDATE) return IntPtr.Zero;
        Volatile.Write(ref _clipboardSequenceNumber, NativeMethods.GetClipboardSequenceNumber());
        handled = true;
        try
        {
            ClipboardChanged?.Invoke(null, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            Debug.WriteLine(ex);
        }
        return IntPtr.Zero;
    }

    private static void OnForeground(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero) return;
        ForegroundWindowChangedEventArgs args;
        lock (Gate)
        {
            var previous = CurrentWindow;
            if (previous.Handle == hWnd) return;
            var current = ForegroundWindowInfo.FromHandle(hWnd);
            if (current.IsEmpty) return;
            if (!previous.IsEmpty) LastForegroundHwnd = previous.Handle;
            CurrentWindow = current;
            if (current.Pid != CurrentProcessId) LastExternalWindow = current;
            args = new ForegroundWindowChangedEventArgs(current, previous.IsEmpty ? null : previous);
        }
        try
        {
            ForegroundWindowChanged?.Invoke(null, args);
        }
        catch (Exception ex)
        {
            // A failing subscriber must not take the hook callback down with it.
            Debug.WriteLine(ex);
        }
    }
}
