/*
 * Keeps at most one pet window, one recent-items panel and one settings window alive, and wires
 * their events into shared static state. EnsurePet builds the pet and panel, while Stop and
 * PetWindow_Closed tear everything down. Hover, click, drag and pin events drive a 320 ms hide
 * timer that decides when the panel closes. Foreground-window changes, a full-screen monitor and a
 * 4-second polling timer all feed ScheduleVisibilityCheck, which debounces on a thread-pool timer.
 * It then marshals the final hide or show back to the pet's dispatcher. Most members expect the UI
 * thread, except the timer callbacks and the foreground-change handler.
 */
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ValroTra.Clipboard.ViewModels;
using ValroTra.Domain;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;

namespace ValroTra.Clipboard.Pet;

/// <summary>
/// 管理剪贴板宠物的单实例生命周期、最近条目浮层、管理窗口和前台窗口可见性。
/// </summary>
internal static class ClipboardPetHost
{
    /// <summary>
    /// 默认展示最近剪贴板条目数量。
    /// </summary>
    private const int DefaultRecentItemCount = 10;

    /// <summary>
    /// 当前唯一的剪贴板宠物窗口实例。
    /// </summary>
    private static ClipboardPetWindow? _petWindow;

    /// <summary>
    /// 当前唯一的宠物最近条目浮层实例。
    /// </summary>
    private static ClipboardPetPanelWindow? _panelWindow;

    /// <summary>
    /// 当前用户打开的宠物管理窗口实例。
    /// </summary>
    private static ClipboardPetManagerWindow? _managerWindow;

    /// <summary>
    /// 当前已保存并应用到运行时的宠物设置。
    /// </summary>
    private static ClipboardPetSettings? _settings;

    /// <summary>
    /// 宠物浮层复用剪贴板窗口同一份命令 ViewModel。
    /// </summary>
    private static ClipboardWindowViewModel? _commandViewModel;

    /// <summary>
    /// 宠物运行期间保留的全局前台窗口监听句柄。
    /// </summary>
    private static IDisposable? _foregroundMonitoringLease;

    /// <summary>
    /// 延迟关闭宠物使用面板的定时器。
    /// </summary>
    private static DispatcherTimer? _hideTimer;

    /// <summary>
    /// 用户开启全屏隐藏后才会创建的低频校验定时器。
    /// </summary>
    private static Timer? _fullscreenValidationTimer;

    /// <summary>
    /// 合并前台窗口切换和用户动作高度重叠的隐藏判断。
    /// </summary>
    private static Timer? _visibilitySettleTimer;

    /// <summary>
    /// 只有全屏隐藏开启时使用的全屏状态监测器。
    /// </summary>
    private static ClipboardPetFullScreenMonitor? _fullScreenMonitor;

    /// <summary>
    /// 等待可见性判断的外部前台窗口。
    /// </summary>
    private static ForegroundWindowInfo? _pendingForegroundWindow;

    /// <summary>
    /// 宠物正在拖拽时阻止顺手弹出使用面板。
    /// </summary>
    private static bool _isPetDragging;

    /// <summary>
    /// 使用面板内条目正在拖拽时，抑制面板 hover 结束带来的误关闭。
    /// </summary>
    private static bool _isItemDragging;

    /// <summary>
    /// 使用面板背景正在拖拽时，抑制窗口激活变化带来的误关闭。
    /// </summary>
    private static bool _isPanelDragging;

    /// <summary>
    /// 保存宠物是否已由隐藏规则临时隐藏，用于防止重复显示和重复隐藏。
    /// </summary>
    private static bool _isHiddenByForegroundCondition;

    /// <summary>
    /// 保存互斥锁对象，用于保护可见性判断共享状态的原子性。
    /// </summary>
    private static readonly object VisibilityTimerGate = new();

    /// <summary>
    /// 按设置开启或关闭桌面宠物，并保证重复调用具有幂等性。
    /// </summary>
    /// <param name="enabled">是否启用剪贴板宠物。</param>
    internal static void SetEnabled(bool enabled)
    {
        // Calling this again is harmless: enabling when a pet already exists only reloads
        // settings, and disabling when nothing runs only finds null fields.
        if (enabled)
        {
            // Only file, access and data-format failures are caught here; any other exception from
            // EnsurePet propagates to the caller.
            try
            {
                EnsurePet();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Turning the stored switch off keeps the saved setting in line with the pet that
                // failed to start, and the warning carries the exception message.
                ClipboardWindowHost.SetClipboardPetEnabled(false);
                AppHelper.ShowWarning("剪贴板宠物启动失败，已关闭宠物开关。" + Environment.NewLine + ex.Message);
            }
        }
        else
        {
            Stop();
        }
    }

    /// <summary>
    /// 停止宠物、相关定时器和前台窗口监听。
    /// </summary>
    internal static void Stop()
    {
        // Each field is copied and cleared before its window is closed, so a handler that runs
        // during Close sees null fields and does not act on the dying windows.
        var petWindow = _petWindow;
        _petWindow = null;
        _hideTimer?.Stop();
        DetachForegroundMonitoring();
        StopFullscreenMonitoring();
        // The settle timer is created and re-armed under VisibilityTimerGate in
        // ScheduleVisibilityCheck, so it is disposed under the same lock.
        lock (VisibilityTimerGate)
        {
            _visibilitySettleTimer?.Dispose();
            _visibilitySettleTimer = null;
        }
        CloseManager();
        _settings = null;
        _pendingForegroundWindow = null;
        _isHiddenByForegroundCondition = false;
        var panelWindow = _panelWindow;
        _panelWindow = null;
        // Handlers are removed before Close so that panel events raised while it closes do not
        // re-enter this host.
        if (panelWindow is not null)
        {
            panelWindow.PointerEntered -= PanelWindow_PointerEntered;
            panelWindow.PointerExited -= PanelWindow_PointerExited;
            panelWindow.ItemDragStarted -= PanelWindow_ItemDragStarted;
            panelWindow.ItemDragCompleted -= PanelWindow_ItemDragCompleted;
            panelWindow.PanelDragStarted -= PanelWindow_PanelDragStarted;
            panelWindow.PanelDragCompleted -= PanelWindow_PanelDragCompleted;
            panelWindow.PinStateChanged -= PanelWindow_PinStateChanged;
            panelWindow.SettingsRequested -= PanelWindow_SettingsRequested;
            panelWindow.MoreHistoryRequested -= PanelWindow_MoreHistoryRequested;
            panelWindow.Close();
        }
        // Closing the pet raises its Closed handler, which repeats most of this cleanup; because
        // the fields are already null, those repeated steps are no-ops.
        petWindow?.Close();
        // This runs last because the panel may still have been bound to the shared command view
        // model until it closed.
        ReleaseCommandViewModel();
    }

    /// <summary>
    /// 释放宠物命令 ViewModel 及其事件订阅。
    /// </summary>
    private static void ReleaseCommandViewModel()
    {
        // The view model is created lazily in GetCommandViewModel, so it may not exist yet when
        // the pet is torn down.
        if (_commandViewModel is not null)
        {
            _commandViewModel.PropertyChanged -= CommandViewModel_PropertyChanged;
            _commandViewModel.Dispose();
            _commandViewModel = null;
        }
    }

    /// <summary>
    /// 创建宠物窗口和事件订阅；已存在时只刷新运行时设置。
    /// </summary>
    /// <param name="selectedPackage">需要应用的宠物资源包。</param>
    private static void EnsurePet(ClipboardPetPackage? selectedPackage = null)
    {
        // When the pet already exists, the selectedPackage argument is ignored; only settings,
        // monitoring and visibility are refreshed.
        if (_petWindow is not null)
        {
            _settings = ClipboardWindowHost.GetClipboardPetSettings();
            ApplyPanelSettings();
            ApplyFullscreenMonitoring();
            // The full-screen monitor must be applied first, because ShouldHide reads its
            // ShellReportsFullScreen flag.
            ApplyForegroundVisibility(ShouldHide(AppState.CurrentWindow));
            if (!_isHiddenByForegroundCondition)
            {
                _petWindow.ShowAndRefresh();
            }
            return;
        }

        // Without an explicit package, the pet id last recorded by ClipboardPetWindowStateStore
        // chooses which installed pet to load.
        var package = selectedPackage ?? ClipboardPetPackageLoader.LoadInstalledPet(ClipboardPetWindowStateStore.LoadLastPetId());
        var petWindow = new ClipboardPetWindow(package);
        var settings = ClipboardWindowHost.GetClipboardPetSettings();
        petWindow.MouseEnter += PetWindow_MouseEnter;
        petWindow.MouseLeave += PetWindow_MouseLeave;
        petWindow.PetHovered += PetWindow_PetHovered;
        petWindow.PetClicked += PetWindow_PetClicked;
        petWindow.PetDoubleClicked += PetWindow_PetDoubleClicked;
        petWindow.PetDragStarted += PetWindow_PetDragStarted;
        petWindow.PetDragCompleted += PetWindow_PetDragCompleted;
        petWindow.Closed += PetWindow_Closed;
        // The panel is constructed with the pet window and is not shown here; it first appears
        // through ShowPanel.
        var panelWindow = new ClipboardPetPanelWindow(petWindow);
        panelWindow.PointerEntered += PanelWindow_PointerEntered;
        panelWindow.PointerExited += PanelWindow_PointerExited;
        panelWindow.ItemDragStarted += PanelWindow_ItemDragStarted;
        panelWindow.ItemDragCompleted += PanelWindow_ItemDragCompleted;
        panelWindow.PanelDragStarted += PanelWindow_PanelDragStarted;
        panelWindow.PanelDragCompleted += PanelWindow_PanelDragCompleted;
        panelWindow.PinStateChanged += PanelWindow_PinStateChanged;
        panelWindow.SettingsRequested += PanelWindow_SettingsRequested;
        panelWindow.MoreHistoryRequested += PanelWindow_MoreHistoryRequested;
        // The fields are assigned only after every handler is attached; ShouldHide and the
        // monitors below need _petWindow to be non-null.
        _petWindow = petWindow;
        _panelWindow = panelWindow;
        _settings = settings;
        ApplyPanelSettings();
        // The hide timer is bound to the pet's dispatcher, so its Tick runs on the UI thread that
        // owns both windows.
        EnsureHideTimer(petWindow.Dispatcher);
        ApplyFullscreenMonitoring();
        AttachForegroundMonitoring();
        // On a first start, _isHiddenByForegroundCondition is false. If the foreground already
        // matches a hide rule, this only sets the flag, and the Show below is skipped.
        ApplyForegroundVisibility(ShouldHide(AppState.CurrentWindow));
        if (!_isHiddenByForegroundCondition)
        {
            petWindow.ShowAndRefresh();
        }
    }

    /// <summary>
    /// 显示宠物使用面板；强制打开时忽略悬停设置。
    /// </summary>
    /// <param name="force">是否绕过悬停设置强制显示。</param>
    private static void ShowPanel(bool force = false)
    {
        // Forcing, as a click does, bypasses only the hover setting; pet dragging and rule-based
        // hiding still block the panel.
        if (_isPetDragging || _isHiddenByForegroundCondition || (!force && _settings?.ShowRecentItemsOnHover != true))
        {
            return;
        }
        // This cancels any pending hover countdown so that PetHovered cannot ask for the panel a
        // second time.
        _petWindow?.CancelPanelHover();
        _hideTimer?.Stop();
        // A null settings object falls back to 10 items. The command view model is fetched last,
        // so a missing clipboard session throws before the panel changes.
        _panelWindow?.ShowPanel(
            ClipboardWindowHost.GetRecentHistoryItems(_settings?.RecentItemCount ?? DefaultRecentItemCount),
            ClipboardWindowHost.GetClipboardAccentColor(),
            GetCommandViewModel());
    }

    /// <summary>
    /// 安排使用面板延迟关闭；固定面板会保持打开。
    /// </summary>
    private static void SchedulePanelHide()
    {
        // The timer exists only after EnsurePet, so a request that arrives earlier is ignored.
        if (_hideTimer is null)
        {
            return;
        }
        // Stop followed by Start restarts the full 320 ms interval. For example, leaving the pet
        // at t=0 and entering the panel at t=200 stops the timer before it fires.
        _hideTimer.Stop();
        // A pinned panel gets no countdown at all. Unpinning calls this method again through
        // PinStateChanged, which starts the countdown.
        if (_panelWindow?.IsPinned != true)
        {
            _hideTimer.Start();
        }
    }

    /// <summary>
    /// 创建延迟隐藏定时器，并确保只存在一个实例。
    /// </summary>
    /// <param name="dispatcher">宠物窗口所属的调度器。</param>
    private static void EnsureHideTimer(Dispatcher dispatcher)
    {
        if (_hideTimer is not null)
        {
            return;
        }
        // Background priority lets input and rendering work run before the hide check.
        _hideTimer = new DispatcherTimer(DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(320)
        };
        _hideTimer.Tick += HideTimer_Tick;
    }

    /// <summary>
    /// 执行延迟隐藏时再次确认指针和拖拽状态，避免误收起面板。
    /// </summary>
    private static void HideTimer_Tick(object? sender, EventArgs e)
    {
        // A DispatcherTimer repeats until it is stopped, so stopping it first makes each scheduled
        // hide fire only once.
        _hideTimer?.Stop();
        if (_isItemDragging || _isPanelDragging)
        {
            return;
        }
        // The pointer may have returned to the pet or the panel without a matching enter event, so
        // the live pointer state is checked again here.
        if (_petWindow?.IsMouseOver == true || _panelWindow?.IsPointerOver == true)
        {
            return;
        }
        _panelWindow?.HideUnlessPinned();
    }

    /// <summary>
    /// 指针进入宠物时取消延迟关闭，并在面板未显示且开启悬停设置时开始悬停计时。
    /// </summary>
    private static void PetWindow_MouseEnter(object? sender, MouseEventArgs e)
    {
        _hideTimer?.Stop();
        // Hover timing starts only when the panel is hidden, the hover setting is on and the pet
        // is not hidden by a rule; entering the pet always cancels a pending hide.
        if (sender is ClipboardPetWindow petWindow && _panelWindow?.IsVisible == false && _settings?.ShowRecentItemsOnHover == true && !_isHiddenByForegroundCondition)
        {
            petWindow.StartPanelHover();
        }
    }

    /// <summary>
    /// 悬停计时结束且指针仍在宠物上时显示尚未打开的使用面板。
    /// </summary>
    private static void PetWindow_PetHovered(object? sender, EventArgs e)
    {
        var petWindow = _petWindow;
        // The hover countdown can end after the pointer has left or after the pet was replaced.
        // The sender check drops events from an old pet window.
        if (petWindow?.IsVisible == true && petWindow.IsMouseOver && sender == petWindow && _panelWindow?.IsVisible == false)
        {
            ShowPanel();
        }
    }

    /// <summary>
    /// 宠物窗口行为：PetWindow_MouseLeave。
    /// </summary>
    private static void PetWindow_MouseLeave(object? sender, MouseEventArgs e) => SchedulePanelHide();

    /// <summary>
    /// 宠物窗口行为：PetWindow_PetClicked。
    /// </summary>
    private static void PetWindow_PetClicked(object? sender, EventArgs e) => ShowPanel(true);

    /// <summary>
    /// 宠物窗口行为：PetWindow_PetDoubleClicked。
    /// </summary>
    private static void PetWindow_PetDoubleClicked(object? sender, EventArgs e) => ShowManagerWindow();

    /// <summary>
    /// 最近条目面板行为：PanelWindow_SettingsRequested。
    /// </summary>
    private static void PanelWindow_SettingsRequested(object? sender, EventArgs e) => ShowManagerWindow();

    /// <summary>
    /// 最近条目面板行为：PanelWindow_MoreHistoryRequested。
    /// </summary>
    private static void PanelWindow_MoreHistoryRequested(object? sender, EventArgs e)
    {
        var panelWindow = _panelWindow;
        // The request is honoured only from the current, visible panel, so a late event from a
        // closed panel does nothing.
        if (panelWindow is null || !ReferenceEquals(sender, panelWindow) || !panelWindow.IsVisible)
        {
            return;
        }

        _hideTimer?.Stop();
        // The panel is hidden first, and the main clipboard window is opened later at Input
        // priority. The second ReferenceEquals check skips opening it if the panel was replaced or
        // torn down in between.
        panelWindow.HidePanel();
        panelWindow.Dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
        {
            if (ReferenceEquals(_panelWindow, panelWindow))
            {
                ClipboardWindowHost.Show(ClipboardStartupView.Clipboard);
            }
        });
    }

    /// <summary>
    /// 打开宠物管理窗口，如果已存在则激活。
    /// </summary>
    private static void ShowManagerWindow()
    {
        _hideTimer?.Stop();
        _panelWindow?.HideUnlessPinned();
        // A clone is passed so that edits in the settings window do not change the running
        // settings until it raises SettingsChanged.
        var settings = _settings?.Clone() ?? ClipboardWindowHost.GetClipboardPetSettings();
        // An existing settings window is reused, and the settings computed above are used only
        // when a new window has to be created.
        var managerWindow = _managerWindow ?? CreateManagerWindow(settings);
        var foregroundWindow = AppState.CurrentWindow;
        // When one of this app's own windows has focus, the last external window is shown instead.
        if (IsOwnWindow(foregroundWindow))
        {
            foregroundWindow = AppState.LastExternalWindow;
        }
        managerWindow.ShowAndActivate(foregroundWindow);
    }

    /// <summary>
    /// 宠物正在拖拽，临时隐藏使用面板。
    /// </summary>
    private static void PetWindow_PetDragStarted(object? sender, EventArgs e)
    {
        // The flag is cleared only by PetDragCompleted or by PetWindow_Closed. Until then,
        // ShowPanel refuses to open the panel.
        _isPetDragging = true;
        _hideTimer?.Stop();
        _panelWindow?.HideUnlessPinned();
    }

    /// <summary>
    /// 宠物窗口行为：PetWindow_PetDragCompleted。
    /// </summary>
    private static void PetWindow_PetDragCompleted(object? sender, EventArgs e) => _isPetDragging = false;

    /// <summary>
    /// 宠物窗口行为：PanelWindow_PinStateChanged。
    /// </summary>
    private static void PanelWindow_PinStateChanged(object? sender, EventArgs e) => SchedulePanelHide();

    /// <summary>
    /// 刷新最近条目面板。在剪贴板内容变更后调用，确保面板显示最新数据。
    /// </summary>
    internal static void RefreshVisiblePanel()
    {
        // A refresh is skipped while an item is being dragged so that the list does not change
        // under the drag. ItemDragCompleted refreshes afterwards.
        if (_panelWindow?.IsVisible != true || _isItemDragging)
        {
            return;
        }

        _panelWindow.SetItems(
            ClipboardWindowHost.GetRecentHistoryItems(_settings?.RecentItemCount ?? DefaultRecentItemCount),
            ClipboardWindowHost.GetClipboardAccentColor(),
            GetCommandViewModel());
        // Layout is updated before Reposition so that placement uses the size produced by the new
        // items.
        _panelWindow.UpdateLayout();
        _panelWindow.Reposition();
    }

    /// <summary>
    /// 使用和主剪贴板面板相同的置顶/清空命令状态。
    /// </summary>
    private static ClipboardWindowViewModel GetCommandViewModel()
    {
        // This throws when there is no clipboard session. Callers reach it only after reading the
        // history, so the panel is left unchanged.
        var session = ClipboardWindowHost.CurrentSession ?? throw new InvalidOperationException("剪贴板会话尚未启动。");
        if (_commandViewModel is null)
        {
            // One instance is shared by every panel refresh, so pin and clear commands keep their
            // state between showings.
            _commandViewModel = new ClipboardWindowViewModel(session);
            _commandViewModel.PropertyChanged += CommandViewModel_PropertyChanged;
        }
        return _commandViewModel;
    }

    /// <summary>
    /// 条目数量变化时刷新宠物面板，让置顶和清空按钮立即反映最新状态。
    /// </summary>
    private static void CommandViewModel_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only changes in item count and accent colour trigger a refresh. Other property changes
        // leave the panel as it is.
        if (e.PropertyName is nameof(ClipboardWindowViewModel.ActiveItemCount) or nameof(ClipboardWindowViewModel.AccentColorValue))
        {
            RefreshVisiblePanel();
        }
    }

    /// <summary>
    /// 使用面板悬停时取消条目面板的延迟关闭。
    /// </summary>
    private static void PanelWindow_PointerEntered(object? sender, EventArgs e) => _hideTimer?.Stop();

    /// <summary>
    /// 指针离开使用面板时安排延迟关闭；面板背景拖拽期间不关闭面板。
    /// </summary>
    private static void PanelWindow_PointerExited(object? sender, EventArgs e)
    {
        // While the panel background is being dragged, the pointer can leave the panel without
        // meaning to dismiss it. PanelDragCompleted decides about hiding afterwards.
        if (_isPanelDragging)
        {
            return;
        }
        SchedulePanelHide();
    }

    /// <summary>
    /// 使用面板行为：PanelWindow_ItemDragStarted。
    /// </summary>
    private static void PanelWindow_ItemDragStarted(object? sender, EventArgs e)
    {
        // Only the pending hide is stopped here. HideTimer_Tick and RefreshVisiblePanel also check
        // this flag while the drag lasts.
        _isItemDragging = true;
        _hideTimer?.Stop();
    }

    /// <summary>
    /// 使用面板行为：PanelWindow_ItemDragCompleted。
    /// </summary>
    private static void PanelWindow_ItemDragCompleted(object? sender, EventArgs e)
    {
        _isItemDragging = false;
        // The refresh runs first, because the dropped item may have changed the history. Then the
        // hide is scheduled only if the pointer is over neither window.
        RefreshVisiblePanel();
        if (_petWindow?.IsMouseOver != true && _panelWindow?.IsPointerOver != true)
        {
            SchedulePanelHide();
        }
    }

    /// <summary>
    /// 使用面板行为：PanelWindow_PanelDragStarted。
    /// </summary>
    private static void PanelWindow_PanelDragStarted(object? sender, EventArgs e)
    {
        _isPanelDragging = true;
        _hideTimer?.Stop();
    }

    /// <summary>
    /// 使用面板行为：PanelWindow_PanelDragCompleted。
    /// </summary>
    private static void PanelWindow_PanelDragCompleted(object? sender, EventArgs e)
    {
        // This mirrors ItemDragCompleted without the refresh, because moving the panel does not
        // change its items.
        _isPanelDragging = false;
        if (_petWindow?.IsMouseOver != true && _panelWindow?.IsPointerOver != true)
        {
            SchedulePanelHide();
        }
    }

    /// <summary>
    /// 宠物窗口被关闭时清除所有宠物状态，并关闭使用面板和管理窗口。
    /// </summary>
    private static void PetWindow_Closed(object? sender, EventArgs e)
    {
        // This handler also covers a pet window that closes without Stop, so it repeats Stop's
        // cleanup and also clears the drag flags.
        DetachForegroundMonitoring();
        CloseManager();
        if (sender is ClipboardPetWindow petWindow)
        {
            petWindow.MouseEnter -= PetWindow_MouseEnter;
            petWindow.MouseLeave -= PetWindow_MouseLeave;
            petWindow.PetHovered -= PetWindow_PetHovered;
            petWindow.PetClicked -= PetWindow_PetClicked;
            petWindow.PetDoubleClicked -= PetWindow_PetDoubleClicked;
            petWindow.PetDragStarted -= PetWindow_PetDragStarted;
            petWindow.PetDragCompleted -= PetWindow_PetDragCompleted;
            petWindow.Closed -= PetWindow_Closed;
        }
        // Drag flags are reset so that a new pet does not inherit a drag that never completed.
        _isPetDragging = false;
        _isItemDragging = false;
        _isPanelDragging = false;
        _isHiddenByForegroundCondition = false;
        StopFullscreenMonitoring();
        lock (VisibilityTimerGate)
        {
            _visibilitySettleTimer?.Dispose();
            _visibilitySettleTimer = null;
        }
        _settings = null;
        _petWindow = null;
        var panelWindow = _panelWindow;
        _panelWindow = null;
        if (panelWindow is not null)
        {
            panelWindow.PointerEntered -= PanelWindow_PointerEntered;
            panelWindow.PointerExited -= PanelWindow_PointerExited;
            panelWindow.ItemDragStarted -= PanelWindow_ItemDragStarted;
            panelWindow.ItemDragCompleted -= PanelWindow_ItemDragCompleted;
            panelWindow.PanelDragStarted -= PanelWindow_PanelDragStarted;
            panelWindow.PanelDragCompleted -= PanelWindow_PanelDragCompleted;
            panelWindow.PinStateChanged -= PanelWindow_PinStateChanged;
            panelWindow.SettingsRequested -= PanelWindow_SettingsRequested;
            panelWindow.MoreHistoryRequested -= PanelWindow_MoreHistoryRequested;
            panelWindow.Close();
        }
        ReleaseCommandViewModel();
    }

    /// <summary>
    /// 创建宠物管理窗口实例并订阅事件，不显示窗口。
    /// </summary>
    /// <param name="settings">管理窗口初始绑定的宠物设置。</param>
    private static ClipboardPetManagerWindow CreateManagerWindow(ClipboardPetSettings settings)
    {
        // The current foreground window is only the initial source. ShowAndActivate and
        // UpdateForegroundWindow later replace it.
        var managerWindow = new ClipboardPetManagerWindow(settings, AppState.CurrentWindow);
        managerWindow.SettingsChanged += ManagerWindow_SettingsChanged;
        managerWindow.PetSelected += ManagerWindow_PetSelected;
        managerWindow.Closed += ManagerWindow_Closed;
        _managerWindow = managerWindow;
        return managerWindow;
    }

    /// <summary>
    /// 关闭宠物管理窗口并清除单例引用。
    /// </summary>
    private static void CloseManager()
    {
        // The field is cleared and Closed is unhooked before Close, so ManagerWindow_Closed does
        // not run for this shutdown.
        var managerWindow = _managerWindow;
        _managerWindow = null;
        if (managerWindow is null)
        {
            return;
        }
        managerWindow.SettingsChanged -= ManagerWindow_SettingsChanged;
        managerWindow.PetSelected -= ManagerWindow_PetSelected;
        managerWindow.Closed -= ManagerWindow_Closed;
        managerWindow.Close();
    }

    /// <summary>
    /// 宿主管理行为：ManagerWindow_Closed。
    /// </summary>
    private static void ManagerWindow_Closed(object? sender, EventArgs e)
    {
        if (sender is ClipboardPetManagerWindow managerWindow)
        {
            managerWindow.SettingsChanged -= ManagerWindow_SettingsChanged;
            managerWindow.PetSelected -= ManagerWindow_PetSelected;
            managerWindow.Closed -= ManagerWindow_Closed;
        }
        // Only the current instance clears the field, so the close of an older settings window
        // cannot null out a newer one.
        if (ReferenceEquals(_managerWindow, sender))
        {
            _managerWindow = null;
        }
    }

    /// <summary>
    /// 管理窗口保存设置后立即应用到当前宠物和面板。
    /// </summary>
    private static void ManagerWindow_SettingsChanged(ClipboardPetSettings settings)
    {
        // Another clone keeps later edits in the settings window from changing the saved runtime
        // copy. Monitoring is applied before ShouldHide reads the monitor's flag.
        _settings = settings.Clone();
        ClipboardWindowHost.SaveClipboardPetSettings(_settings);
        ApplyPanelSettings();
        ApplyFullscreenMonitoring();
        ApplyForegroundVisibility(ShouldHide(AppState.CurrentWindow));
    }

    /// <summary>
    /// 宿主处理管理窗口的选择，由于 PetId 不能在运行时替换，采用重新加载包的方式。
    /// </summary>
    private static void ManagerWindow_PetSelected(string petId)
    {
        var petWindow = _petWindow;
        // Ids are compared case-insensitively. Choosing the pet that is already running, or
        // choosing while no pet runs, does nothing.
        if (petWindow is null || string.Equals(petWindow.Package.Id, petId, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        ClipboardPetPackage package;
        try
        {
            package = ClipboardPetPackageLoader.Load(Path.Combine(ClipboardPetPackageLoader.DefaultPetsDirectory, petId));
            ClipboardPetWindowStateStore.Save(petWindow, petId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or DecoderFallbackException)
        {
            // The settings window's selection is set back to the pet that is still running.
            _managerWindow?.RestoreSelectedPet(petWindow.Package.Id);
            AppHelper.ShowWarning("剪贴板宠物切换失败，原宠物仍在运行。" + Environment.NewLine + ex.Message);
            return;
        }

        try
        {
            // Monitoring is released so that EnsurePet can attach it again for the new window.
            // AttachForegroundMonitoring returns early while a lease is held.
            DetachForegroundMonitoring();
            StopFullscreenMonitoring();
            var panelWindow = _panelWindow;
            _panelWindow = null;
            if (panelWindow is not null)
            {
                panelWindow.PointerEntered -= PanelWindow_PointerEntered;
                panelWindow.PointerExited -= PanelWindow_PointerExited;
                panelWindow.ItemDragStarted -= PanelWindow_ItemDragStarted;
                panelWindow.ItemDragCompleted -= PanelWindow_ItemDragCompleted;
                panelWindow.PanelDragStarted -= PanelWindow_PanelDragStarted;
                panelWindow.PanelDragCompleted -= PanelWindow_PanelDragCompleted;
                panelWindow.PinStateChanged -= PanelWindow_PinStateChanged;
                panelWindow.SettingsRequested -= PanelWindow_SettingsRequested;
                panelWindow.MoreHistoryRequested -= PanelWindow_MoreHistoryRequested;
                panelWindow.Close();
            }
            // Closed is unhooked before Close, so PetWindow_Closed does not run. The settings
            // window, settings view model and timers therefore survive the switch.
            _petWindow = null;
            petWindow.MouseEnter -= PetWindow_MouseEnter;
            petWindow.MouseLeave -= PetWindow_MouseLeave;
            petWindow.PetHovered -= PetWindow_PetHovered;
            petWindow.PetClicked -= PetWindow_PetClicked;
            petWindow.PetDoubleClicked -= PetWindow_PetDoubleClicked;
            petWindow.PetDragStarted -= PetWindow_PetDragStarted;
            petWindow.PetDragCompleted -= PetWindow_PetDragCompleted;
            petWindow.Closed -= PetWindow_Closed;
            petWindow.Close();
            // With _petWindow null, this builds a fresh pet and panel from the loaded package and
            // rereads settings from ClipboardWindowHost.
            EnsurePet(package);
            var foregroundWindow = AppState.CurrentWindow;
            if (IsOwnWindow(foregroundWindow))
            {
                foregroundWindow = AppState.LastExternalWindow;
            }
            _managerWindow?.UpdateForegroundWindow(foregroundWindow);
            _managerWindow?.ShowAndActivate(foregroundWindow);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or DecoderFallbackException)
        {
            // A failure after teardown leaves no pet running, so the stored switch is turned off
            // to match.
            ClipboardWindowHost.SetClipboardPetEnabled(false);
            AppHelper.ShowWarning("剪贴板宠物切换失败，已关闭宠物开关。" + Environment.NewLine + ex.Message);
        }
    }

    /// <summary>
    /// 使用当前宠物设置关闭开关时会隐藏面板；开关生效完全交给宠物悬停事件判断。
    /// </summary>
    private static void ApplyPanelSettings()
    {
        var settings = _settings;
        if (settings is null)
        {
            return;
        }
        // Turning hover off closes the panel even when it is pinned, because HidePanel is called
        // rather than HideUnlessPinned. Turning hover on changes nothing until the next
        // MouseEnter.
        if (!settings.ShowRecentItemsOnHover)
        {
            _petWindow?.CancelPanelHover();
            _hideTimer?.Stop();
            _panelWindow?.HidePanel();
        }
    }

    /// <summary>
    /// 只有用户开启全屏隐藏时自动创建全屏状态监测；关闭时释放探针和轮询定时器。
    /// </summary>
    private static void ApplyFullscreenMonitoring()
    {
        // Having no settings counts as the option being off, so monitoring stops.
        if (_settings?.HideWhenForegroundIsFullScreen != true)
        {
            StopFullscreenMonitoring();
            return;
        }

        var petWindow = _petWindow;
        if (petWindow is null)
        {
            return;
        }

        // The monitor is created once per pet window. Later calls only re-arm the polling timer.
        if (_fullScreenMonitor is null)
        {
            _fullScreenMonitor = new ClipboardPetFullScreenMonitor(petWindow);
            _fullScreenMonitor.StateChanged += FullScreenMonitor_StateChanged;
        }

        // The timer is created dormant with infinite times, then started at a 4-second due time
        // and period. Each call restarts that phase.
        _fullscreenValidationTimer ??= new Timer(
            FullscreenValidationTimer_Tick,
            null,
            Timeout.InfiniteTimeSpan,
            Timeout.InfiniteTimeSpan);
        _fullscreenValidationTimer.Change(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(4));
    }

    /// <summary>
    /// 关闭全屏兜底监测，使普通窗口和游戏前台时保持零额外计时器负载。
    /// </summary>
    private static void StopFullscreenMonitoring()
    {
        // Both the polling timer and the monitor are released, so no full-screen work runs while
        // the option is off.
        _fullscreenValidationTimer?.Dispose();
        _fullscreenValidationTimer = null;
        if (_fullScreenMonitor is null)
        {
            return;
        }
        _fullScreenMonitor.StateChanged -= FullScreenMonitor_StateChanged;
        _fullScreenMonitor.Dispose();
        _fullScreenMonitor = null;
    }

    /// <summary>
    /// DWM 状态变化说明全屏状态真实切换，直接复用统一的可见性防抖流程。
    /// </summary>
    private static void FullScreenMonitor_StateChanged(object? sender, EventArgs e)
    {
        // A state change uses the 120 ms delay so that it merges with the foreground-change events
        // that usually arrive at the same moment.
        ScheduleVisibilityCheck(AppState.CurrentWindow);
    }

    /// <summary>
    /// 低频兜底立即检查当前前台窗口的全屏状态。
    /// </summary>
    private static void FullscreenValidationTimer_Tick(object? state)
    {
        // This runs on a thread-pool thread. Passing false schedules the check with zero delay
        // instead of the settle delay.
        ScheduleVisibilityCheck(AppState.CurrentWindow, false);
    }

    /// <summary>
    /// 绑定统一的前台窗口变化通知，避免宠物自己实现轮询或钩子。
    /// </summary>
    private static void AttachForegroundMonitoring()
    {
        // The lease field makes this idempotent, so a pet that is refreshed never subscribes
        // twice.
        if (_foregroundMonitoringLease is not null)
        {
            return;
        }

        // The handler is attached before the lease is acquired so that no change is missed in
        // between. If acquiring fails, the handler is removed and the exception is rethrown.
        AppState.ForegroundWindowChanged += AppState_ForegroundWindowChanged;
        try
        {
            _foregroundMonitoringLease = AppState.AcquireForegroundMonitoring(true);
        }
        catch
        {
            AppState.ForegroundWindowChanged -= AppState_ForegroundWindowChanged;
            throw;
        }
    }

    /// <summary>
    /// 释放当前窗口的前台事件引用，使其他窗口正常释放监听后整体反注册钩子。
    /// </summary>
    private static void DetachForegroundMonitoring()
    {
        // Without a lease, nothing was subscribed, so there is nothing to remove.
        if (_foregroundMonitoringLease is null)
        {
            return;
        }
        AppState.ForegroundWindowChanged -= AppState_ForegroundWindowChanged;
        _foregroundMonitoringLease.Dispose();
        _foregroundMonitoringLease = null;
    }

    /// <summary>
    /// 前台窗口变化时安排可见性判断，并同步管理窗口显示的来源窗口。
    /// </summary>
    private static void AppState_ForegroundWindowChanged(object? sender, ForegroundWindowChangedEventArgs e)
    {
        var petWindow = _petWindow;
        if (petWindow is null)
        {
            return;
        }

        // The activated window is recorded for the debounced check even when it belongs to this
        // app. ShouldHide then decides against the settings.
        ScheduleVisibilityCheck(e.ActivatedWindow);
        if (_managerWindow is null)
        {
            return;
        }
        // This event can arrive off the UI thread. Updating the settings window is marshalled to
        // the pet's dispatcher.
        if (!petWindow.Dispatcher.CheckAccess())
        {
            petWindow.Dispatcher.BeginInvoke(() => UpdateManagerForegroundWindow(e));
            return;
        }
        UpdateManagerForegroundWindow(e);
    }

    /// <summary>
    /// 宿主管理窗口只展示外部目标窗口，不把本应用窗口或空焦点显示为来源。
    /// </summary>
    private static void UpdateManagerForegroundWindow(ForegroundWindowChangedEventArgs e)
    {
        var managerWindow = _managerWindow;
        if (managerWindow is null)
        {
            return;
        }

        // For example, if the pet gains focus from an editor, the activated window is our own, so
        // the editor, as the deactivated window, becomes the source.
        var externalWindow = IsOwnWindow(e.ActivatedWindow) ? e.DeactivatedWindow : e.ActivatedWindow;
        if (externalWindow is null || IsOwnWindow(externalWindow))
        {
            externalWindow = AppState.LastExternalWindow;
        }
        // If the fallback is also one of our windows, null is passed so that the settings window
        // never shows this app as the source.
        managerWindow.UpdateForegroundWindow(IsOwnWindow(externalWindow) ? null : externalWindow);
    }

    /// <summary>
    /// 识别宠物、使用面板和管理窗口自己的顶层窗口，避免自身获得焦点时触发忽略规则。
    /// </summary>
    private static bool IsOwnWindow(ForegroundWindowInfo? window)
    {
        // A null or zero handle never counts as our own, so callers fall through to their usual
        // handling.
        if (window is null || window.Handle == IntPtr.Zero)
        {
            return false;
        }
        // The main clipboard window counts as our own alongside the pet and panel. The settings
        // window decides for itself through its own IsOwnWindow.
        if (window.Handle == ClipboardWindowHost.Handle ||
            window.Handle == _petWindow?.Handle ||
            window.Handle == _panelWindow?.Handle)
        {
            return true;
        }

        return _managerWindow?.IsOwnWindow(window) == true;
    }

    /// <summary>
    /// 用短延迟合并 PowerShell 这类关联窗口切换时连续到达的激活事件。
    /// </summary>
    private static void ScheduleVisibilityCheck(ForegroundWindowInfo? window, bool delayed = true)
    {
        // This method is called from the UI thread, from the foreground hook and from the polling
        // timer. The lock keeps the pending window and the timer consistent.
        lock (VisibilityTimerGate)
        {
            if (_petWindow is null)
            {
                return;
            }
            // The latest window wins. For example, three activations 30 ms apart produce one
            // check, 120 ms after the last, using the last window.
            _pendingForegroundWindow = window;
            _visibilitySettleTimer ??= new Timer(
                VisibilitySettleTimer_Tick,
                null,
                Timeout.InfiniteTimeSpan,
                Timeout.InfiniteTimeSpan);
            // Change moves any pending due time. An infinite period makes each scheduling fire
            // only once.
            _visibilitySettleTimer.Change(delayed ? TimeSpan.FromMilliseconds(120) : TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// 防抖定时器触发后执行判断。
    /// </summary>
    private static void VisibilitySettleTimer_Tick(object? state)
    {
        // This runs on a thread-pool thread. Snapshots of the fields let it return early if the
        // pet was torn down after scheduling.
        var petWindow = _petWindow;
        var settings = _settings;
        if (petWindow is null || settings is null)
        {
            return;
        }
        var window = _pendingForegroundWindow;
        var shouldHide = ShouldHide(window);
        // Skipping an unchanged result avoids dispatching work to the UI thread.
        // ApplyForegroundVisibility checks the flag again once it runs there.
        if (shouldHide == _isHiddenByForegroundCondition)
        {
            return;
        }
        petWindow.Dispatcher.BeginInvoke(() => ApplyForegroundVisibility(shouldHide));
    }

    /// <summary>
    /// 隐藏宠物与使用面板；显示时按需恢复使用面板。
    /// </summary>
    private static void ApplyForegroundVisibility(bool shouldHide)
    {
        var petWindow = _petWindow;
        // Repeated requests for the same state are ignored, so a hidden pet is not hidden twice
        // and a visible one is not refreshed again.
        if (petWindow is null || shouldHide == _isHiddenByForegroundCondition)
        {
            return;
        }

        _isHiddenByForegroundCondition = shouldHide;
        if (shouldHide)
        {
            // The pending hide is stopped and the panel closed even when pinned. Its pinned state
            // is kept for when the pet comes back.
            _hideTimer?.Stop();
            _panelWindow?.HidePanel();
            if (petWindow.IsVisible)
            {
                petWindow.Hide();
            }
            return;
        }

        petWindow.ShowAndRefresh();
        // Only a pinned panel is reopened. ShowPanel is forced, as a click is, so a panel pinned
        // while hover display is off comes back too.
        if (_panelWindow?.IsPinned == true)
        {
            ShowPanel(true);
        }
    }

    /// <summary>
    /// 判断命中忽略窗口，或开启全屏隐藏且当前仍存在满屏前台窗口。
    /// </summary>
    private static bool ShouldHide(ForegroundWindowInfo? window)
    {
        var settings = _settings;
        var petWindow = _petWindow;
        // Without settings or a pet window, the pet is never hidden.
        if (settings is null || petWindow is null)
        {
            return false;
        }
        // The window-rule check uses the window passed in, but the full-screen check always
        // queries the real current foreground window.
        return settings.ShouldHide(window) || (settings.HideWhenForegroundIsFullScreen && IsForegroundWindowFullScreen(petWindow, _fullScreenMonitor?.ShellReportsFullScreen == true));
    }

    /// <summary>
    /// 用 DWM 扩展边界判断真实全屏窗口，并排除桌面和宠物自身窗口。
    /// </summary>
    private static bool IsForegroundWindowFullScreen(ClipboardPetWindow petWindow, bool shellReportsFullScreen)
    {
        var foregroundHandle = NativeMethods.GetForegroundWindow();
        // No foreground window, the desktop shell window, the pet itself and windows whose bounds
        // cannot be read never count as full screen.
        if (foregroundHandle == IntPtr.Zero || foregroundHandle == NativeMethods.GetShellWindow() ||
            foregroundHandle == petWindow.Handle || !WindowHelper.TryGetWindowBounds(foregroundHandle, out var windowBounds))
        {
            return false;
        }

        var foregroundMonitor = NativeMethods.MonitorFromWindow(foregroundHandle, NativeMethods.MONITOR_DEFAULTTONEAREST);
        var petMonitor = NativeMethods.MonitorFromWindow(petWindow.Handle, NativeMethods.MONITOR_DEFAULTTONEAREST);
        // Only a full-screen window on the pet's own monitor hides it. MONITOR_DEFAULTTONEAREST
        // maps off-screen windows to their nearest monitor.
        if (foregroundMonitor == IntPtr.Zero || foregroundMonitor != petMonitor)
        {
            return false;
        }
        // When the shell already reports full screen on the same monitor, the bounds comparison is
        // skipped.
        if (shellReportsFullScreen)
        {
            return true;
        }

        var monitorInfo = MONITORINFO.Create();
        // The window is compared against rcMonitor, the whole monitor, so a maximised window that
        // leaves the taskbar visible does not match.
        return NativeMethods.GetMonitorInfo(foregroundMonitor, ref monitorInfo) &&
               IsFullScreenBounds(windowBounds, monitorInfo.rcMonitor);
    }

    /// <summary>
    /// 保留 1 像素容差，兼容缩放和不同窗口边框差异。
    /// </summary>
    internal static bool IsFullScreenBounds(RECT windowBounds, RECT monitorBounds)
    {
        // For a 0,0,1920,1080 monitor, a window at 1,1,1919,1079 matches, while one at
        // 0,0,1920,1040 fails on Bottom (1040 < 1079); empty rectangles never match.
        return !windowBounds.IsEmpty
               && !monitorBounds.IsEmpty
               && windowBounds.Left <= monitorBounds.Left + 1
               && windowBounds.Top <= monitorBounds.Top + 1
               && windowBounds.Right >= monitorBounds.Right - 1
               && windowBounds.Bottom >= monitorBounds.Bottom - 1;
    }
}
