/*
 * Implements a borderless, topmost quick-search window that runs searches as the user types and
 * lets them pick a result. Typing schedules a versioned search, either debounced or immediate,
 * through a one-shot or streaming delegate from SearchWindowOptions, and each update is
 * snapshotted and committed to the ListBox and the category badges on the dispatcher thread. A
 * request version that only grows, together with the captured query and header title, decides
 * whether an in-flight result, a context menu or an Enter press still applies, so stale work is
 * dropped instead of shown. Commits are held back while an IME composition, a context menu or a
 * result callback is active, and are replayed when it ends. The window bounds are kept inside the
 * work area of a remembered monitor, and the width and list height are recomputed after layout.
 */
#pragma warning disable CA1416
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ValroTra.UI.Controls;
using ValroTra.UI.Input;
using ValroTra.Utilities.Imaging;
using ValroTra.Utilities.Win32;
using Microsoft.Win32;

namespace ValroTra.UI.Windows;

public sealed partial class SearchWindow : Window
{
    /// <summary>
    /// Lower bound for the window width in device-independent units; UpdateWidthConstraints lowers
    /// MinWidth below this only when the monitor's work area is narrower.
    /// </summary>
    private const double PreferredMinWindowWidth = 420;
    /// <summary>
    /// Row height used unless options give another; the item style also adds a 1-unit margin above
    /// and below each row, which ResultRowExtent adds back.
    /// </summary>
    internal const double DefaultResultRowHeight = 52;
    /// <summary>
    /// Matches the 1-unit top border of ResultsListBox so height budgets count it once.
    /// </summary>
    private const double ResultsBorderHeight = 1;
    /// <summary>
    /// Space kept free between the window and the work-area edges when computing the largest
    /// allowed width and results height.
    /// </summary>
    private const double WorkAreaGap = 12;

    private readonly SearchWindowOptions _options;
    /// <summary>
    /// Background-priority timer that delays typed searches; its Tick flushes the single pending
    /// debounced request.
    /// </summary>
    private readonly DispatcherTimer _debounceTimer;

    /// <summary>
    /// Cancellation source of the search now running. Each RunSearchAsync call replaces it and
    /// InvalidatePendingSearch cancels it. Only the run that still owns it may clear it.
    /// </summary>
    private CancellationTokenSource? _searchCancellation;
    /// <summary>
    /// Menu currently shown by OpenContextMenu. While it is non-null, result commits are deferred,
    /// the window is not auto-dismissed and TryRefreshResults declines.
    /// </summary>
    private ContextMenu? _openContextMenu;
    /// <summary>
    /// Monitor the window is kept on, plus that monitor's centre point, which is used to find a
    /// monitor again if the handle stops resolving.
    /// </summary>
    private IntPtr _targetMonitor;
    private POINT? _targetMonitorAnchor;

    /// <summary>
    /// Incremented for every scheduled or cancelled search. A search, commit or menu request counts
    /// as current only while its captured version still equals this value.
    /// </summary>
    private long _requestVersion;
    /// <summary>
    /// Incremented for each result invocation and by CancelActiveWork, so only the newest
    /// InvokeResultAsync clears _isInvokingResult in its finally block.
    /// </summary>
    private long _resultInvocationVersion;

    /// <summary>
    /// _isClosed is final after Closed. _isClosing covers the Closing handler so deactivation
    /// during close does not dismiss again. _isDismissing blocks re-entry into DismissCore and
    /// stops new searches while the window hides or closes.
    /// </summary>
    private bool _isClosed;
    private bool _isClosing;
    private bool _isDismissing;
    /// <summary>
    /// Set while a result is being handed off; commits are deferred until it clears.
    /// </summary>
    private bool _isInvokingResult;
    /// <summary>
    /// Set around ShowSearch's query assignment so TextChanged does not start a debounced search;
    /// an immediate search follows instead.
    /// </summary>
    private bool _suppressTextChangedSearch;
    /// <summary>
    /// True only in modal selection mode: dismissing closes the window so ShowDialog returns, and
    /// the result handler is bypassed.
    /// </summary>
    private bool _closeOnDismiss;
    /// <summary>
    /// Coalesces bounds work into one queued ContextIdle callback.
    /// </summary>
    private bool _boundsUpdatePending;
    /// <summary>
    /// Once set by SetManualLocation or a header drag, automatic placement from the options is no
    /// longer applied on show.
    /// </summary>
    private bool _hasManualPosition;
    /// <summary>
    /// Suppresses bounds clamping while DragMove runs.
    /// </summary>
    private bool _isDraggingHeader;

    /// <summary>
    /// _results is the list shown in ResultsListBox; _preferredSelection is the item the selection
    /// should follow across result refreshes.
    /// </summary>
    private IReadOnlyList<SearchResultItem> _results = [];
    private SearchResultItem? _preferredSelection;
    /// <summary>
    /// Brushes for the state text, replaced from owner or application resources in
    /// ApplyOwnerResources.
    /// </summary>
    private Brush _errorBrush = Brushes.Firebrick;
    private Brush _mutedTextBrush = SystemColors.GrayTextBrush;
    /// <summary>
    /// True between IME composition start and completion; keyboard navigation keys and result
    /// commits wait until it clears.
    /// </summary>
    private bool _isTextCompositionActive;
    /// <summary>
    /// Request version the shown results belong to, or -1 when they are stale or empty;
    /// AreResultsCurrent compares it with _requestVersion.
    /// </summary>
    private long _resultsVersion = -1;
    /// <summary>
    /// Version, query and title of the debounced search waiting for the timer; -1 and empty strings
    /// mean nothing is waiting.
    /// </summary>
    private long _debounceVersion = -1;
    /// <summary>
    /// Request version for which Enter was pressed before results arrived; the final commit of that
    /// version accepts the selection. -1 means no Enter is pending.
    /// </summary>
    private long _pendingActivationVersion = -1;
    private string _debounceQuery = string.Empty;
    private string _debounceSearchTitle = string.Empty;
    /// <summary>
    /// Set while ApplyResults changes the selection so SelectionChanged does not treat the change
    /// as a user choice.
    /// </summary>
    private bool _applyingResults;
    /// <summary>
    /// True when the user picked a result by keyboard or mouse. Only then does ApplyResults try to
    /// keep that result selected; otherwise it chooses the first enabled row.
    /// </summary>
    private bool _hasExplicitSelection;
    private SearchPresetView[] _presetViews = [];
    /// <summary>
    /// Query and title of the most recently scheduled search; ScheduleSearch compares against them
    /// to tell a refresh of the same search from a new one.
    /// </summary>
    private string? _scheduledQuery;
    private string? _scheduledSearchTitle;
    /// <summary>
    /// Latest commit held back by IME composition, an open menu or a result callback. A newer
    /// commit replaces it, and InvalidatePendingSearch drops it.
    /// </summary>
    private DeferredSearchCommit? _deferredSearchCommit;

    /// <summary>
    /// Bound two-way to PinButton. While true, losing activation or invoking a result does not hide
    /// the window outside selection mode.
    /// </summary>
    public static readonly DependencyProperty IsPinnedProperty =
        DependencyProperty.Register(nameof(IsPinned), typeof(bool), typeof(SearchWindow),
            new FrameworkPropertyMetadata(false));

    /// <summary>
    /// The item container style binds each ListBoxItem's Height to this value.
    /// </summary>
    public static readonly DependencyProperty ResultRowHeightProperty =
        DependencyProperty.Register(nameof(ResultRowHeight), typeof(double), typeof(SearchWindow),
            new FrameworkPropertyMetadata(DefaultResultRowHeight));

    /// <summary>
    /// Mirror of the search box text for bindings, refreshed on every TextChanged.
    /// </summary>
    public static readonly DependencyProperty SearchQueryTextProperty =
        DependencyProperty.Register(nameof(SearchQueryText), typeof(string), typeof(SearchWindow),
            new FrameworkPropertyMetadata(string.Empty));

    public string SearchTitle { get; private set; } = string.Empty;

    /// <summary>
    /// Validates the options before building the visual tree. It then wires the debounce timer and
    /// the window-level IME composition handlers, which Window_Closed removes again, before
    /// applying the options to the controls.
    /// </summary>
    public SearchWindow(SearchWindowOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ValidateOptions(options);
        InitializeComponent();

        _debounceTimer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        {
            Interval = options.DebounceInterval
        };
        _debounceTimer.Tick += DebounceTimer_Tick;
        TextCompositionManager.AddPreviewTextInputStartHandler(this, TextComposition_Start);
        TextCompositionManager.AddPreviewTextInputUpdateHandler(this, TextComposition_Update);
        TextCompositionManager.AddPreviewTextInputHandler(this, TextComposition_Completed);

        ApplyOptions();
    }

    public string Query => SearchTextBox.Text ?? string.Empty;

    public object? SearchIcon { get; private set; }

    public bool IsPinned
    {
        get => (bool)GetValue(IsPinnedProperty);
        set => SetValue(IsPinnedProperty, value);
    }

    public double ResultRowHeight
    {
        get => (double)GetValue(ResultRowHeightProperty);
        private set => SetValue(ResultRowHeightProperty, value);
    }

    public string SearchQueryText
    {
        get => (string)(GetValue(SearchQueryTextProperty) ?? string.Empty);
        private set => SetValue(SearchQueryTextProperty, value);
    }

    public SearchResultItem? SelectedItem { get; private set; }

    public IReadOnlyList<SearchResultItem> Results => _results;

    public IReadOnlyList<SearchInputPreset> InputPresets => _options.InputPresets;

    public bool HasManualPosition => _hasManualPosition;

    public bool IsSearching { get; private set; }

    /// <summary>
    /// True only when the shown results were applied for the current request. Selection, acceptance
    /// and result menus all require it, so a dimmed stale list can't be acted on.
    /// </summary>
    private bool AreResultsCurrent => _resultsVersion >= 0 && _resultsVersion == _requestVersion;

    /// <summary>
    /// Row height plus the 2 units of vertical item margin, never below 1; with the default 52 this
    /// gives 54.
    /// </summary>
    private double ResultRowExtent => Math.Max(1, ResultRowHeight + 2);

    /// <summary>
    /// Non-modal entry point: creates, owns and shows the window, then returns it for later
    /// ShowSearch or HideSearch calls.
    /// </summary>
    public static SearchWindow Show(Window? owner, SearchWindowOptions options)
    {
        var window = new SearchWindow(options);
        if (owner is not null)
        {
            window.Owner = owner;
        }

        window.ShowSearch();
        return window;
    }

    /// <summary>
    /// Modal entry point that returns the accepted item, or null when the user dismisses the
    /// window.
    /// </summary>
    public static SearchResultItem? Select(Window? owner, SearchWindowOptions options)
    {
        var window = new SearchWindow(options);
        if (owner is not null)
        {
            window.Owner = owner;
        }

        return window.ShowSelection();
    }

    /// <summary>
    /// Blocks in ShowDialog until DismissCore closes the window. InvokeResultAsync sets
    /// SelectedItem before dismissing, while Escape and deactivation clear it, so the return value
    /// reflects how the dialog ended. Pinning is turned off and its button hidden in this mode.
    /// </summary>
    public SearchResultItem? ShowSelection()
    {
        Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_isClosed, this);

        SelectedItem = null;
        _closeOnDismiss = true;
        IsPinned = false;
        PinButton.Visibility = Visibility.Collapsed;
        ShowDialog();
        return SelectedItem;
    }

    /// <summary>
    /// Shows or re-shows the window. On a reused window, a given query is set without triggering
    /// the debounced TextChanged search, and the window is repositioned unless it was placed
    /// manually. A first show leaves searching to Window_Loaded; a later show queues a bounds
    /// update and starts an immediate search.
    /// </summary>
    public void ShowSearch(string? query = null)
    {
        Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_isClosed, this);

        if (IsLoaded)
        {
            ApplyOwnerResources();
        }

        SelectedItem = null;
        _preferredSelection = null;
        _hasExplicitSelection = false;

        if (query is not null)
        {
            _suppressTextChangedSearch = true;
            try
            {
                SetQueryCore(query);
            }
            finally
            {
                _suppressTextChangedSearch = false;
            }
        }

        // Captured before Show, because Show raises Loaded for a first-time window and that
        // handler already starts the search.
        var wasLoaded = IsLoaded;
        // A handle only exists after an earlier show; the first placement is done in
        // Window_SourceInitialized instead.
        var needsReposition = !_hasManualPosition &&
                              new WindowInteropHelper(this).Handle != IntPtr.Zero;
        if (needsReposition)
        {
            ApplyWindowLocation();
        }

        if (!IsVisible)
        {
            Show();
        }

        Activate();
        SearchTextBox.Focus();
        SearchTextBox.SelectAll();

        if (wasLoaded)
        {
            QueueWindowBoundsUpdate();
            ScheduleSearch(immediate: true);
        }
    }

    /// <summary>
    /// Hides without closing, even in selection mode; it cancels work and clears the results.
    /// </summary>
    public void HideSearch()
    {
        Dispatcher.VerifyAccess();
        DismissCore(close: false);
    }

    /// <summary>
    /// Places the window at explicit coordinates in device-independent units and rejects non-finite
    /// values. Before load, only Left and Top are set, and later bounds updates find the monitor
    /// from the window handle.
    /// </summary>
    public void SetManualLocation(double left, double top)
    {
        Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_isClosed, this);

        if (!double.IsFinite(left))
        {
            throw new ArgumentOutOfRangeException(nameof(left));
        }

        if (!double.IsFinite(top))
        {
            throw new ArgumentOutOfRangeException(nameof(top));
        }

        Left = left;
        Top = top;
        _hasManualPosition = true;

        if (IsLoaded)
        {
            CaptureTargetMonitor();
            QueueWindowBoundsUpdate();
        }
    }

    /// <summary>
    /// Re-runs the current query immediately; it does nothing when the window is closed, not loaded
    /// or hidden.
    /// </summary>
    public void Refresh()
    {
        Dispatcher.VerifyAccess();
        if (_isClosed || !IsLoaded || !IsVisible)
        {
            return;
        }

        ScheduleSearch(immediate: true);
    }

    /// <summary>
    /// Works like Refresh but declines and returns false while the user is mid-interaction: a
    /// pending Enter, a running result callback, an IME composition or an open context menu.
    /// InvalidatePendingSearch would drop a pending Enter or deferred commit and reset the list
    /// those depend on.
    /// </summary>
    public bool TryRefreshResults()
    {
        Dispatcher.VerifyAccess();
        if (_isClosed || _isDismissing || !IsLoaded || !IsVisible ||
            _pendingActivationVersion >= 0 || _isInvokingResult || _isTextCompositionActive || _openContextMenu is not null)
        {
            return false;
        }

        ScheduleSearch(immediate: true);
        return true;
    }

    /// <summary>
    /// Replaces the query, moves the caret to the end and focuses the box. Changed text schedules a
    /// debounced search through TextChanged. When the text is already equal, no TextChanged fires,
    /// so an immediate search is forced here; for example, SetQuery("abc") while "abc" is shown
    /// re-runs the search.
    /// </summary>
    public void SetQuery(string query)
    {
        Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_isClosed, this);
        ArgumentNullException.ThrowIfNull(query);

        var oldQuery = Query;
        SetQueryCore(query);
        SearchTextBox.CaretIndex = query.Length;
        SearchTextBox.SelectionLength = 0;
        SearchTextBox.Focus();

        if (IsLoaded && IsVisible && string.Equals(oldQuery, Query, StringComparison.Ordinal))
        {
            ScheduleSearch(immediate: true);
        }
    }

    /// <summary>
    /// Changes the header title and icon passed to the search delegates. Only a change of the
    /// trimmed title restarts the search; an icon change alone does not.
    /// </summary>
    public void SetSearchHeader(string? title, object? icon)
    {
        Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_isClosed, this);

        var changed = SetSearchHeaderCore(title, icon);
        if (IsLoaded && IsVisible && changed)
        {
            ScheduleSearch(immediate: true);
        }
    }

    /// <summary>
    /// Runs a preset with the current query. Disabled presets return before any thread or
    /// closed-state check. Exceptions from the preset are traced and reported through
    /// InteractionFailed rather than thrown, and focus returns to the search box if the window is
    /// still shown.
    /// </summary>
    public void ApplyInputPreset(SearchInputPreset preset)
    {
        ArgumentNullException.ThrowIfNull(preset);
        if (!preset.IsEnabled)
        {
            return;
        }

        Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_isClosed, this);

        var query = Query;
        try
        {
            preset.Execute(this, query);
        }
        catch (Exception exception)
        {
            Trace.TraceError("SearchWindow input preset execution failed: {0}", exception);
            NotifyInteractionFailed(exception);
        }

        if (!_isClosed && !_isDismissing && IsVisible)
        {
            SearchTextBox.Focus();
        }
    }

    /// <summary>
    /// Programmatic query changes go through here; the resulting TextChanged decides whether a
    /// search is scheduled.
    /// </summary>
    private void SetQueryCore(string query)
    {
        Dispatcher.VerifyAccess();
        SearchTextBox.Text = query ?? string.Empty;
    }

    /// <summary>
    /// Trims the title, with null becoming empty, and reports whether it differs from the previous
    /// title; the icon is always replaced. The header's automation name falls back to a default
    /// label when the title is empty. Preset highlighting is recomputed because it depends on the
    /// title.
    /// </summary>
    private bool SetSearchHeaderCore(string? title, object? icon)
    {
        var normalizedTitle = title?.Trim() ?? string.Empty;
        var changed = !string.Equals(SearchTitle, normalizedTitle, StringComparison.Ordinal);
        SearchTitle = normalizedTitle;
        SearchIcon = icon;
        SearchTitleText.Text = SearchTitle;
        SearchTitleText.ToolTip = SearchTitle.Length == 0 ? null : SearchTitle;
        SearchIconControl.Icon = SearchIcon;
        AutomationProperties.SetName(SearchHeaderHost, SearchTitle.Length == 0 ? "搜索" : SearchTitle);
        UpdatePresetSelection();
        return changed;
    }

    /// <summary>
    /// Copies the options onto the controls once, from the constructor. Width is raised to at least
    /// PreferredMinWindowWidth, so an option of 300 gives 420. The initial query is set before
    /// load, so its TextChanged does not search; Window_Loaded starts the first search.
    /// </summary>
    private void ApplyOptions()
    {
        Title = NormalizeText(_options.Title, "搜索");
        MinWidth = PreferredMinWindowWidth;
        Width = Math.Max(_options.Width, PreferredMinWindowWidth);
        ResultRowHeight = _options.ResultRowHeight;
        IsPinned = _options.IsPinned;
        UpdateResultsMaxHeight();
        PlaceholderText.Text = NormalizeText(_options.Placeholder, "输入关键词");
        SetSearchHeaderCore(_options.SearchTitle, _options.SearchIcon);
        AutomationProperties.SetName(SearchTextBox, PlaceholderText.Text);

        if (_options.ItemTemplate is not null)
        {
            ResultsListBox.ItemTemplate = _options.ItemTemplate;
        }

        // Each preset is wrapped in a view object that carries its badge and selection state for
        // the template bindings.
        _presetViews = _options.InputPresets.Select(preset => new SearchPresetView(preset)).ToArray();
        InputPresetsItemsControl.ItemsSource = _presetViews;
        UpdatePresetSelection();
        ToolbarActionButton.Visibility = _options.ToolbarAction is null
            ? Visibility.Collapsed
            : Visibility.Visible;
        if (_options.ToolbarAction is { } toolbarAction)
        {
            ToolbarActionIcon.Icon = toolbarAction.Icon;
            ToolbarActionButton.ToolTip = toolbarAction.ToolTip;
            AutomationProperties.SetName(ToolbarActionButton, toolbarAction.ToolTip);
        }

        // The preset strip is shown when there is at least one preset or a toolbar action.
        InputPresetsHost.Visibility = (_options.InputPresets.Count > 0 || _options.ToolbarAction is not null)
            ? Visibility.Visible
            : Visibility.Collapsed;
        SearchHeaderHost.ToolTip = _options.SearchHeaderContextMenuFactory is null
            ? "拖动搜索窗口"
            : "拖动搜索窗口；右键打开菜单";
        SetQueryCore(_options.InitialQuery);
        SearchQueryText = Query;
    }

    /// <summary>
    /// First placement happens here, once the handle exists but before the window is shown, unless
    /// SetManualLocation already fixed the position.
    /// </summary>
    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        if (!_hasManualPosition)
        {
            ApplyWindowLocation();
        }
    }

    /// <summary>
    /// Takes theme brushes from the owner, sizes the list for the target monitor, focuses the box
    /// with its text selected and runs the first search immediately.
    /// </summary>
    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        ApplyOwnerResources();
        UpdateResultsMaxHeight(TryGetTargetWorkArea(out var workArea) ? workArea : null);
        QueueWindowBoundsUpdate();
        SearchTextBox.Focus();
        SearchTextBox.SelectAll();
        ScheduleSearch(immediate: true);
    }

    /// <summary>
    /// Brushes are re-read on each activation so theme changes in the owner or application are
    /// picked up.
    /// </summary>
    private void Window_Activated(object? sender, EventArgs e)
    {
        ApplyOwnerResources();
        SearchTextBox.Focus();
    }

    /// <summary>
    /// Auto-dismisses on losing activation. In selection mode, SelectedItem is cleared first so
    /// ShowSelection returns null.
    /// </summary>
    private void Window_Deactivated(object? sender, EventArgs e)
    {
        if (ShouldDismissWhenInactive())
        {
            if (_closeOnDismiss)
            {
                SelectedItem = null;
            }

            Dismiss();
        }
    }

    /// <summary>
    /// _isClosing keeps ShouldDismissWhenInactive false during close, and is reset when a Closing
    /// handler cancels.
    /// </summary>
    protected override void OnClosing(CancelEventArgs e)
    {
        _isClosing = true;
        base.OnClosing(e);
        if (e.Cancel)
        {
            _isClosing = false;
        }
    }

    /// <summary>
    /// Marks the window closed before cancelling so any callbacks see _isClosed, then detaches the
    /// timer and the composition handlers added in the constructor.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        _isClosed = true;
        CancelActiveWork();
        _debounceTimer.Tick -= DebounceTimer_Tick;
        TextCompositionManager.RemovePreviewTextInputStartHandler(this, TextComposition_Start);
        TextCompositionManager.RemovePreviewTextInputUpdateHandler(this, TextComposition_Update);
        TextCompositionManager.RemovePreviewTextInputHandler(this, TextComposition_Completed);
    }

    /// <summary>
    /// Start and update both mark an active IME composition; keys and commits are held while it
    /// lasts.
    /// </summary>
    private void TextComposition_Start(object sender, TextCompositionEventArgs e)
    {
        _isTextCompositionActive = true;
    }

    private void TextComposition_Update(object sender, TextCompositionEventArgs e)
    {
        _isTextCompositionActive = true;
    }

    /// <summary>
    /// Clears the flag at Input priority, after the completed text has been processed, then replays
    /// any commit that arrived during the composition.
    /// </summary>
    private void TextComposition_Completed(object sender, TextCompositionEventArgs e)
    {
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            _isTextCompositionActive = false;
            TryApplyDeferredSearchCommit();
        });
    }

    /// <summary>
    /// Size and DPI changes can push the window past the work area, so bounds are recomputed after
    /// layout.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (e.WidthChanged || e.HeightChanged)
        {
            QueueWindowBoundsUpdate();
        }
    }

    private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
    {
        QueueWindowBoundsUpdate();
    }

    /// <summary>
    /// Updates the mirror text, placeholder and clear button on every change. It schedules a
    /// debounced search only once the window is loaded and shown, and not during ShowSearch's own
    /// query assignment.
    /// </summary>
    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        SearchQueryText = Query;
        UpdateSearchChrome();
        if (IsLoaded && IsVisible && !_suppressTextChangedSearch)
        {
            ScheduleSearch(immediate: false);
        }
    }

    /// <summary>
    /// Goes through SetQuery so an already empty box still re-runs the search.
    /// </summary>
    private void ClearButton_Click(object sender, RoutedEventArgs e)
    {
        SetQuery(string.Empty);
    }

    /// <summary>
    /// Handles clicks bubbling up from preset buttons in the template; the button's DataContext
    /// identifies the preset.
    /// </summary>
    private void InputPresetsItemsControl_ButtonClick(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is not ButtonBase { DataContext: SearchPresetView { IsEnabled: true } presetView })
        {
            return;
        }

        ApplyInputPreset(presetView.Preset);
        e.Handled = true;
    }

    /// <summary>
    /// Exceptions from the toolbar action are traced and reported, and the click is marked handled
    /// either way.
    /// </summary>
    private void ToolbarActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_options.ToolbarAction is not { } toolbarAction)
        {
            return;
        }

        try
        {
            toolbarAction.Execute(this);
        }
        catch (Exception exception)
        {
            Trace.TraceError("SearchWindow toolbar action failed: {0}", exception);
            NotifyInteractionFailed(exception);
        }

        e.Handled = true;
    }

    /// <summary>
    /// Releasing the right button on the header opens its menu at the mouse, when a header menu
    /// factory is set.
    /// </summary>
    private void SearchHeaderHost_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Right)
        {
            return;
        }

        e.Handled = OpenSearchHeaderContextMenu(useMousePosition: true);
    }

    /// <summary>
    /// Only a single left press starts a drag. DragMove returns when the button is released, so the
    /// finally block runs after the move: the window is marked as manually placed, the monitor it
    /// now sits on is recorded and bounds are clamped. _isDraggingHeader keeps
    /// QueueWindowBoundsUpdate from acting during the move.
    /// </summary>
    private void SearchHeaderHost_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.ButtonState != MouseButtonState.Pressed ||
            e.ClickCount != 1)
        {
            return;
        }

        var moved = false;
        _isDraggingHeader = true;
        try
        {
            DragMove();
            moved = true;
            e.Handled = true;
        }
        catch (InvalidOperationException)
        {
            // Another UI operation can already own mouse capture.
        }
        finally
        {
            _isDraggingHeader = false;
            if (moved)
            {
                _hasManualPosition = true;
                CaptureTargetMonitor();
                QueueWindowBoundsUpdate();
            }
        }
    }

    /// <summary>
    /// Window-level key routing that runs before the text box sees keys. Keys already claimed by an
    /// IME or dead-key input pass through. Navigation and accept keys are left alone while a
    /// composition is active so the IME can use them.
    /// </summary>
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.ImeProcessed or Key.DeadCharProcessed)
        {
            return;
        }

        var key = KeyboardHelper.GetRealKey(e);
        if (_isTextCompositionActive && key is Key.Enter or Key.Escape or Key.PageUp or Key.PageDown or Key.End
            or Key.Home or Key.Up or Key.Down)
        {
            return;
        }

        // Shift+F10 and the Apps key open the selected result's menu, falling back to the header
        // menu.
        var isContextMenuShortcut = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift && key == Key.F10;

        if (key == Key.Apps || isContextMenuShortcut)
        {
            e.Handled = OpenSelectedResultContextMenu() || OpenSearchHeaderContextMenu(useMousePosition: false);
            return;
        }

        // With Ctrl held: a number shortcut accepts the n-th enabled result, K opens a menu like
        // Apps does, Home and End jump to the first or last enabled result, and F or L refocus the
        // box and select the query.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            var shortcutIndex = KeyboardHelper.GetNumberShortcutIndex(key);
            if (shortcutIndex >= 0)
            {
                e.Handled = AcceptResultAtIndex(shortcutIndex);
                return;
            }

            if (key == Key.K)
            {
                e.Handled = OpenSelectedResultContextMenu() || OpenSearchHeaderContextMenu(useMousePosition: false);
                return;
            }

            if (key is Key.End or Key.Home)
            {
                e.Handled = MoveSelection(key);
                return;
            }

            if (key is Key.F or Key.L)
            {
                SearchTextBox.Focus();
                SearchTextBox.SelectAll();
                e.Handled = true;
                return;
            }
        }

        switch (key)
        {
            // Escape first clears a non-empty query in normal mode. A second Escape, or any Escape
            // in selection mode, dismisses by hiding or closing.
            case Key.Escape:
                if (!_closeOnDismiss && !string.IsNullOrEmpty(Query))
                {
                    SetQuery(string.Empty);
                    e.Handled = true;
                    break;
                }

                if (_closeOnDismiss)
                {
                    SelectedItem = null;
                }

                Dismiss();
                e.Handled = true;
                break;

            // Enter accepts the selected enabled row only when results are current. If a search is
            // still running, the request is remembered against the current version and any
            // preferred selection is dropped, so the first enabled result of the final update is
            // accepted. A debounced search for this version starts at once instead of waiting for
            // the timer. Auto-repeat is swallowed so holding Enter doesn't invoke twice.
            case Key.Enter:
                if (e.IsRepeat)
                {
                    e.Handled = true;
                    break;
                }

                if (AreResultsCurrent &&
                    ResultsListBox.SelectedItem is SearchResultItem { IsEnabled: true })
                {
                    AcceptSelectedItem();
                }
                else if (IsSearching)
                {
                    _pendingActivationVersion = _requestVersion;
                    _preferredSelection = null;
                    _hasExplicitSelection = false;
                    if (_debounceVersion == _requestVersion)
                    {
                        FlushDebouncedSearch();
                    }
                }

                e.Handled = true;
                break;

            // Navigation keys are always marked handled so the caret in the text box does not
            // move; MoveSelection does nothing when results are stale.
            case Key.PageUp:
            case Key.PageDown:
            case Key.Up:
            case Key.Down:
                MoveSelection(key);
                e.Handled = true;
                break;
        }
    }

    /// <summary>
    /// A completed left click on an enabled row of current results selects and accepts it.
    /// ContainerFromElement maps the clicked visual to its row.
    /// </summary>
    private void ResultsListBox_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || !AreResultsCurrent ||
            e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(ResultsListBox, source) is not ListBoxItem { DataContext: SearchResultItem { IsEnabled: true } item })
        {
            return;
        }

        ResultsListBox.SelectedItem = item;
        _preferredSelection = item;
        _hasExplicitSelection = true;
        AcceptSelectedItem();
        e.Handled = true;
    }

    /// <summary>
    /// Swallows presses on disabled rows so they can't be selected. For current results, the
    /// pressed row becomes the explicit preference.
    /// </summary>
    private void ResultsListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left || e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(ResultsListBox, source) is not ListBoxItem { DataContext: SearchResultItem item })
        {
            return;
        }

        if (!item.IsEnabled)
        {
            e.Handled = true;
            return;
        }

        if (AreResultsCurrent)
        {
            _preferredSelection = item;
            _hasExplicitSelection = true;
        }
    }

    /// <summary>
    /// Right presses on disabled rows are swallowed so no selection or menu follows.
    /// </summary>
    private void ResultsListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Right && e.OriginalSource is DependencyObject source &&
            ItemsControl.ContainerFromElement(ResultsListBox, source) is ListBoxItem { DataContext: SearchResultItem item } &&
            !item.IsEnabled)
        {
            e.Handled = true;
        }
    }

    /// <summary>
    /// On right release over an enabled row of current results, the row is selected and made the
    /// explicit choice before its menu opens at the mouse. On disabled rows the event is only
    /// swallowed.
    /// </summary>
    private void ResultsListBox_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Right ||
            e.OriginalSource is not DependencyObject source ||
            ItemsControl.ContainerFromElement(ResultsListBox, source) is not ListBoxItem container)
        {
            return;
        }

        if (container.DataContext is SearchResultItem { IsEnabled: false })
        {
            e.Handled = true;
        }
        else if (AreResultsCurrent &&
                 _options.ResultContextMenuFactory is not null &&
                 container.DataContext is SearchResultItem item)
        {
            ResultsListBox.SelectedItem = item;
            _preferredSelection = item;
            _hasExplicitSelection = true;
            e.Handled = OpenResultContextMenu(item, container, useMousePosition: true);
        }
    }

    private void DebounceTimer_Tick(object? sender, EventArgs e)
    {
        FlushDebouncedSearch();
    }

    /// <summary>
    /// Consumes the pending debounce state before starting, so a timer tick and an Enter flush
    /// can't both start the same search; -1 means nothing was pending.
    /// </summary>
    private void FlushDebouncedSearch()
    {
        _debounceTimer.Stop();
        var version = _debounceVersion;
        var query = _debounceQuery;
        var searchTitle = _debounceSearchTitle;
        _debounceVersion = -1;
        _debounceQuery = string.Empty;
        _debounceSearchTitle = string.Empty;
        if (version >= 0)
        {
            StartSearch(version, query, searchTitle);
        }
    }

    /// <summary>
    /// Central entry point for every search. It captures the query and title and invalidates
    /// earlier work to get a new version. After each step that can run other code, such as
    /// cancellation callbacks or closing a menu, it re-checks currency and bails out if the window
    /// or query changed meanwhile.
    /// </summary>
    private void ScheduleSearch(bool immediate)
    {
        if (_isClosed || _isDismissing || !IsLoaded || !IsVisible)
        {
            return;
        }

        var query = Query;
        var searchTitle = SearchTitle;
        // Computed before the fields are overwritten. A repeat of the same query and title, as
        // from Refresh, keeps the user's chosen result, while a new query resets it.
        var sameScheduledSearch = string.Equals(_scheduledQuery, query, StringComparison.Ordinal) &&
            string.Equals(_scheduledSearchTitle, searchTitle, StringComparison.Ordinal);
        var version = InvalidatePendingSearch();
        _scheduledQuery = query;
        _scheduledSearchTitle = searchTitle;
        if (!IsCurrentSearch(version, query, searchTitle))
        {
            return;
        }

        CloseOpenContextMenu();
        if (!IsCurrentSearch(version, query, searchTitle))
        {
            return;
        }

        // With SearchOnEmptyQuery off, a blank query shows EmptyQueryText without calling any
        // search delegate.
        if (!_options.SearchOnEmptyQuery && string.IsNullOrWhiteSpace(query))
        {
            _preferredSelection = null;
            ApplyResults([], -1);
            SetSearching(false);
            ShowState(_options.EmptyQueryText, isError: false);
            return;
        }

        // The shown results are kept but dimmed and made non-interactive until the new request
        // commits.
        InvalidateResults();
        if (!sameScheduledSearch)
        {
            _preferredSelection = null;
            _hasExplicitSelection = false;
        }

        SetSearching(true);
        // The loading text appears only when nothing is listed; otherwise the dimmed old list
        // stays under the loading bar.
        ShowState(_results.Count == 0 ? _options.LoadingText : string.Empty, isError: false);
        // Immediate requests and a zero interval start now. Otherwise this request replaces any
        // pending debounced one; the timer was stopped by InvalidatePendingSearch, so it runs the
        // full interval again.
        if (immediate || _options.DebounceInterval == TimeSpan.Zero)
        {
            StartSearch(version, query, searchTitle);
            return;
        }

        _debounceVersion = version;
        _debounceQuery = query;
        _debounceSearchTitle = searchTitle;
        _debounceTimer.Start();
    }

    /// <summary>
    /// Re-checks currency because a timer tick or flush can arrive after the query changed. The
    /// task is discarded because RunSearchAsync reports its own failures through commits.
    /// </summary>
    private void StartSearch(long version, string query, string searchTitle)
    {
        if (!IsCurrentSearch(version, query, searchTitle))
        {
            return;
        }

        _ = RunSearchAsync(version, query, searchTitle);
    }

    /// <summary>
    /// Runs one request. Each streamed update, or the single awaited list, is snapshotted and
    /// committed only while CanCommit holds. Any other exception, including invalid updates and a
    /// stream that ends without IsComplete, becomes a failure commit unless the request is stale.
    /// Cancellation caused by a newer request is silent.
    /// </summary>
    private async Task RunSearchAsync(long version, string query, string searchTitle)
    {
        var cancellation = new CancellationTokenSource();
        // Owned by this run until another request replaces or cancels it.
        _searchCancellation = cancellation;

        try
        {
            // In streaming mode the token goes both to the delegate and to the enumerator.
            if (_options.SearchUpdatesAsync is { } streamSearch)
            {
                var completed = false;
                await using (var enumerator = streamSearch(query, searchTitle, cancellation.Token)
                    .WithCancellation(cancellation.Token)
                    .GetAsyncEnumerator())
                {
                    while (await enumerator.MoveNextAsync())
                    {
                        var update = enumerator.Current;
                        if (!CanCommit(version, query, searchTitle, cancellation))
                        {
                            return;
                        }

                        QueueSearchCommit(new DeferredSearchCommit(version, query, searchTitle,
                            SnapshotUpdate(update)));
                        // An IsComplete update ends the loop even if the stream would yield more.
                        if (update.IsComplete)
                        {
                            completed = true;
                            break;
                        }
                    }
                }

                // A stream that ends without IsComplete is turned into a failure by the general
                // catch below, but only if the request is still current.
                if (!completed && CanCommit(version, query, searchTitle, cancellation))
                {
                    throw new InvalidOperationException("渐进搜索结束时缺少完成状态。");
                }

                return;
            }

            // One-shot mode, used when no streaming delegate is set; the list becomes a single
            // complete update with no category summaries.
            var results = await _options.SearchAsync!(query, searchTitle, cancellation.Token);
            if (!CanCommit(version, query, searchTitle, cancellation))
            {
                return;
            }

            QueueSearchCommit(new DeferredSearchCommit(version, query, searchTitle,
                SnapshotUpdate(new SearchUpdate(results, [], IsComplete: true))));
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // A newer request cancelled this search; its continuation owns the result.
        }
        catch (Exception exception)
        {
            if (!CanCommit(version, query, searchTitle, cancellation))
            {
                return;
            }

            QueueSearchCommit(new DeferredSearchCommit(version, query, searchTitle, null, Failure: exception));
        }
        finally
        {
            // While a commit for this version is still deferred, the pending Enter and the
            // searching state are left for that commit to resolve; otherwise they are cleared
            // here. Only the run that still owns _searchCancellation may reset it and the loading
            // state, so a superseded run can't turn off a newer search's indicator.
            var hasDeferredCommit = _deferredSearchCommit?.Version == version;
            if (_pendingActivationVersion == version && !hasDeferredCommit)
            {
                _pendingActivationVersion = -1;
            }

            if (ReferenceEquals(_searchCancellation, cancellation))
            {
                _searchCancellation = null;
                if (!_isClosed && !hasDeferredCommit)
                {
                    SetSearching(false);
                }
            }

            cancellation.Dispose();
        }
    }

    /// <summary>
    /// Copies results and categories into arrays so later changes to the delegate's lists can't
    /// alter what is shown. Results are truncated to MaxResultCount when it is positive, so 120
    /// results with a limit of 50 keep the first 50. Null lists, null items, and categories with
    /// blank keys or negative counts throw, which RunSearchAsync reports as a search failure.
    /// </summary>
    private SearchUpdate SnapshotUpdate(SearchUpdate update)
    {
        if (update?.Results is null || update.Categories is null)
        {
            throw new InvalidOperationException("搜索更新的结果和分类不能为 null。");
        }

        var results = _options.MaxResultCount > 0
            ? update.Results.Take(_options.MaxResultCount).ToArray()
            : update.Results.ToArray();
        var categories = update.Categories.ToArray();
        if (results.Any(item => item is null) ||
            categories.Any(category => category is null ||
                string.IsNullOrWhiteSpace(category.Key) ||
                category.Count < 0))
        {
            throw new InvalidOperationException("搜索更新包含无效结果或分类。");
        }

        return new SearchUpdate(results, categories, update.IsComplete);
    }

    /// <summary>
    /// Drops commits for stale requests. A commit arriving during an IME composition, an open menu
    /// or a result callback is stored, replacing any earlier stored one; otherwise it is applied
    /// now.
    /// </summary>
    private void QueueSearchCommit(DeferredSearchCommit commit)
    {
        if (!IsCurrentSearch(commit.Version, commit.Query, commit.SearchTitle))
        {
            return;
        }

        if (_isTextCompositionActive || _openContextMenu is not null || _isInvokingResult)
        {
            // 构建新列表只是异步工作；提交才会改变 ListBox.ItemsSource，
            // 因此这里必须等输入法、右键菜单或调用方回调结束后再弹窗。
            _deferredSearchCommit = commit;
            return;
        }

        _deferredSearchCommit = null;
        ApplySearchCommit(commit);
    }

    /// <summary>
    /// Called when one of the blocking conditions ends. The stored commit is applied only once
    /// every condition has cleared, and is discarded if its request is no longer current.
    /// </summary>
    private void TryApplyDeferredSearchCommit()
    {
        var commit = _deferredSearchCommit;
        if (commit is null || _isTextCompositionActive || _openContextMenu is not null || _isInvokingResult)
        {
            return;
        }

        _deferredSearchCommit = null;
        if (IsCurrentSearch(commit.Version, commit.Query, commit.SearchTitle))
        {
            ApplySearchCommit(commit);
        }
    }

    /// <summary>
    /// A failure clears results and badges, shows SearchFailedText in the error brush with the
    /// exception message as tooltip, cancels a pending Enter and notifies SearchFailed. A success
    /// updates the badges and rows and keeps the loading state until IsComplete. While streaming,
    /// it keeps a requested result that hasn't appeared yet.
    /// </summary>
    private void ApplySearchCommit(DeferredSearchCommit commit)
    {
        if (commit.Failure is { } exception)
        {
            SetSearching(false);
            ClearCategorySummaries();
            ApplyResults([], -1);
            ShowState(_options.SearchFailedText, isError: true, exception.Message);
            _pendingActivationVersion = -1;
            Trace.TraceError("SearchWindow search failed: {0}", exception);
            NotifySearchFailed(exception);
            return;
        }

        var update = commit.Update!;
        SetSearching(!update.IsComplete);
        ApplyCategorySummaries(update.Categories);
        ApplyResults(update.Results, commit.Version, preserveMissingSelection: !update.IsComplete);
        // Empty-state text: a finished blank query shows EmptyQueryText, which is reachable when
        // SearchOnEmptyQuery is on. A finished non-blank query shows NoResultsText, and an
        // unfinished one keeps LoadingText.
        if (update.Results.Count == 0)
        {
            ShowState(update.IsComplete
                ? string.IsNullOrWhiteSpace(commit.Query) ? _options.EmptyQueryText : _options.NoResultsText
                : _options.LoadingText);
        }

        // Completing an earlier stream may arrive during a later search. Only
        // the exact final window may consume this keyboard request.
        if (update.IsComplete && _pendingActivationVersion == commit.Version)
        {
            _pendingActivationVersion = -1;
            AcceptSelectedItem();
        }
    }

    /// <summary>
    /// Matches category summaries to presets by key, ignoring case; with duplicate keys the last
    /// summary wins. Presets without a key or without a match get null, which BadgeText renders as
    /// its no-count placeholder.
    /// </summary>
    private void ApplyCategorySummaries(IReadOnlyList<SearchCategorySummary> categories)
    {
        var summaries = new Dictionary<string, SearchCategorySummary>(
            StringComparer.OrdinalIgnoreCase);
        foreach (var category in categories)
        {
            summaries[category.Key] = category;
        }

        foreach (var preset in _presetViews)
        {
            preset.SetSummary(
                preset.CategoryKey is not null &&
                summaries.TryGetValue(preset.CategoryKey, out var summary)
                    ? summary
                    : null);
        }
    }

    /// <summary>
    /// Used on failure and on every invalidation, so badges never show counts from an earlier
    /// request.
    /// </summary>
    private void ClearCategorySummaries()
    {
        foreach (var preset in _presetViews)
        {
            preset.SetSummary(null);
        }
    }

    /// <summary>
    /// A preset with a category is highlighted when its title equals the header title, or, when no
    /// title is set, when its category key is "all" in any casing. Presets without a category are
    /// never highlighted.
    /// </summary>
    private void UpdatePresetSelection()
    {
        foreach (var preset in _presetViews)
        {
            preset.SetSelected(
                preset.HasCategory &&
                (string.Equals(preset.Title, SearchTitle, StringComparison.Ordinal) ||
                 (SearchTitle.Length == 0 && string.Equals(preset.CategoryKey, "all",
                     StringComparison.OrdinalIgnoreCase))));
        }
    }

    /// <summary>
    /// A cancelled token means a newer request took over, even if the version checks would still
    /// pass.
    /// </summary>
    private bool CanCommit(long version, string query, string searchTitle, CancellationTokenSource cancellation)
    {
        return !cancellation.IsCancellationRequested && IsCurrentSearch(version, query, searchTitle);
    }

    /// <summary>
    /// A request stays current only while the window is open, loaded, shown and not dismissing, no
    /// newer version exists, and the live query and title still match the captured ones ordinally.
    /// </summary>
    private bool IsCurrentSearch(long version, string query, string searchTitle)
    {
        return !_isClosed && !_isDismissing && IsLoaded && IsVisible && version == _requestVersion &&
               string.Equals(Query, query, StringComparison.Ordinal) &&
               string.Equals(SearchTitle, searchTitle, StringComparison.Ordinal);
    }

    /// <summary>
    /// Publishes a result list. ItemsSource is reset only when the items differ by reference or
    /// count, so an identical update keeps the containers and scroll position. The selected row is
    /// the explicitly chosen result if it is present and enabled, otherwise the first enabled row,
    /// otherwise none. A resultsVersion of -1 marks the list as not current.
    /// </summary>
    private void ApplyResults(IReadOnlyList<SearchResultItem> results, long resultsVersion = -1,
        bool preserveMissingSelection = false)
    {
        // For example, two updates carrying the same three item objects in the same order leave
        // ItemsSource untouched.
        var itemsSourceUnchanged = _results.Count == results.Count &&
            _results.Zip(results).All(pair => ReferenceEquals(pair.First, pair.Second));
        _applyingResults = true;
        try
        {
            _results = results;
            _resultsVersion = resultsVersion;
            if (!itemsSourceUnchanged)
            {
                ResultsListBox.ItemsSource = results;
            }

            ResultsListBox.SelectedIndex = FindPreferredEnabledIndex(results, _hasExplicitSelection ? _preferredSelection : null);
            ResultsListBox.IsHitTestVisible = true;
            ResultsListBox.Opacity = 1;
            var selectedItem = ResultsListBox.SelectedItem as SearchResultItem;
            // With no enabled row, the preference is forgotten unless a streaming update may still
            // deliver it.
            if (selectedItem is null)
            {
                if (!preserveMissingSelection)
                {
                    _preferredSelection = null;
                }
            }
            else
            {
                // Preserve an explicit request for a result that is being
                // streamed. Results are presented in source order, so keep
                // that request in SelectedIndex until its stream appears.
                if (!_hasExplicitSelection || !preserveMissingSelection ||
                    _preferredSelection is null || AreSameResult(selectedItem, _preferredSelection))
                {
                    _preferredSelection = selectedItem;
                }

                if (!itemsSourceUnchanged)
                {
                    ResultsListBox.ScrollIntoView(selectedItem);
                }
            }
        }
        finally
        {
            _applyingResults = false;
        }

        // A non-empty list hides the state panel; for an empty one the caller's ShowState decides.
        if (results.Count > 0)
        {
            StatePanel.Visibility = Visibility.Collapsed;
        }

        UpdateResultsHostVisibility();
    }

    /// <summary>
    /// Only user-driven changes on current results count as explicit choices; programmatic changes
    /// inside ApplyResults are skipped through _applyingResults.
    /// </summary>
    private void ResultsListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_applyingResults || !AreResultsCurrent || ResultsListBox.SelectedItem is not SearchResultItem item)
        {
            return;
        }

        _preferredSelection = item;
        _hasExplicitSelection = true;
    }

    /// <summary>
    /// Remembers the current row so it can be re-selected if the same search returns it. It then
    /// clears the selection, blocks clicks and dims a non-empty list until AreResultsCurrent is
    /// true again.
    /// </summary>
    private void InvalidateResults()
    {
        _preferredSelection = ResultsListBox.SelectedItem as SearchResultItem;
        _resultsVersion = -1;
        ResultsListBox.SelectedIndex = -1;
        ResultsListBox.IsHitTestVisible = false;
        ResultsListBox.Opacity = _results.Count > 0 ? 0.58 : 1;
    }

    /// <summary>
    /// Toggles the loading bar and recomputes whether the results area is needed.
    /// </summary>
    private void SetSearching(bool value)
    {
        if (IsSearching == value)
        {
            return;
        }

        IsSearching = value;
        LoadingBar.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        UpdateResultsHostVisibility();
    }

    /// <summary>
    /// Shows a state message and hides the panel for blank text. When the text changed and a UI
    /// Automation client is listening, a LiveRegionChanged event is raised on the polite
    /// live-region text so screen readers announce it.
    /// </summary>
    private void ShowState(string? text, bool isError = false, string? toolTip = null)
    {
        var value = text ?? string.Empty;
        var changed = !string.Equals(StateText.Text, value, StringComparison.Ordinal);
        StateText.Text = value;
        StateText.Foreground = isError ? _errorBrush : _mutedTextBrush;
        StateText.ToolTip = string.IsNullOrWhiteSpace(toolTip) ? null : toolTip;
        StatePanel.Visibility = string.IsNullOrWhiteSpace(value) ? Visibility.Collapsed : Visibility.Visible;
        UpdateResultsHostVisibility();

        if (changed && StatePanel.Visibility == Visibility.Visible && IsLoaded &&
            AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            var peer = UIElementAutomationPeer.FromElement(StateText) ??
                       UIElementAutomationPeer.CreatePeerForElement(StateText);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    /// <summary>
    /// Moves among enabled rows only. With enabled rows at indices [0, 2, 3, 5] and row 3 selected
    /// (position 2), Down selects 5, a further Down wraps to 0, and Up from 0 wraps to 5. With no
    /// row selected, Down starts at the first row and Up at the last. PageUp and PageDown step by
    /// the rows that fit the list height, so 433 / 54 gives 8, clamped to the ends. Focus returns
    /// to the search box.
    /// </summary>
    private bool MoveSelection(Key key)
    {
        if (!AreResultsCurrent)
        {
            return false;
        }

        var enabledIndices = _results
            .Select((item, index) => new { item, index })
            .Where(pair => pair.item.IsEnabled)
            .Select(pair => pair.index)
            .ToArray();
        if (enabledIndices.Length == 0)
        {
            return false;
        }

        var enabledPosition = Array.IndexOf(enabledIndices, ResultsListBox.SelectedIndex);
        if (enabledPosition < 0)
        {
            enabledPosition = key is Key.Up or Key.PageUp or Key.Home ? 0 : -1;
        }

        var visibleRows = Math.Max(1, (int)(ResultsListBox.ActualHeight / ResultRowExtent));
        var nextPosition = key switch
        {
            Key.Up => (enabledPosition - 1 + enabledIndices.Length) % enabledIndices.Length,
            Key.Down => (enabledPosition + 1) % enabledIndices.Length,
            Key.PageUp => Math.Max(0, enabledPosition - visibleRows),
            Key.PageDown => Math.Min(enabledIndices.Length - 1, enabledPosition + visibleRows),
            Key.Home => 0,
            Key.End => enabledIndices.Length - 1,
            _ => enabledPosition
        };
        // Guards the default case, where having no selection leaves the position at -1.
        nextPosition = Math.Max(0, nextPosition);
        ResultsListBox.SelectedIndex = enabledIndices[nextPosition];
        _preferredSelection = ResultsListBox.SelectedItem as SearchResultItem;
        _hasExplicitSelection = true;
        ResultsListBox.ScrollIntoView(ResultsListBox.SelectedItem);
        SearchTextBox.Focus();
        return true;
    }

    /// <summary>
    /// The shortcut index counts enabled rows only: with row 1 disabled, index 1 selects row 2. An
    /// index past the enabled count does nothing and returns false, so the key stays unhandled.
    /// </summary>
    private bool AcceptResultAtIndex(int shortcutIndex)
    {
        if (!AreResultsCurrent || shortcutIndex < 0)
        {
            return false;
        }

        var enabledIndices = _results
            .Select((item, index) => new { item, index })
            .Where(pair => pair.item.IsEnabled)
            .Select(pair => pair.index)
            .ToArray();
        if (shortcutIndex >= enabledIndices.Length)
        {
            return false;
        }

        ResultsListBox.SelectedIndex = enabledIndices[shortcutIndex];
        _preferredSelection = ResultsListBox.SelectedItem as SearchResultItem;
        _hasExplicitSelection = true;
        ResultsListBox.ScrollIntoView(ResultsListBox.SelectedItem);
        AcceptSelectedItem();
        return true;
    }

    /// <summary>
    /// Single path for invoking a result. It ignores calls while an earlier invocation runs or when
    /// the list is stale, and it clears any pending Enter and records the item as the explicit
    /// choice before handing off.
    /// </summary>
    private void AcceptSelectedItem()
    {
        if (_isInvokingResult || !AreResultsCurrent ||
            ResultsListBox.SelectedItem is not SearchResultItem { IsEnabled: true } item)
        {
            return;
        }

        _pendingActivationVersion = -1;
        _preferredSelection = item;
        _hasExplicitSelection = true;
        _ = InvokeResultAsync(item, Query);
    }

    /// <summary>
    /// Sets SelectedItem first so ShowSelection can return it, then dismisses in selection mode or
    /// when unpinned with HideOnResultInvoked. The async result handler runs only outside selection
    /// mode and receives the query as it was when the result was accepted. Handler failures are
    /// traced and reported, never thrown.
    /// </summary>
    private async Task InvokeResultAsync(SearchResultItem item, string query)
    {
        var invocationVersion = ++_resultInvocationVersion;
        _isInvokingResult = true;
        SelectedItem = item;
        var shouldDismiss = _closeOnDismiss || (!IsPinned && _options.HideOnResultInvoked);
        try
        {
            if (shouldDismiss)
            {
                Dismiss();
            }

            if (!_closeOnDismiss && _options.ResultHandlerAsync is not null)
            {
                await _options.ResultHandlerAsync(this, item, query);
            }
        }
        catch (Exception exception)
        {
            Trace.TraceError("SearchWindow result invocation failed: {0}", exception);
            NotifyInteractionFailed(exception);
        }
        finally
        {
            // If another invocation started or CancelActiveWork ran in the meantime, the version
            // differs and this block leaves the flag alone. Otherwise any commit held during the
            // callback is applied, and focus returns to the box when the window stayed open.
            if (invocationVersion == _resultInvocationVersion)
            {
                _isInvokingResult = false;
                TryApplyDeferredSearchCommit();
                if (!shouldDismiss && !_isClosed && IsVisible)
                {
                    SearchTextBox.Focus();
                }
            }
        }
    }

    /// <summary>
    /// Opens the menu for the selected enabled row, placed below it. The row is scrolled into view
    /// and layout is forced first, because the virtualizing list may not have generated its
    /// container yet.
    /// </summary>
    private bool OpenSelectedResultContextMenu()
    {
        if (!AreResultsCurrent || _options.ResultContextMenuFactory is null ||
            ResultsListBox.SelectedItem is not SearchResultItem { IsEnabled: true } item)
        {
            return false;
        }

        ResultsListBox.ScrollIntoView(item);
        ResultsListBox.UpdateLayout();
        if (ResultsListBox.ItemContainerGenerator.ContainerFromItem(item) is not ListBoxItem container)
        {
            return false;
        }

        return OpenResultContextMenu(item, container, useMousePosition: false);
    }

    /// <summary>
    /// Builds the header menu from the factory and places it at the mouse or below the header.
    /// Factory exceptions are reported and treated as the menu not opening.
    /// </summary>
    private bool OpenSearchHeaderContextMenu(bool useMousePosition)
    {
        if (_options.SearchHeaderContextMenuFactory is null || SearchHeaderHost.Visibility != Visibility.Visible)
        {
            return false;
        }

        CloseOpenContextMenu();
        ContextMenu? menu;
        try
        {
            menu = _options.SearchHeaderContextMenuFactory(this);
        }
        catch (Exception exception)
        {
            Trace.TraceError("SearchWindow header context menu creation failed: {0}", exception);
            NotifyInteractionFailed(exception);
            return false;
        }

        return menu is not null && OpenContextMenu(
            menu,
            SearchHeaderHost,
            useMousePosition ? PlacementMode.MousePoint : PlacementMode.Bottom,
            defaultDataContext: this,
            canOpen: CanOpenSearchHeaderContextMenu);
    }

    /// <summary>
    /// Captures the request version and query before calling the factory. The menu opens only if
    /// both are still current afterwards, since the factory runs caller code that may change them.
    /// </summary>
    private bool OpenResultContextMenu(SearchResultItem item, FrameworkElement placementTarget, bool useMousePosition)
    {
        CloseOpenContextMenu();
        var query = Query;
        var requestVersion = _requestVersion;
        ContextMenu? menu;
        try
        {
            menu = _options.ResultContextMenuFactory?.Invoke(this, item, query);
        }
        catch (Exception exception)
        {
            Trace.TraceError("SearchWindow context menu creation failed: {0}", exception);
            NotifyInteractionFailed(exception);
            return false;
        }

        return menu is not null && OpenContextMenu(
            menu,
            placementTarget,
            useMousePosition ? PlacementMode.MousePoint : PlacementMode.Bottom,
            defaultDataContext: item,
            canOpen: () => CanOpenResultContextMenu(requestVersion, query));
    }

    /// <summary>
    /// Shared opening routine. canOpen is checked before and again after setup, since assigning
    /// DataContext and resources can run bindings. _openContextMenu is set before IsOpen so commits
    /// arriving while the menu opens are deferred. If the menu doesn't stay open, the subscription
    /// and field are rolled back and false is returned. A DataContext already set by the factory is
    /// kept.
    /// </summary>
    private bool OpenContextMenu(
        ContextMenu menu,
        FrameworkElement placementTarget,
        PlacementMode placement,
        object defaultDataContext,
        Func<bool> canOpen)
    {
        if (!canOpen())
        {
            return false;
        }

        menu.DataContext ??= defaultDataContext;
        ApplyContextMenuResources(menu);
        menu.PlacementTarget = placementTarget;
        menu.Placement = placement;
        menu.Closed += ContextMenu_Closed;
        if (!canOpen())
        {
            menu.Closed -= ContextMenu_Closed;
            return false;
        }

        _openContextMenu = menu;
        menu.IsOpen = true;
        if (!menu.IsOpen)
        {
            menu.Closed -= ContextMenu_Closed;
            _openContextMenu = null;
            return false;
        }

        return true;
    }

    private bool CanOpenSearchHeaderContextMenu()
    {
        return !_isClosed && IsVisible && SearchHeaderHost.Visibility == Visibility.Visible;
    }

    private bool CanOpenResultContextMenu(long requestVersion, string query)
    {
        return !_isClosed && IsVisible && AreResultsCurrent &&
               requestVersion == _requestVersion && string.Equals(Query, query, StringComparison.Ordinal);
    }

    /// <summary>
    /// Ignores menus that were replaced or closed by CloseOpenContextMenu. The follow-up runs at
    /// Input priority so activation has settled. The window is dismissed if focus left it;
    /// otherwise the search box regains focus. A commit held while the menu was open is then
    /// applied.
    /// </summary>
    private void ContextMenu_Closed(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu || !ReferenceEquals(menu, _openContextMenu))
        {
            return;
        }

        menu.Closed -= ContextMenu_Closed;
        _openContextMenu = null;
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (_isClosed || _isDismissing || !IsVisible)
            {
                return;
            }

            if (ShouldDismissWhenInactive())
            {
                Dismiss();
            }
            else if (IsActive)
            {
                SearchTextBox.Focus();
            }

            TryApplyDeferredSearchCommit();
        });
    }

    /// <summary>
    /// Themes a factory-built menu with this window's brushes, but only for properties still at
    /// their default or default-style value, so brushes the factory set explicitly or through its
    /// own style are kept.
    /// </summary>
    private void ApplyContextMenuResources(ContextMenu menu)
    {
        if (UsesDefaultStyleValue(menu, Control.BackgroundProperty) &&
            Resources["SearchSurfaceBrush"] is Brush background)
        {
            menu.Background = background;
        }

        if (UsesDefaultStyleValue(menu, Control.ForegroundProperty) &&
            Resources["SearchTextBrush"] is Brush foreground)
        {
            menu.Foreground = foreground;
        }

        if (UsesDefaultStyleValue(menu, Control.BorderBrushProperty) &&
            Resources["SearchBorderBrush"] is Brush border)
        {
            menu.BorderBrush = border;
        }
    }

    /// <summary>
    /// True only for a value that is not animated, coerced or an expression, and that comes from
    /// the property default or the default style, including its triggers.
    /// </summary>
    private static bool UsesDefaultStyleValue(DependencyObject target, DependencyProperty property)
    {
        var source = DependencyPropertyHelper.GetValueSource(target, property);
        return !source.IsAnimated && !source.IsCoerced && !source.IsExpression &&
               source.BaseValueSource is BaseValueSource.Default or
                   BaseValueSource.DefaultStyle or BaseValueSource.DefaultStyleTrigger;
    }

    /// <summary>
    /// Detaches Closed before closing so ContextMenu_Closed does not run its dismiss and focus
    /// logic for menus closed here.
    /// </summary>
    private void CloseOpenContextMenu()
    {
        var menu = _openContextMenu;
        _openContextMenu = null;
        if (menu is null)
        {
            return;
        }

        menu.Closed -= ContextMenu_Closed;
        menu.IsOpen = false;
    }

    /// <summary>
    /// The clear button is Hidden rather than Collapsed so its column keeps its width and the text
    /// box does not resize as text appears.
    /// </summary>
    private void UpdateSearchChrome()
    {
        var empty = string.IsNullOrEmpty(Query);
        PlaceholderText.Visibility = empty ? Visibility.Visible : Visibility.Collapsed;
        ClearButton.Visibility = empty ? Visibility.Hidden : Visibility.Visible;
    }

    /// <summary>
    /// Resolves each themed brush from a list of candidate resource keys, searched in order in the
    /// owner and then in the application. Each falls back to a system or fixed brush; the input
    /// brush falls back to the surface brush. The results are published under the Search* keys that
    /// the XAML uses through DynamicResource and that ApplyContextMenuResources uses. The error and
    /// muted brushes are also cached for ShowState.
    /// </summary>
    private void ApplyOwnerResources()
    {
        var owner = Owner;
        var surface = FindBrush(owner, SystemColors.WindowBrush,
            "BgWindow", "BgPanel", "WindowBackgroundBrush", "ContentBackgroundBrush");
        var input = FindBrush(owner, surface, "BgSearch", "BgInput", "BgCard", "BgWindow",
            "SearchBackgroundBrush", "TitleBackgroundBrush");
        var text = FindBrush(owner, SystemColors.ControlTextBrush, "FgPrimary", "BodyTextBrush",
            "ControlForegroundBrush");
        var muted = FindBrush(owner, SystemColors.GrayTextBrush, "FgSecondary", "MutedTextBrush",
            "SubtleTextBrush");
        var border = FindBrush(owner, SystemColors.ActiveBorderBrush, "BorderLine", "BorderInput",
            "BorderBrush", "WindowBorderBrush", "DividerBrush");
        var accent = FindBrush(owner, SystemColors.HighlightBrush, "StrongSelectionBrush",
            "AccentBrush");
        var preset = FindBrush(owner, SystemColors.ControlBrush, "BgSoft", "BgCard", "BgSearch");
        var selection = FindBrush(owner, new SolidColorBrush(Color.FromArgb(22, 0, 120, 212)),
            "BgSelected", "SearchSelectedItemBackgroundBrush", "SecondaryRegionBrush",
            "GroupBackgroundBrush", "PressedBrush");
        var hover = FindBrush(owner, new SolidColorBrush(Color.FromArgb(12, 0, 0, 0)),
            "BgHover", "ControlItemMouseOverBackground", "SecondaryRegionBrush", "HoverBrush");
        var error = FindBrush(owner, Brushes.Firebrick, "DangerBrush");

        _errorBrush = error;
        _mutedTextBrush = muted;
        Resources["SearchSurfaceBrush"] = surface;
        Resources["SearchInputBrush"] = input;
        Resources["SearchTextBrush"] = text;
        Resources["SearchMutedTextBrush"] = muted;
        Resources["SearchBorderBrush"] = border;
        Resources["SearchPresetBrush"] = preset;
        Resources["SearchAccentBrush"] = accent;
        Resources["SearchSelectionBrush"] = selection;
        Resources["SearchHoverBrush"] = hover;
    }

    /// <summary>
    /// Dismisses in the mode the window was opened in: close in selection mode, hide otherwise.
    /// </summary>
    private void Dismiss()
    {
        DismissCore(_closeOnDismiss);
    }

    /// <summary>
    /// _isDismissing blocks re-entry, such as a Deactivated event raised by Close or Hide calling
    /// Dismiss again. It also keeps ScheduleSearch from starting new work while the window hides.
    /// </summary>
    private void DismissCore(bool close)
    {
        if (_isDismissing || _isClosed)
        {
            return;
        }

        _isDismissing = true;
        try
        {
            if (close)
            {
                Close();
            }
            else
            {
                HideSearchCore();
            }
        }
        finally
        {
            _isDismissing = false;
        }
    }

    /// <summary>
    /// Cancels work before hiding so no commit lands on the hidden window, then clears the list and
    /// state so a later ShowSearch starts empty. Clearing the query depends on ClearQueryOnHide.
    /// </summary>
    private void HideSearchCore()
    {
        CancelActiveWork();
        if (IsVisible)
        {
            Hide();
        }

        ApplyResults([]);
        ShowState(string.Empty);
        if (_options.ClearQueryOnHide)
        {
            SetQueryCore(string.Empty);
        }
    }

    /// <summary>
    /// Abandons a running result invocation by bumping its version, closes any menu, invalidates
    /// searches and stops the loading bar.
    /// </summary>
    private void CancelActiveWork()
    {
        _resultInvocationVersion++;
        _isInvokingResult = false;
        CloseOpenContextMenu();
        InvalidatePendingSearch();
        SetSearching(false);
    }

    /// <summary>
    /// Drops every pending piece of the previous request: the debounce, the pending Enter, the
    /// deferred commit and the badges. It then advances _requestVersion and cancels the running
    /// search. The source is detached from the field before cancelling, so its callbacks see no
    /// running search. Returns the new version for the caller's request.
    /// </summary>
    private long InvalidatePendingSearch()
    {
        _debounceTimer.Stop();
        _debounceVersion = -1;
        _pendingActivationVersion = -1;
        _debounceQuery = string.Empty;
        _debounceSearchTitle = string.Empty;
        _deferredSearchCommit = null;
        ClearCategorySummaries();

        var version = ++_requestVersion;
        var cancellation = _searchCancellation;
        _searchCancellation = null;
        CancelSafely(cancellation);
        return version;
    }

    private static void CancelSafely(CancellationTokenSource? cancellation)
    {
        if (cancellation is null)
        {
            return;
        }

        try
        {
            cancellation.Cancel();
        }
        catch (AggregateException exception)
        {
            // Callback failures are observed by the request task that registered
            // them; a superseded search must not turn into another UI failure.
            Trace.TraceError("SearchWindow cancellation callback failed: {0}", exception);
        }
    }

    /// <summary>
    /// Dismiss on deactivation only applies to a shown, inactive window that is not closing or
    /// dismissing, has no open menu and no visible owned window, and is either in selection mode or
    /// unpinned.
    /// </summary>
    private bool ShouldDismissWhenInactive()
    {
        return !_isClosed && !_isClosing && !_isDismissing && IsVisible && !IsActive &&
               _openContextMenu is null &&
               (_closeOnDismiss || !IsPinned) &&
               !OwnedWindows.Cast<Window>().Any(window => window.IsVisible);
    }

    /// <summary>
    /// The results area collapses only when there are no rows, no state message and no running
    /// search; with SizeToContent this shrinks the window to the search bar.
    /// </summary>
    private void UpdateResultsHostVisibility()
    {
        ResultsHost.Visibility = _results.Count > 0 ||
                                 StatePanel.Visibility == Visibility.Visible ||
                                 IsSearching
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    /// <summary>
    /// Places the window at the configured location, records its monitor and limits the width to
    /// that monitor's work area.
    /// </summary>
    private void ApplyWindowLocation()
    {
        WindowHelper.SetLocation(this, _options.Location);
        CaptureTargetMonitor();
        if (TryGetTargetWorkArea(out var workArea))
        {
            UpdateWidthConstraints(workArea);
        }
    }

    /// <summary>
    /// Coalesces bounds work into one ContextIdle callback, which runs after layout and input.
    /// Width constraints are set before clamping so the clamp uses the final width, and then the
    /// list height is fitted to the remaining space. Without a target work area, it falls back to
    /// clamping to the work area the window is currently on.
    /// </summary>
    private void QueueWindowBoundsUpdate()
    {
        if (_boundsUpdatePending || _isDraggingHeader || !IsLoaded || _isClosed || !IsVisible)
        {
            return;
        }

        _boundsUpdatePending = true;
        Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
        {
            _boundsUpdatePending = false;
            if (_isClosed || !IsVisible || _isDraggingHeader)
            {
                return;
            }

            if (TryGetTargetWorkArea(out var workArea))
            {
                UpdateWidthConstraints(workArea);
                WindowHelper.ClampToWorkArea(this, workArea);
                UpdateResultsMaxHeight(workArea);
            }
            else
            {
                UpdateResultsMaxHeight(null);
                WindowHelper.ClampToCurrentWorkArea(this);
            }
        });
    }

    /// <summary>
    /// Caps the list at MaxVisibleResultCount rows. Once loaded, it also caps the list at the space
    /// below the window top (for UpperCenter) or at the whole work-area height, minus WorkAreaGap
    /// and the chrome outside the list. When at least one row fits, the cap is rounded down to
    /// whole rows. Example: an extent of 54 with 8 visible rows gives 433, while 300 units
    /// available gives floor(299 / 54) = 5 rows, so 271.
    /// </summary>
    private void UpdateResultsMaxHeight(RECT? targetWorkArea = null)
    {
        var preferredResultsHeight = _options.MaxVisibleResultCount * ResultRowExtent +
                                     ResultsBorderHeight;
        var maxResultsHeight = preferredResultsHeight;
        if (IsLoaded && targetWorkArea is { } workArea)
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle != IntPtr.Zero && WindowHelper.TryGetWindowBounds(handle, out var windowBounds))
            {
                var dpi = DpiHelper.GetDpiFromHwnd(handle);
                // Work-area and window bounds are in device pixels, so they are divided by the DPI
                // scale to get device-independent units.
                var availableWindowHeight =
                    _options.Location == WindowLocation.UpperCenter
                        ? (workArea.Bottom - Math.Max(windowBounds.Top, workArea.Top)) / dpi.DpiScaleY -
                          WorkAreaGap
                        : workArea.Height / dpi.DpiScaleY - WorkAreaGap;
                // Chrome is everything in the window outside the results area, measured from the
                // current layout.
                var chromeHeight = Math.Max(0,
                    ActualHeight - ResultsHost.ActualHeight);
                var availableResultsHeight = Math.Max(1,
                    availableWindowHeight - chromeHeight);
                if (availableResultsHeight >= ResultRowExtent + ResultsBorderHeight)
                {
                    availableResultsHeight = Math.Max(1,
                            (int)Math.Floor((availableResultsHeight - ResultsBorderHeight) /
                                            ResultRowExtent)) *
                        ResultRowExtent +
                        ResultsBorderHeight;
                }

                maxResultsHeight = Math.Min(preferredResultsHeight, availableResultsHeight);
            }
        }

        // Skips near-equal assignments so repeated bounds updates with tiny rounding differences
        // don't keep resizing the list.
        if (Math.Abs(ResultsListBox.MaxHeight - maxResultsHeight) > 0.1)
        {
            ResultsListBox.MaxHeight = maxResultsHeight;
        }
    }

    /// <summary>
    /// Limits the width to the work-area width in device-independent units minus the gap. Example:
    /// 1920 pixels at 150% scale gives 1280 - 12 = 1268, so MinWidth stays 420, while 600 pixels at
    /// 150% gives 388, so both bounds become 388. MinWidth is lowered before MaxWidth shrinks below
    /// it, and MaxWidth is raised before MinWidth grows.
    /// </summary>
    private void UpdateWidthConstraints(RECT workArea)
    {
        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var dpi = DpiHelper.GetDpiFromHwnd(handle);
        var availableWidth = Math.Max(1, workArea.Width / dpi.DpiScaleX - WorkAreaGap);
        var effectiveMinimum = Math.Min(PreferredMinWindowWidth, availableWidth);
        if (availableWidth < MinWidth)
        {
            MinWidth = effectiveMinimum;
            MaxWidth = availableWidth;
        }
        else
        {
            MaxWidth = availableWidth;
            MinWidth = effectiveMinimum;
        }
    }

    /// <summary>
    /// Records the monitor nearest the window together with its centre point. If the handle isn't
    /// created yet, both stay cleared and later lookups use the window's current monitor.
    /// </summary>
    private void CaptureTargetMonitor()
    {
        _targetMonitor = IntPtr.Zero;
        _targetMonitorAnchor = null;

        var handle = new WindowInteropHelper(this).Handle;
        if (handle == IntPtr.Zero)
        {
            return;
        }

        var monitor = NativeMethods.MonitorFromWindow(handle, NativeMethods.MONITOR_DEFAULTTONEAREST);
        TrySetTargetMonitor(monitor, out _);
    }

    /// <summary>
    /// Tries the remembered monitor first. If its info can't be read, it uses the monitor nearest
    /// the remembered centre point, or, without one, the monitor nearest the window. A successful
    /// lookup re-records that monitor.
    /// </summary>
    private bool TryGetTargetWorkArea(out RECT workArea)
    {
        if (TrySetTargetMonitor(_targetMonitor, out workArea))
        {
            return true;
        }

        IntPtr monitor;
        if (_targetMonitorAnchor is { } anchor)
        {
            monitor = NativeMethods.MonitorFromPoint(anchor, NativeMethods.MONITOR_DEFAULTTONEAREST);
        }
        else
        {
            var handle = new WindowInteropHelper(this).Handle;
            if (handle == IntPtr.Zero)
            {
                workArea = default;
                return false;
            }

            monitor = NativeMethods.MonitorFromWindow(handle, NativeMethods.MONITOR_DEFAULTTONEAREST);
        }

        return TrySetTargetMonitor(monitor, out workArea);
    }

    /// <summary>
    /// Reads the monitor's info and, on success, stores it as the target with its centre as the
    /// anchor; a monitor spanning X 1920 to 4480 gives anchor X 1920 + 2560 / 2 = 3200. Returns
    /// false for a null handle, a failed lookup or an empty work area, and the last case still
    /// updates the stored target.
    /// </summary>
    private bool TrySetTargetMonitor(IntPtr monitor, out RECT workArea)
    {
        workArea = default;
        if (monitor == IntPtr.Zero)
        {
            return false;
        }

        var monitorInfo = MONITORINFO.Create();
        if (!NativeMethods.GetMonitorInfo(monitor, ref monitorInfo))
        {
            return false;
        }

        _targetMonitor = monitor;
        _targetMonitorAnchor = new POINT
        {
            X = monitorInfo.rcMonitor.Left + monitorInfo.rcMonitor.Width / 2,
            Y = monitorInfo.rcMonitor.Top + monitorInfo.rcMonitor.Height / 2
        };
        workArea = monitorInfo.rcWork;
        return !workArea.IsEmpty;
    }

    /// <summary>
    /// Index of the first enabled row, or -1 when there is none, including for an empty list.
    /// </summary>
    private static int FindFirstEnabledIndex(IReadOnlyList<SearchResultItem> results)
    {
        for (var i = 0; i < results.Count; i++)
        {
            if (results[i].IsEnabled)
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Index of the enabled row that AreSameResult matches to preferred; falls back to the first
    /// enabled row when preferred is null, missing or disabled.
    /// </summary>
    private static int FindPreferredEnabledIndex(IReadOnlyList<SearchResultItem> results, SearchResultItem? preferred)
    {
        if (preferred is not null)
        {
            for (var i = 0; i < results.Count; i++)
            {
                var item = results[i];
                if (item.IsEnabled && AreSameResult(item, preferred))
                {
                    return i;
                }
            }
        }

        return FindFirstEnabledIndex(results);
    }

    /// <summary>
    /// Identity across result lists whose items may be new objects. If either side has a StableKey,
    /// both keys must be equal, so a keyed item never matches an unkeyed one. Otherwise Data must
    /// be null on both sides or equal by reference or Equals, with a throwing Equals counting as
    /// different. Title, DataType and Hint must also match ordinally, so two unkeyed items with
    /// equal Data but different Hint are different results.
    /// </summary>
    private static bool AreSameResult(SearchResultItem left, SearchResultItem right)
    {
        if (!string.IsNullOrWhiteSpace(left.StableKey) || !string.IsNullOrWhiteSpace(right.StableKey))
        {
            return !string.IsNullOrWhiteSpace(left.StableKey) &&
                   string.Equals(left.StableKey, right.StableKey, StringComparison.Ordinal);
        }

        if (left.Data is not null || right.Data is not null)
        {
            if (left.Data is null || right.Data is null)
            {
                return false;
            }

            if (!ReferenceEquals(left.Data, right.Data))
            {
                try
                {
                    if (!Equals(left.Data, right.Data))
                    {
                        return false;
                    }
                }
                catch (Exception exception)
                {
                    Trace.TraceWarning("SearchWindow result identity comparison failed: {0}", exception);
                    return false;
                }
            }
        }

        return string.Equals(left.Title, right.Title, StringComparison.Ordinal) &&
               string.Equals(left.DataType, right.DataType, StringComparison.Ordinal) &&
               string.Equals(left.Hint, right.Hint, StringComparison.Ordinal);
    }

    /// <summary>
    /// Checks each key in order, owner before application, and returns the first brush found, so an
    /// earlier key in the application wins over a later key in the owner.
    /// </summary>
    private static Brush FindBrush(Window? owner, Brush fallback, params string[] keys)
    {
        foreach (var key in keys)
        {
            if (owner?.TryFindResource(key) is Brush ownerBrush)
            {
                return ownerBrush;
            }

            if (Application.Current?.TryFindResource(key) is Brush applicationBrush)
            {
                return applicationBrush;
            }
        }

        return fallback;
    }

    /// <summary>
    /// Blank or whitespace-only text falls back; for example, "  " becomes the fallback.
    /// </summary>
    private static string NormalizeText(string? text, string fallback)
    {
        return string.IsNullOrWhiteSpace(text) ? fallback : text;
    }

    /// <summary>
    /// An exception from the SearchFailed callback is traced and never escapes into the dispatcher.
    /// </summary>
    private void NotifySearchFailed(Exception exception)
    {
        try
        {
            _options.SearchFailed?.Invoke(exception);
        }
        catch (Exception callbackException)
        {
            Trace.TraceError("SearchWindow SearchFailed callback failed: {0}", callbackException);
        }
    }

    /// <summary>
    /// An exception from the InteractionFailed callback is traced and never escapes into the
    /// dispatcher.
    /// </summary>
    private void NotifyInteractionFailed(Exception exception)
    {
        try
        {
            _options.InteractionFailed?.Invoke(exception);
        }
        catch (Exception callbackException)
        {
            Trace.TraceError("SearchWindow InteractionFailed callback failed: {0}", callbackException);
        }
    }

    /// <summary>
    /// Rejects options the window can't honour: a negative debounce, or one longer than the
    /// Int32.MaxValue milliseconds a DispatcherTimer interval accepts; a non-finite or non-positive
    /// width or row height; a non-positive visible row count; an undefined location; and the
    /// location modes that restore a previous position or fill the screen.
    /// </summary>
    private static void ValidateOptions(SearchWindowOptions options)
    {
        if (options.DebounceInterval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(options.DebounceInterval));
        }

        if (options.DebounceInterval > TimeSpan.FromMilliseconds(int.MaxValue))
        {
            throw new ArgumentOutOfRangeException(nameof(options.DebounceInterval));
        }

        if (!double.IsFinite(options.Width) || options.Width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options.Width));
        }

        if (!double.IsFinite(options.ResultRowHeight) || options.ResultRowHeight <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options.ResultRowHeight));
        }

        if (options.MaxVisibleResultCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(options.MaxVisibleResultCount));
        }

        if (!Enum.IsDefined(options.Location))
        {
            throw new ArgumentOutOfRangeException(nameof(options.Location));
        }

        if (options.Location is WindowLocation.KeepLastLocation or WindowLocation.FullScreen)
        {
            throw new ArgumentOutOfRangeException(nameof(options.Location), options.Location,
                "SearchWindow 不支持自动恢复或全屏定位。");
        }
    }

    /// <summary>
    /// A commit carries the identity of the request it belongs to and either a snapshotted update
    /// or the failure to show.
    /// </summary>
    private sealed record DeferredSearchCommit(
        long Version,
        string Query,
        string SearchTitle,
        SearchUpdate? Update,
        Exception? Failure = null);

    /// <summary>
    /// Per-preset view model for the preset strip. It raises PropertyChanged for the badge, tooltip
    /// and highlight so the template updates without rebuilding the list.
    /// </summary>
    private sealed class SearchPresetView : INotifyPropertyChanged
    {
        private SearchCategorySummary? _summary;
        private bool _isSelected;

        public SearchPresetView(SearchInputPreset preset)
        {
            Preset = preset;
        }

        public SearchInputPreset Preset { get; }

        public string Title => Preset.Title;
        public object? Icon => Preset.Icon;
        public bool IsEnabled => Preset.IsEnabled;
        public string? CategoryKey => Preset.CategoryKey;
        public bool HasCategory => !string.IsNullOrWhiteSpace(CategoryKey);
        public bool IsSelected => _isSelected;

        /// <summary>
        /// Shows the count with current-culture grouping plus a suffix: an ellipsis while the
        /// category is still searching, or a plus when the count is limited. For example, 1234
        /// limited gives "1,234+" in an en-US culture. With no count, it shows an ellipsis while
        /// searching and a dash otherwise.
        /// </summary>
        public string BadgeText
        {
            get
            {
                if (_summary?.Count is not { } count)
                {
                    return _summary?.IsSearching == true ? "…" : "—";
                }

                return count.ToString("N0", CultureInfo.CurrentCulture) +
                       (_summary.IsSearching ? "…" : _summary.IsLimited ? "+" : string.Empty);
            }
        }

        /// <summary>
        /// A non-blank summary message replaces the preset's own tooltip.
        /// </summary>
        public string? ToolTip
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_summary?.Message))
                {
                    return _summary.Message;
                }

                return Preset.ToolTip;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Skips notification when the new summary equals the old one by Equals, including when
        /// both are null.
        /// </summary>
        public void SetSummary(SearchCategorySummary? summary)
        {
            if (Equals(_summary, summary))
            {
                return;
            }

            _summary = summary;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(BadgeText)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ToolTip)));
        }

        public void SetSelected(bool selected)
        {
            if (_isSelected == selected)
            {
                return;
            }

            _isSelected = selected;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
        }
    }
}
