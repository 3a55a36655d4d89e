/*
 * Shows the animated pet in a borderless topmost window that does not take activation or keyboard
 * focus, and turns mouse input into drag, click, double-click, hover and wheel-resize gestures
 * raised as events. A native message hook makes transparent pixels click-through by asking the
 * animator whether the pixel under the cursor is visible. Drag state is set on press, advanced on
 * move and cleared only in EndDrag, which every exit path calls. A single click waits one
 * double-click interval so that a second press can make it a double click. Scale and bounds are
 * read once at construction and saved after drags and wheel resizes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;
using Button = System.Windows.Controls.Button;
using ContextMenu = System.Windows.Controls.ContextMenu;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using UserControl = System.Windows.Controls.UserControl;

namespace ValroTra.Clipboard.Pet;

internal sealed partial class ClipboardPetWindow : Window
{
    /// <summary>
    /// Win32 message ids and replies used by WindowMessageHook. Answering mouse-activate with
    /// no-activate keeps clicks from focusing the pet, and answering hit-test with transparent
    /// passes the click to the window beneath.
    /// </summary>
    private const int WmMouseActivate = 0x0021;
    private const int WmNcHitTest = 0x0084;
    private const int MaNoActivate = 3;
    private const int HtTransparent = -1;
    /// <summary>
    /// Screen pixels of movement on either axis before a press becomes a drag, and between
    /// running-direction changes.
    /// </summary>
    private const int DragThreshold = 4;
    /// <summary>
    /// Scale bounds. Starting from 1.0, twelve wheel notches up pass 3.0 and fifteen notches down
    /// pass 0.25, where Math.Clamp stops them.
    /// </summary>
    private const double MinimumScale = 0.25;
    private const double MaximumScale = 3.0;
    private const double ScaleStep = 1.10;
    private const uint MonitorDefaultToNearest = NativeMethods.MONITOR_DEFAULTTONEAREST;

    private readonly ClipboardPetAnimator _animator;
    private readonly System.Windows.Threading.DispatcherTimer _panelHoverTimer;
    private readonly System.Windows.Threading.DispatcherTimer _singleClickTimer;
    private readonly ClipboardPetWindowState _initialState;
    private HwndSource? _hwndSource;
    private nint _handle;
    private ClipboardPetAnimationState? _dragAnimationState;
    private double _petScale;
    private bool _isDragging;
    private bool _hasDragMoved;
    private bool _isClosed;
    /// <summary>
    /// Press-time cursor and window rectangle. Moves are computed from these as total offsets so
    /// rounding never builds up, while _lastDragCursor anchors the direction checks.
    /// </summary>
    private POINT _dragStartCursor;
    private POINT _lastDragCursor;
    private RECT _dragStartBounds;

    /// <summary>
    /// InitializeComponent must create PetImage before the animator wraps it, and the animator must
    /// exist before ApplyScale reads its frame size. The single-click delay uses the system
    /// double-click time.
    /// </summary>
    internal ClipboardPetWindow(ClipboardPetPackage package)
    {
        Package = package;
        InitializeComponent();
        _animator = new ClipboardPetAnimator(PetImage, package);
        _initialState = ClipboardPetWindowStateStore.Load(package.Id);
        _panelHoverTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _panelHoverTimer.Tick += PanelHoverTimer_Tick;
        _singleClickTimer = new System.Windows.Threading.DispatcherTimer(
            System.Windows.Threading.DispatcherPriority.Input, Dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(NativeMethods.GetDoubleClickTime())
        };
        _singleClickTimer.Tick += SingleClickTimer_Tick;
        ApplyScale(_initialState.Scale);
    }

    internal ClipboardPetPackage Package { get; }

    internal double PetScale => _petScale;

    internal nint Handle => _handle;

    internal event EventHandler? PetDoubleClicked;

    internal event EventHandler? PetClicked;

    internal event EventHandler? PetHovered;

    internal event EventHandler? PetDragStarted;

    internal event EventHandler? PetDragCompleted;

    internal void StartPanelHover()
    {
        if (_isClosed || _isDragging || ContextMenu?.IsOpen == true)
        {
            return;
        }

        _panelHoverTimer.Start();
    }

    internal void CancelPanelHover()
    {
        _panelHoverTimer.Stop();
    }

    /// <summary>
    /// Stops the timer first so each StartPanelHover yields at most one PetHovered.
    /// </summary>
    private void PanelHoverTimer_Tick(object? sender, EventArgs e)
    {
        CancelPanelHover();
        PetHovered?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        CancelPanelHover();
        base.OnMouseLeave(e);
    }

    /// <summary>
    /// Must run on the UI thread. Clamping and topmost are applied now and again at Loaded
    /// priority, once layout has run after Show.
    /// </summary>
    internal void ShowAndRefresh()
    {
        Dispatcher.VerifyAccess();
        if (!IsVisible)
        {
            Show();
        }

        EnsureVisibleAndTopmost();
        Dispatcher.BeginInvoke(new Action(EnsureVisibleAndTopmost),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        _handle = new WindowInteropHelper(this).Handle;
        WindowHelper.SetNoActivate(_handle, true);
        _hwndSource = HwndSource.FromHwnd(_handle);
        _hwndSource?.AddHook(WindowMessageHook);
        WindowHelper.SetLocation(this,
            string.IsNullOrWhiteSpace(_initialState.Position)
                ? WindowLocation.TopCenter
                : WindowLocation.Unspecified,
            _initialState.Position);
    }

    /// <summary>
    /// Stops the timers and unhooks their handlers so nothing fires into the closed window, ends
    /// any drag without events or saving, and clears _handle. After this, _isClosed blocks
    /// StartPanelHover and SaveWindowState.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        _isClosed = true;
        CancelPanelHover();
        _panelHoverTimer.Tick -= PanelHoverTimer_Tick;
        EndDrag(raiseEvents: false);
        _singleClickTimer.Stop();
        _singleClickTimer.Tick -= SingleClickTimer_Tick;
        if (_hwndSource is not null)
        {
            _hwndSource.RemoveHook(WindowMessageHook);
            _hwndSource = null;
        }

        _handle = nint.Zero;
        _animator.Dispose();
    }

    private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!IsVisible)
        {
            CancelPanelHover();
        }

        _animator.SetActive(IsVisible);
    }

    private void Window_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        e.Handled = true;
    }

    /// <summary>
    /// Transparent pet pixels answer hit tests as transparent so clicks reach the window beneath.
    /// Every mouse-activate is answered with no-activate, and other messages pass on unhandled.
    /// </summary>
    private nint WindowMessageHook(nint hwnd, int message, nint wParam, nint lParam,
        ref bool handled)
    {
        if (message == WmNcHitTest && IsTransparentPetPixel(lParam))
        {
            handled = true;
            return new nint(HtTransparent);
        }

        if (message != WmMouseActivate)
        {
            return nint.Zero;
        }

        handled = true;
        return new nint(MaNoActivate);
    }

    /// <summary>
    /// lParam packs the screen point as two signed 16-bit halves, X low and Y high. The short casts
    /// keep negative coordinates on monitors left of or above the primary one; for example, a low
    /// word of 0xFFF6 reads as -10. Points outside the image count as transparent. For points
    /// inside, the offset from the image's corner and the image's size go to the animator. While
    /// the image is unsized or off screen the method returns false, which leaves normal hit testing
    /// in place.
    /// </summary>
    private bool IsTransparentPetPixel(nint lParam)
    {
        if (!PetImage.IsVisible || PetImage.ActualWidth <= 0 || PetImage.ActualHeight <= 0 ||
            PresentationSource.FromVisual(PetImage) is null)
        {
            return false;
        }

        var screen = lParam.ToInt64();
        var pointX = unchecked((short)(screen & 0xffffL));
        var pointY = unchecked((short)((screen >> 16) & 0xffffL));
        var topLeft = PetImage.PointToScreen(new Point(0, 0));
        var bottomRight = PetImage.PointToScreen(
            new Point(PetImage.ActualWidth, PetImage.ActualHeight));
        var bounds = new Rect(topLeft, bottomRight);
        if (!bounds.Contains(pointX, pointY))
        {
            return true;
        }

        return !_animator.IsVisiblePixel(
            pointX - bounds.Left,
            pointY - bounds.Top,
            bounds.Width,
            bounds.Height);
    }

    private void ApplyScale(double value)
    {
        _petScale = Math.Clamp(value, MinimumScale, MaximumScale);
        Height = _animator.FrameHeight * _petScale;
        Width = _animator.FrameWidth * _petScale;
    }

    /// <summary>
    /// ClickCount 2 drops the pending single click and any drag before PetDoubleClicked is raised.
    /// A press while a click is still pending flushes that click first. Otherwise the cursor and
    /// window rectangle are recorded and mouse capture is taken. If either native read fails, no
    /// drag starts and the event stays unhandled.
    /// </summary>
    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        CancelPanelHover();
        if (e.ClickCount >= 2)
        {
            _singleClickTimer.Stop();
            EndDrag(raiseEvents: false);
            PetDoubleClicked?.Invoke(this, EventArgs.Empty);
            e.Handled = true;
            return;
        }

        if (_singleClickTimer.IsEnabled)
        {
            RaisePendingSingleClick();
        }

        if (!NativeMethods.GetCursorPos(out _dragStartCursor) ||
            !NativeMethods.GetWindowRect(Handle, out _dragStartBounds))
        {
            return;
        }

        _lastDragCursor = _dragStartCursor;
        _dragAnimationState = null;
        _hasDragMoved = false;
        _isDragging = Mouse.Capture(this, CaptureMode.Element);
        e.Handled = _isDragging;
    }

    /// <summary>
    /// A release missed while the mouse was captured ends the drag here. Offsets are measured from
    /// the press point. Under DragThreshold on both axes nothing happens, so 3 px right and 2 px
    /// down stays a click, while 4 px on either axis starts the drag and raises PetDragStarted
    /// once.
    /// </summary>
    private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndDrag(raiseEvents: true);
            return;
        }

        POINT cursor = default;
        if (!NativeMethods.GetCursorPos(out cursor))
        {
            return;
        }

        var deltaX = cursor.X - _dragStartCursor.X;
        var deltaY = cursor.Y - _dragStartCursor.Y;
        if (!_hasDragMoved)
        {
            if (Math.Abs(deltaX) < DragThreshold && Math.Abs(deltaY) < DragThreshold)
            {
                return;
            }

            _hasDragMoved = true;
            UpdateDragAnimation(cursor);
            PetDragStarted?.Invoke(this, EventArgs.Empty);
        }
        else
        {
            UpdateDragAnimation(cursor);
        }

        // The press-time rectangle shifted by the total offset goes through TryClampToScreen.
        // SetWindowPos then moves the window without resizing, reordering or activating it.
        var left = _dragStartBounds.Left + deltaX;
        var top = _dragStartBounds.Top + deltaY;
        _ = WindowHelper.TryClampToScreen(ref left, ref top,
            _dragStartBounds.Width, _dragStartBounds.Height);
        _ = NativeMethods.SetWindowPos(Handle, nint.Zero, left, top, 0, 0,
            SetWindowPosFlags.NoSize | SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoActivate);
        e.Handled = true;
    }

    private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isDragging)
        {
            return;
        }

        EndDrag(raiseEvents: true);
        e.Handled = true;
    }

    /// <summary>
    /// Cancels the hover, any pending click and any drag, but leaves the press unhandled so the
    /// context menu still opens.
    /// </summary>
    private void Window_PreviewMouseRightButtonDown(object sender,
        MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Right)
        {
            return;
        }

        CancelPanelHover();
        _singleClickTimer.Stop();
        EndDrag(raiseEvents: false);
        e.Handled = false;
    }

    /// <summary>
    /// Capture can be taken away by other windows, so ending the drag here with events stops
    /// _isDragging from sticking. When EndDrag releases capture it raises this event again, which
    /// returns early because _isDragging is already false.
    /// </summary>
    private void Window_LostMouseCapture(object sender, MouseEventArgs e)
    {
        EndDrag(raiseEvents: true);
    }

    /// <summary>
    /// Measures from _lastDragCursor, the last accepted step, so each change needs DragThreshold of
    /// travel. On a level drag, X moving from 100 to 104 picks RunningRight, 104 to 101 does
    /// nothing, and 104 to 100 picks RunningLeft. Mostly vertical steps keep the current direction,
    /// so nothing plays before the first horizontal step. PlayLoop runs only when the direction
    /// changes, falling back to Running when the pet lacks the directional animation.
    /// </summary>
    private void UpdateDragAnimation(POINT cursor)
    {
        var deltaX = cursor.X - _lastDragCursor.X;
        var deltaY = cursor.Y - _lastDragCursor.Y;
        if (Math.Abs(deltaX) < DragThreshold && Math.Abs(deltaY) < DragThreshold)
        {
            return;
        }

        _lastDragCursor = cursor;
        var state = deltaX >= DragThreshold
            ? ClipboardPetAnimationState.RunningRight
            : deltaX <= -DragThreshold
                ? ClipboardPetAnimationState.RunningLeft
                : _dragAnimationState;
        if (!state.HasValue || state == _dragAnimationState)
        {
            return;
        }

        _dragAnimationState = state;
        _animator.PlayLoop(_animator.Supports(state.Value)
            ? state.Value
            : ClipboardPetAnimationState.Running);
    }

    /// <summary>
    /// Lets the owner reuse the running animation for a drag it tracks itself. Set the anchor here,
    /// then feed cursor points to Update. End returns the pet to Idle only if a direction was
    /// played.
    /// </summary>
    internal void BeginExternalDragAnimation(POINT startCursor)
    {
        _lastDragCursor = startCursor;
        _dragAnimationState = null;
    }

    internal void UpdateExternalDragAnimation(POINT cursor)
    {
        UpdateDragAnimation(cursor);
    }

    internal void EndExternalDragAnimation()
    {
        if (!_dragAnimationState.HasValue)
        {
            return;
        }

        _dragAnimationState = null;
        _animator.Play(ClipboardPetAnimationState.Idle, 3);
    }

    /// <summary>
    /// Does nothing unless a press took capture, so repeated calls are harmless. State is cleared
    /// before capture is released because the release raises LostMouseCapture, which calls back
    /// here. The pet returns to Idle. With events, a moved drag raises PetDragCompleted and saves,
    /// and an unmoved press restarts the single-click timer so its interval counts from this
    /// release.
    /// </summary>
    private void EndDrag(bool raiseEvents = true)
    {
        if (!_isDragging)
        {
            return;
        }

        var moved = _hasDragMoved;
        _isDragging = false;
        _hasDragMoved = false;
        _dragAnimationState = null;
        if (ReferenceEquals(Mouse.Captured, this))
        {
            Mouse.Capture(null);
        }

        _animator.Play(ClipboardPetAnimationState.Idle, 3);

        if (!raiseEvents)
        {
            return;
        }

        if (moved)
        {
            PetDragCompleted?.Invoke(this, EventArgs.Empty);
            SaveWindowState();
            return;
        }

        _singleClickTimer.Stop();
        _singleClickTimer.Start();
    }

    private void SingleClickTimer_Tick(object? sender, EventArgs e)
    {
        RaisePendingSingleClick();
    }

    /// <summary>
    /// Does nothing unless a click is pending, so the timer tick and an early next press cannot
    /// both raise PetClicked. Waving plays only if the pet has that animation.
    /// </summary>
    private void RaisePendingSingleClick()
    {
        if (!_singleClickTimer.IsEnabled)
        {
            return;
        }

        _singleClickTimer.Stop();
        PetClicked?.Invoke(this, EventArgs.Empty);
        if (_animator.Supports(ClipboardPetAnimationState.Waving))
        {
            _animator.Play(ClipboardPetAnimationState.Waving, 3);
        }
    }

    private void ShowRecentItemsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        PetClicked?.Invoke(this, EventArgs.Empty);
    }

    private void OpenClipboardMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ClipboardWindowHost.Show(ClipboardStartupView.Clipboard);
    }

    private void OpenManagerMenuItem_Click(object sender, RoutedEventArgs e)
    {
        PetDoubleClicked?.Invoke(this, EventArgs.Empty);
    }

    private void DisablePetMenuItem_Click(object sender, RoutedEventArgs e)
    {
        ClipboardWindowHost.SetClipboardPetEnabled(false);
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        POINT cursor = default;
        if (!NativeMethods.GetCursorPos(out cursor))
        {
            return;
        }

        var scale = e.Delta > 0 ? _petScale * ScaleStep : _petScale / ScaleStep;
        ScaleAroundCursor(scale, cursor);
        e.Handled = true;
    }

    /// <summary>
    /// Keeps the point under the cursor fixed. The cursor's fraction across the old window is taken
    /// and the new size applied. At Render priority, after layout, the window moves so the same
    /// fraction of the new size sits under the cursor, and the state is saved. For example, 50 px
    /// into a 100 px window is 0.5, so at 110 px wide the left edge moves 5 px left. A change under
    /// 0.0001, as at a clamp bound, or a failed or empty rectangle read does nothing.
    /// </summary>
    private void ScaleAroundCursor(double value, POINT cursor)
    {
        var target = Math.Clamp(value, MinimumScale, MaximumScale);
        RECT bounds = default;
        if (Math.Abs(target - _petScale) < 0.0001 ||
            !NativeMethods.GetWindowRect(Handle, out bounds) || bounds.IsEmpty)
        {
            return;
        }

        var relativeX = (double)(cursor.X - bounds.Left) / bounds.Width;
        var relativeY = (double)(cursor.Y - bounds.Top) / bounds.Height;
        ApplyScale(target);
        Dispatcher.BeginInvoke(() =>
        {
            RECT current = default;
            if (!NativeMethods.GetWindowRect(Handle, out current))
            {
                return;
            }

            _ = NativeMethods.SetWindowPos(Handle, nint.Zero,
                cursor.X - (int)Math.Round(relativeX * current.Width),
                cursor.Y - (int)Math.Round(relativeY * current.Height), 0, 0,
                SetWindowPosFlags.NoSize | SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoActivate);
            SaveWindowState();
        }, System.Windows.Threading.DispatcherPriority.Render);
    }

    /// <summary>
    /// Pulls the window onto its nearest monitor and reasserts topmost without activating it. Each
    /// axis is clamped: a 150 px window at left 1900 on a monitor spanning 0 to 1920 moves to 1770.
    /// A window wider than the monitor is pinned to the monitor's left edge.
    /// </summary>
    internal void EnsureVisibleAndTopmost()
    {
        RECT bounds = default;
        if (!IsVisible || !WindowHelper.TryGetWindowBounds(Handle, out bounds))
        {
            return;
        }

        var monitor = NativeMethods.MonitorFromWindow(Handle, MonitorDefaultToNearest);
        var info = MONITORINFO.Create();
        if (monitor == nint.Zero || !NativeMethods.GetMonitorInfo(monitor, ref info))
        {
            return;
        }

        var area = info.rcMonitor;
        var left = bounds.Width >= area.Width
            ? area.Left
            : Math.Clamp(bounds.Left, area.Left, area.Right - bounds.Width);
        var top = bounds.Height >= area.Height
            ? area.Top
            : Math.Clamp(bounds.Top, area.Top, area.Bottom - bounds.Height);
        _ = NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_TOPMOST, left, top, 0, 0,
            SetWindowPosFlags.NoSize | SetWindowPosFlags.NoActivate);
    }

    private void SaveWindowState()
    {
        if (!_isClosed)
        {
            ClipboardPetWindowStateStore.Save(this);
        }
    }
}

internal static class ClipboardPetWindowStateStore
{
    private const string SharedStateKey = "__shared__";
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    internal static string? LoadLastPetId() => LoadDocument().LastPetId;

    /// <summary>
    /// The shared entry wins over an entry keyed by petId, which is matched case-insensitively. A
    /// zero, negative, NaN or infinite stored scale gives the defaults, 0.7 with no position.
    /// </summary>
    internal static ClipboardPetWindowState Load(string petId)
    {
        var document = LoadDocument();
        var stored = document.Pets.TryGetValue(SharedStateKey, out var shared)
            ? shared
            : document.Pets.TryGetValue(petId, out var pet)
                ? pet
                : null;
        return stored is { Scale: > 0 } && double.IsFinite(stored.Scale)
            ? new ClipboardPetWindowState
            {
                Scale = stored.Scale,
                Position = stored.Position ?? string.Empty
            }
            : new ClipboardPetWindowState();
    }

    /// <summary>
    /// A non-null blank selectedPetId throws. The shared entry gets the scale and window rectangle,
    /// and LastPetId becomes the trimmed selectedPetId or else the package id. Without window
    /// bounds nothing is written unless an id is being selected, and then only LastPetId is
    /// updated. The file is reread before writing, so other entries survive.
    /// </summary>
    internal static void Save(ClipboardPetWindow window, string? selectedPetId = null)
    {
        if (selectedPetId is not null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(selectedPetId);
        }

        RECT bounds = default;
        var hasBounds = WindowHelper.TryGetWindowBounds(
            new WindowInteropHelper(window).Handle, out bounds);
        if (!hasBounds && selectedPetId is null)
        {
            return;
        }

        var document = LoadDocument();
        document.LastPetId = selectedPetId?.Trim() ?? window.Package.Id;
        if (hasBounds)
        {
            document.Pets[SharedStateKey] = new PetState
            {
                Scale = window.PetScale,
                Position = bounds.ToString()
            };
        }

        FileSystemHelper.WriteAllTextAtomic(StateFilePath,
            System.Text.Json.JsonSerializer.Serialize(document, JsonOptions));
    }

    /// <summary>
    /// A missing file gives an empty document, while JSON null or malformed JSON throws
    /// InvalidDataException naming the path. Pets is rebuilt with a case-insensitive comparer
    /// because the deserializer assigns its own dictionary, and a null Pets becomes empty. A blank
    /// LastPetId becomes null.
    /// </summary>
    private static StateDocument LoadDocument()
    {
        if (!File.Exists(StateFilePath))
        {
            return new StateDocument();
        }

        try
        {
            var document = System.Text.Json.JsonSerializer.Deserialize<StateDocument>(
                FileSystemHelper.ReadAllText(StateFilePath), JsonOptions) ??
                throw new InvalidDataException($"宠物窗口状态文件内容为空：{StateFilePath}");
            document.Pets = new Dictionary<string, PetState>(
                document.Pets ?? [], StringComparer.OrdinalIgnoreCase);
            document.LastPetId = string.IsNullOrWhiteSpace(document.LastPetId)
                ? null
                : document.LastPetId.Trim();
            return document;
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new InvalidDataException($"宠物窗口状态文件格式无效：{StateFilePath}", ex);
        }
    }

    /// <summary>
    /// pet-window.json sits in the parent folder of DefaultPetsDirectory. When GetDirectoryName
    /// returns null, as for a root path, the full path of its ".." is used instead.
    /// </summary>
    private static string StateFilePath => Path.Combine(
        Path.GetDirectoryName(ClipboardPetPackageLoader.DefaultPetsDirectory) ??
        Path.GetFullPath(Path.Combine(ClipboardPetPackageLoader.DefaultPetsDirectory, "..")),
        "pet-window.json");

    private sealed class StateDocument
    {
        public string? LastPetId { get; set; }

        public Dictionary<string, PetState> Pets { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    }

    private sealed class PetState
    {
        public double Scale { get; set; } = 0.7;

        public string Position { get; set; } = string.Empty;
    }
}

internal sealed class ClipboardPetWindowState
{
    internal double Scale { get; init; } = 0.7;

    internal string Position { get; init; } = string.Empty;
}
