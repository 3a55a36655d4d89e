/*
 * Places and styles top-level windows through user32, in physical pixels. SetLocation reads a
 * position string in two forms: "left,top,width,height" in pixels (what RECT.ToString and the
 * clipboard window's layout save) puts the window back where it was, kept inside the nearest
 * work area; "width,height", each in DIPs or as a percentage like "60%", sizes it before the
 * WindowLocation places it on the monitor under the cursor.
 */
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Interop;

namespace ValroTra.Utilities.Win32;

public static class WindowHelper
{
    internal const long WS_EX_TOOLWINDOW = 0x00000080L;
    private const long WS_EX_APPWINDOW = 0x00040000L;
    internal const long WS_EX_NOACTIVATE = 0x08000000L;
    private const long WS_MAXIMIZEBOX = 0x00010000L;
    private const int SW_RESTORE = 9;
    private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

    public static IntPtr GetHandle(Window window) => new WindowInteropHelper(window).Handle;

    /// <summary>Sets or clears one extended-style bit and lets the frame pick it up.</summary>
    public static void SetExStyleFlag(IntPtr hWnd, long flag, bool enable)
        => SetStyleFlag(hWnd, NativeMethods.GWL_EXSTYLE, flag, enable);

    public static void SetNoActivate(IntPtr hWnd, bool enable) => SetExStyleFlag(hWnd, WS_EX_NOACTIVATE, enable);

    /// <summary>A tool window stays out of the taskbar and the task switcher.</summary>
    public static void SetToolWindow(IntPtr hWnd, bool enable)
    {
        if (enable) SetExStyleFlag(hWnd, WS_EX_APPWINDOW, false);
        SetExStyleFlag(hWnd, WS_EX_TOOLWINDOW, enable);
    }

    /// <summary>Removes the maximize box, so neither the caption nor a double click maximizes.</summary>
    public static void SetNoMaximize(IntPtr hWnd) => SetStyleFlag(hWnd, NativeMethods.GWL_STYLE, WS_MAXIMIZEBOX, false);

    public static void SetTopMost(IntPtr hWnd, bool topMost, bool noActivate = true, bool showWindow = false)
    {
        if (hWnd == IntPtr.Zero) return;
        var flags = SetWindowPosFlags.NoMove | SetWindowPosFlags.NoSize;
        if (noActivate) flags |= SetWindowPosFlags.NoActivate;
        if (showWindow) flags |= SetWindowPosFlags.ShowWindow;
        NativeMethods.SetWindowPos(hWnd, topMost ? NativeMethods.HWND_TOPMOST : NativeMethods.HWND_NOTOPMOST, 0, 0, 0, 0, flags);
    }

    public static bool TryGetWindowBounds(IntPtr hWnd, out RECT bounds)
    {
        bounds = default;
        return hWnd != IntPtr.Zero && NativeMethods.GetWindowRect(hWnd, out bounds) && !bounds.IsEmpty;
    }

    /// <summary>Restores a minimized window and brings it to the front; false when it did not get there.</summary>
    public static bool RestoreAndSetForeground(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero || !NativeMethods.IsWindow(hWnd)) return false;
        if (NativeMethods.IsIconic(hWnd)) NativeMethods.ShowWindow(hWnd, SW_RESTORE);
        if (NativeMethods.GetForegroundWindow() == hWnd || NativeMethods.SetForegroundWindow(hWnd)) return true;

        // Windows refuses the switch to a process that does not own the foreground; sharing the
        // foreground thread's input state for the call lifts that.
        var foregroundThread = NativeMethods.GetWindowThreadProcessId(NativeMethods.GetForegroundWindow(), out _);
        var currentThread = NativeMethods.GetCurrentThreadId();
        var attached = foregroundThread != 0 && foregroundThread != currentThread
            && NativeMethods.AttachThreadInput(currentThread, foregroundThread, true);
        try
        {
            NativeMethods.BringWindowToTop(hWnd);
            NativeMethods.SetForegroundWindow(hWnd);
        }
        finally
        {
            if (attached) NativeMethods.AttachThreadInput(currentThread, foregroundThread, false);
        }
        return NativeMethods.GetForegroundWindow() == hWnd;
    }

    public static IntPtr GetRootWindow(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero) return IntPtr.Zero;
        var root = NativeMethods.GetAncestor(hWnd, GetAncestorFlags.GetRoot);
        return root != IntPtr.Zero ? root : hWnd;
    }

    public static uint GetWindowProcessId(IntPtr hWnd)
    {
        if (hWnd == IntPtr.Zero) return 0;
        NativeMethods.GetWindowThreadProcessId(hWnd, out var processId);
        return processId;
    }

    /// <summary>The full image path of a process, or an empty string when it can't be read.</summary>
    public static string GetProcessFilePath(uint processId)
    {
        if (processId == 0) return string.Empty;
        var process = NativeMethods.OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, processId);
        if (process == IntPtr.Zero) return string.Empty;
        try
        {
            var buffer = new StringBuilder(1024);
            var size = (uint)buffer.Capacity;
            return NativeMethods.QueryFullProcessImageName(process, 0, buffer, ref size) ? buffer.ToString(0, (int)size) : string.Empty;
        }
        finally
        {
            NativeMethods.CloseHandle(process);
        }
    }

    /// <summary>The cursor in physical screen pixels.</summary>
    public static POINT GetMousePhysicalPosition()
        => NativeMethods.GetCursorPos(out var point) ? point : default;

    /// <summary>The bounds and the work area of the monitor nearest a physical point.</summary>
    public static bool TryGetMonitorBoundsFromPoint(int x, int y, out RECT monitorBounds, out RECT workArea)
        => TryGetMonitorInfo(NativeMethods.MonitorFromPoint(new POINT { X = x, Y = y }, NativeMethods.MONITOR_DEFAULTTONEAREST), out monitorBounds, out workArea);

    /// <summary>
    /// Moves a w×h pixel rectangle at (x, y) inside the work area of the monitor nearest its
    /// centre; false when no monitor was found and nothing changed.
    /// </summary>
    public static bool TryClampToScreen(ref int x, ref int y, int width, int height)
    {
        if (!TryGetMonitorBoundsFromPoint(x + width / 2, y + height / 2, out _, out var area)) return false;
        x = Math.Clamp(x, area.Left, Math.Max(area.Left, area.Right - width));
        y = Math.Clamp(y, area.Top, Math.Max(area.Top, area.Bottom - height));
        return true;
    }

    /// <summary>Moves the window, at its current size, inside a work area given in pixels.</summary>
    public static void ClampToWorkArea(Window window, RECT workArea)
    {
        var handle = GetHandle(window);
        if (!TryGetWindowBounds(handle, out var bounds)) return;
        var x = Math.Clamp(bounds.Left, workArea.Left, Math.Max(workArea.Left, workArea.Right - bounds.Width));
        var y = Math.Clamp(bounds.Top, workArea.Top, Math.Max(workArea.Top, workArea.Bottom - bounds.Height));
        if (x != bounds.Left || y != bounds.Top)
            NativeMethods.SetWindowPos(handle, IntPtr.Zero, x, y, 0, 0, SetWindowPosFlags.NoSize | SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoActivate);
    }

    /// <summary>Moves the window inside the work area of the monitor it is on.</summary>
    public static void ClampToCurrentWorkArea(Window window)
    {
        var handle = GetHandle(window);
        if (handle != IntPtr.Zero
            && TryGetMonitorInfo(NativeMethods.MonitorFromWindow(handle, NativeMethods.MONITOR_DEFAULTTONEAREST), out _, out var workArea))
        {
            ClampToWorkArea(window, workArea);
        }
    }

    /// <summary>
    /// Places a window by <paramref name="location"/> on the monitor under the cursor, sized first
    /// by a "width,height" position; a "left,top,width,height" position instead restores those
    /// pixel bounds (the size only where the user can resize the window).
    /// </summary>
    public static void SetLocation(Window window, WindowLocation location, string? position = null)
    {
        var handle = GetHandle(window);
        if (TryParseBounds(position, out var saved))
        {
            var x = saved.Left;
            var y = saved.Top;
            TryClampToScreen(ref x, ref y, saved.Width, saved.Height);
            var resizable = window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip
                && window.SizeToContent == SizeToContent.Manual;
            MoveWindow(window, handle, new RECT { Left = x, Top = y, Right = x + saved.Width, Bottom = y + saved.Height }, resizable);
            return;
        }

        if (location is WindowLocation.Unspecified or WindowLocation.Absolute) return;
        var cursor = GetMousePhysicalPosition();
        var monitor = NativeMethods.MonitorFromPoint(cursor, NativeMethods.MONITOR_DEFAULTTONEAREST);
        if (!TryGetMonitorInfo(monitor, out var monitorBounds, out var area)) return;
        var scale = NativeMethods.GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96.0 : 1.0;

        if (location == WindowLocation.FullScreen)
        {
            MoveWindow(window, handle, monitorBounds, resize: true, scale);
            return;
        }

        if (TryParseSize(position, area.Width / scale, area.Height / scale, out var sizeWidth, out var sizeHeight))
        {
            window.Width = Math.Max(window.MinWidth, sizeWidth);
            window.Height = Math.Max(window.MinHeight, sizeHeight);
        }

        var size = GetSize(window);
        var width = (int)Math.Round(size.Width * scale);
        var height = (int)Math.Round(size.Height * scale);
        var left = area.Left + (area.Width - width) / 2;
        var top = location switch
        {
            WindowLocation.UpperCenter => area.Top + Math.Max(0, Math.Min(area.Height / 5, area.Height - height)),
            WindowLocation.TopCenter => area.Top,
            WindowLocation.BottomRight => area.Bottom - height,
            _ => area.Top + (area.Height - height) / 2,
        };
        if (location == WindowLocation.BottomRight) left = area.Right - width;
        left = Math.Clamp(left, area.Left, Math.Max(area.Left, area.Right - width));
        top = Math.Clamp(top, area.Top, Math.Max(area.Top, area.Bottom - height));
        MoveWindow(window, handle, new RECT { Left = left, Top = top, Right = left + width, Bottom = top + height }, resize: false, scale);
    }

    /// <summary>
    /// Reads "left,top,width,height" in invariant whole pixels with a positive size, as
    /// <see cref="RECT.ToString"/> writes it; spaces around the parts are allowed.
    /// </summary>
    internal static bool TryParseBounds(string? position, out RECT bounds)
    {
        bounds = default;
        var parts = (position ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length != 4) return false;
        var values = new int[4];
        for (var i = 0; i < 4; i++)
        {
            if (!int.TryParse(parts[i], NumberStyles.Integer, CultureInfo.InvariantCulture, out values[i])) return false;
        }
        if (values[2] <= 0 || values[3] <= 0) return false;
        bounds = new RECT { Left = values[0], Top = values[1], Right = values[0] + values[2], Bottom = values[1] + values[3] };
        return true;
    }

    /// <summary>
    /// Reads "width,height", each a DIP count or a percentage of the work area ("60%").
    /// </summary>
    internal static bool TryParseSize(string? position, double areaWidth, double areaHeight, out double width, out double height)
    {
        width = height = 0;
        var parts = (position ?? string.Empty).Split(',', StringSplitOptions.TrimEntries);
        return parts.Length == 2
            && TryParseLength(parts[0], areaWidth, out width)
            && TryParseLength(parts[1], areaHeight, out height);
    }

    private static bool TryParseLength(string text, double whole, out double value)
    {
        var percent = text.EndsWith('%');
        if (!double.TryParse(percent ? text[..^1] : text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || !double.IsFinite(value) || value <= 0 || (percent && value > 100))
        {
            value = 0;
            return false;
        }
        if (percent) value = whole * value / 100;
        return true;
    }

    private static bool TryGetMonitorInfo(IntPtr monitor, out RECT monitorBounds, out RECT workArea)
    {
        monitorBounds = workArea = default;
        var info = MONITORINFO.Create();
        if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitor, ref info)) return false;
        monitorBounds = info.rcMonitor;
        workArea = info.rcWork;
        return true;
    }

    /// <summary>The window's size in DIPs, measured when it sizes to its content and has no layout yet.</summary>
    private static Size GetSize(Window window)
    {
        var width = double.IsFinite(window.Width) ? window.Width : window.ActualWidth;
        var height = double.IsFinite(window.Height) ? window.Height : window.ActualHeight;
        if (width <= 0 || height <= 0)
        {
            window.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            if (width <= 0) width = window.DesiredSize.Width;
            if (height <= 0) height = window.DesiredSize.Height;
        }
        return new Size(width, height);
    }

    /// <summary>
    /// Moves the native window in pixels; before a handle exists the DIP properties are set with
    /// the target monitor's scale instead.
    /// </summary>
    private static void MoveWindow(Window window, IntPtr handle, RECT bounds, bool resize, double scale = 0)
    {
        if (handle != IntPtr.Zero)
        {
            var flags = SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoActivate;
            if (!resize) flags |= SetWindowPosFlags.NoSize;
            NativeMethods.SetWindowPos(handle, IntPtr.Zero, bounds.Left, bounds.Top, bounds.Width, bounds.Height, flags);
            return;
        }

        if (scale <= 0)
        {
            var monitor = NativeMethods.MonitorFromPoint(new POINT { X = bounds.Left, Y = bounds.Top }, NativeMethods.MONITOR_DEFAULTTONEAREST);
            scale = NativeMethods.GetDpiForMonitor(monitor, 0, out var dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96.0 : 1.0;
        }
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = bounds.Left / scale;
        window.Top = bounds.Top / scale;
        if (resize)
        {
            window.Width = bounds.Width / scale;
            window.Height = bounds.Height / scale;
        }
    }

    private static void SetStyleFlag(IntPtr hWnd, int index, long flag, bool enable)
    {
        if (hWnd == IntPtr.Zero) return;
        var style = NativeMethods.GetWindowLongPtr(hWnd, index).ToInt64();
        var updated = enable ? style | flag : style & ~flag;
        if (updated == style) return;
        NativeMethods.SetWindowLongPtr(hWnd, index, new IntPtr(updated));
        NativeMethods.SetWindowPos(hWnd, IntPtr.Zero, 0, 0, 0, 0,
            SetWindowPosFlags.NoMove | SetWindowPosFlags.NoSize | SetWindowPosFlags.NoZOrder
            | SetWindowPosFlags.NoActivate | SetWindowPosFlags.FrameChanged);
    }
}
