/*
 * Shows recent clipboard items in a topmost panel that never takes activation and sits beside a
 * pet window, following the pet's moves and hiding when the pet hides. Clicking an item pastes it,
 * dragging an item hands its data to drag-and-drop, right-clicking opens a trimmed item menu, and
 * dragging the title bar moves panel and pet together. The mouse handlers keep flags for pending
 * item presses, menu state and title-bar drags. The host reads these through IsPointerOver and the
 * Pointer, Drag, Pin and Settings events. Reposition and title-bar dragging do nothing useful
 * until Window_SourceInitialized stores the native handle, and Window_Closed detaches everything
 * attached to the pet.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using ValroTra.Clipboard.UI;
using ValroTra.Clipboard.ViewModels;
using ValroTra.UI;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;
using WinPoint = ValroTra.Utilities.Win32.POINT;
using WinRect = ValroTra.Utilities.Win32.RECT;

namespace ValroTra.Clipboard.Pet;

internal sealed partial class ClipboardPetPanelWindow : Window
{
    /// <summary>
    /// Backs AccentColor; the default applies until SetItems supplies a colour, and only this class
    /// can set it because the setter is private.
    /// </summary>
    public static readonly DependencyProperty AccentColorProperty = DependencyProperty.Register(
        nameof(AccentColor),
        typeof(Color),
        typeof(ClipboardPetPanelWindow),
        new PropertyMetadata(Color.FromRgb(33, 150, 243)));

    public Color AccentColor
    {
        get => (Color)GetValue(AccentColorProperty);
        private set => SetValue(AccentColorProperty, value);
    }

    /// <summary>
    /// Win32 WM_MOUSEACTIVATE and its MA_NOACTIVATE reply, used by WindowMessageHook so that
    /// clicking the panel does not activate it.
    /// </summary>
    private const int WmMouseActivate = 0x0021;
    private const int MaNoActivate = 3;
    /// <summary>
    /// Pixel gap kept between the panel and the monitor work-area edges in Reposition.
    /// </summary>
    private const int ScreenMargin = 8;
    /// <summary>
    /// Pixels by which the panel overlaps the pet window's edge when placed beside it.
    /// </summary>
    private const int PetOverlap = 3;
    /// <summary>
    /// Cursor travel in screen pixels, on either axis, before a title-bar press counts as a panel
    /// move.
    /// </summary>
    private const int PanelDragThreshold = 4;

    private readonly Window _petWindow;
    private readonly Func<string, Task<bool>> _pasteHistoryItem;
    /// <summary>
    /// Holds only elements whose tooltips were enabled when suppressed, so RestoreItemToolTips
    /// never enables a tooltip that was already disabled.
    /// </summary>
    private readonly HashSet<FrameworkElement> _suppressedToolTipElements = new();
    private HwndSource? _hwndSource;
    private IntPtr _handle;
    private System.Windows.Point _dragStart;
    /// <summary>
    /// Id of the item under the last left press; it is cleared when a drag starts, on button-up and
    /// on right press, so a click pastes only when press and release hit the same item.
    /// </summary>
    private string? _pendingDragItemId;
    private ClipboardItem? _contextMenuItem;
    private readonly ClipboardItemMenuController _itemMenuController;
    /// <summary>
    /// Set while an item drag runs and cleared later, so the button-up that ends the drag is not
    /// taken as a paste click.
    /// </summary>
    private bool _suppressItemClick;
    /// <summary>
    /// True from the right press on an item, before any menu appears; _isContextMenuShown becomes
    /// true only once ContextMenuOpening actually runs, which separates real menus from right
    /// clicks that produced none.
    /// </summary>
    private bool _isContextMenuOpen;
    private bool _isContextMenuShown;
    private bool _isClosed;
    private bool _isPanelDragging;
    private bool _hasPanelDragMoved;
    /// <summary>
    /// Captured at the title-bar press; every move is applied as an offset from these start values,
    /// not step by step.
    /// </summary>
    private WinPoint _panelDragStartCursor;
    private WinRect _panelDragStartBounds;
    private WinRect _petDragStartBounds;

    internal event EventHandler? PointerEntered;
    internal event EventHandler? PointerExited;
    internal event EventHandler? ItemDragStarted;
    internal event EventHandler? ItemDragCompleted;
    internal event EventHandler? PanelDragStarted;
    internal event EventHandler? PanelDragCompleted;
    internal event EventHandler? PinStateChanged;
    internal event EventHandler? SettingsRequested;

    internal bool IsPinned => PinPanelToggle.IsChecked == true;

    internal nint Handle => _handle;

    /// <summary>
    /// Also true during a title-bar drag or while a menu is open, because the cursor may then leave
    /// RootGrid even though the panel is still in use.
    /// </summary>
    internal bool IsPointerOver => _isPanelDragging || _isContextMenuOpen || RootGrid.IsMouseOver;

    internal ClipboardPetPanelWindow(Window petWindow, Func<string, Task<bool>>? pasteHistoryItem = null)
    {
        _petWindow = petWindow ?? throw new ArgumentNullException(nameof(petWindow));
        // When no paste delegate is given, the host's no-activation paste is used.
        _pasteHistoryItem = pasteHistoryItem ?? ClipboardWindowHost.PasteHistoryItemWithoutActivationAsync;
        InitializeComponent();
        // The controller receives delegates rather than values, so it reads the current
        // DataContext and menu item when invoked; the selection is that single item or an empty
        // array.
        _itemMenuController = new ClipboardItemMenuController(
            () => DataContext as ClipboardWindowViewModel,
            () => _contextMenuItem,
            () => _contextMenuItem is null ? Array.Empty<ClipboardItem>() : new[] { _contextMenuItem });
        // Any pet move or resize re-runs Reposition, and a hidden pet hides the panel; all three
        // are detached in Window_Closed.
        _petWindow.LocationChanged += PetWindow_BoundsChanged;
        _petWindow.SizeChanged += PetWindow_BoundsChanged;
        _petWindow.IsVisibleChanged += PetWindow_IsVisibleChanged;
        PreviewMouseRightButtonUp += Window_PreviewMouseRightButtonUp;
    }

    /// <summary>
    /// Exactly one of EmptyState and the item list is visible, chosen by whether items is empty;
    /// commandSource becomes the DataContext, and when it is not a ClipboardWindowViewModel the
    /// view-model menu actions have nothing to act on.
    /// </summary>
    internal void SetItems(IReadOnlyList<ClipboardItem> items, Color accentColor, object? commandSource = null)
    {
        AccentColor = accentColor;
        DataContext = commandSource;
        RecentItemsControl.ItemsSource = items;
        CountTextBlock.Text = items.Count.ToString();
        EmptyState.Visibility = items.Count == 0
            ? Visibility.Visible
            : Visibility.Collapsed;
        RecentItemsControl.Visibility = items.Count == 0
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    /// <summary>
    /// Does nothing once closed; UpdateLayout runs a layout pass before Reposition reads the native
    /// window rectangle.
    /// </summary>
    internal void ShowPanel(IReadOnlyList<ClipboardItem> items, Color accentColor, object? commandSource = null)
    {
        if (_isClosed) return;
        SetItems(items, accentColor, commandSource);
        if (!IsVisible) Show();
        UpdateLayout();
        Reposition();
    }

    internal void HidePanel()
    {
        if (_isClosed || !IsVisible) return;
        Hide();
    }

    internal void HideUnlessPinned()
    {
        if (IsPinned) return;
        HidePanel();
    }

    private void PinPanelToggle_Changed(object sender, RoutedEventArgs e)
    {
        PinStateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Places the panel to the right of the pet with a 3-pixel overlap, or to its left when the
    /// right side would pass the work area minus the margin, then centres it vertically on the pet
    /// and clamps it inside the work area of the pet's monitor. Example: pet 1800–1900 wide, panel
    /// width 300, work-area right edge 1920 gives 1897, and 1897+300 &gt; 1912, so left becomes
    /// 1800−300+3 = 1503.
    /// </summary>
    internal void Reposition()
    {
        // Skipped during a title-bar drag because MovePanelAndPet positions the panel itself then.
        if (_isClosed || _isPanelDragging || !IsVisible || _handle == IntPtr.Zero) return;
        var petHandle = new WindowInteropHelper(_petWindow).Handle;
        WinRect petRect = default;
        WinRect panelRect = default;
        if (petHandle == IntPtr.Zero || !NativeMethods.GetWindowRect(petHandle, ref petRect) ||
            !NativeMethods.GetWindowRect(_handle, ref panelRect))
        {
            return;
        }

        var monitor = NativeMethods.MonitorFromWindow(petHandle, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var monitorInfo = MONITORINFO.Create();
        if (monitor == IntPtr.Zero || !NativeMethods.GetMonitorInfo(monitor, ref monitorInfo)) return;

        var panelWidth = panelRect.Width;
        var panelHeight = panelRect.Height;
        var left = petRect.Right - PetOverlap;
        if (left + panelWidth > monitorInfo.rcWork.Right - ScreenMargin)
        {
            left = petRect.Left - panelWidth + PetOverlap;
        }
        // Vertical centring example: pet top 500 and height 100 with a panel height of 400 gives
        // 500 + (100−400)/2 = 350.
        var top = petRect.Top + (petRect.Height - panelHeight) / 2;

        // The Math.Max keeps the upper bound at or above the lower one, since Math.Clamp throws
        // when min exceeds max; a panel wider or taller than the work area is pinned to the left
        // or top margin instead.
        left = Math.Clamp(
            left,
            monitorInfo.rcWork.Left + ScreenMargin,
            Math.Max(
                monitorInfo.rcWork.Left + ScreenMargin,
                monitorInfo.rcWork.Right - panelWidth - ScreenMargin));
        top = Math.Clamp(
            top,
            monitorInfo.rcWork.Top + ScreenMargin,
            Math.Max(
                monitorInfo.rcWork.Top + ScreenMargin,
                monitorInfo.rcWork.Bottom - panelHeight - ScreenMargin));

        // Re-asserts topmost z-order on every reposition while keeping the current size and not
        // activating the window.
        NativeMethods.SetWindowPos(
            _handle,
            NativeMethods.HWND_TOPMOST,
            left,
            top,
            0,
            0,
            SetWindowPosFlags.SWP_NOSIZE |
            SetWindowPosFlags.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Pastes only when nothing suppresses the click, the release is not on a button inside the
    /// item, and the pressed id matches this item; the panel hides first unless pinned, then the
    /// paste is awaited.
    /// </summary>
    private async void HistoryItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        var pressedItemId = _pendingDragItemId;
        _pendingDragItemId = null;
        if (_suppressItemClick ||
            UiHelper.FindOriginalSourceAncestor<ButtonBase>(e, includeSelf: true) is not null ||
            sender is not ListBoxItem { DataContext: ClipboardItem item } ||
            pressedItemId != item.Id)
        {
            return;
        }

        e.Handled = true;
        HideUnlessPinned();
        await _pasteHistoryItem(item.Id).ConfigureAwait(true);
    }

    /// <summary>
    /// Records the pressed item and its position in window coordinates; a press on a nested button
    /// clears any pending item, so no drag or paste follows.
    /// </summary>
    private void HistoryItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _pendingDragItemId = null;
        if (UiHelper.FindOriginalSourceAncestor<ButtonBase>(e, includeSelf: true) is not null ||
            sender is not ListBoxItem { DataContext: ClipboardItem item })
        {
            return;
        }

        _pendingDragItemId = item.Id;
        _dragStart = e.GetPosition(this);
    }

    /// <summary>
    /// Starts an item drag once the cursor passes the system drag distance on either axis. If no
    /// drag data can be built, the pending id is already cleared, so the later release does not
    /// paste either.
    /// </summary>
    private void HistoryItem_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_pendingDragItemId is null || e.LeftButton != MouseButtonState.Pressed) return;
        var position = e.GetPosition(this);
        if (Math.Abs(position.X - _dragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
            Math.Abs(position.Y - _dragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        var itemId = _pendingDragItemId;
        _pendingDragItemId = null;
        var data = ClipboardWindowHost.CreateHistoryItemDragData(itemId);
        if (data is null) return;

        _suppressItemClick = true;
        ItemDragStarted?.Invoke(this, EventArgs.Empty);
        try
        {
            // DoDragDrop runs its own loop until the drop ends; ItemDragCompleted sits in finally
            // so it is raised even if the drag throws.
            DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Copy);
        }
        finally
        {
            ItemDragCompleted?.Invoke(this, EventArgs.Empty);
            // The reset is queued at Input priority rather than done at once, so mouse input
            // handled right after the drag still finds the click suppressed.
            Dispatcher.BeginInvoke(
                new Action(() => _suppressItemClick = false),
                System.Windows.Threading.DispatcherPriority.Input);
        }

        e.Handled = true;
    }
    /// <summary>
    /// Marks the menu as open before it appears and raises PointerEntered so the host keeps the
    /// panel up, then turns off tooltips inside the item so they cannot cover the menu.
    /// </summary>
    private void HistoryItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled || e.ChangedButton != MouseButton.Right ||
            UiHelper.FindOriginalSourceAncestor<ButtonBase>(e, includeSelf: true) is not null ||
            sender is not ListBoxItem { DataContext: ClipboardItem item })
        {
            return;
        }

        _pendingDragItemId = null;
        _contextMenuItem = item;
        _isContextMenuOpen = true;
        PointerEntered?.Invoke(this, EventArgs.Empty);
        SuppressItemToolTips(sender as DependencyObject ?? this);
        e.Handled = true;
    }
    /// <summary>
    /// Cancels the menu when the sender is not an item that has one. Otherwise it records the item,
    /// makes the menu non-focusable to match the panel's no-focus rule, and hooks Closed (removed
    /// first so it is never attached twice). It builds the shared entries, then hides those this
    /// panel does not offer, showing AddToCommon only when a view model is present; separators are
    /// fixed last because they depend on what is visible.
    /// </summary>
    private void HistoryItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        if (sender is not ListBoxItem { ContextMenu: { } menu, DataContext: ClipboardItem item })
        {
            e.Handled = true;
            return;
        }

        _isContextMenuOpen = true;
        _isContextMenuShown = true;
        PointerEntered?.Invoke(this, EventArgs.Empty);
        _contextMenuItem = item;
        SuppressItemToolTips(sender as DependencyObject ?? this);
        menu.Focusable = false;
        menu.Closed -= ClipboardItemContextMenu_Closed;
        menu.Closed += ClipboardItemContextMenu_Closed;

        var commands = DataContext as ClipboardWindowViewModel;
        ClipboardItemContextMenu.ConfigureCommonItems(
            menu,
            commands,
            item,
            new[] { item },
            _itemMenuController.Handlers,
            commentEnabled: true,
            voiceEnabled: true);
        ClipboardItemContextMenu.ConfigureAddToCommonMenu(
            menu,
            commands?.CommonGroups,
            AddToCommonContextMenuItem_Click,
            CreateCommonGroupFromContextMenuItem_Click);
        ClipboardItemContextMenu.SetVisibility(menu, "AddToCommon", commands is not null);
        ClipboardItemContextMenu.SetVisibility(menu, "Delete", false);
        ClipboardItemContextMenu.SetVisibility(menu, "MoveToGroup", false);
        ClipboardItemContextMenu.SetVisibility(menu, "Edit", false);
        ClipboardItemContextMenu.SetVisibility(menu, "ViewImage", false);
        ClipboardItemContextMenu.SetVisibility(menu, "RecognizeImageText", false);
        ClipboardItemContextMenu.SetVisibility(menu, "TextToQrCode", false);
        ClipboardItemContextMenu.SetVisibility(menu, "SaveImageAs", false);
        ClipboardItemContextMenu.UpdateSeparators(menu);
    }

    /// <summary>
    /// The target group comes from the DataContext of the clicked submenu entry; the menu item
    /// recorded when the menu opened is added.
    /// </summary>
    private void AddToCommonContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ClipboardWindowViewModel commands ||
            _contextMenuItem is null ||
            e.OriginalSource is not FrameworkElement { DataContext: CommonGroup group })
        {
            return;
        }

        commands.AddItemsToCommonGroup(new[] { _contextMenuItem }, group);
        e.Handled = true;
    }

    /// <summary>
    /// The dialog allows foreground-process binding only for text and custom-format items. A failed
    /// create shows its validation message as a warning when it is not blank, and the event is
    /// marked handled only on success.
    /// </summary>
    private void CreateCommonGroupFromContextMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ClipboardWindowViewModel commands || _contextMenuItem is null) return;
        var item = _contextMenuItem;
        var sourcePath = commands.GetForegroundSourcePathForUi();
        var dialogResult = ValroTra.Clipboard.Views.CreateCommonGroupDialog.Show(
            null,
            sourcePath,
            allowForegroundBinding: item is TextClipboardItem or CustomFormatClipboardItem);
        if (dialogResult is null) return;

        if (!commands.TryCreateCommonGroupFromItems(
                new[] { item },
                dialogResult.GroupTitle,
                dialogResult.ItemTitle,
                dialogResult.BindForegroundProcess,
                sourcePath,
                out var validationError))
        {
            if (!string.IsNullOrWhiteSpace(validationError))
            {
                AppHelper.ShowWarning(validationError);
            }
            return;
        }

        e.Handled = true;
    }

    /// <summary>
    /// Detaches itself, clears all menu state, restores tooltips and raises PointerExited so the
    /// host can hide the panel again.
    /// </summary>
    private void ClipboardItemContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        if (sender is ContextMenu menu) menu.Closed -= ClipboardItemContextMenu_Closed;
        _isContextMenuOpen = false;
        _isContextMenuShown = false;
        _contextMenuItem = null;
        RestoreItemToolTips();
        PointerExited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Handles a right click whose menu never opened. The clear is queued at Background priority so
    /// that, if ContextMenuOpening still runs, it sets _isContextMenuShown first and the clear is
    /// skipped.
    /// </summary>
    private void Window_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isContextMenuOpen || _isContextMenuShown) return;
        Dispatcher.BeginInvoke(
            new Action(ClearUnshownContextMenu),
            System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>
    /// Rechecks both flags because the menu may have opened between queueing and running.
    /// </summary>
    private void ClearUnshownContextMenu()
    {
        if (!_isContextMenuOpen || _isContextMenuShown) return;
        _isContextMenuOpen = false;
        _contextMenuItem = null;
        RestoreItemToolTips();
        PointerExited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Walks the whole visual tree under root recursively, closing any open ToolTip and disabling
    /// each element that has one; the set ignores repeats when the same item is suppressed twice.
    /// </summary>
    private void SuppressItemToolTips(DependencyObject root)
    {
        if (root is FrameworkElement element && element.ToolTip is not null)
        {
            if (ToolTipService.GetIsEnabled(element)) _suppressedToolTipElements.Add(element);
            if (element.ToolTip is ToolTip tooltip) tooltip.IsOpen = false;
            ToolTipService.SetIsEnabled(element, false);
        }

        var childCount = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < childCount; i++)
        {
            SuppressItemToolTips(VisualTreeHelper.GetChild(root, i));
        }
    }

    private void RestoreItemToolTips()
    {
        foreach (var element in _suppressedToolTipElements) ToolTipService.SetIsEnabled(element, true);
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

    /// <summary>
    /// Ignored during a title-bar drag, while capture holds the mouse. A pending menu that never
    /// appeared is cleared instead, and that path raises PointerExited itself.
    /// </summary>
    private void RootGrid_MouseLeave(object sender, MouseEventArgs e)
    {
        if (_isPanelDragging) return;
        if (_isContextMenuOpen && !_isContextMenuShown)
        {
            ClearUnshownContextMenu();
            return;
        }
        PointerExited?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// A drag starts only for a press inside TitleBar that is not on a button, and only if the
    /// cursor position and both window rectangles can be read into the start fields. Dragging is on
    /// only if mouse capture succeeds, and the event is handled only then.
    /// </summary>
    private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var petHandle = new WindowInteropHelper(_petWindow).Handle;
        if (UiHelper.FindOriginalSourceAncestor<ButtonBase>(e, includeSelf: true) is not null ||
            !UiHelper.IsDescendantOf(e.OriginalSource as DependencyObject, TitleBar, true) ||
            !NativeMethods.GetCursorPos(ref _panelDragStartCursor) ||
            !NativeMethods.GetWindowRect(_handle, ref _panelDragStartBounds) ||
            petHandle == IntPtr.Zero ||
            !NativeMethods.GetWindowRect(petHandle, ref _petDragStartBounds))
        {
            return;
        }

        _hasPanelDragMoved = false;
        _isPanelDragging = Mouse.Capture(this, CaptureMode.SubTree);
        if (_isPanelDragging && _petWindow is ClipboardPetWindow petWindow)
        {
            petWindow.BeginExternalDragAnimation(_panelDragStartCursor);
        }
        e.Handled = _isPanelDragging;
    }

    /// <summary>
    /// A button found released without an up event ends the drag. Until the threshold is passed
    /// once, small moves are ignored: deltas (3, −2) do nothing, while (4, 0) raises
    /// PanelDragStarted once and begins moving.
    /// </summary>
    private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (!_isPanelDragging) return;
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            EndPanelDrag();
            return;
        }

        WinPoint cursor = default;
        if (!NativeMethods.GetCursorPos(ref cursor)) return;
        var deltaX = cursor.X - _panelDragStartCursor.X;
        var deltaY = cursor.Y - _panelDragStartCursor.Y;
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
        if (_petWindow is ClipboardPetWindow petWindow)
        {
            petWindow.UpdateExternalDragAnimation(cursor);
        }
        e.Handled = true;
    }

    /// <summary>
    /// Moves the pet by the cursor offset and keeps it on screen. When TryClampToScreen returns
    /// true, the deltas are recomputed from the adjusted pet position so the panel shifts by the
    /// same amount and stays attached: a start left of 10 with delta −30 gives −20, and if the
    /// helper moves it to 0, deltaX becomes −10 for both windows.
    /// </summary>
    private void MovePanelAndPet(int deltaX, int deltaY)
    {
        var petLeft = _petDragStartBounds.Left + deltaX;
        var petTop = _petDragStartBounds.Top + deltaY;
        if (WindowHelper.TryClampToScreen(
                ref petLeft,
                ref petTop,
                _petDragStartBounds.Width,
                _petDragStartBounds.Height))
        {
            deltaX = petLeft - _petDragStartBounds.Left;
            deltaY = petTop - _petDragStartBounds.Top;
        }

        // Unlike Reposition, z-order is left untouched during the drag.
        NativeMethods.SetWindowPos(
            _handle,
            IntPtr.Zero,
            _panelDragStartBounds.Left + deltaX,
            _panelDragStartBounds.Top + deltaY,
            0,
            0,
            SetWindowPosFlags.SWP_NOSIZE |
            SetWindowPosFlags.SWP_NOZORDER |
            SetWindowPosFlags.SWP_NOACTIVATE);

        var petHandle = new WindowInteropHelper(_petWindow).Handle;
        if (petHandle == IntPtr.Zero) return;
        NativeMethods.SetWindowPos(
            petHandle,
            IntPtr.Zero,
            petLeft,
            petTop,
            0,
            0,
            SetWindowPosFlags.SWP_NOSIZE |
            SetWindowPosFlags.SWP_NOZORDER |
            SetWindowPosFlags.SWP_NOACTIVATE);
    }

    private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_isPanelDragging) return;
        EndPanelDrag();
        e.Handled = true;
    }

    /// <summary>
    /// Losing capture by any means also ends the drag.
    /// </summary>
    private void Window_LostMouseCapture(object? sender, MouseEventArgs e)
    {
        EndPanelDrag();
    }

    /// <summary>
    /// The flags are cleared before capture is released, so the LostMouseCapture that the release
    /// triggers re-enters and returns at once. Position is saved, the panel re-docked and
    /// PanelDragCompleted raised only when the threshold was passed and saveState is true.
    /// </summary>
    private void EndPanelDrag(bool saveState = true)
    {
        if (!_isPanelDragging) return;
        var moved = _hasPanelDragMoved;
        _isPanelDragging = false;
        _hasPanelDragMoved = false;
        if (Mouse.Captured == this) Mouse.Capture(null);
        if (_petWindow is ClipboardPetWindow petWindow)
        {
            petWindow.EndExternalDragAnimation();
        }

        if (!moved || !saveState) return;
        if (_petWindow is ClipboardPetWindow externalDragWindow)
        {
            externalDragWindow.EnsureVisibleAndTopmost();
            ClipboardPetWindowStateStore.Save(externalDragWindow);
        }
        Reposition();
        PanelDragCompleted?.Invoke(this, EventArgs.Empty);
    }

    private void PetWindow_BoundsChanged(object? sender, EventArgs e)
    {
        Reposition();
    }

    /// <summary>
    /// Only hides; the panel is not shown again when the pet reappears.
    /// </summary>
    private void PetWindow_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (!_petWindow.IsVisible) HidePanel();
    }

    /// <summary>
    /// Gives the window no-activate and tool-window styles and installs the hook that refuses mouse
    /// activation; _handle set here enables Reposition and title-bar drags.
    /// </summary>
    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        _handle = new WindowInteropHelper(this).Handle;
        WindowHelper.SetNoActivate(_handle, true);
        WindowHelper.SetToolWindow(_handle, true);
        _hwndSource = HwndSource.FromHwnd(_handle);
        _hwndSource?.AddHook(WindowMessageHook);
    }

    /// <summary>
    /// Answers WM_MOUSEACTIVATE with MA_NOACTIVATE and marks it handled; every other message passes
    /// through unhandled.
    /// </summary>
    private IntPtr WindowMessageHook(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (message != WmMouseActivate) return IntPtr.Zero;
        handled = true;
        return new IntPtr(MaNoActivate);
    }

    /// <summary>
    /// Refuses keyboard focus for every element in the panel.
    /// </summary>
    private void Window_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        e.Handled = true;
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        Reposition();
    }

    private void PanelSurface_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Clips the surface to its new size with 7-pixel rounded corners.
        PanelSurface.Clip = new RectangleGeometry(new Rect(e.NewSize), 7, 7);
    }

    /// <summary>
    /// Queued at Loaded priority so Reposition runs after layout has adjusted to the new DPI.
    /// </summary>
    private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
    {
        Dispatcher.BeginInvoke(
            new Action(Reposition),
            System.Windows.Threading.DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Setting _isClosed turns ShowPanel, HidePanel and Reposition into no-ops; any drag ends
    /// without saving pet state, and pet handlers, the hook and tooltips are all undone.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        _isClosed = true;
        EndPanelDrag(saveState: false);
        _petWindow.LocationChanged -= PetWindow_BoundsChanged;
        _petWindow.SizeChanged -= PetWindow_BoundsChanged;
        _petWindow.IsVisibleChanged -= PetWindow_IsVisibleChanged;
        if (_hwndSource is not null)
        {
            _hwndSource.RemoveHook(WindowMessageHook);
            _hwndSource = null;
        }
        RestoreItemToolTips();
    }
}
