/*
 * Runs a clipboard pet as static, process-wide state. Turning it on builds a pet window, a panel
 * of recent clipboard items and, on demand, a manager window, and routes their events to the
 * handlers here. Hovering or clicking the pet opens the panel. A 320 ms dispatcher timer closes
 * the panel once the pointer has left both windows and no drag is running, unless the panel is
 * pinned. Foreground-window changes, full-screen monitor events and a 4 s timer all feed one
 * debounced check, which hides or shows the pet on its dispatcher. Each teardown path removes the
 * host's handlers before it closes a window.
 */
namespace ValroTra.Clipboard.Pet;

internal static class ClipboardPetHost
{
    /// <summary>
    /// Number of recent items used whenever no settings object is loaded.
    /// </summary>
    private const int DefaultRecentItemCount = 6;
    private static ClipboardPetWindow? _petWindow;
    private static ClipboardPetPanelWindow? _panelWindow;
    private static ClipboardPetManagerWindow? _managerWindow;
    private static ClipboardPetSettings? _settings;
    /// <summary>
    /// Non-null exactly while AppState_ForegroundWindowChanged is subscribed, because Attach and
    /// Detach add and remove the handler and this lease together.
    /// </summary>
    private static IDisposable? _foregroundMonitoringLease;
    /// <summary>
    /// Created once by EnsureHideTimer on the first pet window's dispatcher. Stop and
    /// PetWindow_Closed only stop it, so later pets reuse this same instance.
    /// </summary>
    private static System.Windows.Threading.DispatcherTimer? _hideTimer;
    /// <summary>
    /// Periodic thread-pool timer that exists only while full-screen hiding is enabled. Its
    /// callbacks run off the UI thread.
    /// </summary>
    private static System.Threading.Timer? _fullscreenValidationTimer;
    /// <summary>
    /// One-shot debounce timer, created lazily. It is only touched under VisibilityTimerGate
    /// because thread-pool callbacks and the UI thread both reschedule it.
    /// </summary>
    private static System.Threading.Timer? _visibilitySettleTimer;
    private static readonly object VisibilityTimerGate = new();
    private static ClipboardPetFullScreenMonitor? _fullScreenMonitor;
    /// <summary>
    /// Most recent window passed to ScheduleVisibilityCheck. Each call overwrites it, so a settle
    /// tick evaluates only the latest window.
    /// </summary>
    private static ValroTra.Utilities.Win32.ForegroundWindowInfo? _pendingForegroundWindow;
    private static bool _isPetDragging;
    private static bool _isItemDragging;
    private static bool _isPanelDragging;
    /// <summary>
    /// Set while foreground rules keep the pet hidden. ShowPanel refuses to open the panel while
    /// this is true.
    /// </summary>
    private static bool _isHiddenByForegroundCondition;

    /// <summary>
    /// Enabling creates the pet, or refreshes an existing one. Only I/O, access and invalid-data
    /// errors are caught: they switch the setting back off and show a warning with the exception
    /// message. Any other exception propagates to the caller.
    /// </summary>
    internal static void SetEnabled(bool enabled)
    {
        if (enabled)
        {
            try { EnsurePet(); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                ClipboardWindowHost.SetClipboardPetEnabled(false);
                ValroTra.Utilities.AppHelper.ShowWarning($"剪贴板宠物启动失败，已关闭宠物开关。{Environment.NewLine}{ex.Message}");
            }
        }
        else Stop();
    }

    /// <summary>
    /// Clears each field before closing its window. When the pet's Closed event then reaches
    /// PetWindow_Closed, that handler finds no lease, manager or panel left, so it only unhooks the
    /// pet window's own events and resets the flags.
    /// </summary>
    internal static void Stop()
    {
        var window = _petWindow;
        _petWindow = null;
        _hideTimer?.Stop();
        DetachForegroundMonitoring();
        StopFullscreenMonitoring();
        // _petWindow is already null at this point, so ScheduleVisibilityCheck returns early and
        // cannot create a new settle timer after this disposal.
        lock (VisibilityTimerGate)
        {
            _visibilitySettleTimer?.Dispose();
            _visibilitySettleTimer = null;
        }
        CloseManager();
        _settings = null;
        _pendingForegroundWindow = null;
        _isHiddenByForegroundCondition = false;
        var panel = _panelWindow;
        _panelWindow = null;
        // The panel's handlers are removed first, so closing it cannot send pointer or drag events
        // back into the host.
        if (panel != null)
        {
            panel.PointerEntered -= PanelWindow_PointerEntered;
            panel.PointerExited -= PanelWindow_PointerExited;
            panel.ItemDragStarted -= PanelWindow_ItemDragStarted;
            panel.ItemDragCompleted -= PanelWindow_ItemDragCompleted;
            panel.PanelDragStarted -= PanelWindow_PanelDragStarted;
            panel.PanelDragCompleted -= PanelWindow_PanelDragCompleted;
            panel.PinStateChanged -= PanelWindow_PinStateChanged;
            panel.SettingsRequested -= PanelWindow_SettingsRequested;
            panel.Close();
        }
        window?.Close();
    }

    /// <summary>
    /// With a pet already running, this only reloads settings and reapplies them. Otherwise it
    /// loads a package, builds and wires both windows, and stores them. The fields are set before
    /// the Apply calls because those calls and ShouldHide read _petWindow and _settings.
    /// </summary>
    private static void EnsurePet(ClipboardPetPackage? selectedPackage = null)
    {
        if (_petWindow != null)
        {
            _settings = ClipboardWindowHost.GetClipboardPetSettings();
            ApplyPanelSettings();
            ApplyFullscreenMonitoring();
            // Uses the current foreground window at once instead of waiting for the next change
            // event. The flag changes only if the result differs.
            ApplyForegroundVisibility(ShouldHide(ValroTra.Domain.AppState.CurrentWindow));
            if (!_isHiddenByForegroundCondition)
            {
                _petWindow.ShowAndRefresh();
            }
            return;
        }

        // selectedPackage comes from a pet switch. Otherwise the last saved pet id is loaded, and
        // load errors reach the filter in SetEnabled.
        var package = selectedPackage ?? ClipboardPetPackageLoader.LoadInstalledPet(ClipboardPetWindowStateStore.LoadLastPetId());
        var window = new ClipboardPetWindow(package);
        var settings = ClipboardWindowHost.GetClipboardPetSettings();
        window.MouseEnter += PetWindow_MouseEnter;
        window.MouseLeave += PetWindow_MouseLeave;
        window.PetClicked += PetWindow_PetClicked;
        window.PetDoubleClicked += PetWindow_PetDoubleClicked;
        window.PetDragStarted += PetWindow_PetDragStarted;
        window.PetDragCompleted += PetWindow_PetDragCompleted;
        window.Closed += PetWindow_Closed;
        var panel = new ClipboardPetPanelWindow(window);
        panel.PointerEntered += PanelWindow_PointerEntered;
        panel.PointerExited += PanelWindow_PointerExited;
        panel.ItemDragStarted += PanelWindow_ItemDragStarted;
        panel.ItemDragCompleted += PanelWindow_ItemDragCompleted;
        panel.PanelDragStarted += PanelWindow_PanelDragStarted;
        panel.PanelDragCompleted += PanelWindow_PanelDragCompleted;
        panel.PinStateChanged += PanelWindow_PinStateChanged;
        panel.SettingsRequested += PanelWindow_SettingsRequested;
        // Stored only after construction and wiring succeed, so a constructor exception leaves the
        // host without a pet.
        _petWindow = window;
        _panelWindow = panel;
        _settings = settings;
        ApplyPanelSettings();
        EnsureHideTimer(window.Dispatcher);
        ApplyFullscreenMonitoring();
        AttachForegroundMonitoring();
        // Monitoring is attached before this first check, so later foreground changes are not
        // lost.
        ApplyForegroundVisibility(ShouldHide(ValroTra.Domain.AppState.CurrentWindow));
        if (!_isHiddenByForegroundCondition)
        {
            window.ShowAndRefresh();
        }
    }

    /// <summary>
    /// Returns early during a pet drag, while the pet is hidden, or when hover preview is off and
    /// force is not set. Null settings count as preview off. A click passes force, so it opens the
    /// panel even with hover preview disabled.
    /// </summary>
    private static void ShowPanel(bool force = false)
    {
        if (_isPetDragging ||
            _isHiddenByForegroundCondition ||
            (!force && _settings?.ShowRecentItemsOnHover != true))
        {
            return;
        }

        _hideTimer?.Stop();
        // Fetches fresh items on every open. The count is the configured one, or 6 without
        // settings.
        _panelWindow?.ShowPanel(
            ClipboardWindowHost.GetRecentHistoryItems(_settings?.RecentItemCount ?? DefaultRecentItemCount),
            ClipboardWindowHost.GetClipboardAccentColor(),
            ClipboardWindowHost.GetClipboardViewModel());
    }

    /// <summary>
    /// Restarts the 320 ms countdown. For a pinned panel the timer is only stopped, so no hide is
    /// ever queued.
    /// </summary>
    private static void SchedulePanelHide()
    {
        if (_hideTimer == null) return;
        _hideTimer.Stop();
        if (_panelWindow?.IsPinned != true) _hideTimer.Start();
    }

    private static void EnsureHideTimer(System.Windows.Threading.Dispatcher dispatcher)
    {
        if (_hideTimer != null) return;
        // Background priority lets input and rendering work run ahead of the hide.
        _hideTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background, dispatcher)
        {
            Interval = TimeSpan.FromMilliseconds(320)
        };
        _hideTimer.Tick += HideTimer_Tick;
    }

    /// <summary>
    /// Acts as a one-shot timer by stopping itself. It re-checks drags and pointer position at fire
    /// time, because the pointer may have come back during the wait.
    /// </summary>
    private static void HideTimer_Tick(object? sender, EventArgs e)
    {
        _hideTimer?.Stop();
        if (!_isItemDragging && !_isPanelDragging && _petWindow?.IsMouseOver != true && _panelWindow?.IsPointerOver != true)
        {
            _panelWindow?.HideUnlessPinned();
        }
    }

    private static void PetWindow_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e) => ShowPanel();

    private static void PetWindow_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e) => SchedulePanelHide();

    private static void PetWindow_PetClicked(object? sender, EventArgs e) => ShowPanel(force: true);

    private static void PetWindow_PetDoubleClicked(object? sender, EventArgs e) => ShowManagerWindow();

    private static void PanelWindow_SettingsRequested(object? sender, EventArgs e) => ShowManagerWindow();

    /// <summary>
    /// Hides the panel before opening the manager. A new manager receives a clone of the settings,
    /// so edits reach _settings only through SettingsChanged. An existing manager is reused, and
    /// the clone goes unused.
    /// </summary>
    private static void ShowManagerWindow()
    {
        _hideTimer?.Stop();
        _panelWindow?.HideUnlessPinned();
        var settings = _settings?.Clone() ?? ClipboardWindowHost.GetClipboardPetSettings();
        var window = _managerWindow ?? CreateManagerWindow(settings);
        var activationTarget = ValroTra.Domain.AppState.CurrentWindow;
        // Activation should point at a window the user was working in. If the foreground is one of
        // the pet's own windows, the last external window is used instead.
        if (IsOwnWindow(activationTarget)) activationTarget = ValroTra.Domain.AppState.LastExternalWindow;
        window.ShowAndActivate(activationTarget);
    }

    /// <summary>
    /// The flag blocks ShowPanel until PetWindow_PetDragCompleted clears it.
    /// </summary>
    private static void PetWindow_PetDragStarted(object? sender, EventArgs e)
    {
        _isPetDragging = true;
        _hideTimer?.Stop();
        _panelWindow?.HideUnlessPinned();
    }

    private static void PetWindow_PetDragCompleted(object? sender, EventArgs e) => _isPetDragging = false;

    /// <summary>
    /// Unpinning starts the hide countdown. Pinning only stops it.
    /// </summary>
    private static void PanelWindow_PinStateChanged(object? sender, EventArgs e) => SchedulePanelHide();

    /// <summary>
    /// Replaces the items of an open panel, then lays out and repositions it so its placement fits
    /// the new size. It is skipped during an item drag; PanelWindow_ItemDragCompleted calls it
    /// afterwards to catch up.
    /// </summary>
    internal static void RefreshVisiblePanel()
    {
        if (_panelWindow?.IsVisible != true || _isItemDragging) return;
        _panelWindow.SetItems(
            ClipboardWindowHost.GetRecentHistoryItems(_settings?.RecentItemCount ?? DefaultRecentItemCount),
            ClipboardWindowHost.GetClipboardAccentColor(),
            ClipboardWindowHost.GetClipboardViewModel());
        _panelWindow.UpdateLayout();
        _panelWindow.Reposition();
    }

    private static void PanelWindow_PointerEntered(object? sender, EventArgs e) => _hideTimer?.Stop();

    /// <summary>
    /// While the panel is dragged the pointer can leave it, so the hide is scheduled from
    /// PanelWindow_PanelDragCompleted instead.
    /// </summary>
    private static void PanelWindow_PointerExited(object? sender, EventArgs e)
    {
        if (_isPanelDragging) return;
        SchedulePanelHide();
    }

    private static void PanelWindow_ItemDragStarted(object? sender, EventArgs e)
    {
        _isItemDragging = true;
        _hideTimer?.Stop();
    }

    /// <summary>
    /// The refresh comes first, so items skipped during the drag appear. A hide is queued only if
    /// the pointer is outside both windows.
    /// </summary>
    private static void PanelWindow_ItemDragCompleted(object? sender, EventArgs e)
    {
        _isItemDragging = false;
        RefreshVisiblePanel();
        if (_petWindow?.IsMouseOver != true && _panelWindow?.IsPointerOver != true) SchedulePanelHide();
    }

    private static void PanelWindow_PanelDragStarted(object? sender, EventArgs e)
    {
        _isPanelDragging = true;
        _hideTimer?.Stop();
    }

    private static void PanelWindow_PanelDragCompleted(object? sender, EventArgs e)
    {
        _isPanelDragging = false;
        if (_petWindow?.IsMouseOver != true && _panelWindow?.IsPointerOver != true) SchedulePanelHide();
    }

    /// <summary>
    /// Runs however the pet closes, including from Stop. A pet switch unhooks this handler before
    /// closing the old window, so it does not fire then. It resets every flag and timer, closes the
    /// manager, and closes the panel after unhooking it.
    /// </summary>
    private static void PetWindow_Closed(object? sender, EventArgs e)
    {
        DetachForegroundMonitoring();
        CloseManager();
        if (sender is ClipboardPetWindow closedWindow)
        {
            closedWindow.MouseEnter -= PetWindow_MouseEnter;
            closedWindow.MouseLeave -= PetWindow_MouseLeave;
            closedWindow.PetClicked -= PetWindow_PetClicked;
            closedWindow.PetDoubleClicked -= PetWindow_PetDoubleClicked;
            closedWindow.PetDragStarted -= PetWindow_PetDragStarted;
            closedWindow.PetDragCompleted -= PetWindow_PetDragCompleted;
            closedWindow.Closed -= PetWindow_Closed;
        }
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
        var panel = _panelWindow;
        _panelWindow = null;
        if (panel != null)
        {
            panel.PointerEntered -= PanelWindow_PointerEntered;
            panel.PointerExited -= PanelWindow_PointerExited;
            panel.ItemDragStarted -= PanelWindow_ItemDragStarted;
            panel.ItemDragCompleted -= PanelWindow_ItemDragCompleted;
            panel.PanelDragStarted -= PanelWindow_PanelDragStarted;
            panel.PanelDragCompleted -= PanelWindow_PanelDragCompleted;
            panel.PinStateChanged -= PanelWindow_PinStateChanged;
            panel.SettingsRequested -= PanelWindow_SettingsRequested;
            panel.Close();
        }
    }

    /// <summary>
    /// The manager is created with the current foreground window and kept in _managerWindow until
    /// it closes.
    /// </summary>
    private static ClipboardPetManagerWindow CreateManagerWindow(ClipboardPetSettings settings)
    {
        var window = new ClipboardPetManagerWindow(settings, ValroTra.Domain.AppState.CurrentWindow);
        window.SettingsChanged += ManagerWindow_SettingsChanged;
        window.PetSelected += ManagerWindow_PetSelected;
        window.Closed += ManagerWindow_Closed;
        _managerWindow = window;
        return window;
    }

    /// <summary>
    /// Unhooks before Close, so ManagerWindow_Closed does not run for this close.
    /// </summary>
    private static void CloseManager()
    {
        var window = _managerWindow;
        _managerWindow = null;
        if (window == null) return;
        window.SettingsChanged -= ManagerWindow_SettingsChanged;
        window.PetSelected -= ManagerWindow_PetSelected;
        window.Closed -= ManagerWindow_Closed;
        window.Close();
    }

    /// <summary>
    /// Handles a manager closed by the user. The field is cleared only if it still refers to this
    /// same instance.
    /// </summary>
    private static void ManagerWindow_Closed(object? sender, EventArgs e)
    {
        if (sender is ClipboardPetManagerWindow window)
        {
            window.SettingsChanged -= ManagerWindow_SettingsChanged;
            window.PetSelected -= ManagerWindow_PetSelected;
            window.Closed -= ManagerWindow_Closed;
        }
        if (_managerWindow == sender) _managerWindow = null;
    }

    /// <summary>
    /// Stores its own clone, so the manager's object cannot change live settings later. It saves
    /// the settings, then reapplies them in the same order as EnsurePet.
    /// </summary>
    private static void ManagerWindow_SettingsChanged(ClipboardPetSettings settings)
    {
        _settings = settings.Clone();
        ClipboardWindowHost.SaveClipboardPetSettings(_settings);
        ApplyPanelSettings();
        ApplyFullscreenMonitoring();
        ApplyForegroundVisibility(ShouldHide(ValroTra.Domain.AppState.CurrentWindow));
    }

    /// <summary>
    /// Does nothing without a pet or when the id matches the current one, ignoring case. The first
    /// phase loads the new package and saves state; on failure the old pet keeps running and the
    /// manager's selection is reverted. The second phase replaces the windows; a failure there
    /// turns the feature off, because the old pet is already closed.
    /// </summary>
    private static void ManagerWindow_PetSelected(string petId)
    {
        var previous = _petWindow;
        if (previous == null || string.Equals(previous.Package.Id, petId, StringComparison.OrdinalIgnoreCase)) return;
        ClipboardPetPackage package;
        try
        {
            package = ClipboardPetPackageLoader.Load(System.IO.Path.Combine(ClipboardPetPackageLoader.DefaultPetsDirectory, petId));
            // The save sits inside the first try, so a failed save also leaves the old pet
            // running.
            ClipboardPetWindowStateStore.Save(previous, petId);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.DecoderFallbackException)
        {
            _managerWindow?.RestoreSelectedPet(previous.Package.Id);
            ValroTra.Utilities.AppHelper.ShowWarning($"剪贴板宠物切换失败，原宠物仍在运行。{Environment.NewLine}{ex.Message}");
            return;
        }

        try
        {
            // The old pet's Closed handler is removed before Close. PetWindow_Closed therefore
            // does not run, and the manager window stays open through the switch.
            DetachForegroundMonitoring();
            StopFullscreenMonitoring();
            var panel = _panelWindow;
            _panelWindow = null;
            if (panel != null)
            {
                panel.PointerEntered -= PanelWindow_PointerEntered;
                panel.PointerExited -= PanelWindow_PointerExited;
                panel.ItemDragStarted -= PanelWindow_ItemDragStarted;
                panel.ItemDragCompleted -= PanelWindow_ItemDragCompleted;
                panel.PanelDragStarted -= PanelWindow_PanelDragStarted;
                panel.PanelDragCompleted -= PanelWindow_PanelDragCompleted;
                panel.PinStateChanged -= PanelWindow_PinStateChanged;
                panel.SettingsRequested -= PanelWindow_SettingsRequested;
                panel.Close();
            }
            _petWindow = null;
            previous.MouseEnter -= PetWindow_MouseEnter;
            previous.MouseLeave -= PetWindow_MouseLeave;
            previous.PetClicked -= PetWindow_PetClicked;
            previous.PetDoubleClicked -= PetWindow_PetDoubleClicked;
            previous.PetDragStarted -= PetWindow_PetDragStarted;
            previous.PetDragCompleted -= PetWindow_PetDragCompleted;
            previous.Closed -= PetWindow_Closed;
            previous.Close();
            // _petWindow is null now, so EnsurePet takes its creation path: it reuses the hide
            // timer and attaches monitoring again.
            EnsurePet(package);
            var managerActivationTarget = ValroTra.Domain.AppState.CurrentWindow;
            if (IsOwnWindow(managerActivationTarget)) managerActivationTarget = ValroTra.Domain.AppState.LastExternalWindow;
            // Closing and creating windows can move focus, so the manager is given a new target
            // and activated again.
            _managerWindow?.UpdateForegroundWindow(managerActivationTarget);
            _managerWindow?.ShowAndActivate(managerActivationTarget);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Text.DecoderFallbackException)
        {
            ClipboardWindowHost.SetClipboardPetEnabled(false);
            ValroTra.Utilities.AppHelper.ShowWarning($"剪贴板宠物切换失败，已关闭宠物开关。{Environment.NewLine}{ex.Message}");
        }
    }

    /// <summary>
    /// Acts only when hover preview is explicitly false; null settings leave the panel alone. It
    /// calls HidePanel rather than HideUnlessPinned.
    /// </summary>
    private static void ApplyPanelSettings()
    {
        if (_settings is { ShowRecentItemsOnHover: false })
        {
            _hideTimer?.Stop();
            _panelWindow?.HidePanel();
        }
    }

    /// <summary>
    /// Stops everything when full-screen hiding is off, and does nothing without a pet. Otherwise
    /// it creates the monitor once, then calls Change, which restarts the 4 s period on every call.
    /// </summary>
    private static void ApplyFullscreenMonitoring()
    {
        if (_settings?.HideWhenForegroundIsFullScreen != true)
        {
            StopFullscreenMonitoring();
            return;
        }

        var petWindow = _petWindow;
        if (petWindow == null) return;
        if (_fullScreenMonitor == null)
        {
            _fullScreenMonitor = new ClipboardPetFullScreenMonitor(petWindow);
            _fullScreenMonitor.StateChanged += FullScreenMonitor_StateChanged;
        }
        // Gives a periodic re-check alongside the monitor's StateChanged events.
        _fullscreenValidationTimer ??= new System.Threading.Timer(FullscreenValidationTimer_Tick);
        _fullscreenValidationTimer.Change(TimeSpan.FromSeconds(4), TimeSpan.FromSeconds(4));
    }

    /// <summary>
    /// Safe to call repeatedly, since each step checks for or leaves null.
    /// </summary>
    private static void StopFullscreenMonitoring()
    {
        _fullscreenValidationTimer?.Dispose();
        _fullscreenValidationTimer = null;
        if (_fullScreenMonitor == null) return;
        _fullScreenMonitor.StateChanged -= FullScreenMonitor_StateChanged;
        _fullScreenMonitor.Dispose();
        _fullScreenMonitor = null;
    }

    /// <summary>
    /// Monitor events go through the 120 ms debounce. The validation tick below skips the delay.
    /// </summary>
    private static void FullScreenMonitor_StateChanged(object? sender, EventArgs e)
    {
        ScheduleVisibilityCheck(ValroTra.Domain.AppState.CurrentWindow);
    }

    private static void FullscreenValidationTimer_Tick(object? _)
    {
        ScheduleVisibilityCheck(ValroTra.Domain.AppState.CurrentWindow, delayed: false);
    }

    /// <summary>
    /// Subscribes before acquiring the lease. If the acquire throws, the handler is removed again
    /// before rethrowing, so the lease field stays null exactly while unsubscribed.
    /// </summary>
    private static void AttachForegroundMonitoring()
    {
        if (_foregroundMonitoringLease != null) return;
        ValroTra.Domain.AppState.ForegroundWindowChanged += AppState_ForegroundWindowChanged;
        try
        {
            _foregroundMonitoringLease = ValroTra.Domain.AppState.AcquireForegroundMonitoring(true);
        }
        catch
        {
            // Keep observer ownership and its lease in the same success scope.
            ValroTra.Domain.AppState.ForegroundWindowChanged -= AppState_ForegroundWindowChanged;
            throw;
        }
    }

    private static void DetachForegroundMonitoring()
    {
        if (_foregroundMonitoringLease == null) return;
        ValroTra.Domain.AppState.ForegroundWindowChanged -= AppState_ForegroundWindowChanged;
        _foregroundMonitoringLease.Dispose();
        _foregroundMonitoringLease = null;
    }

    /// <summary>
    /// May run on any thread, so the manager update is marshalled to the pet's dispatcher. The
    /// visibility check is scheduled before that and does not depend on the manager.
    /// </summary>
    private static void AppState_ForegroundWindowChanged(object? sender, ValroTra.Utilities.Win32.ForegroundWindowChangedEventArgs e)
    {
        var window = _petWindow;
        if (window == null) return;
        ScheduleVisibilityCheck(e.ActivatedWindow);
        if (_managerWindow == null) return;
        if (!window.Dispatcher.CheckAccess())
        {
            window.Dispatcher.BeginInvoke(() => UpdateManagerForegroundWindow(e));
        }
        else UpdateManagerForegroundWindow(e);
    }

    /// <summary>
    /// Picks an external window for the manager. If the activated window is one of ours, the
    /// deactivated one is used; if that is null or ours, the last external window; if that is ours
    /// too, null. Example: clicking the manager activates it, so the window the user left becomes
    /// the target.
    /// </summary>
    private static void UpdateManagerForegroundWindow(ValroTra.Utilities.Win32.ForegroundWindowChangedEventArgs e)
    {
        var window = _managerWindow;
        if (window == null) return;
        var target = IsOwnWindow(e.ActivatedWindow) ? e.DeactivatedWindow : e.ActivatedWindow;
        if (target == null || IsOwnWindow(target)) target = ValroTra.Domain.AppState.LastExternalWindow;
        window.UpdateForegroundWindow(IsOwnWindow(target) ? null : target);
    }

    /// <summary>
    /// A zero handle never counts as own. The manager decides for itself which windows belong to
    /// it.
    /// </summary>
    private static bool IsOwnWindow(ValroTra.Utilities.Win32.ForegroundWindowInfo? window)
        => window is { Handle: not 0 } &&
           (window.Handle == ClipboardWindowHost.Handle ||
            window.Handle == _petWindow?.Handle ||
            window.Handle == _panelWindow?.Handle ||
            (_managerWindow?.IsOwnWindow(window) ?? false));

    /// <summary>
    /// Each call overwrites the pending window and restarts the one-shot timer. Changes at 0, 50
    /// and 100 ms give a single tick near 220 ms, which evaluates the window from 100 ms; delayed
    /// false fires at once. Returns without a pet.
    /// </summary>
    private static void ScheduleVisibilityCheck(ValroTra.Utilities.Win32.ForegroundWindowInfo? window, bool delayed = true)
    {
        lock (VisibilityTimerGate)
        {
            if (_petWindow == null) return;
            _pendingForegroundWindow = window;
            _visibilitySettleTimer ??= new System.Threading.Timer(VisibilitySettleTimer_Tick);
            _visibilitySettleTimer.Change(
                delayed ? TimeSpan.FromMilliseconds(120) : TimeSpan.Zero,
                System.Threading.Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Runs on a thread pool thread and computes ShouldHide there, including the Win32 queries. It
    /// posts to the dispatcher only on a change. ApplyForegroundVisibility compares the flag again,
    /// since state may move before the post runs.
    /// </summary>
    private static void VisibilitySettleTimer_Tick(object? _)
    {
        var window = _petWindow;
        var settings = _settings;
        if (window == null || settings == null) return;

        var pendingWindow = _pendingForegroundWindow;
        var shouldHide = ShouldHide(pendingWindow);
        if (shouldHide == _isHiddenByForegroundCondition) return;
        window.Dispatcher.BeginInvoke(() => ApplyForegroundVisibility(shouldHide));
    }

    /// <summary>
    /// Only a real transition acts. Hiding stops the hide timer, hides the panel and hides the pet
    /// if visible. Showing displays the pet and reopens a pinned panel with force.
    /// </summary>
    private static void ApplyForegroundVisibility(bool shouldHide)
    {
        var window = _petWindow;
        if (window == null) return;
        if (shouldHide == _isHiddenByForegroundCondition) return;
        _isHiddenByForegroundCondition = shouldHide;
        if (shouldHide)
        {
            _hideTimer?.Stop();
            _panelWindow?.HidePanel();
            if (window.IsVisible) window.Hide();
            return;
        }
        window.ShowAndRefresh();
        if (_panelWindow?.IsPinned == true) ShowPanel(force: true);
    }

    /// <summary>
    /// False when settings or the pet are missing. Otherwise it hides when the settings' own rule
    /// matches the given window, or when full-screen hiding is on and the foreground is full
    /// screen. That full-screen test reads the live foreground window, not the argument.
    /// </summary>
    private static bool ShouldHide(ValroTra.Utilities.Win32.ForegroundWindowInfo? window)
        => _settings is { } settings &&
           _petWindow is { } petWindow &&
           (settings.ShouldHide(window) ||
            (settings.HideWhenForegroundIsFullScreen &&
             IsForegroundWindowFullScreen(petWindow, _fullScreenMonitor?.ShellReportsFullScreen ?? false)));

    /// <summary>
    /// Returns false for no foreground window, the shell window, the pet itself, unreadable bounds,
    /// or a different monitor from the pet's. On the pet's monitor a shell full-screen report is
    /// enough; otherwise the window bounds are compared with the monitor rectangle.
    /// </summary>
    private static bool IsForegroundWindowFullScreen(ClipboardPetWindow petWindow, bool shellReportsFullScreen)
    {
        var foreground = ValroTra.Utilities.Win32.NativeMethods.GetForegroundWindow();
        if (foreground == IntPtr.Zero ||
            foreground == ValroTra.Utilities.Win32.NativeMethods.GetShellWindow() ||
            foreground == petWindow.Handle ||
            !ValroTra.Utilities.Win32.WindowHelper.TryGetWindowBounds(foreground, out var windowBounds))
        {
            return false;
        }

        var monitor = ValroTra.Utilities.Win32.NativeMethods.MonitorFromWindow(foreground, ValroTra.Utilities.Win32.Constants.MONITOR_DEFAULTTONEAREST);
        var petMonitor = ValroTra.Utilities.Win32.NativeMethods.MonitorFromWindow(
            petWindow.Handle, ValroTra.Utilities.Win32.Constants.MONITOR_DEFAULTTONEAREST);
        if (monitor == IntPtr.Zero || monitor != petMonitor) return false;
        if (shellReportsFullScreen) return true;
        var monitorInfo = ValroTra.Utilities.Win32.MONITORINFO.Create();
        return ValroTra.Utilities.Win32.NativeMethods.GetMonitorInfo(monitor, ref monitorInfo) &&
               IsFullScreenBounds(windowBounds, monitorInfo.rcMonitor);
    }

    /// <summary>
    /// Allows 1 pixel of slack on each edge. With a monitor of 0,0,1920,1080, a window of
    /// -1,0,1921,1080 counts, but 2,0,1920,1080 does not, because Left 2 exceeds 0 + 1. Empty
    /// rectangles never count.
    /// </summary>
    internal static bool IsFullScreenBounds(ValroTra.Utilities.Win32.RECT windowBounds, ValroTra.Utilities.Win32.RECT monitorBounds)
        => !windowBounds.IsEmpty &&
           !monitorBounds.IsEmpty &&
           windowBounds.Left <= monitorBounds.Left + 1 &&
           windowBounds.Top <= monitorBounds.Top + 1 &&
           windowBounds.Right >= monitorBounds.Right - 1 &&
           windowBounds.Bottom >= monitorBounds.Bottom - 1;
}
