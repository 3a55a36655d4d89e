/*
 * Drives a WPF window through normal, manage, overview and collapsed layouts. A remembered
 * "normal" rectangle, held in device pixels, is the anchor from which the other layouts' sizes and
 * positions are derived. Initialize must run before mode switches resize anything; until then
 * SwitchMode only records the mode and updates visuals. Every programmatic resize runs inside
 * Apply, which raises _applying so that SaveNormalBounds and FitNormalBounds ignore size changes
 * the controller makes itself. Quick placement near the mouse suspends saving until
 * EndQuickPlacement either adopts the new spot or restores the mode's layout.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Interop;
using ValroTra.Utilities.Imaging;
using ValroTra.Utilities.Win32;

namespace ValroTra.Clipboard.UI;

internal sealed class ClipboardWindowLayoutController : IDisposable
{
    /// <summary>
    /// Extra DIPs added to the normal width and height in Manage mode.
    /// </summary>
    private const double ManageWidth = 626d;
    private const double ManageHeight = 140d;
    /// <summary>
    /// Share of the work area's width and height that the overview layout fills.
    /// </summary>
    private const double OverviewRatio = .8d;
    /// <summary>
    /// Used both as the collapsed window height and as its MinHeight while collapsed.
    /// </summary>
    private const double CollapsedHeight = 32d;
    private readonly Window _window;
    private readonly Action<ClipboardWindowLayoutMode> _applyVisualState;
    private readonly Action<string> _persistPosition;
    private readonly Func<bool> _canPersist;
    /// <summary>
    /// Returns the work area in DIPs; the default reads the window's screen work area in pixels and
    /// converts it.
    /// </summary>
    private readonly Func<Rect> _workArea;
    /// <summary>
    /// Null until Initialize runs; ApplyMode does nothing while it is null.
    /// </summary>
    private NormalLayout? _normal;
    private bool _initialized;
    /// <summary>
    /// True only while an Apply action runs, including nested ones.
    /// </summary>
    private bool _applying;
    /// <summary>
    /// True between PlaceNearMouse and EndQuickPlacement; it blocks saving and fitting of the
    /// normal bounds.
    /// </summary>
    private bool _quickPlacement;
    private bool _disposed;

    internal ClipboardWindowLayoutController(Window window, Action<ClipboardWindowLayoutMode> applyVisualState,
        Action<string> persistPosition, Func<bool> canPersist, Func<Rect>? workAreaProvider = null)
    {
        _window = window;
        _applyVisualState = applyVisualState;
        _persistPosition = persistPosition;
        _canPersist = canPersist;
        _workArea = workAreaProvider ?? (() =>
        {
            var area = DpiHelper.GetScreenWorkAreaPx(window);
            return DpiHelper.PxToDipOnScreen(new Rect(area.X, area.Y, area.Width, area.Height), window);
        });
    }

    internal ClipboardWindowLayoutMode Mode { get; private set; }

    internal bool IsCollapsed => Mode == ClipboardWindowLayoutMode.Collapsed;

    internal void Initialize()
    {
        if (_disposed || _initialized) return;
        _window.Dispatcher.VerifyAccess();
        var minimumHeight = _window.MinHeight;
        // Bounds are fitted before capture so the stored normal rectangle lies on screen; a window
        // at Left -2000 with the work area starting at 0 is pulled to 0.
        Apply(() => SetBounds(Fit(ReadBounds(), _workArea(), minimumHeight)));
        _normal = CaptureNormal(minimumHeight);
        _initialized = true;
        PersistNormal();
        // Re-applies a mode chosen before initialization, which SwitchMode only recorded.
        ApplyMode(Mode);
    }

    internal void SetPanelMode(bool manageVisible, bool overviewVisible)
    {
        var requested = manageVisible
            ? ClipboardWindowLayoutMode.Manage
            : overviewVisible ? ClipboardWindowLayoutMode.CommonOverview : ClipboardWindowLayoutMode.Normal;
        // Closing the panels leaves a collapsed window collapsed; only Expand returns it to
        // Normal.
        if (IsCollapsed && requested == ClipboardWindowLayoutMode.Normal) return;
        SwitchMode(requested);
    }

    internal void Collapse() => SwitchMode(ClipboardWindowLayoutMode.Collapsed);

    internal void Expand()
    {
        if (IsCollapsed) SwitchMode(ClipboardWindowLayoutMode.Normal);
    }

    internal void SaveNormalBounds()
    {
        // Saves only user-owned geometry: initialized, not mid-layout or quick placement, in
        // Normal mode and not maximized or minimized.
        if (_disposed || !_initialized || _applying || _quickPlacement ||
            Mode != ClipboardWindowLayoutMode.Normal || _window.WindowState != WindowState.Normal) return;
        _normal = CaptureNormal(_window.MinHeight);
        PersistNormal();
    }

    internal void FitNormalBounds()
    {
        if (_disposed || !_initialized || _applying || _quickPlacement ||
            Mode != ClipboardWindowLayoutMode.Normal || _window.WindowState != WindowState.Normal) return;
        Apply(() => SetBounds(Fit(ReadBounds(), _workArea(), _window.MinHeight)));
        // Called after Apply returns, because inside Apply the _applying guard would skip the
        // save.
        SaveNormalBounds();
    }

    internal void RestoreInitialPosition(string position)
    {
        // Works only before Initialize, which then fits and captures these bounds; "100, 200, 800,
        // 600" parses thanks to TrimEntries, while a zero width or height is ignored.
        if (_disposed || _initialized || string.IsNullOrWhiteSpace(position)) return;
        var parts = position.Split(',', StringSplitOptions.TrimEntries);
        if (parts.Length != 4 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var left) ||
            !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var top) ||
            !int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width) ||
            !int.TryParse(parts[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height) ||
            width <= 0 || height <= 0) return;
        // Pixel values are applied through SetPixelBounds, so the window is first moved to that
        // point before the DIP conversion is done.
        Apply(() => SetPixelBounds(new Rect(left, top, width, height)));
    }

    internal void PlaceNearMouse()
    {
        if (_disposed) return;
        var mouse = WindowHelper.GetMousePhysicalPosition();
        // With no monitor found at the cursor, the window is left where it is.
        if (!WindowHelper.TryGetMonitorBoundsFromPoint(mouse.X, mouse.Y, out _, out var monitor)) return;
        PlaceNearMouse(new Point(mouse.X, mouse.Y),
            new Rect(monitor.Left, monitor.Top, monitor.Width, monitor.Height));
    }

    internal void PlaceNearMouse(Point mousePixels, Rect workAreaPixels)
    {
        if (_disposed) return;
        _window.Dispatcher.VerifyAccess();
        Initialize();
        // Only the first quick placement saves normal bounds, so repeated placements never
        // overwrite the remembered normal with a near-mouse spot.
        if (!_quickPlacement) SaveNormalBounds();
        _quickPlacement = true;
        // The size is read in DIPs before any move and is scaled to pixels below with the new
        // monitor's DPI.
        var desired = ReadBounds().Size;
        Apply(() =>
        {
            // The window is moved to the cursor's monitor first so GetDpi reports that monitor's
            // scale.
            MoveToPixelMonitor(mousePixels);
            var bounds = CalculateNearMouseBounds(mousePixels, workAreaPixels, desired,
                new Size(_window.MinWidth, _window.MinHeight), DpiHelper.GetDpi(_window));
            SetPixelBounds(bounds);
        });
    }

    internal void EndQuickPlacement(bool keepCurrent = false)
    {
        if (_disposed || !_quickPlacement) return;
        _quickPlacement = false;
        // keepCurrent adopts the near-mouse rectangle as the new normal; otherwise the current
        // mode's layout is applied again from the saved normal.
        if (keepCurrent) SaveNormalBounds();
        else ApplyMode(Mode);
    }

    internal static Rect CalculateNearMouseBounds(Point mousePixels, Rect areaPixels,
        Size desiredDip, Size minimumDip, DpiScale dpi)
    {
        var width = Math.Clamp(desiredDip.Width * dpi.DpiScaleX, minimumDip.Width * dpi.DpiScaleX, Math.Max(minimumDip.Width * dpi.DpiScaleX, areaPixels.Width));
        var height = Math.Clamp(desiredDip.Height * dpi.DpiScaleY, minimumDip.Height * dpi.DpiScaleY, Math.Max(minimumDip.Height * dpi.DpiScaleY, areaPixels.Height));
        // Example: desired 400x300 DIP at scale 1.5 gives 600x450 px; with the mouse at (1800,100)
        // in a 1920x1040 area, x = 1812 overflows, so it flips to 1800-12-600 = 1188, while y =
        // 112 fits.
        var x = mousePixels.X + 12;
        var y = mousePixels.Y + 12;
        // Flip across the cursor rather than merely clamping: clamping would pin
        // a near-edge window on top of the cursor instead of next to it.
        if (x + width > areaPixels.Right) x = mousePixels.X - 12 - width;
        if (y + height > areaPixels.Bottom) y = mousePixels.Y - 12 - height;
        // The final clamp keeps the window inside the area; when it is larger than the area, Max
        // pins it to the left or top edge.
        return new Rect(Math.Clamp(x, areaPixels.Left, Math.Max(areaPixels.Left, areaPixels.Right - width)),
            Math.Clamp(y, areaPixels.Top, Math.Max(areaPixels.Top, areaPixels.Bottom - height)), width, height);
    }

    private void MoveToPixelMonitor(Point point)
    {
        var hwnd = new WindowInteropHelper(_window).Handle;
        // Before the window has a handle nothing moves; the flags keep its size, z-order and
        // activation unchanged.
        if (hwnd != nint.Zero)
            NativeMethods.SetWindowPos(hwnd, nint.Zero, (int)Math.Round(point.X), (int)Math.Round(point.Y), 0, 0,
                SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoSize | SetWindowPosFlags.NoActivate);
    }

    private void SetPixelBounds(Rect pixels)
    {
        MoveToPixelMonitor(pixels.Location);
        SetBounds(DpiHelper.PxToDipOnScreen(pixels, _window));
    }

    private void SwitchMode(ClipboardWindowLayoutMode next)
    {
        if (_disposed || next == Mode) return;
        _window.Dispatcher.VerifyAccess();
        if (!_initialized)
        {
            Mode = next;
            _applyVisualState(next);
            return;
        }
        // Leaving Collapsed first rebuilds the Normal layout at the collapsed bar's current
        // location and saves it, then carries on to any other requested mode.
        if (IsCollapsed)
        {
            var anchor = ReadBounds();
            Mode = ClipboardWindowLayoutMode.Normal;
            Apply(() =>
            {
                _window.MinHeight = _normal!.MinimumHeight;
                _applyVisualState(Mode);
                var desired = NormalBoundsDip();
                SetBounds(Fit(new Rect(anchor.Location, desired.Size), _workArea(), _normal.MinimumHeight));
            });
            SaveNormalBounds();
            if (next == ClipboardWindowLayoutMode.Normal) return;
        }
        else if (Mode == ClipboardWindowLayoutMode.Normal)
        {
            // The latest normal geometry is saved before leaving Normal, since the other layouts
            // are derived from it.
            SaveNormalBounds();
        }
        Mode = next;
        ApplyMode(next);
        // The fitted Normal result is stored so the next derived layout starts from it.
        if (next == ClipboardWindowLayoutMode.Normal) SaveNormalBounds();
    }

    private void ApplyMode(ClipboardWindowLayoutMode mode)
    {
        if (_normal == null) return;
        Apply(() =>
        {
            // MinHeight is changed before resizing so WPF does not clamp the 32 DIP collapsed
            // height to the larger normal minimum.
            _window.MinHeight = mode == ClipboardWindowLayoutMode.Collapsed ? CollapsedHeight : _normal.MinimumHeight;
            _applyVisualState(mode);
            var normal = NormalBoundsDip();
            var area = _workArea();
            switch (mode)
            {
                case ClipboardWindowLayoutMode.Manage:
                    // Example: normal 800x600 DIP becomes 1426x740 DIP, fitted to the area and
                    // centered.
                    SetBounds(Centered(normal.Width + ManageWidth, normal.Height + ManageHeight, area, _normal.MinimumHeight));
                    break;
                case ClipboardWindowLayoutMode.CommonOverview:
                    // Example: a 1920x1040 area yields 1536x832 placed at offset (192,104).
                    SetBounds(Centered(area.Width * OverviewRatio, area.Height * OverviewRatio, area, _normal.MinimumHeight));
                    break;
                case ClipboardWindowLayoutMode.Collapsed:
                    // The window is moved to the normal position first and the normal is converted
                    // again there, so the DIP size matches that monitor; the bar keeps the normal
                    // width.
                    MoveToNormalMonitor(normal); normal = NormalBoundsDip();
                    SetBounds(Fit(new Rect(normal.X, normal.Y, normal.Width, CollapsedHeight), _workArea(), CollapsedHeight));
                    break;
                default:
                    MoveToNormalMonitor(normal);
                    SetBounds(Fit(NormalBoundsDip(), _workArea(), _normal.MinimumHeight));
                    break;
            }
        });
    }

    private void MoveToNormalMonitor(Rect normal)
    {
        _window.Left = normal.Left;
        _window.Top = normal.Top;
    }

    private void Apply(Action action)
    {
        var previous = _applying;
        _applying = true;
        try { action(); } finally { _applying = previous; }
    }

    private NormalLayout CaptureNormal(double minimumHeight)
    {
        // The native integer rectangle is preferred when it matches within half a pixel, which
        // avoids drift from rounding DIP values; otherwise values are rounded, with width and
        // height at least 1.
        var current = DpiHelper.DipToPxOnScreen(ReadBounds(), _window);
        if (WindowHelper.TryGetWindowBounds(new WindowInteropHelper(_window).Handle, out var native) &&
            SameDevicePixel(current.Left, native.Left) && SameDevicePixel(current.Top, native.Top) &&
            SameDevicePixel(current.Width, native.Width) && SameDevicePixel(current.Height, native.Height))
            return new NormalLayout(new Rect(native.Left, native.Top, native.Width, native.Height), minimumHeight);
        return new NormalLayout(new Rect(Math.Round(current.Left), Math.Round(current.Top),
            Math.Max(1d, Math.Round(current.Width)), Math.Max(1d, Math.Round(current.Height))), minimumHeight);
    }

    /// <summary>
    /// The tolerance admits an exact half-pixel rounding gap plus floating-point noise.
    /// </summary>
    private static bool SameDevicePixel(double requested, int realized) =>
        Math.Abs(requested - realized) <= .500001d;

    private Rect NormalBoundsDip() => DpiHelper.PxToDipOnScreen(_normal!.BoundsPixels, _window);

    private Rect ReadBounds()
    {
        var area = _workArea();
        // An unset or non-finite Left or Top falls back to the work area corner, and a missing
        // size falls back to the larger of MinWidth or MinHeight and 500.
        return new Rect(double.IsFinite(_window.Left) ? _window.Left : area.Left,
            double.IsFinite(_window.Top) ? _window.Top : area.Top,
            Positive(_window.Width, Math.Max(_window.MinWidth, 500)),
            Positive(_window.Height, Math.Max(_window.MinHeight, 500)));
    }

    private Rect Centered(double width, double height, Rect area, double minimumHeight)
    {
        // Fit is used here only to clamp the size; the position is then centered, and Max(0) keeps
        // an oversized window at the area's top-left.
        var size = Fit(new Rect(area.Left, area.Top, width, height), area, minimumHeight);
        return new Rect(area.Left + Math.Max(0, (area.Width - size.Width) / 2d),
            area.Top + Math.Max(0, (area.Height - size.Height) / 2d), size.Width, size.Height);
    }

    private Rect Fit(Rect bounds, Rect area, double minimumHeight)
    {
        // Example: width 3000 in a 1920-wide area at MinWidth 300 becomes 1920 and Left is clamped
        // to area.Left; a minimum larger than the area wins over the area size.
        var width = Math.Clamp(bounds.Width, _window.MinWidth, Math.Max(_window.MinWidth, area.Width));
        var height = Math.Clamp(bounds.Height, minimumHeight, Math.Max(minimumHeight, area.Height));
        return new Rect(Math.Clamp(bounds.Left, area.Left, Math.Max(area.Left, area.Right - width)),
            Math.Clamp(bounds.Top, area.Top, Math.Max(area.Top, area.Bottom - height)), width, height);
    }

    private void SetBounds(Rect bounds)
    {
        _window.Width = bounds.Width;
        _window.Height = bounds.Height;
        _window.Left = bounds.Left;
        _window.Top = bounds.Top;
    }

    private void PersistNormal()
    {
        // Nothing is stored unless the caller allows it and the window is in its normal state.
        if (_normal == null || !_canPersist() || _window.WindowState != WindowState.Normal) return;
        var r = _normal.BoundsPixels;
        // Stored as invariant-culture whole pixels in the "left,top,width,height" form that
        // RestoreInitialPosition parses.
        _persistPosition(string.Create(CultureInfo.InvariantCulture, $"{r.Left:0},{r.Top:0},{r.Width:0},{r.Height:0}"));
    }

    private static double Positive(double value, double fallback) =>
        double.IsFinite(value) && value > 0 ? value : fallback;

    internal static int CalculateOverviewColumns(double availableWidth, int groupCount)
    {
        if (!double.IsFinite(availableWidth) || availableWidth <= 0) return 1;
        // Each column takes 260 DIPs: 800 DIPs with 5 groups gives 3 columns; zero groups or a bad
        // width still gives 1.
        return Math.Max(1, Math.Min(groupCount, (int)Math.Min(int.MaxValue, availableWidth / 260d)));
    }

    /// <summary>
    /// Normal bounds in device pixels, with the MinHeight that applied when they were captured.
    /// </summary>
    private sealed record NormalLayout(Rect BoundsPixels, double MinimumHeight);
    /// <summary>
    /// Only sets the flag; public calls made afterwards return early.
    /// </summary>
    public void Dispose() => _disposed = true;
}
