/*
 * Hosts a pet window that stays topmost and does not take activation, plays animations from a
 * package, and reacts to the mouse. A window message hook makes transparent pet pixels
 * click-through and answers mouse activation with no-activate. A left press captures the mouse.
 * Moving beyond a small threshold turns the press into a drag, which moves the window and picks
 * running animations by horizontal direction. On release, the window either saves its state or
 * arms a timer, set to the system double-click time, that later reports a single click. The mouse
 * wheel scales the pet around the cursor. Scale and position are kept by
 * ClipboardPetWindowStateStore in one JSON file. The state is loaded in the constructor and placed
 * once the native handle exists.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Threading;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;

namespace ValroTra.Clipboard.Pet;

internal sealed partial class ClipboardPetWindow : Window
{
  /// <summary>
  /// On WmMouseActivate the hook returns MaNoActivate, so clicks do not activate the window. On a
  /// WmNcHitTest over a transparent pixel it returns HtTransparent, so the click goes to the window
  /// beneath.
  /// </summary>
  private const int WmMouseActivate = 0x0021;
  private const int WmNcHitTest = 0x0084;
  private const int MaNoActivate = 0x0003;
  private const int HtTransparent = -1;
  /// <summary>
  /// A press becomes a drag once the cursor moves this many pixels on either axis from the press
  /// point. It is also the smallest step UpdateDragAnimation reacts to.
  /// </summary>
  private const int DragThreshold = 4;
  /// <summary>
  /// Scale is kept within [0.25, 3.0]. Each wheel notch multiplies or divides by 1.1, so from 1.0
  /// one notch up gives 1.1 and one notch down gives about 0.909.
  /// </summary>
  private const double MinimumScale = 0.25;
  private const double MaximumScale = 3.0;
  private const double ScaleStep = 1.1;

  private readonly ClipboardPetAnimator _animator;
  private readonly DispatcherTimer _singleClickTimer;
  private readonly ClipboardPetWindowState _initialState;
  private HwndSource? _hwndSource;
  private IntPtr _handle;
  /// <summary>
  /// The direction animation chosen in the current drag; null means none has been chosen yet.
  /// EndExternalDragAnimation uses it to decide whether to return to Idle.
  /// </summary>
  private ClipboardPetAnimationState? _dragAnimationState;
  private double _petScale;
  private bool _isDragging;
  private bool _hasDragMoved;
  private bool _isClosed;
  /// <summary>
  /// Cursor and window rectangle recorded on the left press. Each move places the window at the
  /// start rectangle plus the total cursor delta. _lastDragCursor is only the reference point for
  /// choosing a direction.
  /// </summary>
  private POINT _dragStartCursor;
  private POINT _lastDragCursor;
  private RECT _dragStartBounds;

  internal ClipboardPetWindow(ClipboardPetPackage package)
  {
    Package = package;
    InitializeComponent();
    // The animator must exist before ApplyScale, because the window size comes from its frame
    // dimensions.
    _animator = new ClipboardPetAnimator(PetImage, package);
    // Loaded once here. The position is applied in Window_SourceInitialized, when a native handle
    // exists.
    _initialState = ClipboardPetWindowStateStore.Load(package.Id);
    // The interval equals the system double-click time, so a single click is reported only if no
    // second press arrives within it.
    _singleClickTimer = new DispatcherTimer(DispatcherPriority.Input, Dispatcher)
    {
      Interval = TimeSpan.FromMilliseconds(NativeMethods.GetDoubleClickTime()),
    };
    _singleClickTimer.Tick += SingleClickTimer_Tick;
    // ApplyScale clamps the stored value; for example, a stored 5.0 becomes 3.0.
    ApplyScale(_initialState.Scale);
  }

  internal ClipboardPetPackage Package { get; }
  internal double PetScale => _petScale;
  internal IntPtr Handle => _handle;

  internal event EventHandler? PetDoubleClicked;
  internal event EventHandler? PetClicked;
  internal event EventHandler? PetDragStarted;
  internal event EventHandler? PetDragCompleted;

  internal void ShowAndRefresh()
  {
    // Throws when called off the window's dispatcher. The window is placed on screen and made
    // topmost immediately, then again once the dispatcher reaches Loaded priority, after a freshly
    // shown window has been laid out.
    Dispatcher.VerifyAccess();
    if (!IsVisible) Show();
    EnsureVisibleAndTopmost();
    _ = Dispatcher.BeginInvoke(EnsureVisibleAndTopmost,
      DispatcherPriority.Loaded);
  }

  private void Window_SourceInitialized(object? sender, EventArgs e)
  {
    // SourceInitialized is the first point where the HWND exists, so the no-activate style, the
    // hook and the saved location are applied here. A blank saved position puts the pet
    // bottom-right; any other value is passed back as an absolute location.
    _handle = new WindowInteropHelper(this).Handle;
    WindowHelper.SetNoActivate(_handle, true);
    _hwndSource = HwndSource.FromHwnd(_handle);
    _hwndSource?.AddHook(WindowMessageHook);
    WindowHelper.SetLocation(this,
      string.IsNullOrWhiteSpace(_initialState.Position)
        ? WindowLocation.BottomRight
        : WindowLocation.Absolute,
      _initialState.Position);
  }

  private void Window_Closed(object? sender, EventArgs e)
  {
    // Set first so that a pending scale callback, which calls SaveWindowState, does not save a
    // closed window. EndDrag here cleans up without raising events.
    _isClosed = true;
    EndDrag(raiseEvents: false);
    _singleClickTimer.Stop();
    _singleClickTimer.Tick -= SingleClickTimer_Tick;
    if (_hwndSource != null)
    {
      _hwndSource.RemoveHook(WindowMessageHook);
      _hwndSource = null;
    }
    _handle = IntPtr.Zero;
    _animator.Dispose();
  }

  private void Window_IsVisibleChanged(object sender,
      DependencyPropertyChangedEventArgs e)
  {
    _animator.SetActive(IsVisible);
  }

  private void Window_PreviewGotKeyboardFocus(object sender,
      KeyboardFocusChangedEventArgs e)
  {
    // Handling every focus change keeps keyboard focus away from the pet, in line with its
    // no-activate style.
    e.Handled = true;
  }

  private IntPtr WindowMessageHook(IntPtr hwnd, int message,
      IntPtr wParam, IntPtr lParam, ref bool handled)
  {
    // Transparent pet pixels answer HtTransparent. Every other hit test stays unhandled and gets
    // default processing.
    if (message == WmNcHitTest && IsTransparentPetPixel(lParam))
    {
      handled = true;
      return new IntPtr(HtTransparent);
    }
    if (message != WmMouseActivate) return IntPtr.Zero;

    handled = true;
    return new IntPtr(MaNoActivate);
  }

  private bool IsTransparentPetPixel(IntPtr lParam)
  {
    // PointToScreen cannot be used before the image is laid out and attached to a presentation
    // source, so until then every point counts as opaque.
    if (!PetImage.IsVisible || PetImage.ActualWidth <= 0
      || PetImage.ActualHeight <= 0
      || PresentationSource.FromVisual(PetImage) == null)
    {
      return false;
    }

    // The WM_NCHITTEST lParam packs screen x in the low word and y in the high word as signed
    // 16-bit values. Casting to short keeps negative coordinates; for example, a low word of
    // 0xFFF6 gives x = -10.
    var packed = lParam.ToInt64();
    var screenX = unchecked((short)(packed & 0xFFFF));
    var screenY = unchecked((short)((packed >> 16) & 0xFFFF));
    var topLeft = PetImage.PointToScreen(new Point(0, 0));
    var bottomRight = PetImage.PointToScreen(
      new Point(PetImage.ActualWidth, PetImage.ActualHeight));
    var bounds = new Rect(topLeft, bottomRight);
    // Points inside the window but outside the image count as transparent.
    if (!bounds.Contains(screenX, screenY)) return true;

    // Converts the point to image-relative coordinates and asks the animator about the current
    // frame, passing the displayed size.
    return !_animator.IsVisiblePixel(screenX - bounds.Left, screenY - bounds.Top,
      bounds.Width, bounds.Height);
  }

  private void ApplyScale(double value)
  {
    // Window size is frame size times scale; for example, a 100×80 frame at 0.7 gives a window 70
    // wide and 56 high.
    _petScale = Math.Clamp(value, MinimumScale, MaximumScale);
    Height = _animator.FrameHeight * _petScale;
    Width = _animator.FrameWidth * _petScale;
  }

  private void Window_PreviewMouseLeftButtonDown(object sender,
      MouseButtonEventArgs e)
  {
    // A second press within the double-click time cancels the pending click and any drag, without
    // drag or click events, then reports a double click.
    if (e.ClickCount >= 2)
    {
      _singleClickTimer.Stop();
      EndDrag(raiseEvents: false);
      PetDoubleClicked?.Invoke(this, EventArgs.Empty);
      e.Handled = true;
      return;
    }

    // Raises a single click still waiting on the timer before this press starts a new gesture, so
    // the earlier click is not lost.
    if (_singleClickTimer.IsEnabled) RaisePendingSingleClick();

    // If either the cursor or the window rectangle cannot be read, the press stays unhandled and
    // no drag begins.
    if (!NativeMethods.GetCursorPos(ref _dragStartCursor)
      || !NativeMethods.GetWindowRect(Handle, ref _dragStartBounds))
    {
      return;
    }

    _lastDragCursor = _dragStartCursor;
    _dragAnimationState = null;
    _hasDragMoved = false;
    // Capture keeps move and up events arriving after the cursor leaves the window. The event is
    // handled only when capture succeeded.
    _isDragging = Mouse.Capture(this, CaptureMode.Element);
    e.Handled = _isDragging;
  }

  private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
  {
    if (!_isDragging) return;
    // If the button is no longer down, the drag ends as if released, with events raised.
    if (e.LeftButton != MouseButtonState.Pressed)
    {
      EndDrag();
      return;
    }
    var cursor = default(POINT);
    if (!NativeMethods.GetCursorPos(ref cursor)) return;

    var deltaX = cursor.X - _dragStartCursor.X;
    var deltaY = cursor.Y - _dragStartCursor.Y;
    // Until the cursor moves DragThreshold pixels on an axis, the press may still be a click and
    // nothing moves. For example, a 3-pixel move stays a click; at 4 pixels PetDragStarted is
    // raised, once per drag.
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

    // For example, a start left of 500 with the cursor moved by -30 gives x = 470, before
    // WindowHelper.TryClampToScreen adjusts the point for the window size. The flags let
    // SetWindowPos move the window only.
    var x = _dragStartBounds.Left + deltaX;
    var y = _dragStartBounds.Top + deltaY;
    WindowHelper.TryClampToScreen(ref x, ref y,
      _dragStartBounds.Width, _dragStartBounds.Height);
    _ = NativeMethods.SetWindowPos(Handle, IntPtr.Zero, x, y, 0, 0,
      SetWindowPosFlags.NoActivate | SetWindowPosFlags.NoSize
      | SetWindowPosFlags.NoZOrder);
    e.Handled = true;
  }

  private void Window_PreviewMouseLeftButtonUp(object sender,
      MouseButtonEventArgs e)
  {
    // Button-up events that are not part of a drag are left for other handlers.
    if (!_isDragging) return;
    EndDrag();
    e.Handled = true;
  }

  private void Window_PreviewMouseRightButtonDown(object sender,
      MouseButtonEventArgs e)
  {
    // Cancels a pending click and any drag without events. The event stays unhandled so it keeps
    // routing.
    if (e.ChangedButton != MouseButton.Right) return;

    _singleClickTimer.Stop();
    EndDrag(raiseEvents: false);
    e.Handled = false;
  }

  private void Window_LostMouseCapture(object sender, MouseEventArgs e)
  {
    // EndDrag clears _isDragging before releasing capture, so the LostMouseCapture raised by that
    // release returns early instead of ending the drag twice.
    EndDrag();
  }

  private void UpdateDragAnimation(POINT cursor)
  {
    // Measured from the last accepted point. Moves below DragThreshold on both axes are ignored
    // and add up until they cross it.
    var deltaX = cursor.X - _lastDragCursor.X;
    var deltaY = cursor.Y - _lastDragCursor.Y;
    if (Math.Abs(deltaX) < DragThreshold && Math.Abs(deltaY) < DragThreshold)
    {
      return;
    }

    _lastDragCursor = cursor;
    // For example, (+5, 0) picks RunningRight. A mostly vertical move such as (1, 10) keeps the
    // current state; when no state has been chosen yet, it stays null and nothing plays.
    ClipboardPetAnimationState? animationState = deltaX switch
    {
      >= DragThreshold => ClipboardPetAnimationState.RunningRight,
      <= -DragThreshold => ClipboardPetAnimationState.RunningLeft,
      _ => _dragAnimationState,
    };
    // A null result always equals a null current state and returns here, so Value below is
    // present. An unchanged state does not restart the loop.
    if (animationState == _dragAnimationState) return;

    _dragAnimationState = animationState;
    // Falls back to Running when the package has no animation for that direction.
    _animator.PlayLoop(
      _animator.Supports(animationState!.Value)
        ? animationState.Value
        : ClipboardPetAnimationState.Running);
  }

  /// <summary>
  /// Lets callers drive the direction animations from cursor points they supply, without moving
  /// this window or capturing the mouse. Start with this method and finish with
  /// EndExternalDragAnimation.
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
    // Returns to Idle only if a direction animation was actually started.
    if (!_dragAnimationState.HasValue) return;

    _dragAnimationState = null;
    _animator.Play(ClipboardPetAnimationState.Idle);
  }

  private void EndDrag(bool raiseEvents = true)
  {
    // Returns at once when no drag is active, so repeated calls from closing, lost capture or a
    // right press do nothing.
    if (!_isDragging) return;

    // Copied before the flags are cleared. Flags are cleared before capture is released so the
    // nested LostMouseCapture call exits.
    var moved = _hasDragMoved;
    _isDragging = false;
    _hasDragMoved = false;
    _dragAnimationState = null;
    if (Mouse.Captured == this) Mouse.Capture(null);
    _animator.Play(ClipboardPetAnimationState.Idle);
    // With events, a moved drag raises PetDragCompleted and saves the position. A press without
    // movement restarts the timer, so PetClicked follows after the double-click time unless a
    // second press comes first.
    if (!raiseEvents) return;
    if (moved)
    {
      PetDragCompleted?.Invoke(this, EventArgs.Empty);
      SaveWindowState();
    }
    else
    {
      _singleClickTimer.Stop();
      _singleClickTimer.Start();
    }
  }

  private void SingleClickTimer_Tick(object? sender, EventArgs e)
  {
    RaisePendingSingleClick();
  }

  private void RaisePendingSingleClick()
  {
    // Raises a click at most once, whether the timer tick or a new press gets here first.
    if (!_singleClickTimer.IsEnabled) return;

    _singleClickTimer.Stop();
    PetClicked?.Invoke(this, EventArgs.Empty);
    // Waves only when the package has a Waving animation.
    if (_animator.Supports(ClipboardPetAnimationState.Waving))
      _animator.Play(ClipboardPetAnimationState.Waving);
  }

  /// <summary>
  /// Reuses PetClicked, so listeners treat this menu item like a click; Open manager likewise
  /// reuses PetDoubleClicked.
  /// </summary>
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
    var cursor = default(POINT);
    if (!NativeMethods.GetCursorPos(ref cursor)) return;

    // A positive wheel delta grows the pet by ScaleStep; a zero or negative delta shrinks it.
    ScaleAroundCursor(e.Delta > 0
      ? _petScale * ScaleStep
      : _petScale / ScaleStep, cursor);
    e.Handled = true;
  }

  private void ScaleAroundCursor(double value, POINT cursor)
  {
    var nextScale = Math.Clamp(value, MinimumScale, MaximumScale);
    var bounds = default(RECT);
    // Does nothing when the clamped scale does not change, for example at 3.0 scrolling up, or
    // when the window rectangle is unavailable or empty.
    if (Math.Abs(nextScale - _petScale) < 0.0001
      || !NativeMethods.GetWindowRect(Handle, ref bounds) || bounds.IsEmpty)
    {
      return;
    }

    // The cursor's fraction within the window is kept. For example, a cursor at offset 50 in a
    // 200-wide window gives 0.25; once the window grows to 220, it is placed at cursor.X - 55.
    var relativeX = (double)(cursor.X - bounds.Left) / bounds.Width;
    var relativeY = (double)(cursor.Y - bounds.Top) / bounds.Height;
    ApplyScale(nextScale);
    // Deferred so the rectangle is read after the new Width and Height have reached the native
    // window; the result is then saved.
    _ = Dispatcher.BeginInvoke(() =>
    {
      var updated = default(RECT);
      if (!NativeMethods.GetWindowRect(Handle, ref updated)) return;
      _ = NativeMethods.SetWindowPos(Handle, IntPtr.Zero,
        cursor.X - (int)Math.Round(relativeX * updated.Width),
        cursor.Y - (int)Math.Round(relativeY * updated.Height),
        0, 0, SetWindowPosFlags.NoActivate | SetWindowPosFlags.NoSize
        | SetWindowPosFlags.NoZOrder);
      SaveWindowState();
    }, DispatcherPriority.Render);
  }

  /// <summary>
  /// Moves the window fully onto its nearest monitor and puts it in the topmost band. Returns early
  /// when hidden, or when the bounds or the monitor cannot be read.
  /// </summary>
  internal void EnsureVisibleAndTopmost()
  {
    var bounds = default(RECT);
    if (!IsVisible || !WindowHelper.TryGetWindowBounds(Handle, ref bounds))
    {
      return;
    }

    var monitor = NativeMethods.MonitorFromWindow(Handle,
      NativeMethods.MONITOR_DEFAULTTONEAREST);
    var info = MONITORINFO.Create();
    if (monitor == IntPtr.Zero
      || !NativeMethods.GetMonitorInfo(monitor, ref info))
    {
      return;
    }

    var area = info.rcMonitor;
    // A window at least as wide as the monitor aligns to its left edge. Otherwise it is clamped:
    // on a 0–1920 monitor, a 200-wide window at left 1850 moves to 1720. Height is handled the
    // same way.
    var x = bounds.Width >= area.Width
      ? area.Left
      : Math.Clamp(bounds.Left, area.Left, area.Right - bounds.Width);
    var y = bounds.Height >= area.Height
      ? area.Top
      : Math.Clamp(bounds.Top, area.Top, area.Bottom - bounds.Height);
    // Unlike the drag and scale moves, NoZOrder is not set, so this call also applies
    // HWND_TOPMOST.
    _ = NativeMethods.SetWindowPos(Handle, NativeMethods.HWND_TOPMOST, x, y,
      0, 0, SetWindowPosFlags.NoActivate | SetWindowPosFlags.NoSize);
  }

  private void SaveWindowState()
  {
    // Prevents a deferred scale callback from saving after the window closed.
    if (_isClosed) return;

    ClipboardPetWindowStateStore.Save(this);
  }
}

/// <summary>
/// Persists pet window scale and position, plus the last selected pet id, in one JSON file. Each
/// call reads the file again.
/// </summary>
internal static class ClipboardPetWindowStateStore
{
  /// <summary>
  /// Scale and position are always written under this one key, so all pets share a window state.
  /// Load uses an entry keyed by the pet id only when no shared entry exists.
  /// </summary>
  private const string SharedStateKey = "__shared__";
  private static readonly JsonSerializerOptions JsonOptions = new()
  {
    PropertyNameCaseInsensitive = true,
    WriteIndented = true,
  };

  internal static string? LoadLastPetId()
  {
    return LoadDocument().LastPetId;
  }

  internal static ClipboardPetWindowState Load(string petId)
  {
    var document = LoadDocument();
    var state = document.Pets.TryGetValue(SharedStateKey, out var shared)
      ? shared
      : document.Pets.TryGetValue(petId, out var legacy) ? legacy : null;
    // A missing entry, or a scale that is NaN, infinite, zero or negative, yields the defaults:
    // 0.7 and an empty position. A stored 5.0 passes through here and is clamped later by the
    // window.
    if (state == null || !double.IsFinite(state.Scale) || state.Scale <= 0)
    {
      return new ClipboardPetWindowState();
    }

    return new ClipboardPetWindowState
    {
      Scale = state.Scale,
      Position = state.Position ?? string.Empty,
    };
  }

  internal static void Save(ClipboardPetWindow window,
    string? selectedPetId = null)
  {
    // An explicit id must not be blank. Null means the current package's id is recorded instead.
    if (selectedPetId != null)
    {
      ArgumentException.ThrowIfNullOrWhiteSpace(selectedPetId);
    }

    var handle = new WindowInteropHelper(window).Handle;
    var bounds = default(RECT);
    var hasWindowBounds = WindowHelper.TryGetWindowBounds(handle,
      ref bounds);
    // Without window bounds, the file is written only when an id was selected. Only LastPetId then
    // changes.
    if (!hasWindowBounds && selectedPetId == null) return;

    var document = LoadDocument();
    document.LastPetId = selectedPetId?.Trim() ?? window.Package.Id;
    if (hasWindowBounds)
    {
      // Position is saved as the RECT's string form, which Window_SourceInitialized passes back to
      // WindowHelper.SetLocation as an absolute location.
      document.Pets[SharedStateKey] = new PetState
      {
        Scale = window.PetScale,
        Position = bounds.ToString(),
      };
    }
    // Rewrites the whole document read above, so entries other than the shared one are kept.
    FileSystemHelper.WriteAllTextAtomic(StateFilePath,
      JsonSerializer.Serialize(document, JsonOptions));
  }

  private static StateDocument LoadDocument()
  {
    // A missing file gives an empty document. Null content or malformed JSON throws
    // InvalidDataException with the path; other read errors propagate.
    if (!File.Exists(StateFilePath)) return new StateDocument();

    try
    {
      var document = JsonSerializer.Deserialize<StateDocument>(
        FileSystemHelper.ReadAllText(StateFilePath), JsonOptions);
      if (document == null)
      {
        throw new InvalidDataException(
          "宠物窗口状态文件内容为空：" + StateFilePath);
      }
      // Copied into a case-insensitive dictionary so pet id lookups ignore case, whatever
      // dictionary deserialization produced. A null Pets becomes empty.
      document.Pets = new Dictionary<string, PetState>(
        document.Pets ?? [], StringComparer.OrdinalIgnoreCase);
      document.LastPetId = string.IsNullOrWhiteSpace(document.LastPetId)
        ? null : document.LastPetId.Trim();
      return document;
    }
    catch (JsonException ex)
    {
      throw new InvalidDataException(
        "宠物窗口状态文件格式无效：" + StateFilePath, ex);
    }
  }

  private static string StateFilePath
  {
    get
    {
      // The file sits in the parent of the pets directory; for example, runtime\pets gives
      // runtime\pet-window.json. When there is no parent, the path is built with "..".
      var petsDirectory = ClipboardPetPackageLoader.DefaultPetsDirectory;
      var runtimeDirectory = Path.GetDirectoryName(petsDirectory)
        ?? Path.GetFullPath(Path.Combine(petsDirectory, ".."));
      return Path.Combine(runtimeDirectory, "pet-window.json");
    }
  }

  private sealed class StateDocument
  {
    public string? LastPetId { get; set; }
    public Dictionary<string, PetState> Pets { get; set; } = new(
      StringComparer.OrdinalIgnoreCase);
  }

  private sealed class PetState
  {
    /// <summary>
    /// Same default scale as ClipboardPetWindowState.
    /// </summary>
    public double Scale { get; set; } = 0.7D;
    public string Position { get; set; } = string.Empty;
  }
}

/// <summary>
/// Values handed to the pet window. Scale may lie outside the window's range, and ApplyScale clamps
/// it.
/// </summary>
internal sealed class ClipboardPetWindowState
{
  internal double Scale { get; init; } = 0.7D;
  internal string Position { get; init; } = string.Empty;
}
