/*
 * Wires the window's mouse, keyboard, drag-and-drop and context-menu events to
 * ClipboardWindowViewModel. Layout and collapse go to ClipboardWindowLayoutController, quick show
 * and paste go to ClipboardQuickInteractionController, and per-item menus go to
 * ClipboardItemMenuController. The constructor builds those three around the view model, then
 * subscribes to window and view-model events; OnClosed unwinds the same set. Mutable fields track
 * gestures in flight across handler calls: a left-button item drag, a right-button tear-off that
 * floats an item in a ClipboardItemWindow, a group-button reorder drag, and which overview list
 * currently owns the selection. Closing only hides the window while monitoring runs, unless
 * ForceClose is the caller.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Linq;
using System.Windows.Media;
using System.Windows.Threading;
using HandyControl.Interactivity;
using ICSharpCode.AvalonEdit;
using ValroTra.Clipboard.Services;
using ValroTra.Clipboard.UI;
using ValroTra.Clipboard.ViewModels;
using ValroTra.UI;
using ValroTra.UI.Adorners;
using ValroTra.UI.Input;
using ValroTra.UI.Windows;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;
using TextBox = System.Windows.Controls.TextBox;

namespace ValroTra.Clipboard.Views;

public partial class ClipboardWindow : Window
    {
        /// <summary>
        /// Matched in WindowMessageHook; when the system's move or resize loop ends, the window's
        /// bounds are saved once, instead of only through SizeChanged.
        /// </summary>
        private const int WmExitSizeMove = 0x0232;
        /// <summary>
        /// Private DataObject format used only between group buttons of this window. Its presence
        /// in the drag data is how HandleCommonGroupDrag tells a group reorder apart from dropping
        /// clipboard items onto a group.
        /// </summary>
        private const string CommonGroupDragFormat = "ValroTra.Clipboard.CommonGroup";

        private readonly ClipboardQuickInteractionController _quickInteraction;

        /// <summary>
        /// Used by Window_SourceInitialized only outside quick mode, together with Position, to
        /// place the window when its handle is first created.
        /// </summary>
        public WindowLocation Location { get; set; } = WindowLocation.RightBottom;

        /// <summary>
        /// Seeded from the view model's saved position in AttachWindowEvents and updated by the
        /// layout controller's save callback, which also persists it through the view model.
        /// </summary>
        public string Position { get; set; } = string.Empty;

        internal ClipboardSession Session { get; }

        internal ClipboardWindowViewModel ViewModel { get; }

        /// <summary>
        /// When anything subscribes, a close request from the view model is forwarded here and the
        /// window does not close itself.
        /// </summary>
        internal event EventHandler? ExitRequested;

        /// <summary>
        /// Fractions of the pressed item's size where the right button went down, later handed to
        /// the floating window so it keeps that point under the cursor. These defaults are also
        /// used when the item has zero size; e.g. a press at x=70 on a 200-wide item yields 0.35.
        /// </summary>
        private double _pendingTearOffAnchorX = 0.35;
        private double _pendingTearOffAnchorY = 0.50;

        private readonly ClipboardWindowLayoutController _layout;
        /// <summary>
        /// Set first thing in OnClosed; deferred dispatcher callbacks check it and do nothing after
        /// the window has closed.
        /// </summary>
        private bool _isClosed;
        /// <summary>
        /// True only while ForceClose runs its Close call; OnClosing reads it to skip the
        /// hide-instead-of-close path.
        /// </summary>
        private bool _forceClose;
        /// <summary>
        /// True while a left-button item drag runs its modal DragDrop loop; the mouse-up handler
        /// swallows the release while it is set.
        /// </summary>
        private bool _dragStarted;
        /// <summary>
        /// Press point of a pending item drag, relative to _pendingDragListBox (or to the window
        /// when no list was found), compared against the system drag distance.
        /// </summary>
        private Point _pendingDragStart;
        private Point _pendingTearOffStart;
        private Point _pendingCommonGroupDragStart;
        private ClipboardItem? _pendingDragItem;
        private ClipboardItem? _pendingTearOffItem;
        private ListBox? _pendingDragListBox;
        private ClipboardItemWindow? _tearOffWindow;
        /// <summary>
        /// Set when a plain click lands on an item that is already part of a multi-selection; the
        /// collapse to a single selection waits for mouse-up so a drag started from that press
        /// still carries the whole selection.
        /// </summary>
        private ClipboardItem? _deferredSingleSelectionItem;
        /// <summary>
        /// Item that was right-clicked; decides which items the menu acts on and is cleared when
        /// the menu closes.
        /// </summary>
        private ClipboardItem? _contextMenuItem;
        private readonly ClipboardItemMenuController _itemMenuController;
        private CommonGroup? _pendingCommonGroupDragGroup;
        /// <summary>
        /// UniformGrid created from the overview's ItemsPanelTemplate, captured in its Loaded
        /// handler because template-generated panels cannot be reached by name.
        /// </summary>
        private UniformGrid? _commonOverviewPanel;
        /// <summary>
        /// List box that currently owns the selection while the overview is shown; null means none.
        /// ClipboardListBox itself can be the owner.
        /// </summary>
        private ListBox? _overviewSelectionList;
        private DragAdorner? _dragAdorner;
        private InsertionLineAdorner? _insertionLineAdorner;
        private HwndSource? _windowSource;
        private IInputElement? _focusBeforeContextMenu;
        /// <summary>
        /// Blocks the paste that a plain left click would otherwise trigger on mouse-up; set by
        /// modifier clicks, clicks on buttons inside items, drags and all overview clicks.
        /// </summary>
        private bool _suppressClickPaste;
        /// <summary>
        /// Kept by ContextMenu_Opened and ContextMenu_Closed so that losing activation to an open
        /// menu is not treated as the user leaving the window.
        /// </summary>
        private bool _isContextMenuOpen;
        private bool _isTearOffDragging;
        /// <summary>
        /// Swallows exactly one ContextMenuOpening after a right-button tear-off, because releasing
        /// the right button would otherwise open the item's menu over the new floating window.
        /// </summary>
        private bool _suppressTearOffContextMenu;
        /// <summary>
        /// Re-entrancy guard: while editors are filled from the view model,
        /// EditTextEditor_TextChanged must not write the same text back.
        /// </summary>
        private bool _isSyncingEditEditors;
        /// <summary>
        /// Coalesces many editor property changes into a single queued sync callback.
        /// </summary>
        private bool _editEditorSyncPending;
        /// <summary>
        /// Counter, not a flag, so nested RunWithDeactivateSuppressed calls keep deactivation
        /// ignored until the outermost one returns.
        /// </summary>
        private int _suppressDeactivateActionCount;

        /// <summary>
        /// Must run on the session's dispatcher thread; VerifyAccess throws otherwise.
        /// </summary>
        internal ClipboardWindow(ClipboardSession session)
        {
            Session = session ?? throw new ArgumentNullException(nameof(session));
            session.Dispatcher.VerifyAccess();

            // Kept in a local so the catch block can dispose a view model that was created before
            // a later step failed.
            ClipboardWindowViewModel? viewModel = null;
            try
            {
                // Named elements exist only after InitializeComponent, so the filter hint update
                // must come after it.
                InitializeComponent();
                UpdateSearchFilterFieldHint();
                // ViewModel is assigned before the layout controller is built, because the
                // controller's save callback refers to ViewModel.
                ViewModel = viewModel = new ClipboardWindowViewModel(session);
                DataContext = viewModel;
                // The layout controller receives a visual-state callback, a position-save
                // callback, and a predicate that allows layout work only while both the window and
                // the session are still open.
                _layout = new ClipboardWindowLayoutController(
                    this,
                    ApplyLayoutVisualState,
                    position =>
                    {
                        Position = position;
                        ViewModel.SaveWindowPosition(position);
                    },
                    () => !_isClosed && !Session.IsClosing && !Session.IsClosed);
                // The quick controller gets a narrow view adapter and a delegate for reading the
                // current selection, so pasting always uses the list that owns the selection at
                // the time.
                _quickInteraction = new ClipboardQuickInteractionController(
                    new QuickInteractionView(this),
                    viewModel,
                    GetSelectedClipboardItems);
                // Menu actions run with deactivation ignored, since they may open dialogs; the
                // last argument turns menu actions off while in quick mode.
                _itemMenuController = new ClipboardItemMenuController(
                    this,
                    action => RunWithDeactivateSuppressed(() =>
                    {
                        action();
                        return true;
                    }),
                    () => !_quickInteraction.IsQuickMode);
                // Events are attached last, so no handler can run before all three controllers
                // exist.
                AttachWindowEvents();
            }
            catch
            {
                // Null-conditional calls because the failure may have happened before some of
                // these fields were assigned.
                _quickInteraction?.Dispose();
                _layout?.Dispose();
                _itemMenuController?.Dispose();
                viewModel?.Dispose();
                throw;
            }
        }

        private void AttachWindowEvents()
        {
            // Registered with handledEventsToo set to true so the spinner's Prev and Next commands
            // are seen even after the NumericUpDown has marked them handled.
            MaxItemsEditor.AddHandler(CommandManager.ExecutedEvent, new ExecutedRoutedEventHandler(MaxItemsEditor_Executed), true);
            SourceInitialized += Window_SourceInitialized;
            Loaded += Window_Loaded;
            PreviewKeyDown += Window_PreviewKeyDown;
            PreviewKeyUp += Window_PreviewKeyUp;
            PreviewMouseDown += Window_PreviewMouseDown;
            PreviewMouseLeftButtonUp += Window_PreviewMouseLeftButtonUp;
            PreviewMouseMove += Window_PreviewMouseMove;
            PreviewMouseRightButtonUp += Window_PreviewMouseRightButtonUp;
            LostMouseCapture += Window_LostMouseCapture;
            KeyDown += Window_KeyDown;
            Deactivated += Window_Deactivated;
            PreviewGotKeyboardFocus += Window_PreviewGotKeyboardFocus;
            SearchBox.GotKeyboardFocus += SearchBox_GotKeyboardFocus;
            SizeChanged += Window_SizeChanged;
            IsVisibleChanged += Window_IsVisibleChanged;

            // From the constructor the DataContext is already the new view model, so this block
            // runs then; it subscribes to the view model, restores the saved position and applies
            // the starting panel layout before the first show.
            if (DataContext is ClipboardWindowViewModel vm)
            {
                Position = vm.SavedWindowPosition;
                vm.PropertyChanged += ViewModel_PropertyChanged;
                vm.Editor.PropertyChanged += Editor_PropertyChanged;
                vm.CommonGroups.CollectionChanged += CommonGroups_CollectionChanged;
                vm.CloseRequested += ViewModel_CloseRequested;
                vm.ScrollActiveItemsToTopRequested += ViewModel_ScrollActiveItemsToTopRequested;
                _layout.SetPanelMode(vm.IsManagePanelVisible, vm.IsCommonOverviewVisible);
                SyncEditEditorsFromViewModel(vm);
            }
        }

        /// <summary>
        /// Sets the no-maximize style and top-most order as soon as the handle exists, then repeats
        /// top-most in a deferred callback once loading has settled. Layout initialization is
        /// queued at Background priority so it runs after that callback.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowHelper.SetNoMaximize(new WindowInteropHelper(this).Handle);
            ApplyWin32TopMost();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The window may have closed between scheduling and running this callback.
                if (_isClosed)
                {
                    return;
                }

                ApplyWin32TopMost();
                // In quick mode the window is shown without activation, so only the selection is
                // synced; outside quick mode the history list takes keyboard focus.
                if (_quickInteraction.IsQuickMode)
                {
                    SyncSelectionWithVisibleItems();
                }
                else
                {
                    FocusClipboardList();
                }
            }));
            Dispatcher.BeginInvoke(
                new Action(() => _layout.Initialize()),
                DispatcherPriority.Background);
        }

        /// <summary>
        /// The handle exists from this event on, so placement, the message hook and the Win32
        /// top-most call all happen here. Quick mode restores the position through the layout
        /// controller; otherwise WindowHelper uses Location and Position.
        /// </summary>
        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            if (_quickInteraction.IsQuickMode)
            {
                _layout.RestoreInitialPosition(Position);
            }
            else
            {
                WindowHelper.SetLocation(this, Location, Position);
            }
            _windowSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            _windowSource?.AddHook(WindowMessageHook);
            ApplyWin32TopMost();
        }

        /// <summary>
        /// Loaded can fire while the tab is not shown, so OCR settings are initialized only when
        /// the panel is actually visible. Focus moves to the URL box at Input priority, after the
        /// tab content has been laid out.
        /// </summary>
        private void OcrSettingsPanel_Loaded(object sender, RoutedEventArgs e)
        {
            var panel = sender as FrameworkElement;
            if (panel is null || !panel.IsVisible || DataContext is not ClipboardWindowViewModel viewModel)
            {
                return;
            }

            viewModel.InitializeOcrSettings();
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (OcrApiUrlBox.IsVisible)
                {
                    OcrApiUrlBox.Focus();
                }
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Only the transition to hidden matters: leaving the OCR tab cancels whatever OCR
        /// operation is running.
        /// </summary>
        private void OcrSettingsPanel_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue is not bool visible || visible || DataContext is not ClipboardWindowViewModel viewModel)
            {
                return;
            }

            viewModel.Ocr?.CancelCurrentOperation();
        }

        /// <summary>
        /// PasswordBox.Password is not a dependency property and cannot be bound, so this handler
        /// and OcrApiKeyBox_PasswordChanged copy the key by hand. A missing settings object gives
        /// an empty box, and setting Password here raises PasswordChanged, which writes the same
        /// value back to the new context.
        /// </summary>
        private void OcrApiKeyBox_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is PasswordBox passwordBox)
            {
                passwordBox.Password = (e.NewValue as ClipboardOcrSettingsViewModel)?.ApiKey ?? string.Empty;
            }
        }

        private void OcrApiKeyBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (sender is PasswordBox passwordBox
                && passwordBox.DataContext is ClipboardOcrSettingsViewModel ocrSettings)
            {
                ocrSettings.ApiKey = passwordBox.Password;
            }
        }

        /// <summary>
        /// Both properties read straight through to the session.
        /// </summary>
        internal bool IsMonitoring => Session.IsMonitoring;

        internal bool ClipboardPetEnabled => Session.Settings.ClipboardPetEnabled;

        /// <summary>
        /// Does nothing once the session is closing or closed. Because the max-items binding
        /// updates only when told to, text still being typed in the editor is committed first, then
        /// the normal bounds are saved.
        /// </summary>
        internal void PrepareForSessionClose()
        {
            if (Session.IsClosed || Session.IsClosing)
            {
                return;
            }

            if (MaxItemsEditor.IsKeyboardFocusWithin && Keyboard.FocusedElement is TextBox editor)
            {
                CommitMaxItemsText(editor);
            }
            _layout.SaveNormalBounds();
        }

        /// <summary>
        /// Three steps in order: commit pending edits on the UI thread at Send priority, flush the
        /// session (which may continue off the UI thread because of ConfigureAwait(false)), then
        /// force-close back on the dispatcher. If the flush throws, ForceClose never runs and the
        /// window stays open.
        /// </summary>
        internal async Task CloseAsync(CancellationToken cancellationToken = default)
        {
            await Dispatcher
                .InvokeAsync(() => PrepareForSessionClose(), DispatcherPriority.Send, cancellationToken)
                .Task
                .ConfigureAwait(false);
            await Session.FlushAsync(cancellationToken).ConfigureAwait(false);
            await Dispatcher
                .InvokeAsync(() => ForceClose(), DispatcherPriority.Send, cancellationToken)
                .Task
                .ConfigureAwait(false);
        }

        /// <summary>
        /// The flag makes OnClosing let the close through even while monitoring. It is reset in
        /// finally, so a close that throws or is cancelled does not leave it set.
        /// </summary>
        internal void ForceClose()
        {
            _forceClose = true;
            try
            {
                Close();
            }
            finally
            {
                _forceClose = false;
            }
        }

        internal void ShowNormal(ClipboardStartupView startupView)
        {
            // Captured before leaving the minimized state, so a window restored from minimized is
            // also centered and fitted like a hidden one.
            var wasHidden = !IsVisible || WindowState == WindowState.Minimized;
            // Forces the handle to exist before placement and top-most calls that need it.
            _ = new WindowInteropHelper(this).EnsureHandle();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            PrepareForShow(startupView);
            if (wasHidden)
            {
                WindowHelper.SetLocation(this, WindowLocation.Center);
                _layout.FitNormalBounds();
            }
            if (!IsVisible)
            {
                Show();
            }
            Activate();
        }

        /// <summary>
        /// Leaves quick presentation and quick placement, expands a collapsed window, applies the
        /// requested view and group auto-switch, and closes the manage panel. Focus and
        /// scroll-to-top are deferred until the list has been rebuilt for the new view.
        /// </summary>
        public void PrepareForShow(ClipboardStartupView startupView = ClipboardStartupView.Clipboard)
        {
            _quickInteraction.BeginNormalPresentation();
            _layout.EndQuickPlacement(false);
            _layout.Expand();
            if (DataContext is ClipboardWindowViewModel vm)
            {
                vm.ApplyStartupView(startupView);
                vm.ApplyCommonGroupAutoSwitch();
                vm.IsManagePanelVisible = false;
            }

            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_isClosed)
                {
                    return;
                }
                ApplyWin32TopMost();
                FocusClipboardList();
                if (ClipboardListBox.Items.Count > 0)
                {
                    ClipboardListBox.ScrollIntoView(ClipboardListBox.Items[0]);
                }
            }));
        }

        /// <summary>
        /// Returns the quick controller's result for whether the quick presentation was shown.
        /// </summary>
        public bool ShowQuick(ClipboardStartupView startupView = ClipboardStartupView.Clipboard)
        {
            return _quickInteraction.TryShow(startupView);
        }
        internal void HandleWinVGesture(ClipboardWinVGesture gesture)
        {
            _quickInteraction.HandleWinVGesture(gesture);
        }
        public void ApplyStartupView(ClipboardStartupView startupView)
        {
            if (DataContext is ClipboardWindowViewModel vm)
            {
                vm.ApplyStartupView(startupView);
            }
        }

        /// <summary>
        /// Pending edits and bounds are saved on every close attempt, including ones turned into a
        /// hide. While the view model is monitoring and ForceClose is not running, closing is
        /// cancelled and the window is only hidden.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            PrepareForSessionClose();
            if (!_forceClose && DataContext is ClipboardWindowViewModel vm && vm.IsMonitoring)
            {
                e.Cancel = true;
                Hide();
                return;
            }
            base.OnClosing(e);
        }

        /// <summary>
        /// _isClosed is set first so any queued callbacks give up. A floating tear-off window still
        /// following the cursor is closed, the hook and handlers are detached, and the view model
        /// is disposed last, after its events have been unsubscribed.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            _isClosed = true;
            _quickInteraction.Dispose();
            _layout.Dispose();
            _itemMenuController.Dispose();
            FinishTearOff(true);
            SourceInitialized -= Window_SourceInitialized;
            Loaded -= Window_Loaded;
            Deactivated -= Window_Deactivated;
            PreviewMouseMove -= Window_PreviewMouseMove;
            PreviewMouseDown -= Window_PreviewMouseDown;
            PreviewMouseLeftButtonUp -= Window_PreviewMouseLeftButtonUp;
            PreviewMouseRightButtonUp -= Window_PreviewMouseRightButtonUp;
            LostMouseCapture -= Window_LostMouseCapture;
            _windowSource?.RemoveHook(WindowMessageHook);
            _windowSource = null;
            SizeChanged -= Window_SizeChanged;
            IsVisibleChanged -= Window_IsVisibleChanged;
            SearchBox.GotKeyboardFocus -= SearchBox_GotKeyboardFocus;
            if (DataContext is ClipboardWindowViewModel viewModel)
            {
                viewModel.PropertyChanged -= ViewModel_PropertyChanged;
                viewModel.Editor.PropertyChanged -= Editor_PropertyChanged;
                viewModel.CommonGroups.CollectionChanged -= CommonGroups_CollectionChanged;
                viewModel.CloseRequested -= ViewModel_CloseRequested;
                viewModel.ScrollActiveItemsToTopRequested -= ViewModel_ScrollActiveItemsToTopRequested;
            }
            (DataContext as IDisposable)?.Dispose();
            base.OnClosed(e);
        }

        /// <summary>
        /// Never sets handled and always returns zero, so every message continues to normal
        /// processing. The save is queued at Background priority so WPF has updated the window's
        /// position and size before they are read.
        /// </summary>
        private IntPtr WindowMessageHook(
            IntPtr hwnd,
            int message,
            IntPtr wParam,
            IntPtr lParam,
            ref bool handled)
        {
            if (message == WmExitSizeMove)
            {
                Dispatcher.BeginInvoke(
                    new Action(_layout.SaveNormalBounds),
                    DispatcherPriority.Background);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// async void because it is an event handler. Any failure other than out-of-memory is
        /// caught so it cannot crash the dispatcher; a warning is shown and the window stays open
        /// with its data.
        /// </summary>
        private async void ViewModel_CloseRequested()
        {
            if (ExitRequested is not null)
            {
                ExitRequested(this, EventArgs.Empty);
                return;
            }
            try
            {
                await CloseAsync();
            }
            catch (Exception exception) when (exception is not OutOfMemoryException)
            {
                AppHelper.ShowWarning("保存剪贴板失败，窗口已保留：" + exception.Message);
            }
        }

        /// <summary>
        /// Queued at Loaded priority so the list has regenerated its items for the new contents
        /// before scrolling.
        /// </summary>
        private void ViewModel_ScrollActiveItemsToTopRequested()
        {
            Dispatcher.BeginInvoke(
                new Action(ScrollClipboardListToTop),
                DispatcherPriority.Loaded);
        }

        private void CommonOverviewHost_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateCommonOverviewWidth();
        }

        private void CommonGroups_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            UpdateCommonOverviewWidth();
        }

        private void CommonOverviewItemsControl_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateCommonOverviewWidth();
        }

        private void CommonOverviewPanel_Loaded(object sender, RoutedEventArgs e)
        {
            // Keeps a reference to the panel so UpdateCommonOverviewWidth can set its column
            // count.
            _commonOverviewPanel = (UniformGrid)sender;
            UpdateCommonOverviewWidth();
        }

        private void CommonOverviewHost_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Vertical scrolling alone leaves the viewport width unchanged and needs no relayout;
            // a scrollbar appearing or disappearing changes it.
            if (Math.Abs(e.ViewportWidthChange) > double.Epsilon)
            {
                UpdateCommonOverviewWidth();
            }
        }

        /// <summary>
        /// Fits the overview to its visible width so the grid wraps instead of scrolling sideways.
        /// ViewportWidth leaves out a vertical scrollbar; before measuring it can be NaN, infinite
        /// or zero, so ActualWidth is used instead. Example: a viewport of 300 with the 4-unit
        /// margins on each side gives a width of 292, from which the column count is computed.
        /// </summary>
        private void UpdateCommonOverviewWidth()
        {
            var innerMargin = CommonOverviewItemsControl.Margin;
            var viewportWidth = CommonOverviewHost.ViewportWidth;
            if (double.IsNaN(viewportWidth) || double.IsInfinity(viewportWidth) || viewportWidth <= 0)
            {
                viewportWidth = CommonOverviewHost.ActualWidth;
            }
            var width = Math.Max(
                0,
                viewportWidth - innerMargin.Left - innerMargin.Right);
            CommonOverviewItemsControl.Width = width;
            if (_commonOverviewPanel != null)
            {
                // The view model's group count is preferred; the items control's count is used
                // only when no view model is attached.
                int groupCount = DataContext is ClipboardWindowViewModel vm
                    ? vm.CommonGroups.Count
                    : CommonOverviewItemsControl.Items.Count;
                _commonOverviewPanel.Columns = ClipboardWindowLayoutController
                    .CalculateOverviewColumns(width, groupCount);
            }
        }

        /// <summary>
        /// No-op until a handle exists; applied at Win32 level in addition to the XAML Topmost
        /// setting.
        /// </summary>
        private void ApplyWin32TopMost()
        {
            var hwnd = new WindowInteropHelper(this).Handle;
            if (hwnd != IntPtr.Zero)
            {
                WindowHelper.SetTopMost(hwnd, true);
            }
        }

        /// <summary>
        /// Every size change, including the collapse and expand done by the layout controller,
        /// saves bounds through it.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            _layout.SaveNormalBounds();
        }

        /// <summary>
        /// The quick controller is told about every visibility change. On hide, quick placement
        /// ends, bounds are saved and an expanded overview is closed. On show, bounds are refitted
        /// and the edit editors catch up, since syncing was skipped while hidden.
        /// </summary>
        private void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            _quickInteraction.OnVisibilityChanged((bool)e.NewValue);
            if (e.NewValue is bool isVisible && !isVisible)
            {
                _layout.EndQuickPlacement(false);
                _layout.SaveNormalBounds();
                if (DataContext is ClipboardWindowViewModel vm && vm.IsCommonOverviewExpanded)
                {
                    vm.IsCommonOverviewExpanded = false;
                }
                return;
            }

            if (DataContext is ClipboardWindowViewModel visibleViewModel)
            {
                _layout.FitNormalBounds();
                ScheduleEditEditorSync(visibleViewModel);
            }
        }

        /// <summary>
        /// The predicate is passed rather than a value so the controller reads it when it needs it.
        /// It is true while a context menu is open or a dialog runs under
        /// RunWithDeactivateSuppressed, so losing activation to those is ignored.
        /// </summary>
        private void Window_Deactivated(object? sender, EventArgs e)
        {
            _quickInteraction.OnDeactivated(() =>
                _isContextMenuOpen || _suppressDeactivateActionCount > 0);
        }

        private void ViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(ClipboardWindowViewModel.IsManagePanelVisible)
                && sender is ClipboardWindowViewModel vm)
            {
                _layout.SetPanelMode(vm.IsManagePanelVisible, vm.IsCommonOverviewVisible);
                if (!vm.IsManagePanelVisible && !_quickInteraction.IsQuickMode)
                {
                    FocusClipboardList();
                }
            }
            else if (e.PropertyName == nameof(ClipboardWindowViewModel.ActiveItemCount))
            {
                // Queued at Loaded priority so the list has its new items. Quick mode only
                // scrolls; the overview refocuses only when focus sits in the owning list and that
                // list lost its selection; the normal list reconciles its selection with what is
                // still visible.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (_quickInteraction.IsQuickMode)
                    {
                        ScrollSelectedItemIntoView();
                    }
                    else if (ViewModel.IsCommonOverviewVisible)
                    {
                        if (!SearchBox.IsKeyboardFocusWithin
                            && _overviewSelectionList is { } overviewList
                            && overviewList.IsKeyboardFocusWithin
                            && overviewList.SelectedItem == null)
                        {
                            FocusCommonOverview();
                        }
                    }
                    else
                    {
                        SyncSelectionWithVisibleItems();
                    }
                }), DispatcherPriority.Loaded);
            }
            else if (e.PropertyName == nameof(ClipboardWindowViewModel.IsCommonOverviewVisible)
                     && sender is ClipboardWindowViewModel overviewViewModel)
            {
                _layout.SetPanelMode(overviewViewModel.IsManagePanelVisible, overviewViewModel.IsCommonOverviewVisible);
                UpdateCommonOverviewWidth();
                // While the overview is shown, vm.SelectedItem is set from whichever list owns the
                // selection. A two-way binding would push group items into the history list, so it
                // is removed.
                if (overviewViewModel.IsCommonOverviewVisible)
                {
                    BindingOperations.ClearBinding(ClipboardListBox, Selector.SelectedItemProperty);
                }
                else
                {
                    // On leaving the overview, a group list's selection is cleared, but the
                    // history list's is kept because it is still shown. The binding is then
                    // restored if it is missing.
                    var overviewList = _overviewSelectionList;
                    _overviewSelectionList = null;
                    if (!ReferenceEquals(overviewList, ClipboardListBox))
                    {
                        overviewList?.UnselectAll();
                    }
                    if (!BindingOperations.IsDataBound(ClipboardListBox, Selector.SelectedItemProperty))
                    {
                        ClipboardListBox.SetBinding(Selector.SelectedItemProperty, new Binding(nameof(ClipboardWindowViewModel.SelectedItem))
                        {
                            Mode = BindingMode.TwoWay
                        });
                    }
                }
            }
            else if (e.PropertyName == nameof(ClipboardWindowViewModel.CommonGroups))
            {
                UpdateCommonOverviewWidth();
            }
            else if (sender is ClipboardWindowViewModel viewModel
                     && (e.PropertyName == nameof(ClipboardWindowViewModel.IsEditPanelVisible)
                         || e.PropertyName == nameof(ClipboardWindowViewModel.HasSelectedItem)))
            {
                ScheduleEditEditorSync(viewModel);
            }
        }

        /// <summary>
        /// An empty or null property name means all properties changed, so it also triggers a sync.
        /// </summary>
        private void Editor_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            if (DataContext is ClipboardWindowViewModel viewModel
                && (string.IsNullOrEmpty(e.PropertyName)
                    || e.PropertyName is nameof(ClipboardItemEditSession.Text)
                        or nameof(ClipboardItemEditSession.HtmlText)
                        or nameof(ClipboardItemEditSession.CustomPayloadJson)
                        or nameof(ClipboardItemEditSession.IsTextContentModeText)
                        or nameof(ClipboardItemEditSession.IsTextContentModeHtml)
                        or nameof(ClipboardItemEditSession.IsCustomContentModeJson)))
            {
                ScheduleEditEditorSync(viewModel);
            }
        }

        /// <summary>
        /// Skipped while hidden or with the edit panel closed; showing the window or opening the
        /// panel schedules it again. The pending flag is cleared at the start of the callback, so a
        /// change made during the sync queues a new one.
        /// </summary>
        private void ScheduleEditEditorSync(ClipboardWindowViewModel vm)
        {
            if (!IsVisible || !vm.IsEditPanelVisible || _editEditorSyncPending)
            {
                return;
            }
            _editEditorSyncPending = true;
            Dispatcher.BeginInvoke(
                new Action(() =>
                {
                    _editEditorSyncPending = false;
                    if (DataContext is ClipboardWindowViewModel current)
                    {
                        SyncEditEditorsFromViewModel(current);
                    }
                }),
                DispatcherPriority.DataBind);
        }

        /// <summary>
        /// The guard flag stops EditTextEditor_TextChanged from writing the loaded text back into
        /// the edit session.
        /// </summary>
        private void SyncEditEditorsFromViewModel(ClipboardWindowViewModel vm)
        {
            if (!IsVisible || !vm.IsEditPanelVisible)
            {
                return;
            }

            _isSyncingEditEditors = true;
            try
            {
                SyncActiveEditDocument(
                    vm.Editor,
                    vm.IsEditPanelVisible,
                    EditTextEditor,
                    EditHtmlTextEditor,
                    EditCustomPayloadJsonEditor);
            }
            finally
            {
                _isSyncingEditEditors = false;
            }
        }

        /// <summary>
        /// Fills only one editor, in this order: HTML when in HTML mode, else plain text for text
        /// items, else JSON for custom items in JSON mode. The other editors keep whatever text
        /// they last had, and nothing happens while the panel is hidden.
        /// </summary>
        internal static void SyncActiveEditDocument(
            ClipboardItemEditSession editor,
            bool isPanelVisible,
            TextEditor textEditor,
            TextEditor htmlEditor,
            TextEditor jsonEditor)
        {
            if (!isPanelVisible)
            {
                return;
            }

            if (editor.IsTextContentModeHtml)
            {
                SetEditorText(htmlEditor, editor.HtmlText);
            }
            else if (editor.IsTextItem)
            {
                SetEditorText(textEditor, editor.Text);
            }
            else if (editor.IsCustomItem && editor.IsCustomContentModeJson)
            {
                SetEditorText(jsonEditor, editor.CustomPayloadJson);
            }
        }

        /// <summary>
        /// Null is treated as empty. The assignment is skipped when the text is already identical,
        /// so an unchanged value neither replaces the document nor raises TextChanged.
        /// </summary>
        private static void SetEditorText(TextEditor editor, string? text)
        {
            text ??= string.Empty;
            if (!string.Equals(editor.Text, text, StringComparison.Ordinal))
            {
                editor.Text = text;
            }
        }

        /// <summary>
        /// User typing goes into the edit session. Its change notice schedules a sync back, which
        /// finds identical text and does nothing, so the two never loop.
        /// </summary>
        private void EditTextEditor_TextChanged(object? sender, EventArgs e)
        {
            if (_isSyncingEditEditors)
            {
                return;
            }

            if (DataContext is ClipboardWindowViewModel vm)
            {
                vm.Editor.Text = EditTextEditor.Text ?? string.Empty;
            }
        }
        /// <summary>
        /// The HTML and JSON editors write back the same way as the text editor.
        /// </summary>
        private void EditHtmlTextEditor_TextChanged(object? sender, EventArgs e)
        {
            if (!_isSyncingEditEditors && DataContext is ClipboardWindowViewModel vm)
            {
                vm.Editor.HtmlText = EditHtmlTextEditor.Text ?? string.Empty;
            }
        }

        private void EditCustomPayloadJsonEditor_TextChanged(object? sender, EventArgs e)
        {
            if (!_isSyncingEditEditors && DataContext is ClipboardWindowViewModel vm)
            {
                vm.Editor.CustomPayloadJson = EditCustomPayloadJsonEditor.Text ?? string.Empty;
            }
        }
        internal void ToggleQuickWindowByWinV()
        {
            _quickInteraction.ToggleQuick();
        }
        /// <summary>
        /// Called when the quick controller synchronizes selection. An item that is null or not in
        /// the current filtered list clears both the list and the view model; otherwise the list is
        /// cleared first so leftover extended selection is dropped before the single item is set.
        /// </summary>
        private void ApplyQuickSingleSelection(ClipboardItem? selectedItem)
        {
            if (selectedItem == null || !ClipboardListBox.Items.Contains(selectedItem))
            {
                ClipboardListBox.SelectedItems.Clear();
                if (DataContext is ClipboardWindowViewModel emptySelectionVm)
                {
                    emptySelectionVm.SelectedItem = null;
                }
                return;
            }

            ClipboardListBox.SelectedItems.Clear();
            ClipboardListBox.SelectedItem = selectedItem;
            if (DataContext is ClipboardWindowViewModel vm)
            {
                vm.SelectedItem = selectedItem;
            }
        }

        private void ScrollSelectedItemIntoView()
        {
            if (DataContext is ClipboardWindowViewModel vm && vm.SelectedItem is { } selected)
            {
                ClipboardListBox.ScrollIntoView(selected);
            }
        }

        /// <summary>
        /// This window-level preview handler runs before the group button's own handler, so a left
        /// press anywhere drops a pending group drag and a press on a group button re-arms it. In
        /// quick mode any press switches to normal mode, except a plain left press on a list item,
        /// so clicking an item to paste keeps the quick presentation.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                _pendingCommonGroupDragGroup = null;
            }

            if (!_quickInteraction.IsQuickMode)
            {
                return;
            }

            if (e.ChangedButton == MouseButton.Left
                && UiHelper.FindOriginalSourceAncestor<ListBoxItem>(e) is not null
                && UiHelper.FindOriginalSourceAncestor<ButtonBase>(e) is null)
            {
                return;
            }

            _quickInteraction.PromoteToNormal();
        }

        private void Window_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Releasing the left button always ends a pending group drag.
            _pendingCommonGroupDragGroup = null;
        }

        /// <summary>
        /// Re-posts itself to the UI thread when called from another thread. Visible and not
        /// minimized: a collapsed window expands, a window set to collapse on deactivate collapses,
        /// otherwise bounds are saved and it hides. Hidden or minimized: shown normally.
        /// </summary>
        internal void ToggleWindowVisibilityByHotkey()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(ToggleWindowVisibilityByHotkey));
                return;
            }

            if (IsVisible && WindowState != WindowState.Minimized)
            {
                if (_layout.IsCollapsed)
                {
                    PrepareForShow(GetCurrentStartupView());
                    Activate();
                }
                else if (DataContext is ClipboardWindowViewModel vm && vm.CollapseOnDeactivate)
                {
                    CollapseWindow();
                }
                else
                {
                    _layout.SaveNormalBounds();
                    Hide();
                }
                return;
            }

            ShowNormal(GetCurrentStartupView());
        }

        /// <summary>
        /// Preserves the current view across hide and show, so a hotkey toggle reopens in the same
        /// view.
        /// </summary>
        private ClipboardStartupView GetCurrentStartupView()
        {
            return DataContext is ClipboardWindowViewModel vm && vm.IsCommonView
                ? ClipboardStartupView.Common
                : ClipboardStartupView.Clipboard;
        }

        private void ToggleCollapsed()
        {
            if (_layout.IsCollapsed)
            {
                ExpandWindowAndFocusClipboardList();
            }
            else
            {
                CollapseWindow();
            }
        }

        /// <summary>
        /// Focus is moved at Input priority only when the window was actually collapsed, after the
        /// content row has become visible again.
        /// </summary>
        private void ExpandWindowAndFocusClipboardList()
        {
            var wasCollapsed = _layout.IsCollapsed;
            _layout.Expand();
            if (wasCollapsed)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (!_isClosed)
                    {
                        FocusClipboardList();
                    }
                }, DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Manage panel and overview expansion are closed before collapsing, so the window reopens
        /// in the plain list layout.
        /// </summary>
        private void CollapseWindow()
        {
            if (_layout.IsCollapsed)
            {
                return;
            }
            ViewModel.IsManagePanelVisible = false;
            ViewModel.IsCommonOverviewExpanded = false;
            _layout.Collapse();
        }

        /// <summary>
        /// Callback from the layout controller. Manage mode shows a 6-unit splitter and sizes the
        /// panel to content; collapsed mode hides the content and gives its row no height, leaving
        /// only the title bar, which then takes fully rounded corners. The button tooltip and
        /// chevron reflect the state.
        /// </summary>
        private void ApplyLayoutVisualState(ClipboardWindowLayoutMode mode)
        {
            var isManageMode = mode == ClipboardWindowLayoutMode.Manage;
            var isCollapsed = mode == ClipboardWindowLayoutMode.Collapsed;
            ManageSplitterColumn.Width = new GridLength(isManageMode ? 6 : 0);
            ManagePanelColumn.Width = isManageMode ? GridLength.Auto : new GridLength(0);
            ContentHost.Visibility = isCollapsed ? Visibility.Collapsed : Visibility.Visible;
            ContentRow.Height = isCollapsed
                ? new GridLength(0)
                : new GridLength(1, GridUnitType.Star);
            TitleBar.CornerRadius = isCollapsed
                ? new CornerRadius(5)
                : new CornerRadius(5, 5, 0, 0);
            CollapseButton.ToolTip = isCollapsed ? "展开" : "折叠";
            CollapseIcon.Icon = isCollapsed ? "fa:Solid_ChevronDown" : "fa:Solid_ChevronUp";
        }

        /// <summary>
        /// Enter in the spinner's inner text box commits the typed value at once; the key is marked
        /// handled so it goes no further.
        /// </summary>
        private void MaxItemsEditor_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter || e.OriginalSource is not TextBox input)
            {
                return;
            }

            CommitMaxItemsText(input);
            e.Handled = true;
        }

        /// <summary>
        /// Leaving the inner text box commits as well, so typed text is not left uncommitted.
        /// </summary>
        private void MaxItemsEditor_PreviewLostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (e.OldFocus is TextBox input)
            {
                CommitMaxItemsText(input);
            }
        }

        /// <summary>
        /// Text that does not parse or is outside the spinner's range falls back to the current
        /// setting. With Minimum 1, typing 0 reverts to the old value, while typing 50 commits 50.
        /// </summary>
        private void CommitMaxItemsText(TextBox input)
        {
            var hasValidValue = int.TryParse(input.Text, out var limit)
                && limit >= MaxItemsEditor.Minimum
                && limit <= MaxItemsEditor.Maximum;

            CommitMaxItems(hasValidValue ? limit : ViewModel.MaxItems, input);
        }

        /// <summary>
        /// Spinner arrow commands have already changed Value, so that value is committed. The
        /// template's PART_TextBox is looked up so its text can be refreshed; it is null if the
        /// template has no such part.
        /// </summary>
        private void MaxItemsEditor_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            if (e.Command != ControlCommands.Prev && e.Command != ControlCommands.Next)
            {
                return;
            }

            var input = MaxItemsEditor.Template?.FindName("PART_TextBox", MaxItemsEditor) as TextBox;
            CommitMaxItems((int)MaxItemsEditor.Value, input);
        }

        /// <summary>
        /// Ignored once the window or session is closing. SetCurrentValue keeps the binding in
        /// place. The explicit source update runs only when the value differs, and the text box is
        /// then rewritten from whatever the view model holds afterwards.
        /// </summary>
        private void CommitMaxItems(int limit, TextBox? input)
        {
            if (_isClosed || Session.IsClosed || Session.IsClosing)
            {
                return;
            }

            MaxItemsEditor.SetCurrentValue(HandyControl.Controls.NumericUpDown.ValueProperty, (double)limit);
            if (limit != ViewModel.MaxItems)
            {
                MaxItemsEditor.GetBindingExpression(HandyControl.Controls.NumericUpDown.ValueProperty)?.UpdateSource();
            }
            if (input != null)
            {
                input.Text = ViewModel.MaxItems.ToString();
            }
        }

        /// <summary>
        /// Rules are checked in order and the first match handles the key. Escape during a tear-off
        /// cancels it; this check comes before the view-model check so it always works. async void
        /// because paste awaits; ConfigureAwait(true) keeps the rest on the UI thread.
        /// </summary>
        private async void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_isTearOffDragging && KeyboardHelper.GetRealKey(e) == Key.Escape)
            {
                e.Handled = true;
                FinishTearOff(cancel: true);
                return;
            }

            if (DataContext is not ClipboardWindowViewModel vm)
            {
                return;
            }

            var key = KeyboardHelper.GetRealKey(e);
            var modifiers = Keyboard.Modifiers;

            // Ctrl+Tab swaps between history and the common view, then refocuses the list.
            if (modifiers == ModifierKeys.Control && key == Key.Tab)
            {
                e.Handled = true;
                vm.MainViewMode = vm.IsCommonView ? "Clipboard" : "Common";
                FocusClipboardList();
                return;
            }

            // With the manage panel closed, Tab only toggles between search box and list; ordinary
            // Tab navigation works only in the manage panel.
            if (!vm.IsManagePanelVisible && modifiers == ModifierKeys.None && key == Key.Tab)
            {
                e.Handled = true;
                ToggleSearchListFocus();
                return;
            }

            var isSearchFocused = SearchBox.IsKeyboardFocusWithin;

            if (isSearchFocused && modifiers == ModifierKeys.None && key == Key.Down)
            {
                e.Handled = true;
                FocusFirstListItem();
                return;
            }

            // Up on the first item goes back to the search box and resets the shift-range anchor,
            // so a later Shift+click does not extend from a stale item.
            if (!isSearchFocused && ClipboardListBox.IsKeyboardFocusWithin && modifiers == ModifierKeys.None && key == Key.Up && IsFirstListItemSelected())
            {
                e.Handled = true;
                ListBoxSelectionHelper.ResetShiftRange(ClipboardListBox);
                FocusSearchBox();
                return;
            }

            if (!isSearchFocused && ClipboardListBox.IsKeyboardFocusWithin && modifiers == ModifierKeys.None && KeyboardHelper.IsListNavigationKey(key))
            {
                e.Handled = true;
                MoveListSelection(key);
                return;
            }

            // Left and Right switch to the adjacent group and scroll to its top. In the overview
            // they are left unhandled so the list box handles them itself.
            if (!isSearchFocused && ClipboardListBox.IsKeyboardFocusWithin && modifiers == ModifierKeys.None && (key == Key.Left || key == Key.Right))
            {
                if (vm.IsCommonOverviewVisible)
                {
                    return;
                }
                e.Handled = true;
                vm.SelectAdjacentGroup(key == Key.Right ? 1 : -1);
                FocusClipboardList();
                if (ClipboardListBox.Items.Count > 0)
                {
                    ClipboardListBox.ScrollIntoView(ClipboardListBox.Items[0]);
                }
                return;
            }

            // A digit shortcut pastes the item at the index returned by KeyboardHelper. With Alt
            // it works from anywhere, including the search box; without modifiers only while the
            // list has focus. Both are off while the manage panel is open.
            var itemIndex = KeyboardHelper.GetNumberShortcutIndex(key);
            if (itemIndex >= 0
                && !vm.IsManagePanelVisible
                && (modifiers == ModifierKeys.Alt
                    || (!isSearchFocused && ClipboardListBox.IsKeyboardFocusWithin && modifiers == ModifierKeys.None)))
            {
                e.Handled = true;
                await PasteItemAtIndexAsync(itemIndex).ConfigureAwait(true);
                return;
            }

            if (!vm.IsManagePanelVisible && ClipboardListBox.IsKeyboardFocusWithin && key == Key.Enter)
            {
                if (modifiers == ModifierKeys.None)
                {
                    e.Handled = true;
                    await PasteSelectionAsync().ConfigureAwait(true);
                    return;
                }

                // Shift+Enter pastes as plain text only for exactly one selected text item,
                // outside quick mode, in history or overview. Repeats from a held key are marked
                // handled but ignored, so holding the keys pastes once.
                if (modifiers == ModifierKeys.Shift
                    && (vm.IsClipboardView || vm.IsCommonOverviewVisible)
                    && !_quickInteraction.IsQuickMode
                    && e.OriginalSource is ListBox or ListBoxItem
                    && GetSelectedClipboardItems() is { Count: 1 } selectedClipboardItems
                    && selectedClipboardItems[0] is TextClipboardItem singleTextItem)
                {
                    e.Handled = true;
                    if (!e.IsRepeat)
                    {
                        await _quickInteraction.PasteAsPlainTextAsync(singleTextItem).ConfigureAwait(true);
                    }
                }
            }
        }

        /// <summary>
        /// The shift-range anchor resets when Shift itself is released or is no longer held at all.
        /// </summary>
        private void Window_PreviewKeyUp(object sender, KeyEventArgs e)
        {
            if (KeyboardHelper.IsShiftKey(e) || !KeyboardHelper.IsShiftDown())
            {
                ListBoxSelectionHelper.ResetShiftRange(ClipboardListBox);
            }
        }

        /// <summary>
        /// Runs on the list before the item's own preview handler. A press on a button inside an
        /// item template runs the button's command here and is marked handled, so the item handlers
        /// skip it and the item is neither selected, dragged nor pasted. Marking it handled also
        /// means the button itself never gets the press, which is why the command is invoked here.
        /// </summary>
        private void ClipboardListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled || e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            var button = UiHelper.FindOriginalSourceAncestor<ButtonBase>(e);
            if (button is null)
            {
                return;
            }

            _pendingDragItem = null;
            _pendingDragListBox = null;
            _deferredSingleSelectionItem = null;
            _suppressClickPaste = true;
            var command = button.Command;
            var parameter = button.CommandParameter;
            if (command?.CanExecute(parameter) == true)
            {
                command.Execute(parameter);
            }
            e.Handled = true;
        }

        /// <summary>
        /// Completes the click-to-paste gesture. Releases over an inner control only reset state;
        /// releases that ended a drag are swallowed. A deferred single selection is applied now.
        /// Paste happens only when the press did not suppress it and neither the manage panel nor
        /// the overview is showing.
        /// </summary>
        private async void ListBoxItem_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled || e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            if (IsMouseFromInteractiveChild(e))
            {
                _pendingDragItem = null;
                _pendingDragListBox = null;
                _deferredSingleSelectionItem = null;
                _suppressClickPaste = false;
                return;
            }

            if (_dragStarted)
            {
                e.Handled = true;
                return;
            }

            // Read before the flag is reset below, since the reset prepares for the next press.
            var pasteAfterClick = !_suppressClickPaste;
            if (_deferredSingleSelectionItem is not null)
            {
                SelectSingleItem(_deferredSingleSelectionItem);
                _deferredSingleSelectionItem = null;
                e.Handled = true;
            }

            _pendingDragItem = null;
            _pendingDragListBox = null;
            _suppressClickPaste = false;
            if (pasteAfterClick
                && DataContext is ClipboardWindowViewModel vm
                && !vm.IsManagePanelVisible
                && !vm.IsCommonOverviewVisible)
            {
                await PasteSelectionAsync().ConfigureAwait(true);
            }
        }

        /// <summary>
        /// Records a possible drag, with its start relative to the history list, and applies
        /// selection. Ctrl or Shift clicks only change selection and never paste. The event is
        /// handled so the list's built-in selection does not run on top. With the manage panel
        /// open, the click also opens the item in the editor.
        /// </summary>
        private void ListBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled || e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            if (IsMouseFromInteractiveChild(e))
            {
                _pendingDragItem = null;
                _pendingDragListBox = null;
                _deferredSingleSelectionItem = null;
                _suppressClickPaste = true;
                return;
            }

            if (sender is not ListBoxItem listBoxItem
                || listBoxItem.DataContext is not ClipboardItem item)
            {
                return;
            }

            _pendingDragItem = item;
            _pendingDragListBox = ClipboardListBox;
            _pendingDragStart = e.GetPosition(ClipboardListBox);
            _dragStarted = false;
            _deferredSingleSelectionItem = null;
            _suppressClickPaste = (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0;
            ApplyMouseSelection(listBoxItem, item);
            if (ViewModel.IsCommonOverviewVisible)
            {
                UpdateOverviewSelection(ClipboardListBox);
            }
            e.Handled = true;
            if (DataContext is ClipboardWindowViewModel vm && vm.IsManagePanelVisible)
            {
                vm.EditSelected();
            }
        }

        /// <summary>
        /// Starts a drag once the pointer has moved at least the system drag distance on either
        /// axis from the press; smaller moves are still treated as a click.
        /// </summary>
        private void ListBoxItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_pendingDragItem is null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var position = e.GetPosition(ClipboardListBox);
            if (!_dragStarted
                && Math.Abs(position.X - _pendingDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _pendingDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            if (sender is not ListBoxItem listBoxItem)
            {
                return;
            }

            BeginDrag(listBoxItem, e);
        }

        /// <summary>
        /// Arms a right-button tear-off: the start point is in window coordinates, and the anchor
        /// is the fraction of the item where it was pressed, falling back to 0.35 and 0.50 when the
        /// item has no size. No floating window exists until the pointer actually moves far enough.
        /// </summary>
        private void PrepareTearOff(
            ClipboardItem item,
            Point startPosition,
            Point sourcePosition,
            Size sourceSize)
        {
            _pendingTearOffItem = item;
            _pendingTearOffStart = startPosition;
            _pendingTearOffAnchorX = sourceSize.Width > 0
                ? sourcePosition.X / sourceSize.Width
                : 0.35;
            _pendingTearOffAnchorY = sourceSize.Height > 0
                ? sourcePosition.Y / sourceSize.Height
                : 0.50;
            _isTearOffDragging = false;
            _tearOffWindow = null;
        }

        /// <summary>
        /// The window's preview move drives tear-off. If the right button is no longer down, an
        /// active tear-off ends with the window left in place and an armed one is dropped. Past the
        /// drag distance the floating window is created, then follows the cursor on every move.
        /// </summary>
        private void Window_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_pendingTearOffItem is null)
            {
                return;
            }

            if (e.RightButton != MouseButtonState.Pressed)
            {
                if (_isTearOffDragging)
                {
                    FinishTearOff(cancel: false);
                }
                else
                {
                    _pendingTearOffItem = null;
                }
                return;
            }

            if (!_isTearOffDragging)
            {
                var position = e.GetPosition(this);
                if (Math.Abs(position.X - _pendingTearOffStart.X) < SystemParameters.MinimumHorizontalDragDistance
                    && Math.Abs(position.Y - _pendingTearOffStart.Y) < SystemParameters.MinimumVerticalDragDistance)
                {
                    return;
                }

                BeginTearOff();
            }

            _tearOffWindow?.MoveToCursor();
        }

        /// <summary>
        /// Creates the floating item window and attaches to it a reference lease taken from the
        /// view model for the item. Mouse capture on this window's subtree keeps move events coming
        /// even outside it; if capture fails, the new window is closed without being shown. Showing
        /// is wrapped so the activation change is not treated as leaving the window, and any
        /// failure cancels the tear-off and shows a warning.
        /// </summary>
        private void BeginTearOff()
        {
            if (_pendingTearOffItem is null || _isTearOffDragging)
            {
                return;
            }

            var window = new ClipboardItemWindow(
                _pendingTearOffItem,
                0);
            if (DataContext is ClipboardWindowViewModel viewModel)
            {
                window.AttachResourceLease(
                    viewModel.AcquireImageReference(_pendingTearOffItem));
            }
            window.BeginFollowCursor(_pendingTearOffAnchorX, _pendingTearOffAnchorY);
            if (!Mouse.Capture(this, CaptureMode.SubTree))
            {
                window.Close();
                _pendingTearOffItem = null;
                return;
            }

            _tearOffWindow = window;
            _isTearOffDragging = true;
            _suppressTearOffContextMenu = true;
            try
            {
                RunWithDeactivateSuppressed(() =>
                {
                    window.Show();
                    return true;
                });
                window.MoveToCursor();
            }
            catch (Exception exception)
            {
                FinishTearOff(cancel: true);
                AppHelper.ShowWarning("创建剪贴项窗口失败：" + Environment.NewLine + exception.Message);
            }
        }

        /// <summary>
        /// Without an active tear-off, the armed item is dropped and the release passes on so the
        /// context menu can open. With one, the release ends it, leaving the window where it is,
        /// and is handled.
        /// </summary>
        private void Window_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isTearOffDragging)
            {
                _pendingTearOffItem = null;
                return;
            }

            e.Handled = true;
            FinishTearOff(cancel: false);
        }

        /// <summary>
        /// Capture taken away by something else also ends the tear-off, keeping the window where it
        /// is.
        /// </summary>
        private void Window_LostMouseCapture(object sender, MouseEventArgs e)
        {
            if (_isTearOffDragging && !IsMouseCaptured)
            {
                FinishTearOff(cancel: false);
            }
        }

        /// <summary>
        /// Fields are reset before releasing capture, because ReleaseMouseCapture raises
        /// LostMouseCapture and Window_LostMouseCapture must then see no active tear-off.
        /// Cancelling closes the window and, if a drag had started, swallows the upcoming context
        /// menu; otherwise the window stops following the cursor and stays open.
        /// </summary>
        private void FinishTearOff(bool cancel)
        {
            var window = _tearOffWindow;
            var wasDragging = _isTearOffDragging;
            _tearOffWindow = null;
            _pendingTearOffItem = null;
            _isTearOffDragging = false;

            if (IsMouseCaptured)
            {
                ReleaseMouseCapture();
            }

            if (window is null)
            {
                return;
            }

            if (cancel)
            {
                window.Close();
                if (wasDragging)
                {
                    _suppressTearOffContextMenu = true;
                }
                return;
            }

            window.EndFollowCursor();
        }

        /// <summary>
        /// Remembers focus for after the menu, arms a possible tear-off and records the menu's
        /// item. An unselected item becomes the single selection; right-clicking inside a
        /// multi-selection keeps it. Handled so the list's default right-click selection does not
        /// change it.
        /// </summary>
        private void ListBoxItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _focusBeforeContextMenu = Keyboard.FocusedElement;
            _suppressTearOffContextMenu = false;
            if (sender is ListBoxItem listBoxItem
                && listBoxItem.DataContext is ClipboardItem item)
            {
                PrepareTearOff(
                    item,
                    e.GetPosition(this),
                    e.GetPosition(listBoxItem),
                    listBoxItem.RenderSize);
                _contextMenuItem = item;
                if (!listBoxItem.IsSelected)
                {
                    SelectSingleItem(item);
                    if (DataContext is ClipboardWindowViewModel vm)
                    {
                        vm.SelectedItem = item;
                    }
                }
                if (ViewModel.IsCommonOverviewVisible)
                {
                    UpdateOverviewSelection(ClipboardListBox);
                }
                e.Handled = true;
            }
        }

        /// <summary>
        /// After a tear-off the suppression flag eats exactly this one opening. Otherwise the item
        /// joins the selection if needed, the menu is configured with the items it will act on, and
        /// its scope is Common only in the common view without the overview. Handlers are removed
        /// before being added so repeated openings keep one subscription each.
        /// </summary>
        private void ListBoxItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (_suppressTearOffContextMenu)
            {
                _suppressTearOffContextMenu = false;
                e.Handled = true;
                return;
            }

            _focusBeforeContextMenu = Keyboard.FocusedElement;
            var viewModel = DataContext as ClipboardWindowViewModel;
            var item = (sender as ListBoxItem)?.DataContext as ClipboardItem;
            if (item != null)
            {
                _contextMenuItem = item;
                if (viewModel != null && !ClipboardListBox.SelectedItems.Contains(item))
                {
                    viewModel.SelectedItem = item;
                }
            }

            if (sender is ListBoxItem listBoxItem
                && listBoxItem.ContextMenu is { } menu)
            {
                menu.Opened -= ContextMenu_Opened;
                menu.Opened += ContextMenu_Opened;
                menu.Closed -= ContextMenu_Closed;
                menu.Closed += ContextMenu_Closed;
                menu.Focusable = false;
                _itemMenuController.Configure(
                    menu,
                    new ClipboardItemMenuContext(
                        viewModel,
                        item,
                        GetContextMenuItems(),
                        viewModel is { IsCommonView: true, IsCommonOverviewVisible: false }
                            ? ClipboardItemMenuScope.Common
                            : ClipboardItemMenuScope.History));
                menu.Closed -= ClipboardItemContextMenu_Closed;
                menu.Closed += ClipboardItemContextMenu_Closed;
            }
        }

        /// <summary>
        /// Right-clicking inside the selection acts on the whole selection in list order;
        /// right-clicking outside it acts on that item alone; with no recorded item the selection
        /// is used. E.g. with items 2 and 5 selected, right-clicking 5 gives [2, 5], right-clicking
        /// 7 gives [7].
        /// </summary>
        private IReadOnlyList<ClipboardItem> GetContextMenuItems()
        {
            var selectedItems = GetOrderedSelection(ClipboardListBox);
            return _contextMenuItem is not null && selectedItems.Contains(_contextMenuItem)
                ? selectedItems
                : _contextMenuItem is not null
                    ? [_contextMenuItem]
                    : selectedItems;
        }

        /// <summary>
        /// The menu's DataContext was set to the group when it opened, so each menu item sees the
        /// group as its own DataContext. A null dialog result means the user cancelled.
        /// </summary>
        private void RenameCommonGroupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm
                || sender is not MenuItem { DataContext: CommonGroup group })
            {
                return;
            }

            var title = RunWithDeactivateSuppressed(() => TextInputDialog.ShowSingleLine(this, "重命名分组", "分组名称", group.Title));
            if (title == null)
            {
                return;
            }

            vm.RenameCommonGroup(group, title);
        }

        /// <summary>
        /// Moves the group one position earlier; MoveCommonGroupDownMenuItem_Click passes +1
        /// instead.
        /// </summary>
        private void MoveCommonGroupUpMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm
                || sender is not MenuItem { DataContext: CommonGroup group })
            {
                return;
            }

            vm.MoveCommonGroup(group, -1);
        }

        private void MoveCommonGroupDownMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm
                || sender is not MenuItem { DataContext: CommonGroup group })
            {
                return;
            }

            vm.MoveCommonGroup(group, 1);
        }

        private void DeleteCommonGroupMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm
                || sender is not MenuItem { DataContext: CommonGroup group })
            {
                return;
            }

            // Confirmation is asked only when the group has items; an empty group is deleted at
            // once. The dialog runs with deactivation ignored.
            if (group.Items.Count > 0 && RunWithDeactivateSuppressed(() => MessageBox.Show(
                this,
                $"确定删除常用分组 \"{group.Title}\"？" + Environment.NewLine + "组内常用项会从常用中移除，不影响剪贴板历史。",
                "删除分组",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning)) != MessageBoxResult.Yes)
            {
                return;
            }

            vm.DeleteCommonGroup(group);
        }

        private void AddTextToCommonButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm)
            {
                return;
            }

            var text = RunWithDeactivateSuppressed(() => TextInputDialog.ShowMultiLine(this, "添加文本", "文本"));
            // Empty or whitespace-only text is ignored.
            if (string.IsNullOrWhiteSpace(text))
            {
                return;
            }

            vm.AddTextToCommon(text);
        }

        /// <summary>
        /// Points the menu at the clicked group and wires its four items, found by their Tag
        /// values, to the group handlers. The same open and close handlers as item menus keep
        /// deactivation ignored and restore focus afterwards.
        /// </summary>
        private void CommonGroupButton_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            _focusBeforeContextMenu = Keyboard.FocusedElement;
            if (sender is not Button { ContextMenu: { } menu, DataContext: CommonGroup group })
            {
                return;
            }

            menu.DataContext = group;
            menu.Focusable = false;
            menu.Opened -= ContextMenu_Opened;
            menu.Opened += ContextMenu_Opened;
            menu.Closed -= ContextMenu_Closed;
            menu.Closed += ContextMenu_Closed;
            menu.Closed -= ClipboardItemContextMenu_Closed;
            menu.Closed += ClipboardItemContextMenu_Closed;
            ClipboardItemContextMenu.ConfigureClick(menu, "Rename", RenameCommonGroupMenuItem_Click);
            ClipboardItemContextMenu.ConfigureClick(menu, "MoveUp", MoveCommonGroupUpMenuItem_Click);
            ClipboardItemContextMenu.ConfigureClick(menu, "MoveDown", MoveCommonGroupDownMenuItem_Click);
            ClipboardItemContextMenu.ConfigureClick(menu, "Delete", DeleteCommonGroupMenuItem_Click);
        }

        private void CommonGroupButton_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is not Button { DataContext: CommonGroup group })
            {
                return;
            }

            // Start point in window coordinates; the window-level left press and release handlers
            // clear this again.
            _pendingCommonGroupDragGroup = group;
            _pendingCommonGroupDragStart = e.GetPosition(this);
        }

        /// <summary>
        /// A group drag starts only after the pointer leaves the drag distance while still over the
        /// button that was pressed. DragDrop.DoDragDrop blocks until the drop ends, after which the
        /// insertion line and pending state are cleared even if it throws.
        /// </summary>
        private void CommonGroupButton_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton != MouseButtonState.Pressed)
            {
                _pendingCommonGroupDragGroup = null;
                return;
            }

            if (_pendingCommonGroupDragGroup is null
                || sender is not Button { DataContext: CommonGroup group }
                || !ReferenceEquals(_pendingCommonGroupDragGroup, group))
            {
                return;
            }

            var position = e.GetPosition(this);
            if (Math.Abs(position.X - _pendingCommonGroupDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _pendingCommonGroupDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            var data = new DataObject();
            data.SetData(CommonGroupDragFormat, _pendingCommonGroupDragGroup);
            try
            {
                DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
            }
            finally
            {
                HideInsertionLine();
                _pendingCommonGroupDragGroup = null;
            }
        }

        private void CommonGroupButton_DragOver(object sender, DragEventArgs e)
        {
            HandleCommonGroupDrag(sender as Button, e, drop: false);
        }

        private void CommonGroupButton_Drop(object sender, DragEventArgs e)
        {
            HandleCommonGroupDrag(sender as Button, e, drop: true);
        }

        /// <summary>
        /// Both groups must still belong to the view model. GetData may throw for foreign drag
        /// data; that is treated as not a group drag. A group drag with Move allowed reorders; any
        /// other data is offered as items dropped into the target group without an anchor. The
        /// event is always handled, and the insertion line shows on the button's left edge only
        /// while a valid drag hovers.
        /// </summary>
        private void HandleCommonGroupDrag(Button? button, DragEventArgs e, bool drop)
        {
            e.Effects = DragDropEffects.None;
            if (button?.DataContext is CommonGroup targetGroup
                && DataContext is ClipboardWindowViewModel vm
                && vm.CommonGroups.Contains(targetGroup))
            {
                CommonGroup? sourceGroup = null;
                try
                {
                    sourceGroup = e.Data.GetData(CommonGroupDragFormat, false) as CommonGroup;
                }
                catch (Exception exception) when (exception is not OutOfMemoryException)
                {
                }

                if (sourceGroup != null
                    && vm.CommonGroups.Contains(sourceGroup)
                    && (e.AllowedEffects & DragDropEffects.Move) != 0)
                {
                    e.Effects = DragDropEffects.Move;
                    if (drop)
                    {
                        // When the source sits before the target, the index is reduced by one.
                        // E.g. dragging A at 0 onto C at 2 in [A, B, C, D] passes 1, which is C's
                        // index once A is taken out. Dropping a group on itself leaves both
                        // indices equal.
                        var targetIndex = vm.CommonGroups.IndexOf(targetGroup);
                        var sourceIndex = vm.CommonGroups.IndexOf(sourceGroup);
                        if (sourceIndex < targetIndex)
                        {
                            targetIndex--;
                        }
                        vm.MoveCommonGroupToIndex(sourceGroup, targetIndex);
                    }
                }
                else if (sourceGroup is null)
                {
                    var plan = GetItemDropPlan(e, targetGroup, null);
                    if (plan != null)
                    {
                        e.Effects = plan.Effect;
                        if (drop)
                        {
                            ApplyItemDrop(plan);
                        }
                    }
                }
            }

            if (!drop && e.Effects != DragDropEffects.None && button != null)
            {
                ShowInsertionLine(button, InsertionEdge.Left);
            }
            else
            {
                HideInsertionLine();
            }
            e.Handled = true;
        }

        /// <summary>
        /// Detaches itself so it runs once per opening, clears the menu's item and restores earlier
        /// focus at Input priority, after the menu has finished closing.
        /// </summary>
        private void ClipboardItemContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu menu)
            {
                menu.Closed -= ClipboardItemContextMenu_Closed;
            }
            _contextMenuItem = null;
            Dispatcher.BeginInvoke(
                new Action(RestoreFocusBeforeContextMenu),
                DispatcherPriority.Input);
        }

        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            _isContextMenuOpen = true;
        }

        private void ContextMenu_Closed(object sender, RoutedEventArgs e)
        {
            _isContextMenuOpen = false;
        }

        /// <summary>
        /// Focus goes back to the element focused before the menu if it is still a visible,
        /// focusable UI element or any content element; otherwise to the list.
        /// </summary>
        private void RestoreFocusBeforeContextMenu()
        {
            var focusBeforeContextMenu = _focusBeforeContextMenu;
            _focusBeforeContextMenu = null;
            if (focusBeforeContextMenu is UIElement { IsVisible: true, Focusable: true } visualElement)
            {
                visualElement.Focus();
                Keyboard.Focus(visualElement);
            }
            else if (focusBeforeContextMenu is ContentElement contentElement)
            {
                contentElement.Focus();
                Keyboard.Focus(contentElement);
            }
            else
            {
                FocusClipboardList();
            }
        }

        /// <summary>
        /// Goes through OnClosing, so while monitoring this only hides the window.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ManagePanelButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsManagePanelVisible = !ViewModel.IsManagePanelVisible;
        }

        private void OverviewToggleButton_Click(object sender, RoutedEventArgs e)
        {
            ViewModel.IsCommonOverviewExpanded = !ViewModel.IsCommonOverviewExpanded;
        }

        /// <summary>
        /// A click on a group button shows that group in the common view.
        /// </summary>
        private void CommonGroupButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not Button { DataContext: CommonGroup group })
            {
                return;
            }

            ViewModel.SelectedCommonGroup = group;
            ViewModel.MainViewMode = ClipboardWindowViewModel.CommonViewMode;
            FocusClipboardList();
        }

        /// <summary>
        /// The options button opens its menu below itself and is unchecked again when it closes.
        /// </summary>
        private void GroupOptionsButton_Click(object sender, RoutedEventArgs e)
        {
            if (GroupOptionsButton.ContextMenu is not { } menu)
            {
                return;
            }

            menu.DataContext = DataContext;
            menu.PlacementTarget = GroupOptionsButton;
            menu.Placement = PlacementMode.Bottom;
            menu.Opened -= ContextMenu_Opened;
            menu.Opened += ContextMenu_Opened;
            menu.Closed -= ContextMenu_Closed;
            menu.Closed += ContextMenu_Closed;
            menu.Closed -= GroupOptionsMenu_Closed;
            menu.Closed += GroupOptionsMenu_Closed;
            menu.IsOpen = GroupOptionsButton.IsChecked == true;
        }

        private void GroupOptionsMenu_Closed(object sender, RoutedEventArgs e)
        {
            GroupOptionsButton.IsChecked = false;
        }

        private void CollapseButton_Click(object sender, RoutedEventArgs e)
        {
            ToggleCollapsed();
            e.Handled = true;
        }

        /// <summary>
        /// Presses on title-bar buttons are ignored so they still click. DragMove blocks until
        /// release and throws InvalidOperationException if the left button is not down. When
        /// collapsed, a press that moved the window less than the system drag distance counts as a
        /// click and expands the window.
        /// </summary>
        private void TitleArea_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState != MouseButtonState.Pressed)
            {
                return;
            }

            if (e.OriginalSource is DependencyObject source
                && UiHelper.FindAncestor<ButtonBase>(source) != null)
            {
                return;
            }

            var startLeft = Left;
            var startTop = Top;
            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
                return;
            }
            if (!_layout.IsCollapsed)
            {
                return;
            }

            var moveX = Math.Abs(Left - startLeft);
            var moveY = Math.Abs(Top - startTop);
            if (moveX < SystemParameters.MinimumHorizontalDragDistance
                && moveY < SystemParameters.MinimumVerticalDragDistance)
            {
                ExpandWindowAndFocusClipboardList();
            }
        }

        /// <summary>
        /// Bubbling handler for keys that no preview handler took. Escape first clears a non-empty
        /// search while the search box has focus; otherwise it closes, which hides while
        /// monitoring. Delete, F2, Ctrl+Z, Ctrl+C and Ctrl+A act only while the list has focus and
        /// the manage panel is closed; Ctrl+F and Ctrl+comma work anywhere.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm)
            {
                return;
            }

            if (e.Key == Key.Escape)
            {
                if (SearchBox.IsKeyboardFocusWithin && !string.IsNullOrEmpty(vm.SearchText))
                {
                    vm.SearchText = string.Empty;
                    e.Handled = true;
                    return;
                }

                Close();
                e.Handled = true;
                return;
            }

            var isListFocused = ClipboardListBox.IsKeyboardFocusWithin && !vm.IsManagePanelVisible;
            if (isListFocused && Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.Z)
            {
                if (vm.RestoreClearedItemsCommand.CanExecute(null))
                {
                    vm.RestoreClearedItemsCommand.Execute(null);
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.Delete)
            {
                if (isListFocused)
                {
                    vm.DeleteItems(GetSelectedClipboardItems());
                    e.Handled = true;
                }
                return;
            }

            if (e.Key == Key.F2)
            {
                if (isListFocused)
                {
                    vm.EditSelected();
                    e.Handled = true;
                }
                return;
            }

            if (isListFocused && Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.C)
            {
                vm.CopyItems(GetSelectedClipboardItems());
                e.Handled = true;
                return;
            }

            if (isListFocused && Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.A)
            {
                SelectAllVisibleItems();
                e.Handled = true;
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.F)
            {
                FocusSearchBox();
                e.Handled = true;
                return;
            }

            if (Keyboard.Modifiers == ModifierKeys.Control && e.Key == Key.OemComma)
            {
                vm.IsManagePanelVisible = !vm.IsManagePanelVisible;
                e.Handled = true;
                return;
            }
        }

        /// <summary>
        /// The quick controller was given GetSelectedClipboardItems, so it pastes whatever the
        /// owning list has selected.
        /// </summary>
        private Task PasteSelectionAsync()
        {
            return _quickInteraction.PasteAsync();
        }

        /// <summary>
        /// Uses the overview's owning list when the overview shows and that list is visible,
        /// otherwise the history list. When the selection helper returns no item for the index,
        /// nothing is focused or pasted.
        /// </summary>
        private async Task PasteItemAtIndexAsync(int itemIndex)
        {
            var itemsList = DataContext is ClipboardWindowViewModel { IsCommonOverviewVisible: true }
                && _overviewSelectionList is { IsVisible: true } overviewList
                    ? overviewList
                    : ClipboardListBox;
            if (ListBoxSelectionHelper.SelectItemAtIndex(itemsList, itemIndex) is not ClipboardItem target)
            {
                return;
            }

            FocusClipboardList();
            await PasteSelectionAsync().ConfigureAwait(true);
        }

        private void ToggleSearchListFocus()
        {
            if (SearchBox.IsKeyboardFocusWithin)
            {
                ListBoxSelectionHelper.ResetShiftRange(ClipboardListBox);
                FocusClipboardList();
                return;
            }

            ListBoxSelectionHelper.ResetShiftRange(ClipboardListBox);
            FocusSearchBox();
        }

        /// <summary>
        /// Selecting all the text makes typing replace the query.
        /// </summary>
        private void FocusSearchBox()
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        }

        /// <summary>
        /// Quick mode keeps focus where it is and only syncs and scrolls the selection; the
        /// overview delegates to FocusCommonOverview. Otherwise the list gets focus and the first
        /// item is selected if none is. Focusing the item container waits for Input priority,
        /// because ScrollIntoView may not have created that container yet.
        /// </summary>
        private void FocusClipboardList()
        {
            if (_quickInteraction.IsQuickMode)
            {
                SyncSelectionWithVisibleItems();
                ScrollSelectedItemIntoView();
                return;
            }
            if (DataContext is ClipboardWindowViewModel { IsCommonOverviewVisible: true })
            {
                FocusCommonOverview();
                return;
            }
            ClipboardListBox.Focus();
            if (ClipboardListBox.SelectedItem == null && ClipboardListBox.Items.Count > 0)
            {
                ClipboardListBox.SelectedIndex = 0;
            }

            if (ClipboardListBox.SelectedItem != null)
            {
                ClipboardListBox.ScrollIntoView(ClipboardListBox.SelectedItem);
                _ = Dispatcher.BeginInvoke(
                    new Action(
                        () =>
                            ListBoxSelectionHelper.FocusSelectedItem(ClipboardListBox)),
                    DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Picks the list holding the view model's selected item, else the first non-empty list,
        /// else the first list. History comes first in that order, so it wins ties. With no list at
        /// all, the selection count goes to zero and the search box takes focus. The deferred
        /// container focus checks that the list still has focus.
        /// </summary>
        private void FocusCommonOverview()
        {
            if (_quickInteraction.IsQuickMode)
            {
                return;
            }
            var preferredItem = (DataContext as ClipboardWindowViewModel)?.SelectedItem;
            var listBoxes = GetCommonOverviewListBoxes().ToArray();
            var list = listBoxes.FirstOrDefault(x =>
                           preferredItem is not null && x.Items.Contains(preferredItem))
                       ?? listBoxes.FirstOrDefault(x => x.Items.Count > 0)
                       ?? listBoxes.FirstOrDefault();
            if (list is null)
            {
                if (DataContext is ClipboardWindowViewModel vm)
                {
                    vm.ActiveSelectionCount = 0;
                }
                SearchBox.Focus();
                return;
            }

            list.Focus();
            if (preferredItem is not null && list.Items.Contains(preferredItem) && !list.SelectedItems.Contains(preferredItem))
            {
                list.SelectedItem = preferredItem;
            }
            else if (list.SelectedItem == null && list.Items.Count > 0)
            {
                list.SelectedIndex = 0;
            }

            if (list.Items.Count == 0
                && DataContext is ClipboardWindowViewModel viewModel)
            {
                viewModel.ActiveSelectionCount = 0;
            }
            if (list.SelectedItem != null)
            {
                var selectedItem = list.SelectedItem;
                list.ScrollIntoView(selectedItem);
                _ = Dispatcher.BeginInvoke(
                    new Action(() =>
                    {
                        if (list.IsKeyboardFocusWithin
                            && list.ItemContainerGenerator.ContainerFromItem(selectedItem) is ListBoxItem container)
                        {
                            container.Focus();
                        }
                    }),
                    DispatcherPriority.Input);
            }
        }

        private IEnumerable<ListBox> GetCommonOverviewListBoxes()
        {
            // The group list boxes are found inside the overview host; the history list is put in
            // front of them.
            return UiHelper.FindAllChildren<ListBox>(CommonOverviewHost).Prepend(ClipboardListBox);
        }

        private void ScrollClipboardListToTop()
        {
            if (ClipboardListBox.Items.Count > 0)
            {
                ClipboardListBox.ScrollIntoView(ClipboardListBox.Items[0]);
            }
        }

        /// <summary>
        /// In the overview, focus goes to the overview lists. An empty history list falls through
        /// to the normal focus path; otherwise the first item becomes the single selection first.
        /// </summary>
        private void FocusFirstListItem()
        {
            if (DataContext is ClipboardWindowViewModel vm && vm.IsCommonOverviewVisible)
            {
                FocusCommonOverview();
                return;
            }
            if (ClipboardListBox.Items.Count == 0)
            {
                FocusClipboardList();
                return;
            }

            if (ClipboardListBox.Items[0] is ClipboardItem firstItem)
            {
                SelectSingleItem(firstItem);
                ClipboardListBox.ScrollIntoView(firstItem);
            }
            FocusClipboardList();
        }

        private void MoveListSelection(Key key)
        {
            // Focus on the new item's container is deferred to Input priority so the moved
            // selection has a realized container to focus.
            if (ListBoxSelectionHelper.MoveSingleSelection(ClipboardListBox, key, 10) is ClipboardItem)
            {
                _ = Dispatcher.BeginInvoke(
                    new Action(
                        () =>
                            ListBoxSelectionHelper.FocusSelectedItem(ClipboardListBox)),
                    DispatcherPriority.Input);
            }
        }

        /// <summary>
        /// Compares against the first item of the current filtered view; an empty list or no
        /// selection counts as not first.
        /// </summary>
        private bool IsFirstListItemSelected()
        {
            if (ClipboardListBox.Items.Count == 0 || ClipboardListBox.SelectedItem == null)
            {
                return false;
            }

            return ReferenceEquals(ClipboardListBox.SelectedItem, ClipboardListBox.Items[0]);
        }

        /// <summary>
        /// Outside the manage panel, keyboard focus is kept within the search box, the lists, the
        /// overview and the filter panel; menus are allowed too. Marking the event handled refuses
        /// any other target, such as a title-bar button, and focus returns to the list after the
        /// current input finishes.
        /// </summary>
        private void Window_PreviewGotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            if (DataContext is ClipboardWindowViewModel vm && vm.IsManagePanelVisible)
            {
                return;
            }

            if (e.NewFocus is not DependencyObject focusTarget)
            {
                return;
            }

            if (UiHelper.IsDescendantOf(focusTarget, SearchBox)
                || UiHelper.IsDescendantOf(focusTarget, ClipboardListBox)
                || UiHelper.IsDescendantOf(focusTarget, CommonOverviewHost)
                || UiHelper.IsDescendantOf(focusTarget, SearchFilterPanel))
            {
                return;
            }

            if (focusTarget is MenuItem || UiHelper.FindAncestor<ContextMenu>(focusTarget) != null)
            {
                return;
            }

            e.Handled = true;
            Dispatcher.BeginInvoke(new Action(FocusClipboardList));
        }

        /// <summary>
        /// Focusing search abandons any half-finished mouse gesture on the list.
        /// </summary>
        private void SearchBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ListBoxSelectionHelper.ResetShiftRange(ClipboardListBox);
            _deferredSingleSelectionItem = null;
            _pendingDragItem = null;
            _pendingDragListBox = null;
        }

        /// <summary>
        /// Builds space-separated query terms and appends them to the search text. E.g. type text,
        /// field length, operator gt and value 512 give "type:text length:&gt;512". A group field
        /// works only in common views, and an empty value stops with a warning. Afterwards value,
        /// field and operator reset; the type choice stays.
        /// </summary>
        private void AddSearchFilterButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm)
            {
                return;
            }

            var terms = new List<string>();
            if (SearchFilterTypeComboBox.SelectedItem is ComboBoxItem typeItem
                && typeItem.Tag is string typeTag
                && !string.IsNullOrWhiteSpace(typeTag)
                && !string.Equals(typeTag, "*", StringComparison.Ordinal))
            {
                terms.Add("type:" + typeTag);
            }

            var field = GetComboBoxTag(SearchFilterFieldComboBox);
            if (field.Length > 0)
            {
                if (field == "group" && !vm.IsCommonView && !vm.IsCommonOverviewVisible)
                {
                    AppHelper.ShowWarning("分组筛选只适用于常用视图。");
                    return;
                }

                var value = SearchFilterValueTextBox.Text.Trim();
                if (value.Length == 0)
                {
                    AppHelper.ShowWarning("请输入筛选值。");
                    SearchFilterValueTextBox.Focus();
                    return;
                }

                var operation = GetComboBoxTag(SearchFilterOperatorComboBox);
                if (!ClipboardSearchTerms.TryBuildSearchFieldTerm(field, operation, value, out var fieldTerm, out var validationError))
                {
                    AppHelper.ShowWarning(validationError ?? "筛选条件无效。");
                    return;
                }
                terms.Add(fieldTerm);
            }

            if (terms.Count > 0)
            {
                AppendSearchQuery(vm, string.Join(" ", terms));
            }

            SearchFilterValueTextBox.Clear();
            SearchFilterFieldComboBox.SelectedIndex = 0;
            SearchFilterOperatorComboBox.SelectedIndex = 0;
        }

        private void SearchFilterFieldComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateSearchFilterFieldHint();
        }

        /// <summary>
        /// SelectionChanged can fire while XAML is still loading, when the combo's initial
        /// selection is set before later named elements exist, so missing elements make this
        /// return. Shows a hint and tooltip for the chosen field; an empty hint hides the hint
        /// text.
        /// </summary>
        private void UpdateSearchFilterFieldHint()
        {
            if (SearchFilterFieldComboBox == null
                || SearchFilterValueHint == null
                || SearchFilterValueTextBox == null)
            {
                return;
            }

            var field = GetComboBoxTag(SearchFilterFieldComboBox);
            UpdateSearchFilterOperatorLabels(field);
            var hint = field switch
            {
                "length" => "输入 UTF-16 字符数，例如 512；仅适用于文本项目。",
                "capturedAtUtc" or "captured" => "使用 UTC ISO 8601，例如 2026-10-01T00:00:00Z；不要填写秒/毫秒时间戳。也可使用 now-3d、now-24h。",
                "group" => "常用视图中的分组标题或分组 Id。",
                "sourceProcessPath" => "填写进程完整路径；也可以使用 process 字段填写进程名。",
                _ => string.Empty
            };

            SearchFilterValueHint.Text = hint;
            SearchFilterValueHint.Visibility = hint.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            SearchFilterValueTextBox.ToolTip = hint.Length == 0 ? "输入字段值或正则表达式" : hint;
        }

        /// <summary>
        /// Only the visible labels change; the Tag values stay, so the terms built from them mean
        /// the same thing. For length and captured time the contains entry takes the same label as
        /// equals, and captured time gives the comparison entries time wording. Unknown tags keep
        /// their content.
        /// </summary>
        private void UpdateSearchFilterOperatorLabels(string field)
        {
            if (SearchFilterOperatorComboBox == null)
            {
                return;
            }

            var containsMeansEquals = field is "length" or "captured" or "capturedAtUtc";
            foreach (var item in SearchFilterOperatorComboBox.Items)
            {
                if (item is not ComboBoxItem comboItem
                    || comboItem.Tag is not string tag)
                {
                    continue;
                }

                comboItem.Content = tag switch
                {
                    "contains" when containsMeansEquals => "等于",
                    "lt" when field is "captured" or "capturedAtUtc" => "早于",
                    "lte" when field is "captured" or "capturedAtUtc" => "不晚于",
                    "gt" when field is "captured" or "capturedAtUtc" => "晚于",
                    "gte" when field is "captured" or "capturedAtUtc" => "不早于",
                    "contains" => "包含",
                    "equals" => "等于",
                    "notEquals" => "不等于",
                    "regex" => "正则",
                    "lt" => "小于",
                    "lte" => "小于等于",
                    "gt" => "大于",
                    "gte" => "大于等于",
                    _ => comboItem.Content
                };
            }
        }

        /// <summary>
        /// The built-in query is looked up by the button's Tag; an unknown key does nothing. The
        /// query is appended to the current search and the filter panel closes.
        /// </summary>
        private void ApplySearchPresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm
                || sender is not Button { Tag: string key })
            {
                return;
            }

            var query = ClipboardSearchPresets.GetBuiltInQuery(key);
            if (query == null)
            {
                return;
            }

            AppendSearchQuery(vm, query);
            SearchFilterButton.IsChecked = false;
        }

        /// <summary>
        /// Unlike built-in presets, a saved preset replaces the whole search text.
        /// </summary>
        private void ApplySavedSearchPresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm
                || sender is not Button { DataContext: ClipboardSearchPreset preset })
            {
                return;
            }

            vm.SearchText = preset.Query;
            SearchFilterButton.IsChecked = false;
        }

        /// <summary>
        /// Saves only a non-empty query without a parse error reported by the view model. A
        /// cancelled name dialog returns null and nothing is saved; the view model can still refuse
        /// the preset and give an error to show.
        /// </summary>
        private void SaveSearchPresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm)
            {
                return;
            }

            var query = vm.SearchText.Trim();
            if (query.Length == 0)
            {
                AppHelper.ShowWarning("请先在搜索框中组合好筛选条件。");
                SearchBox.Focus();
                return;
            }

            if (!string.IsNullOrWhiteSpace(vm.SearchErrorText))
            {
                AppHelper.ShowWarning("当前查询有错误，修正后再保存。" + Environment.NewLine + vm.SearchErrorText);
                SearchBox.Focus();
                return;
            }

            var title = RunWithDeactivateSuppressed(() => TextInputDialog.ShowSingleLine(
                this,
                "保存常用筛选",
                "名称",
                null,
                true,
                ClipboardSearchPreset.MaximumTitleLength));
            if (title == null)
            {
                return;
            }

            if (!vm.TryAddSearchPreset(title, query, out var error))
            {
                AppHelper.ShowWarning(error ?? "无法保存常用筛选。");
                return;
            }

            SearchFilterButton.IsChecked = false;
        }

        private void DeleteSearchPresetButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm
                || sender is not Button { DataContext: ClipboardSearchPreset preset })
            {
                return;
            }

            vm.RemoveSearchPreset(preset);
        }

        /// <summary>
        /// Empty string when nothing is selected or the Tag is not a string, which stands for no
        /// field.
        /// </summary>
        private static string GetComboBoxTag(ComboBox comboBox)
        {
            return comboBox.SelectedItem is ComboBoxItem item
                ? item.Tag as string ?? string.Empty
                : string.Empty;
        }

        /// <summary>
        /// Appends with one space after trimming the existing text; an empty search takes the query
        /// as it is.
        /// </summary>
        private static void AppendSearchQuery(ClipboardWindowViewModel vm, string query)
        {
            var existing = vm.SearchText.Trim();
            vm.SearchText = existing.Length == 0
                ? query
                : existing + " " + query;
        }

        /// <summary>
        /// In the overview the history list takes part in selection ownership; otherwise its
        /// selected count goes straight to the view model.
        /// </summary>
        private void ClipboardListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (DataContext is ClipboardWindowViewModel vm)
            {
                if (vm.IsCommonOverviewVisible)
                {
                    UpdateOverviewSelection(ClipboardListBox);
                    return;
                }
                vm.ActiveSelectionCount = ClipboardListBox.SelectedItems.Count;
            }
        }

        /// <summary>
        /// Shift extends a range and Ctrl toggles one item, both keeping the anchor logic in the
        /// helper. A plain press on an item inside a multi-selection waits for mouse-up, so
        /// dragging the group stays possible; any other plain press selects just that item.
        /// </summary>
        private void ApplyMouseSelection(ListBoxItem container, ClipboardItem item)
        {
            var modifiers = Keyboard.Modifiers;
            if ((modifiers & ModifierKeys.Shift) == ModifierKeys.Shift)
            {
                ListBoxSelectionHelper.SelectShiftRange(ClipboardListBox, item);
                container.Focus();
                return;
            }

            ListBoxSelectionHelper.ResetShiftRange(ClipboardListBox);
            if ((modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                ListBoxSelectionHelper.ToggleItemSelection(ClipboardListBox, item);
                container.Focus();
                return;
            }

            if (container.IsSelected && ClipboardListBox.SelectedItems.Count > 1)
            {
                _deferredSingleSelectionItem = item;
                container.Focus();
                return;
            }

            SelectSingleItem(item);
            container.Focus();
        }

        private void SelectSingleItem(ClipboardItem item)
        {
            ListBoxSelectionHelper.SelectSingleItem(ClipboardListBox, item);
        }

        /// <summary>
        /// Selects every item of the current filtered view with the first one passed as the
        /// helper's third argument; an empty view does nothing.
        /// </summary>
        private void SelectAllVisibleItems()
        {
            var items = ListBoxSelectionHelper.GetItems<ClipboardItem>(ClipboardListBox);
            if (items.Count == 0)
            {
                return;
            }

            ListBoxSelectionHelper.SelectItems(ClipboardListBox, items, items[0]);
        }

        /// <summary>
        /// Keeps selection consistent after the visible items change. Hidden items leave the
        /// selection; if some stay selected, the view model's item is moved onto one of them if it
        /// was hidden. With none left, the view model's item is reselected if visible, else the
        /// first item. E.g. selection {A, C} with C filtered out becomes {A}.
        /// </summary>
        private void SyncSelectionWithVisibleItems()
        {
            if (DataContext is not ClipboardWindowViewModel viewModel)
            {
                return;
            }

            var visibleItems = ClipboardListBox.Items
                .OfType<ClipboardItem>()
                .ToArray();
            if (visibleItems.Length == 0)
            {
                ClipboardListBox.SelectedItems.Clear();
                viewModel.SelectedItem = null;
                ListBoxSelectionHelper.ResetShiftRange(ClipboardListBox);
                return;
            }

            var visibleSet = visibleItems.ToHashSet();
            foreach (var selectedItem in ClipboardListBox.SelectedItems.OfType<ClipboardItem>().ToArray())
            {
                if (!visibleSet.Contains(selectedItem))
                {
                    ClipboardListBox.SelectedItems.Remove(selectedItem);
                }
            }

            if (ClipboardListBox.SelectedItems.Count > 0)
            {
                if (viewModel.SelectedItem == null || !visibleSet.Contains(viewModel.SelectedItem))
                {
                    viewModel.SelectedItem = ClipboardListBox.SelectedItems.OfType<ClipboardItem>().FirstOrDefault();
                }
                return;
            }

            var target = viewModel.SelectedItem != null && visibleSet.Contains(viewModel.SelectedItem)
                ? viewModel.SelectedItem
                : visibleItems[0];
            SelectSingleItem(target);
            ListBoxSelectionHelper.ResetShiftRange(ClipboardListBox);
        }

        /// <summary>
        /// Selection comes from the overview list that owns it when the overview shows and that
        /// list is visible; otherwise from the history list.
        /// </summary>
        private IReadOnlyList<ClipboardItem> GetSelectedClipboardItems()
        {
            var itemsList = ViewModel.IsCommonOverviewVisible
                && _overviewSelectionList is { IsVisible: true } overviewList
                    ? overviewList
                    : ClipboardListBox;
            return GetOrderedSelection(itemsList);
        }

        /// <summary>
        /// Returns items in list order, not click order, falling back to SelectedItem when the
        /// selection collection is empty. E.g. clicking the third item and then Ctrl-clicking the
        /// first gives [first, third].
        /// </summary>
        private static IReadOnlyList<ClipboardItem> GetOrderedSelection(ListBox list)
        {
            var selected = list.SelectedItems.OfType<ClipboardItem>().ToHashSet();
            if (selected.Count == 0 && list.SelectedItem is ClipboardItem current)
            {
                selected.Add(current);
            }
            return list.Items.OfType<ClipboardItem>().Where(selected.Contains).ToArray();
        }

        /// <summary>
        /// The button's DataContext is the source string; the rule comes from the nearest ancestor
        /// whose DataContext is a filter rule.
        /// </summary>
        private void RemoveFilterSourceButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is not ClipboardWindowViewModel vm
                || sender is not FrameworkElement { DataContext: string source } element)
            {
                return;
            }

            if (UiHelper.FindAncestorDataContext<ClipboardFilterRule>(element) is not { } rule)
            {
                return;
            }

            vm.RemoveSourceFromFilter(rule, source);
        }

        /// <summary>
        /// Overview items never paste on click, so click-paste is always suppressed. The drag start
        /// is taken relative to the owning list, or to the window if the container has no ListBox
        /// owner. The item becomes the single selection and, with the manage panel open, is opened
        /// for editing.
        /// </summary>
        private void CommonOverviewListBoxItem_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled || e.ChangedButton != MouseButton.Left)
            {
                return;
            }

            if (IsMouseFromInteractiveChild(e))
            {
                _pendingDragItem = null;
                _pendingDragListBox = null;
                return;
            }

            if (sender is not ListBoxItem listBoxItem
                || listBoxItem.DataContext is not ClipboardItem item)
            {
                return;
            }

            var list = ItemsControl.ItemsControlFromItemContainer(listBoxItem) as ListBox;
            _pendingDragItem = item;
            _pendingDragListBox = list;
            _pendingDragStart = list == null
                ? e.GetPosition(this)
                : e.GetPosition(list);
            _dragStarted = false;
            _deferredSingleSelectionItem = null;
            _suppressClickPaste = true;
            SelectCommonOverviewItem(listBoxItem, item, true);
            e.Handled = true;
        }

        /// <summary>
        /// Same tear-off arming as the history list, but always selects only the clicked item and
        /// never opens the editor.
        /// </summary>
        private void CommonOverviewListBoxItem_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.Handled || e.ChangedButton != MouseButton.Right)
            {
                return;
            }
            _focusBeforeContextMenu = Keyboard.FocusedElement;
            _suppressTearOffContextMenu = false;

            if (sender is not ListBoxItem listBoxItem
                || listBoxItem.DataContext is not ClipboardItem item)
            {
                return;
            }

            _contextMenuItem = item;
            PrepareTearOff(
                item,
                e.GetPosition(this),
                e.GetPosition(listBoxItem),
                listBoxItem.RenderSize);
            SelectCommonOverviewItem(listBoxItem, item, false);
            e.Handled = true;
        }

        /// <summary>
        /// Cancels the menu when sender, menu or item is missing. Overview menus act on the single
        /// clicked item, with the window's view model as DataContext and the CommonOverview scope.
        /// </summary>
        private void CommonOverviewListBoxItem_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (_suppressTearOffContextMenu)
            {
                _suppressTearOffContextMenu = false;
                e.Handled = true;
                return;
            }

            _focusBeforeContextMenu = Keyboard.FocusedElement;
            if (sender is not ListBoxItem listBoxItem
                || listBoxItem.ContextMenu is not { } menu
                || listBoxItem.DataContext is not ClipboardItem item)
            {
                e.Handled = true;
                return;
            }

            _contextMenuItem = item;
            SelectCommonOverviewItem(listBoxItem, item, false);
            menu.Opened -= ContextMenu_Opened;
            menu.Opened += ContextMenu_Opened;
            menu.Closed -= ContextMenu_Closed;
            menu.Closed += ContextMenu_Closed;
            menu.Closed -= ClipboardItemContextMenu_Closed;
            menu.Closed += ClipboardItemContextMenu_Closed;
            menu.DataContext = DataContext;
            menu.Focusable = false;
            _itemMenuController.Configure(
                menu,
                new ClipboardItemMenuContext(
                    ViewModel,
                    item,
                    [item],
                    ClipboardItemMenuScope.CommonOverview));
        }

        /// <summary>
        /// Makes the clicked item the single selection of its own list, moves selection ownership
        /// there, and focuses the list and then the item. The view model count is always 1; only
        /// left presses may open the editor.
        /// </summary>
        private void SelectCommonOverviewItem(
            ListBoxItem item,
            ClipboardItem clipboardItem,
            bool editIfManagePanel)
        {
            var list = ItemsControl.ItemsControlFromItemContainer(item) as ListBox;
            if (list != null)
            {
                list.SelectedItem = clipboardItem;
                UpdateOverviewSelection(list);
                list.Focus();
            }
            item.Focus();

            if (DataContext is ClipboardWindowViewModel vm)
            {
                vm.SelectedItem = clipboardItem;
                vm.ActiveSelectionCount = 1;
                if (editIfManagePanel && vm.IsManagePanelVisible)
                {
                    vm.EditSelected();
                }
            }
        }

        /// <summary>
        /// Only the pressed item is dragged from the overview, never a multi-selection.
        /// </summary>
        private void CommonOverviewListBoxItem_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (_pendingDragItem is null || e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            var position = _pendingDragListBox == null
                ? e.GetPosition(this)
                : e.GetPosition(_pendingDragListBox);
            if (!_dragStarted
                && Math.Abs(position.X - _pendingDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
                && Math.Abs(position.Y - _pendingDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
            {
                return;
            }

            if (sender is ListBoxItem listBoxItem)
            {
                BeginCommonOverviewDrag(listBoxItem, e);
            }
        }

        private void CommonOverviewListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ListBox list
                && DataContext is ClipboardWindowViewModel vm
                && vm.IsCommonOverviewVisible)
            {
                UpdateOverviewSelection(list);
            }
        }

        /// <summary>
        /// Keeps one list as the owner of selection. The new owner is recorded before the previous
        /// list is cleared, so the SelectionChanged raised by that clearing finds a non-owner and
        /// is ignored. A cleared owner resets the view model's item and count.
        /// </summary>
        private void UpdateOverviewSelection(ListBox list)
        {
            if (list.SelectedItem is not ClipboardItem item)
            {
                if (ReferenceEquals(list, _overviewSelectionList))
                {
                    ViewModel.ActiveSelectionCount = 0;
                    ViewModel.SelectedItem = null;
                    _overviewSelectionList = null;
                }
                return;
            }

            if (!ReferenceEquals(list, _overviewSelectionList))
            {
                var previous = _overviewSelectionList ?? ClipboardListBox;
                _overviewSelectionList = list;
                if (!ReferenceEquals(previous, list))
                {
                    previous.UnselectAll();
                }
            }

            ViewModel.SelectedItem = item;
            ViewModel.ActiveSelectionCount = list.SelectedItems.Count;
        }

        private void BeginCommonOverviewDrag(ListBoxItem sourceContainer, MouseEventArgs e)
        {
            if (_pendingDragItem is null || _pendingDragListBox is null)
            {
                return;
            }

            RunItemDrag(
                _pendingDragListBox,
                sourceContainer,
                [_pendingDragItem],
                e);
        }

        /// <summary>
        /// If the pressed item is outside the selection, it becomes the only selection so the drag
        /// carries what was pressed.
        /// </summary>
        private void BeginDrag(ListBoxItem sourceContainer, MouseEventArgs e)
        {
            var selectedItems = GetOrderedSelection(ClipboardListBox);
            if (selectedItems.Count == 0 || _pendingDragItem is null)
            {
                return;
            }

            if (!selectedItems.Contains(_pendingDragItem))
            {
                SelectSingleItem(_pendingDragItem);
                selectedItems = GetOrderedSelection(ClipboardListBox);
            }

            RunItemDrag(ClipboardListBox, sourceContainer, selectedItems, e);
        }

        /// <summary>
        /// Flags are set before the modal DragDrop.DoDragDrop call so the release is not treated as
        /// a click. A semi-transparent adorner showing the container and a preview label follows
        /// the pointer. Adorner, insertion line and pending state are cleared in finally, even if
        /// the drag throws.
        /// </summary>
        private void RunItemDrag(
            ListBox sourceList,
            ListBoxItem sourceContainer,
            IReadOnlyList<ClipboardItem> items,
            MouseEventArgs e)
        {
            _dragStarted = true;
            _deferredSingleSelectionItem = null;
            _suppressClickPaste = true;
            try
            {
                var data = ClipboardDragDataBuilder.Create(items);
                var previewLabel = ClipboardDragDataBuilder.CreatePreviewLabel(items);
                _dragAdorner = DragAdorner.Attach(
                    WindowRoot,
                    sourceContainer,
                    e.GetPosition(sourceContainer),
                    0.72,
                    previewLabel);
                _dragAdorner.UpdatePosition(e.GetPosition(WindowRoot));
                _ = DragDrop.DoDragDrop(sourceList, data, DragDropEffects.Copy | DragDropEffects.Move);
            }
            finally
            {
                HideInsertionLine();
                DragAdorner.Detach(_dragAdorner);
                _dragAdorner = null;
                _pendingDragItem = null;
                _pendingDragListBox = null;
                _dragStarted = false;
            }
        }

        /// <summary>
        /// The inner list's Tag is bound to its group, giving the target group; the item under the
        /// pointer becomes the insertion anchor.
        /// </summary>
        private void CommonOverviewListBox_DragOver(object sender, DragEventArgs e)
        {
            HandleItemDrag(
                e,
                (sender as ListBox)?.Tag as CommonGroup,
                GetClipboardItemContainerUnderMouse(e.OriginalSource as DependencyObject),
                drop: false);
        }

        private void CommonOverviewListBox_Drop(object sender, DragEventArgs e)
        {
            HandleItemDrag(
                e,
                (sender as ListBox)?.Tag as CommonGroup,
                GetClipboardItemContainerUnderMouse(e.OriginalSource as DependencyObject),
                drop: true);
        }

        /// <summary>
        /// Dropping on a group's border but outside its list targets the group with no anchor.
        /// </summary>
        private void CommonOverviewGroup_DragOver(object sender, DragEventArgs e)
        {
            HandleItemDrag(
                e,
                (sender as FrameworkElement)?.DataContext as CommonGroup,
                targetContainer: null,
                drop: false);
        }

        private void CommonOverviewGroup_Drop(object sender, DragEventArgs e)
        {
            HandleItemDrag(
                e,
                (sender as FrameworkElement)?.DataContext as CommonGroup,
                targetContainer: null,
                drop: true);
        }

        /// <summary>
        /// The history list counts as a group target only in the common view without the overview,
        /// using the selected group; otherwise no group is passed.
        /// </summary>
        private void ClipboardListBox_DragOver(object sender, DragEventArgs e)
        {
            HandleItemDrag(
                e,
                ViewModel.IsCommonView && !ViewModel.IsCommonOverviewVisible
                    ? ViewModel.SelectedCommonGroup
                    : null,
                GetClipboardItemContainerUnderMouse(e.OriginalSource as DependencyObject),
                drop: false);
        }

        private void ClipboardListBox_Drop(object sender, DragEventArgs e)
        {
            HandleItemDrag(
                e,
                ViewModel.IsCommonView && !ViewModel.IsCommonOverviewVisible
                    ? ViewModel.SelectedCommonGroup
                    : null,
                GetClipboardItemContainerUnderMouse(e.OriginalSource as DependencyObject),
                drop: true);
        }

        /// <summary>
        /// Moves the adorner and asks the drop policy for a plan on every drag-over. An insertion
        /// line on the top edge of the hovered item shows where items will go; over empty space
        /// there is no anchor and no line. Handled so parent drop targets do not also react.
        /// </summary>
        private void HandleItemDrag(
            DragEventArgs e,
            CommonGroup? targetGroup,
            ListBoxItem? targetContainer,
            bool drop)
        {
            _dragAdorner?.UpdatePosition(e.GetPosition(WindowRoot));
            var plan = GetItemDropPlan(
                e,
                targetGroup,
                targetContainer?.DataContext as ClipboardItem);
            e.Effects = plan?.Effect ?? DragDropEffects.None;
            if (plan != null && !drop && targetContainer != null)
            {
                ShowInsertionLine(
                    targetContainer,
                    InsertionEdge.Top);
            }
            else
            {
                HideInsertionLine();
            }
            if (plan != null && drop)
            {
                ApplyItemDrop(plan);
            }
            e.Handled = true;
        }

        /// <summary>
        /// A Move plan moves common items before the anchor in the target group. Otherwise items
        /// are copied: before the anchor while the overview shows, or just added to the group,
        /// ignoring the anchor.
        /// </summary>
        private void ApplyItemDrop(ClipboardItemDropPlan plan)
        {
            if (plan.Effect == DragDropEffects.Move)
            {
                ViewModel.MoveCommonItemsToGroupBefore(
                    plan.Items,
                    plan.TargetGroup,
                    plan.BeforeItem);
                return;
            }
            if (ViewModel.IsCommonOverviewVisible)
            {
                ViewModel.CopyHistoryItemsToGroupBefore(
                    plan.Items,
                    plan.TargetGroup,
                    plan.BeforeItem);
                return;
            }
            ViewModel.AddItemsToCommonGroup(plan.Items, plan.TargetGroup);
        }

        /// <summary>
        /// The plan stays null when the policy cannot build one, which callers treat as no drop.
        /// Source-distinguishing is on in the overview, and history items are passed only in the
        /// overview or history view.
        /// </summary>
        private ClipboardItemDropPlan? GetItemDropPlan(
            DragEventArgs e,
            CommonGroup? targetGroup,
            ClipboardItem? anchor)
        {
            var distinguishSource = ViewModel.IsCommonOverviewVisible;
            ClipboardItemDropPolicy.TryCreate(
                e.Data,
                ViewModel.IsCommonView || distinguishSource,
                ViewModel.CommonGroups,
                targetGroup,
                anchor,
                out var plan,
                e.AllowedEffects,
                distinguishSource || ViewModel.IsClipboardView
                    ? ViewModel.Items
                    : null);
            return plan;
        }

        private ListBoxItem? GetClipboardItemContainerUnderMouse(DependencyObject? source)
        {
            return UiHelper.FindAncestor<ListBoxItem>(source);
        }

        private void ShowInsertionLine(FrameworkElement target, InsertionEdge edge)
        {
            // Drag-over repeats many times per second; the adorner is kept when target and edge
            // are unchanged.
            if (ReferenceEquals(_insertionLineAdorner?.AdornedElement, target)
                && _insertionLineAdorner?.Edge == edge)
            {
                return;
            }

            HideInsertionLine();
            // Falls back to a fixed blue when the resource is missing or not a brush.
            var brush = FindResource("StrongSelectionBrush") as System.Windows.Media.Brush
                        ?? System.Windows.Media.Brushes.DodgerBlue;
            _insertionLineAdorner = InsertionLineAdorner.Attach(
                target,
                edge,
                brush,
                3,
                edge is InsertionEdge.Left or InsertionEdge.Right ? 3 : 4);
        }

        private void HideInsertionLine()
        {
            if (_insertionLineAdorner is null)
            {
                return;
            }

            _insertionLineAdorner.Detach();
            _insertionLineAdorner = null;
        }

        private void DropTarget_DragLeave(object sender, DragEventArgs e)
        {
            HideInsertionLine();
        }

        /// <summary>
        /// Buttons, scrollbars and text boxes inside an item keep their own mouse behaviour instead
        /// of selecting, dragging or pasting.
        /// </summary>
        private static bool IsMouseFromInteractiveChild(MouseButtonEventArgs e)
        {
            return UiHelper.FindOriginalSourceAncestor<ButtonBase>(e) is not null
                   || UiHelper.FindOriginalSourceAncestor<ScrollBar>(e) is not null
                   || UiHelper.FindOriginalSourceAncestor<TextBoxBase>(e) is not null;
        }

        /// <summary>
        /// Counts nesting so deactivation stays ignored until the outermost call returns. The value
        /// never goes below zero, and the decrement runs in finally, so an exception inside cannot
        /// leave it raised.
        /// </summary>
        private T RunWithDeactivateSuppressed<T>(Func<T> action)
        {
            _suppressDeactivateActionCount++;
            try
            {
                return action();
            }
            finally
            {
                _suppressDeactivateActionCount = Math.Max(0, _suppressDeactivateActionCount - 1);
            }
        }

    /// <summary>
    /// Adapter that gives the quick controller a narrow view of the window; as a nested class it
    /// can reach the window's private layout, focus and selection members.
    /// </summary>
    private sealed class QuickInteractionView : IClipboardQuickInteractionView
    {
        private readonly ClipboardWindow _window;

        public QuickInteractionView(ClipboardWindow window)
        {
            _window = window;
        }

        public Dispatcher Dispatcher => _window.Dispatcher;
        public bool IsVisible => _window.IsVisible;
        public IntPtr Handle => new WindowInteropHelper(_window).Handle;

        /// <summary>
        /// In quick style the window is shown without activation so focus stays in the other
        /// application. Turning it on forces the handle to exist so the no-activate style is set
        /// before the first show; turning it off touches only an existing, still valid handle.
        /// Leaving quick style while hidden also ends quick placement.
        /// </summary>
        public void SetQuickStyle(bool active)
        {
            _window.ShowActivated = !active;

            var hwnd = active
                ? new WindowInteropHelper(_window).EnsureHandle()
                : Handle;
            if (hwnd != IntPtr.Zero && NativeMethods.IsWindow(hwnd))
            {
                WindowHelper.SetNoActivate(hwnd, active);
            }

            if (!active && !_window.IsVisible)
            {
                _window._layout.EndQuickPlacement(false);
            }
        }

        public void Expand()
        {
            _window._layout.Expand();
        }

        public void PlaceNearMouse()
        {
            _window._layout.PlaceNearMouse();
        }

        /// <summary>
        /// The hint and the footer actions share one grid cell, so exactly one of them is visible.
        /// </summary>
        public void SetHoldPasteHint(bool active)
        {
            _window.HoldPasteHint.Visibility = active ? Visibility.Visible : Visibility.Collapsed;
            _window.FooterActions.Visibility = active ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Re-applies top-most on every show, even when already visible.
        /// </summary>
        public void Show()
        {
            if (!_window.IsVisible)
            {
                _window.Show();
            }
            _window.ApplyWin32TopMost();
        }

        public void Hide()
        {
            _window.Hide();
        }

        /// <summary>
        /// Ends quick placement, activates the window and gives the list keyboard focus.
        /// </summary>
        public void ActivateAndFocus()
        {
            _window._layout.EndQuickPlacement(true);
            _window.Activate();
            _window.FocusClipboardList();
        }

        public void Collapse()
        {
            _window.CollapseWindow();
        }

        public void Close()
        {
            _window.Close();
        }

        /// <summary>
        /// Selects the item alone in the history list and scrolls it into view.
        /// </summary>
        public void SynchronizeSelection(ClipboardItem item)
        {
            _window.ApplyQuickSingleSelection(item);
            _window.ScrollSelectedItemIntoView();
        }
    }
    }
