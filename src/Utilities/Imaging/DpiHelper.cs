/*
 * Converts between physical screen pixels and WPF's device-independent units for a window, by
 * the DPI of the monitor the window is on.
 */
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using ValroTra.Utilities.Win32;

namespace ValroTra.Utilities.Imaging;

public static class DpiHelper
{
    public static DpiScale GetDpi(Visual visual) => VisualTreeHelper.GetDpi(visual);

    /// <summary>The window's DPI; 96 when the handle is zero or the call fails.</summary>
    public static DpiScale GetDpiFromHwnd(IntPtr hWnd)
    {
        var dpi = hWnd == IntPtr.Zero ? 0 : NativeMethods.GetDpiForWindow(hWnd);
        var scale = dpi == 0 ? 1.0 : dpi / 96.0;
        return new DpiScale(scale, scale);
    }

    public static Rect PxToDipOnScreen(Rect pixels, Window window)
    {
        var dpi = GetDpi(window);
        return new Rect(pixels.X / dpi.DpiScaleX, pixels.Y / dpi.DpiScaleY, pixels.Width / dpi.DpiScaleX, pixels.Height / dpi.DpiScaleY);
    }

    public static Rect DipToPxOnScreen(Rect dips, Window window)
    {
        var dpi = GetDpi(window);
        return new Rect(dips.X * dpi.DpiScaleX, dips.Y * dpi.DpiScaleY, dips.Width * dpi.DpiScaleX, dips.Height * dpi.DpiScaleY);
    }

    /// <summary>Snaps a DIP rectangle so that its edges fall on whole device pixels.</summary>
    public static Rect RoundToDevicePixels(Rect dips, Visual visual)
    {
        var dpi = GetDpi(visual);
        var left = Math.Round(dips.Left * dpi.DpiScaleX);
        var top = Math.Round(dips.Top * dpi.DpiScaleY);
        var right = Math.Round(dips.Right * dpi.DpiScaleX);
        var bottom = Math.Round(dips.Bottom * dpi.DpiScaleY);
        return new Rect(left / dpi.DpiScaleX, top / dpi.DpiScaleY, Math.Max(0, right - left) / dpi.DpiScaleX, Math.Max(0, bottom - top) / dpi.DpiScaleY);
    }

    /// <summary>The work area, in pixels, of the monitor the window is on (the primary one before it has a handle).</summary>
    public static Rect GetScreenWorkAreaPx(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        var monitor = handle != IntPtr.Zero
            ? NativeMethods.MonitorFromWindow(handle, NativeMethods.MONITOR_DEFAULTTONEAREST)
            : NativeMethods.MonitorFromPoint(default, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var info = MONITORINFO.Create();
        if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            return DipToPxOnScreen(SystemParameters.WorkArea, window);
        }
        return new Rect(info.rcWork.Left, info.rcWork.Top, info.rcWork.Width, info.rcWork.Height);
    }

    public static Rect GetScreenWorkAreaDip(Window window) => PxToDipOnScreen(GetScreenWorkAreaPx(window), window);
}
