/*
 * Shows a topmost panel of clipboard history that never takes activation, and keeps it docked
 * beside a companion window. Callers push items through ShowPanel or SetItems. Reposition places
 * the panel beside the pet whenever either window moves or resizes. The panel raises events so the
 * owner can track hover, drags, pinning and requests for settings or more history. A left press on
 * an item records it as pending; moving past the system drag distance turns it into a drag-out,
 * and releasing on the same item pastes it. Dragging the title bar moves the panel and the pet
 * together in screen pixels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ValroTra.Clipboard.UI;
using ValroTra.Clipboard.ViewModels;
using ValroTra.UI;
using ValroTra.Utilities.Win32;

namespace ValroTra.Clipboard.Pet;

internal sealed partial class ClipboardPetPanelWindow : Window
{
    /// <summary>
    /// Bound by the title bar background; only SetItems changes it, through the private setter.
    /// </summary>
    public static readonly DependencyProperty AccentColorProperty =
        DependencyProperty.Register(
            nameof(AccentColor),
            typeof(System.Windows.Media.Color),
            typeof(ClipboardPetPanelWindow),
            new PropertyMetadata(System.Windows.Media.Color.FromRgb(33, 150, 243)));

    private const int WmMouseActivate = 0x0021;
    private const int MaNoActivate = 0x0003;
    /// <summary>
    /// Gap in pixels kept between the panel and the edges of the monitor work area.
    /// </summary>
    private const int ScreenMargin = 8;
    /// <summary>
    /// Pixels by which the panel overlaps the pet's edge on whichever side it docks.
    /// </summary>
    private const int PetOverlap = 3;
    /// <summary>
    /// Screen-pixel distance the cursor must travel on either axis before a title-bar press becomes
    /// a move.
    /// </summary>
    private const int PanelDragThreshold = 4;

    private readonly Window _petWindow;
    private readonly Func<string, Task<bool>> _pasteHistoryItem;
    private readonly ClipboardItemMenuController _itemMenuController;
    private HwndSource? _hwndSource;
    private nint _handle = nint.Zero;
    private Point _dragStart;
    /// <summary>
    /// Set for the duration of a drag-out so the release that ends it is not taken as a paste.
    /// </summary>
    private bool _suppressItemClick;
    /// <summary>
    /// Id of the item under a left press that has not yet become a drag or a click; every path that
    /// uses or abandons the press clears it.
    /// </summary>
    private string? _pendingDragItemId;
    private bool _isContextMenuOpen;
    /// <summary>
    /// True from ContextMenuOpening until the item menu closes, so a right press whose menu never
    /// opens can be told apart.
    /// </summary>
    private bool _hasContextMenuOpened;
    private bool _isClosed;
    private bool _isPanelDragging;
    private bool _hasPanelDragMoved;
    /// <summary>
    /// Cursor, panel and pet positions captured at the title-bar press; each move offsets from
    /// these instead of adding up small steps.
    /// </summary>
    private POINT _panelDragStartCursor;
    private RECT _panelDragStartBounds;
    private RECT _petDragStartBounds;

    internal bool IsPinned => PinPanelToggle.IsChecked == true;

    public System.Windows.Media.Color AccentColor
    {
        get => (System.Windows.Media.Color)GetValue(AccentColorProperty);
        private set => SetValue(AccentColorProperty, value);
    }

    /// <summary>
    /// Also true while a title-bar drag or item menu is active, because the cursor can then be
    /// outside RootGrid without having left the panel.
    /// </summary>
    internal bool IsPointerOver => _isPanelDragging || _isContextMenuOpen || RootGrid.IsMouseOver;

    internal ClipboardPetPanelWindow(
        Window petWindow,
        Func<string, Task<bool>>? pasteHistoryItem = null)
    {
        _petWindow = petWindow ?? throw new ArgumentNullException(nameof(petWindow));
        // Falls back to pasting through ClipboardWindowHost without activating any window.
        _pasteHistoryItem = pasteHistoryItem ?? ClipboardWindowHost.PasteHistoryItemWithoutActivationAsync;
        InitializeComponent();
        _itemMenuController = new ClipboardItemMenuController();
        PreviewMouseRightButtonUp += Window_PreviewMouseRightButtonUp;
        // These subscriptions are removed in Window_Closed, so a closed panel is no longer
        // repositioned or hidden by the pet's events.
        _petWindow.LocationChanged += PetWindow_BoundsChanged;
        _petWindow.SizeChanged += PetWindow_BoundsChanged;
        _petWindow.IsVisibleChanged += PetWindow_IsVisibleChanged;
    }

    internal void SetItems(
        IReadOnlyList<ClipboardItem> items,
        System.Windows.Media.Color accentColor,
        object? commandSource = null)
    {
        AccentColor = accentColor;
        // The command source doubles as DataContext; the context menu later reads it as a
        // ClipboardWindowViewModel and passes null when it is anything else.
        DataContext = commandSource;
        RecentItemsControl.ItemsSource = items;
        CountTextBlock.Text = items.Count.ToString();
        // An empty list swaps the ListBox for the empty-state text; both share the same grid row.
        EmptyState.Visibility = items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        RecentItemsControl.Visibility = items.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    internal void ShowPanel(
        IReadOnlyList<ClipboardItem> items,
        System.Windows.Media.Color accentColor,
        object? commandSource = null)
    {
        // Calls that arrive after Window_Closed are ignored.
        if (_isClosed)
        {
            return;
        }

        SetItems(items, accentColor, commandSource);
        if (!IsVisible)
        {
            Show();
        }

        // Reposition measures the panel with GetWindowRect, so layout must finish first or the
        // size-to-content height would still reflect the old items.
        UpdateLayout();
        Reposition();
    }

    internal void HidePanel()
    {
        if (!_isClosed && IsVisible)
        {
            Hide();
        }
    }

    internal void HideUnlessPinned()
    {
        if (!IsPinned)
        {
            HidePanel();
        }
    }

    private void PinPanelToggle_Changed(object sender, RoutedEventArgs e)
    {
        PinStateChanged?.Invoke(this, EventArgs.Empty);
    }

    internal void Reposition()
    {
        // Skipped while the user drags the title bar, because that drag places the panel itself;
        // EndPanelDrag calls this again afterwards.
        if (_isClosed || _isPanelDragging || !IsVisible || _handle == nint.Zero)
        {
            return;
        }

        var petHwnd = new System.Windows.Interop.WindowInteropHelper(_petWindow).Handle;
        if (petHwnd == nint.Zero ||
            !NativeMethods.GetWindowRect(petHwnd, out var petBounds) ||
            !NativeMethods.GetWindowRect(_handle, out var panelBounds))
        {
            return;
        }

        var monitor = NativeMethods.MonitorFromWindow(petHwnd, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var monitorInfo = MONITORINFO.Create();
        if (monitor == nint.Zero || !NativeMethods.GetMonitorInfo(monitor, ref monitorInfo))
        {
            return;
        }

        // Docks on the pet's right by default and flips to its left when the right side would
        // cross the work-area margin. Example: pet Left 1700, Right 1800, panel width 300, work
        // area right 1920: 1797 + 300 exceeds 1912, so left becomes 1700 - 300 + 3 = 1403.
        var width = panelBounds.Width;
        var height = panelBounds.Height;
        var left = petBounds.Right - PetOverlap;
        if (left + width > monitorInfo.rcWork.Right - ScreenMargin)
        {
            left = petBounds.Left - width + PetOverlap;
        }

        // Centred vertically on the pet; with pet Top 500, height 100 and panel height 400, top is
        // 500 + (100 - 400) / 2 = 350.
        var top = petBounds.Top + (petBounds.Height - height) / 2;
        // Math.Max keeps the upper bound at least the lower one when the panel is larger than the
        // work area, since Math.Clamp throws if min exceeds max; the panel then sits at the
        // top-left margin.
        left = Math.Clamp(left, monitorInfo.rcWork.Left + ScreenMargin, Math.Max(monitorInfo.rcWork.Left + ScreenMargin, monitorInfo.rcWork.Right - width - ScreenMargin));
        top = Math.Clamp(top, monitorInfo.rcWork.Top + ScreenMargin, Math.Max(monitorInfo.rcWork.Top + ScreenMargin, monitorInfo.rcWork.Bottom - height - ScreenMargin));
        // Re-asserts topmost without changing the size or activating the panel.
        NativeMethods.SetWindowPos(
            _handle,
            NativeMethods.HWND_TOPMOST,
            left,
            top,
            0,
            0,
            SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOACTIVATE);
    }

    private async void HistoryItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The pending id is taken and cleared first, so every release ends the press whether or
        // not it pastes.
        var pendingId = _pendingDragItemId;
        _pendingDragItemId = null;
        // A paste happens only when the release lands on the item that was pressed, no drag-out
        // just ended, and the press was not on a nested button.
        if (_suppressItemClick ||
            UiHelper.FindOriginalSourceAncestor<ButtonBase>(e, true) != null ||
            sender is not ListBoxItem item ||
            item.DataContext is not ClipboardItem clipboardItem ||
            pendingId != clipboardItem.Id)
        {
            return;
        }

        e.Handled = true;
        HideUnlessPinned();
        await _pasteHistoryItem(clipboardItem.Id).ConfigureAwait(true);
    }

    private void HistoryItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _pendingDragItemId = null;
        if (UiHelper.FindOriginalSourceAncestor<ButtonBase>(e, true) != null ||
            sender is not ListBoxItem item ||
            item.DataContext is not ClipboardItem clipboardItem)
        {
            return;
        }

        _pendingDragItemId = clipboardItem.Id;
        // Recorded in window coordinates, the same space HistoryItem_PreviewMouseMove measures in.
        _dragStart = e.GetPosition(this);
    }

    private void HistoryItem_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_pendingDragItemId is null || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var position = e.GetPosition(this);
        // While both axes stay under the system drag distances, the press can still become a
        // click.
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var itemId = _pendingDragItemId;
        // Clearing the pending id here means the later mouse-up can no longer paste, even if no
        // drag data is produced.
        _pendingDragItemId = null;
        var dataObject = ClipboardWindowHost.CreateHistoryItemDragData(itemId);
        if (dataObject is null)
        {
            return;
        }

        _suppressItemClick = true;
        ItemDragStarted?.Invoke(this, EventArgs.Empty);
        try
        {
            // DoDragDrop returns only when the drop ends, so the finally block reports completion
            // exactly once per drag.
            DragDrop.DoDragDrop(sender as DependencyObject, dataObject, System.Windows.DragDropEffects.Copy);
        }
        finally
        {
            ItemDragCompleted?.Invoke(this, EventArgs.Empty);
            // The reset is queued at Input priority instead of done here, so input handled right
            // after the drop still finds the flag set.
            _ = Dispatcher.BeginInvoke(
                new Action(() => _suppressItemClick = false),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        e.Handled = true;
    }

    private void HistoryItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Only an unhandled right press on a history item counts, not one on a nested button.
        if (e.Handled ||
            e.ChangedButton != MouseButton.Right ||
            UiHelper.FindOriginalSourceAncestor<ButtonBase>(e, true) != null ||
            sender is not ListBoxItem item ||
            item.DataContext is not ClipboardItem)
        {
            return;
        }

        // Marks the menu as open on the press itself, before ContextMenuOpening, so hover tracking
        // treats the pointer as still over the panel.
        _pendingDragItemId = null;
        _isContextMenuOpen = true;
        PointerEntered?.Invoke(this, EventArgs.Empty);
        // Item tool tips stay off while the menu is up; ClipboardItemContextMenu_Closed restores
        // them.
        SuppressItemToolTips(sender as DependencyObject);

        e.Handled = true;
    }

    private void HistoryItem_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
    {
        if (sender is not ListBoxItem item ||
            item.ContextMenu is not { } menu ||
            item.DataContext is not ClipboardItem clipboardItem)
        {
            // Marking the event handled cancels the menu when the item has no menu or no clipboard
            // item behind it.
            e.Handled = true;
            return;
        }

        _isContextMenuOpen = true;
        _hasContextMenuOpened = true;
        PointerEntered?.Invoke(this, EventArgs.Empty);
        SuppressItemToolTips(sender as DependencyObject);
        // Kept unfocusable, like the rest of the panel, which never takes keyboard focus.
        menu.Focusable = false;
        // Remove-then-add keeps exactly one Closed subscription however often this item's menu
        // opens.
        menu.Closed -= ClipboardItemContextMenu_Closed;
        menu.Closed += ClipboardItemContextMenu_Closed;
        var owner = DataContext as ClipboardWindowViewModel;
        // The menu is configured for this item on every opening, with Recent as its scope.
        _itemMenuController.Configure(
            menu,
            new ClipboardItemMenuContext(owner, clipboardItem, [clipboardItem], ClipboardItemMenuScope.Recent));
    }

    private void ClipboardItemContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu)
        {
            // Detaches itself so each opening subscribes afresh.
            menu.Closed -= ClipboardItemContextMenu_Closed;
        }

        _isContextMenuOpen = false;
        _hasContextMenuOpened = false;
        RestoreItemToolTips();
        PointerExited?.Invoke(this, EventArgs.Empty);
    }

    private void SuppressItemToolTips(DependencyObject? root)
    {
        // Walks the whole visual tree under root. Only elements whose tool tips were enabled are
        // recorded, so RestoreItemToolTips never enables one that was already off. The HashSet
        // absorbs the second pass when both the right press and ContextMenuOpening run.
        if (root is FrameworkElement element && element.ToolTip is not null)
        {
            if (ToolTipService.GetIsEnabled(element))
            {
                _suppressedToolTipElements.Add(element);
            }

            if (element.ToolTip is ToolTip toolTip)
            {
                toolTip.IsOpen = false;
            }

            ToolTipService.SetIsEnabled(element, false);
        }

        for (var index = 0; index < VisualTreeHelper.GetChildrenCount(root); index++)
        {
            SuppressItemToolTips(VisualTreeHelper.GetChild(root, index));
        }
    }

    private void RestoreItemToolTips()
    {
        foreach (var element in _suppressedToolTipElements)
        {
            ToolTipService.SetIsEnabled(element, true);
        }

        // Clearing the set means a later call, such as from Window_Closed, re-enables nothing
        // twice.
        _suppressedToolTipElements.Clear();
    }

    private void OpenClipboardButton_Click(object sender, RoutedEventArgs e)
    {
        HideUnlessPinned();
        ClipboardWindowHost.Show(ClipboardStartupView.Clipboard);
    }

    private void SettingsButton_Click(object sender, RoutedEventArgs e)
    {
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RootGrid_MouseEnter(object sender, MouseEventArgs e)
    {
        PointerEntered?.Invoke(this, EventArgs.Empty);
    }

    private void RootGrid_MouseLeave(object sender, MouseEventArgs e)
    {
        // The cursor can leave RootGrid during a title-bar drag while capture is held; that is not
        // reported as leaving.
        if (_isPanelDragging)
        {
            return;
        }

        PointerExited?.Invoke(this, EventArgs.Empty);
    }

    private void Window_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Checked after the release has been processed, when any item menu has had its chance to
        // open.
        _ = Dispatcher.BeginInvoke(
            new Action(ClearUnopenedContextMenu),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void ClearUnopenedContextMenu()
    {
        if (!_isContextMenuOpen || _hasContextMenuOpened)
        {
            return;
        }

        _isContextMenuOpen = false;
        RestoreItemToolTips();
        PointerExited?.Invoke(this, EventArgs.Empty);
    }

    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var petHwnd = new System.Windows.Interop.WindowInteropHelper(_petWindow).Handle;
        // A move starts only from the title bar outside its buttons, and only if the cursor and
        // both window rectangles can be read; these become the fixed origin of the drag.
        if (UiHelper.FindOriginalSourceAncestor<ButtonBase>(e, true) != null ||
            !UiHelper.IsDescendantOf(e.OriginalSource as DependencyObject, TitleBar, true) ||
            !NativeMethods.GetCursorPos(out _panelDragStartCursor) ||
            !NativeMethods.GetWindowRect(_handle, out _panelDragStartBounds) ||
            petHwnd == nint.Zero ||
            !NativeMethods.GetWindowRect(petHwnd, out _petDragStartBounds))
        {
            return;
        }

        _hasPanelDragMoved = false;
        // Dragging state follows whether capture succeeded; if it fails, the event is left
        // unhandled and nothing moves.
        _isPanelDragging = CaptureMouse();
        if (_isPanelDragging && _petWindow is ClipboardPetWindow petDragTarget)
        {
            petDragTarget.BeginExternalDragAnimation(_panelDragStartCursor);
        }

        e.Handled = _isPanelDragging;
    }

    private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (e.RightButton != MouseButtonState.Pressed)
        {
            ClearUnopenedContextMenu();
        }

        if (!_isPanelDragging)
        {
            return;
        }

        // If the button was released without a mouse-up reaching the window, the drag ends here
        // instead.
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndPanelDrag();
            return;
        }

        if (!NativeMethods.GetCursorPos(out var cursor))
        {
            return;
        }

        // Deltas come from GetCursorPos in screen pixels, the same units as GetWindowRect and
        // SetWindowPos.
        var deltaX = cursor.X - _panelDragStartCursor.X;
        var deltaY = cursor.Y - _panelDragStartCursor.Y;
        // Movement under PanelDragThreshold on both axes is ignored until the threshold is first
        // crossed: deltas of 3,3 do nothing, while 5,0 starts the move and raises PanelDragStarted
        // once. After that, every move applies, even back inside the threshold.
        if (!_hasPanelDragMoved)
        {
            if (Math.Abs(deltaX) < PanelDragThreshold && Math.Abs(deltaY) < PanelDragThreshold)
            {
                return;
            }

            _hasPanelDragMoved = true;
            PanelDragStarted?.Invoke(this, EventArgs.Empty);
        }

        MovePanelAndPet(deltaX, deltaY);
        if (_petWindow is ClipboardPetWindow petDragSource)
        {
            petDragSource.UpdateExternalDragAnimation(cursor);
        }

        e.Handled = true;
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only a downward wheel (negative Delta) over the history list asks for more history, and
        // handling the preview event keeps the list from scrolling.
        if (e.Handled ||
            e.Delta >= 0 ||
            _isClosed ||
            _isPanelDragging ||
            _isContextMenuOpen ||
            !UiHelper.IsDescendantOf(e.OriginalSource as DependencyObject, RecentItemsControl, true))
        {
            return;
        }

        e.Handled = true;
        MoreHistoryRequested?.Invoke(this, EventArgs.Empty);
    }

    private void MovePanelAndPet(int deltaX, int deltaY)
    {
        // The pet's target is clamped to the screen first. If TryClampToScreen adjusts it, the
        // deltas are recomputed from the clamped position, so the panel moves by the same amount
        // and keeps its offset from the pet. Example: a requested 50-pixel move that the clamp
        // cuts to 30 moves both windows 30.
        var petLeft = _petDragStartBounds.Left + deltaX;
        var petTop = _petDragStartBounds.Top + deltaY;
        if (WindowHelper.TryClampToScreen(ref petLeft, ref petTop, _petDragStartBounds.Width, _petDragStartBounds.Height))
        {
            deltaX = petLeft - _petDragStartBounds.Left;
            deltaY = petTop - _petDragStartBounds.Top;
        }

        // NOZORDER leaves both windows' stacking order unchanged during the move.
        NativeMethods.SetWindowPos(
            _handle,
            nint.Zero,
            _panelDragStartBounds.Left + deltaX,
            _panelDragStartBounds.Top + deltaY,
            0,
            0,
            SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_NOZORDER);

        var petHwnd = new System.Windows.Interop.WindowInteropHelper(_petWindow).Handle;
        if (petHwnd == nint.Zero)
        {
            return;
        }

        NativeMethods.SetWindowPos(
            petHwnd,
            nint.Zero,
            petLeft,
            petTop,
            0,
            0,
            SetWindowPosFlags.SWP_NOSIZE | SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_NOZORDER);
    }

    private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanelDragging)
        {
            return;
        }

        EndPanelDrag();
        e.Handled = true;
    }

    private void Window_LostMouseCapture(object sender, MouseEventArgs e)
    {
        // Capture can also be lost without a mouse-up reaching the window; the drag ends either
        // way.
        EndPanelDrag();
    }

    private void EndPanelDrag(bool saveState = true)
    {
        if (!_isPanelDragging)
        {
            return;
        }

        // The flags are cleared before capture is released because Mouse.Capture(null) raises
        // LostMouseCapture, which re-enters this method and then returns at once.
        var hasMoved = _hasPanelDragMoved;
        _isPanelDragging = false;
        _hasPanelDragMoved = false;
        if (Mouse.Captured == this)
        {
            Mouse.Capture(null);
        }

        if (_petWindow is ClipboardPetWindow petEndTarget)
        {
            petEndTarget.EndExternalDragAnimation();
        }
        // A press that never crossed the threshold, or a drag ended by closing, leaves the saved
        // pet state and the panel position untouched.
        if (!hasMoved || !saveState)
        {
            return;
        }

        if (_petWindow is ClipboardPetWindow savedPet)
        {
            savedPet.EnsureVisibleAndTopmost();
            ClipboardPetWindowStateStore.Save(savedPet);
        }

        // Reposition is skipped throughout the drag, so the panel is snapped back beside the pet
        // here.
        Reposition();
        PanelDragCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void PetWindow_BoundsChanged(object? sender, EventArgs e)
    {
        Reposition();
    }

    private void PetWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The panel hides along with the pet but is not shown again when the pet reappears.
        if (!_petWindow.IsVisible)
        {
            HidePanel();
        }
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        // The no-activate and tool-window styles, together with the message hook, keep clicks from
        // activating the panel.
        _handle = new WindowInteropHelper(this).Handle;
        WindowHelper.SetNoActivate(_handle, true);
        WindowHelper.SetToolWindow(_handle, true);
        _hwndSource = HwndSource.FromHwnd(_handle);
        _hwndSource?.AddHook(WindowMessageHook);
    }

    private nint WindowMessageHook(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // Answers only mouse-activate messages, with no-activate; all other messages fall through
        // to default handling.
        if (message != WmMouseActivate)
        {
            return nint.Zero;
        }

        handled = true;
        return MaNoActivate;
    }

    private void Window_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        // Handling the preview event cancels every keyboard focus change into the panel.
        e.Handled = true;
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Reposition();
    }

    private void PanelSurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Rounds the surface corners with radius 7; the geometry has a fixed size, so it is
        // rebuilt on each size change.
        PanelSurface.Clip = new System.Windows.Media.RectangleGeometry(
            new Rect(e.NewSize),
            7,
            7);
    }

    private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
    {
        // Deferred to Loaded priority so the panel is measured at the new DPI before it is placed.
        _ = Dispatcher.BeginInvoke(
            new Action(Reposition),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        // Set first so ShowPanel, HidePanel and Reposition ignore any calls from here on.
        _isClosed = true;
        _itemMenuController.Dispose();
        // Ends any drag in progress without saving the pet state.
        EndPanelDrag(saveState: false);
        _petWindow.LocationChanged -= PetWindow_BoundsChanged;
        _petWindow.SizeChanged -= PetWindow_BoundsChanged;
        _petWindow.IsVisibleChanged -= PetWindow_IsVisibleChanged;
        if (_hwndSource != null)
        {
            _hwndSource.RemoveHook(WindowMessageHook);
            _hwndSource = null;
        }

        RestoreItemToolTips();
    }
}
