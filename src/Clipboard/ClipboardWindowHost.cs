/*
 * Keeps one clipboard session and one history window per process behind static entry points, and
 * runs every call on the dispatcher that owns the session, the application or the window.
 * EnsureSession creates and attaches the session on first use and wires its settings, failure and
 * item events so that the hotkeys and the pet follow the session's settings. EnsureWindow builds
 * the window on top of that session. StopAsync closes the session first and only then tears down
 * the pet, the hotkeys and the window, and concurrent callers share one stop in flight. An
 * external data update raises a barrier that makes EnsureSession throw, stops the session, and
 * returns a scope whose disposal lowers the barrier and restarts monitoring if it was running.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ValroTra.Clipboard.Pet;
using ValroTra.Clipboard.Services;
using ValroTra.Clipboard.Storage;
using ValroTra.Clipboard.UI;
using ValroTra.Clipboard.Views;
using ValroTra.Utilities;

namespace ValroTra.Clipboard;

/// <summary>
/// ValroTra 宿主接入剪贴板的稳定入口。
/// </summary>
public static class ClipboardWindowHost
{
    /// <summary>
    /// The current session: null before the first EnsureSession and after DetachSession. Volatile
    /// because getters such as CurrentSession read it without going through the dispatcher.
    /// </summary>
    private static volatile ClipboardSession? _session;
    private static volatile ClipboardWindow? _window;
    /// <summary>
    /// Configure replaces it with a clone and never changes it in place, so a reader on any thread
    /// sees one whole snapshot.
    /// </summary>
    private static volatile ClipboardWindowHostOptions _options = new();
    /// <summary>
    /// Likewise replaced as a whole by ConfigureRealtimeSync; its identity lets a stale
    /// PreferencesChanged callback be told apart from the current one.
    /// </summary>
    private static volatile ClipboardRealtimeSyncOptions _realtimeSyncOptions = new();
    private static Action<string>? _filePreviewAction;
    private static ClipboardWakeHotkeys? _wakeHotkeys;
    /// <summary>
    /// The close operation in flight, so a second StopAsync joins it instead of closing the session
    /// twice; cleared when that operation finishes.
    /// </summary>
    private static Task? _stopTask;
    /// <summary>
    /// Re-entrancy guard: a nested SessionSettingsChanged raised while one is applying returns at
    /// once.
    /// </summary>
    private static bool _updatingRuntimeSettings;
    /// <summary>
    /// Last pet state pushed to ClipboardPetHost, compared with the settings so SetEnabled is
    /// called only on a change.
    /// </summary>
    private static bool _petEnabled;
    /// <summary>
    /// Set while a pet-triggered paste awaits, so a second request is refused with false rather
    /// than overlapping.
    /// </summary>
    private static bool _isPetPasteInProgress;
    /// <summary>
    /// Barrier raised by BeginExternalDataUpdateCoreAsync; while it is set, EnsureSession throws
    /// and remote text is declined.
    /// </summary>
    private static bool _externalDataUpdateInProgress;

    /// <summary>
    /// 当前是否认领全局 Win+V。同步安装结果，不跨线程读取底层线程亲和句柄。
    /// </summary>
    internal static bool IsWinVKeyOwned => _wakeHotkeys?.OwnsWinVKey ?? false;

    /// <summary>
    /// Does nothing when no wake hotkeys exist, that is before the first session is attached or
    /// after a stop.
    /// </summary>
    internal static void ObserveConsumedVKey(bool isDown) => _wakeHotkeys?.ObserveConsumedVKey(isDown);

    internal static ClipboardWindowHostOptions CurrentOptions => _options;

    /// <summary>
    /// 当前全局会话。
    /// </summary>
    internal static ClipboardSession? CurrentSession => _session;

    /// <summary>
    /// 原生组件的 Win32 消息钩子进入 WPF 线程后读取文件预览动作。
    /// </summary>
    internal static Action<string>? FilePreviewAction => Volatile.Read(ref _filePreviewAction);

    /// <summary>
    /// 剪贴板窗口句柄；窗口未创建时返回空。
    /// </summary>
    public static nint Handle => InvokeOnUiThread(
        () => _window is null ? IntPtr.Zero : new WindowInteropHelper(_window).Handle,
        IntPtr.Zero);

    /// <summary>
    /// 是否通过统一资源存储库安装了桌宠资源；只探测信息块，不校验图片或动画帧。
    /// </summary>
    public static bool HasInstalledPet => ClipboardPetPackageLoader.HasInstalledPet();

    /// <summary>
    /// 配置宿主动作。建议在调用 <see cref="StartSilent"/> 或打开窗口前完成。
    /// </summary>
    /// <param name="options">宿主动作。</param>
    /// <returns>无返回值。</returns>
    public static void Configure(ClipboardWindowHostOptions? options)
    {
        // Cloned before marshalling so later edits to the caller's object do not reach the host;
        // the copy still shares the same delegate instances. A null argument resets every action
        // to null.
        var snapshot = options?.Clone() ?? new ClipboardWindowHostOptions();
        InvokeOnUiThread(() =>
        {
            _options = snapshot;
            // An attached session gets the new hooks at once; a session created later picks them
            // up in AttachSession.
            _session?.SetCaptureNotificationAction(snapshot.CaptureNotificationAction);
            _session?.SetTryCaptureCustomFormat(snapshot.TryCaptureCustomFormat);
        });
    }

    /// <summary>
    /// 注册文件预览动作；原生粘贴组件的消息钩子也会使用同一动作。
    /// </summary>
    /// <param name="action">接收本地图片或 Office 文件路径的动作，为空时关闭预览。</param>
    /// <returns>无返回值。</returns>
    public static void ConfigureFilePreviewAction(Action<string>? action) => Volatile.Write(ref _filePreviewAction, action);

    /// <summary>
    /// 仅启动剪贴板监听。
    /// </summary>
    /// <returns>无返回值。</returns>
    public static void StartSilent()
    {
        // EnsureSession already starts monitoring on a new session; this call also starts it on an
        // existing session.
        InvokeOnUiThread(() => EnsureSession().StartMonitor());
    }

    /// <summary>
    /// 打开剪贴板窗口。
    /// </summary>
    /// <param name="startupView">首次打开或呼出时要显示的视图。</param>
    /// <returns>无返回值。</returns>
    public static void Show(ClipboardStartupView startupView = ClipboardStartupView.Clipboard)
    {
        InvokeOnUiThread(() => EnsureWindow(startupView).ShowNormal(startupView));
    }

    /// <summary>
    /// 内部快捷入口使用的无焦点显示。
    /// </summary>
    /// <param name="startupView">首次打开或呼出时要显示的视图。</param>
    /// <returns>窗口已显示则为 true。</returns>
    public static bool ShowQuick(ClipboardStartupView startupView = ClipboardStartupView.Clipboard)
    {
        // Returns false without showing anything if the dispatcher is shutting down.
        return InvokeOnUiThread(() => EnsureWindow(startupView).ShowQuick(startupView), false);
    }

    /// <summary>
    /// 隐藏剪贴板窗口，不终止监听会话。
    /// </summary>
    /// <returns>无返回值。</returns>
    public static void Hide()
    {
        // Only hides: the session and its monitoring keep running, and nothing is created when no
        // window exists.
        InvokeOnUiThread(() => _window?.Hide());
    }

    /// <summary>
    /// 显示剪贴板宠物。
    /// </summary>
    /// <returns>无返回值。</returns>
    public static void ShowPet()
    {
        InvokeOnUiThread(() => SetClipboardPetEnabled(true));
    }

    internal static void ShowOcrSettings()
    {
        InvokeOnUiThread(() =>
        {
            // Opens the window on the Clipboard view, then selects the manage panel's OCR tab
            // before making the panel visible.
            var window = EnsureWindow(ClipboardStartupView.Clipboard);
            window.ShowNormal(ClipboardStartupView.Clipboard);
            window.ViewModel.ManagePanelSelectedIndex = ViewModels.ClipboardWindowViewModel.OcrTabIndex;
            window.ViewModel.IsManagePanelVisible = true;
        });
    }

    /// <summary>
    /// 窗口切换剪贴板时忽略宠物自己的操作，避免写入一份额外历史。
    /// </summary>
    internal static void IgnoreClipboardSequence(uint sequenceNumber)
    {
        // With no session attached the sequence number is simply dropped.
        InvokeOnUiThread(() => _session?.IgnoreClipboardSequence(sequenceNumber));
    }

    internal static IReadOnlyList<ClipboardItem> GetRecentHistoryItems(int count = 5)
    {
        // Creates and starts a session if none exists; returns an empty array when the dispatcher
        // is shutting down.
        return InvokeOnUiThread(() => EnsureSession().GetRecentHistoryItems(count), Array.Empty<ClipboardItem>());
    }

    internal static Color GetClipboardAccentColor()
    {
        return InvokeOnUiThread(
            () =>
            {
                try
                {
                    // The configured accent string is parsed by the WPF ColorConverter; a
                    // malformed string falls back to the same fixed RGB value returned when the
                    // dispatcher is shutting down.
                    return (Color)ColorConverter.ConvertFromString(EnsureSession().Settings.AccentColor);
                }
                catch (FormatException)
                {
                    return Color.FromRgb(33, 150, 243);
                }
            },
            Color.FromRgb(33, 150, 243));
    }

    internal static DataObject? CreateHistoryItemDragData(string itemId)
    {
        return InvokeOnUiThread(() =>
        {
            var item = EnsureSession().GetHistoryItemById(itemId);
            // An unknown id gives null instead of an empty drag payload.
            return item is null ? null : ClipboardDragDataBuilder.Create([item]);
        }, null);
    }

    internal static Task<bool> PasteHistoryItemWithoutActivationAsync(string itemId)
    {
        // Runs the paste on the UI thread and hands back its task; a shut-down dispatcher yields a
        // completed false.
        return InvokeOnUiThread(() => PasteHistoryItemCoreAsync(itemId), Task.FromResult(false));
    }

    private static async Task<bool> PasteHistoryItemCoreAsync(string itemId)
    {
        // Rejects the request while an earlier paste is still awaiting; the flag is reset in
        // finally, including on cancellation.
        if (_isPetPasteInProgress)
        {
            return false;
        }

        var session = EnsureSession();
        var item = session.GetHistoryItemById(itemId);
        if (item is null)
        {
            return false;
        }

        _isPetPasteInProgress = true;
        try
        {
            // The quick-paste target handle is taken from the session just before pasting. A
            // non-success result is shown as a warning and reported as false, while cancellation
            // gives false with no warning.
            ClipboardPasteResult result = await session.PasteItemsAsync(
                [item],
                session.CaptureQuickPasteTargetHwnd(),
                activateTarget: false);
            if (result != ClipboardPasteResult.Success)
            {
                AppHelper.ShowWarning($"粘贴未完成：{result}");
            }

            return result == ClipboardPasteResult.Success;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        finally
        {
            _isPetPasteInProgress = false;
        }
    }

    internal static void SetClipboardPetEnabled(bool enabled)
    {
        InvokeOnUiThread(() =>
        {
            var session = EnsureSession();
            // A changed flag marks the config dirty. An unchanged one runs SessionSettingsChanged
            // directly, so calling ShowPet when the pet is already enabled still re-applies the
            // hotkeys and refreshes the visible panel.
            if (session.Settings.ClipboardPetEnabled != enabled)
            {
                session.Settings.ClipboardPetEnabled = enabled;
                session.MarkConfigDirty();
            }
            else
            {
                SessionSettingsChanged();
            }
        });
    }

    internal static ClipboardPetSettings GetClipboardPetSettings()
    {
        // Returns a clone so callers can edit it without touching the live settings, or a default
        // instance when the dispatcher is shutting down.
        return InvokeOnUiThread(
            () => EnsureSession().Settings.ClipboardPetSettings.Clone(),
            new ClipboardPetSettings());
    }

    internal static void SaveClipboardPetSettings(ClipboardPetSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        InvokeOnUiThread(() =>
        {
            var session = EnsureSession();
            // The caller's object is cloned and normalized before it is stored, so later edits by
            // the caller do not change the saved settings.
            ClipboardPetSettings snapshot = settings.Clone();
            snapshot.Normalize();
            session.Settings.ClipboardPetSettings = snapshot;
            session.MarkConfigDirty();
        });
    }

    /// <summary>
    /// 停止监听、等待待写入队列收敛、隐藏窗口并释放会话资源。若保存失败
    /// Task 会以异常结束而资源保持打开，便于调用方显示可重试状态。
    /// </summary>
    /// <param name="cancellationToken">等待保存时使用的取消令牌；不会提前中断已经开始的窗口关闭。</param>
    /// <returns>保存、窗口关闭和资源释放完成后结束。</returns>
    public static Task StopAsync(CancellationToken cancellationToken = default)
    {
        return InvokeOnUiThreadAsync(() => StopCoreAsync(cancellationToken), cancellationToken);
    }

    private static async Task StopCoreAsync(CancellationToken cancellationToken)
    {
        // A stop that is already running is joined; this caller's token only cancels its own wait,
        // not the shared close.
        if (_stopTask is { } activeStop)
        {
            await activeStop.WaitAsync(cancellationToken).ConfigureAwait(true);
            return;
        }

        var session = _session;
        if (session is null)
        {
            return;
        }

        // Must run on the session's dispatcher, which InvokeOnUiThreadAsync normally provides.
        session.Dispatcher.VerifyAccess();
        _window?.PrepareForSessionClose();

        // The task is published before the first await, so a concurrent StopAsync queued on this
        // dispatcher sees it and joins.
        Task operation = CloseSessionAndViewsAsync(session, cancellationToken);
        _stopTask = operation;
        try
        {
            await operation.ConfigureAwait(true);
        }
        finally
        {
            // Cleared on the session dispatcher at Send priority, and only if no other stop has
            // replaced it, so a failed close lets a later StopAsync retry.
            await session.Dispatcher.InvokeAsync(
                () =>
                {
                    if (ReferenceEquals(_stopTask, operation))
                    {
                        _stopTask = null;
                    }
                },
                DispatcherPriority.Send).Task.ConfigureAwait(false);
        }
    }

    private static async Task CloseSessionAndViewsAsync(ClipboardSession session, CancellationToken cancellationToken)
    {
        // If saving fails or is cancelled, the exception leaves before the teardown below. The
        // session then stays attached with its window, pet and hotkeys.
        await session.CloseAsync(cancellationToken).ConfigureAwait(false);
        await session.Dispatcher.InvokeAsync(
                () =>
                {
                    // Pet and hotkeys go first. The session is then detached, which clears
                    // _session so the next EnsureSession builds a new one. The window is
                    // force-closed last, and OnWindowClosed then clears _window.
                    ClipboardPetHost.Stop();
                    _petEnabled = false;
                    _wakeHotkeys?.Dispose();
                    _wakeHotkeys = null;
                    DetachSession(session);
                    _window?.ForceClose();
                },
                DispatcherPriority.Send)
            .Task.ConfigureAwait(false);
    }

    internal static ClipboardSession EnsureSession()
    {
        // Throws during an external data update, so nothing can recreate a session while local
        // data is being replaced.
        ThrowIfExternalDataUpdateInProgress();

        var session = _session;
        if (session is not null)
        {
            // A session in the middle of StopAsync is never handed out; callers get an exception
            // instead.
            if (session.IsClosing || session.IsClosed)
            {
                throw new InvalidOperationException("剪贴板会话正在关闭。");
            }

            return session;
        }

        // With no session yet, the application's dispatcher is used, else the window's, else the
        // current thread's own dispatcher.
        var dispatcher = GetDispatcher() ?? Dispatcher.CurrentDispatcher;
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            throw new InvalidOperationException("所属 Dispatcher 已关闭，无法启动剪贴板会话。");
        }

        // The session is bound to this dispatcher, so it must be created on that dispatcher's
        // thread.
        dispatcher.VerifyAccess();
        var store = new ClipboardFileStateStore();
        ClipboardSession created;
        try
        {
            created = new ClipboardSession(store, dispatcher);
        }
        catch
        {
            // Only a constructor failure disposes the store here; once the session exists, this
            // method does not dispose it.
            store.Dispose();
            throw;
        }

        AttachSession(created);
        created.StartMonitor();
        // Startup problems reported by the session are shown as warnings and do not stop creation.
        foreach (string error in created.StartupWarnings)
        {
            AppHelper.ShowWarning(error);
        }

        return created;
    }

    internal static void AttachSession(ClipboardSession session)
    {
        ArgumentNullException.ThrowIfNull(session);
        session.Dispatcher.VerifyAccess();
        // Attaching the same session twice does nothing, and a different session is rejected while
        // one is attached, so at most one session is attached at a time.
        if (_session is not null && !ReferenceEquals(_session, session))
        {
            throw new InvalidOperationException("已有活动的剪贴板会话。");
        }

        if (ReferenceEquals(_session, session))
        {
            return;
        }

        if (session.IsClosing || session.IsClosed)
        {
            throw new ObjectDisposedException(nameof(ClipboardSession));
        }

        _session = session;
        // The options current at attach time are pushed into the session before the handlers are
        // added. SessionSettingsChanged then applies hotkeys and pet for the first time.
        session.SetCaptureNotificationAction(_options.CaptureNotificationAction);
        session.SetTryCaptureCustomFormat(_options.TryCaptureCustomFormat);
        session.ConfigureRealtimeSync(_realtimeSyncOptions);
        session.SettingsChanged += SessionSettingsChanged;
        session.OperationFailed += SessionOperationFailed;
        session.Items.CollectionChanged += SessionItemsChanged;
        SessionSettingsChanged();
    }

    private static void DetachSession(ClipboardSession session)
    {
        session.SettingsChanged -= SessionSettingsChanged;
        session.OperationFailed -= SessionOperationFailed;
        session.Items.CollectionChanged -= SessionItemsChanged;
        // Handlers are always removed, but _session is cleared only if it still points at this
        // session.
        if (ReferenceEquals(_session, session))
        {
            _session = null;
        }
    }

    private static void SessionSettingsChanged()
    {
        // Skips nested calls and sessions that are closing or closed.
        if (_updatingRuntimeSettings || _session is not { IsClosing: false, IsClosed: false } session)
        {
            return;
        }

        _updatingRuntimeSettings = true;
        try
        {
            // Created once and disposed only in CloseSessionAndViewsAsync, with callbacks bound to
            // the captured session. Each callback checks again that this session is still current
            // and open, so a late keypress after a stop or replacement does nothing.
            _wakeHotkeys ??= new ClipboardWakeHotkeys(
                session.Dispatcher,
                () =>
                {
                    if (ReferenceEquals(_session, session) && !session.IsClosing && !session.IsClosed)
                    {
                        if (_window is { } window)
                        {
                            window.ToggleWindowVisibilityByHotkey();
                        }
                        else
                        {
                            Show(ClipboardStartupView.Clipboard);
                        }
                    }
                },
                gesture =>
                {
                    if (!ReferenceEquals(_session, session) || session.IsClosing || session.IsClosed)
                    {
                        return;
                    }

                    // A Down gesture creates the window when needed; other gesture kinds reach
                    // only a window that already exists.
                    if (gesture.Kind == ClipboardWinVGestureKind.Down)
                    {
                        (_window ?? EnsureWindow(ClipboardStartupView.Clipboard)).HandleWinVGesture(gesture);
                    }
                    else
                    {
                        _window?.HandleWinVGesture(gesture);
                    }
                });
            // Runs on every settings change so the hotkey bindings follow the current settings.
            _wakeHotkeys.Apply(session);
            if (_petEnabled != session.Settings.ClipboardPetEnabled)
            {
                _petEnabled = session.Settings.ClipboardPetEnabled;
                ClipboardPetHost.SetEnabled(_petEnabled);
                _petEnabled = session.Settings.ClipboardPetEnabled;
            }

            // Runs on every settings change, even when the enabled state stayed the same.
            ClipboardPetHost.RefreshVisiblePanel();
        }
        finally
        {
            _updatingRuntimeSettings = false;
        }
    }

    private static void SessionItemsChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        // Any change to the history list refreshes the pet's visible panel.
        ClipboardPetHost.RefreshVisiblePanel();
    }

    private static void SessionOperationFailed(Exception error)
    {
        AppHelper.ShowWarning($"剪贴板操作失败：{error.Message}");
    }

    private static ClipboardWindow EnsureWindow(ClipboardStartupView startupView)
    {
        var session = EnsureSession();
        // One window per host: later calls reuse it and only switch the startup view.
        if (_window is null)
        {
            _window = new ClipboardWindow(session);
            _window.Closed += OnWindowClosed;
            _window.ExitRequested += OnWindowExitRequested;
        }

        _window.ApplyStartupView(startupView);
        return _window;
    }

    private static void OnWindowClosed(object? sender, EventArgs e)
    {
        // Handlers are removed from whichever window raised Closed, but _window is cleared only
        // when that window is still the current one.
        if (sender is ClipboardWindow window)
        {
            window.Closed -= OnWindowClosed;
            window.ExitRequested -= OnWindowExitRequested;
        }

        if (ReferenceEquals(_window, sender))
        {
            _window = null;
        }
    }

    /// <summary>
    /// async void event handler: every failure except OutOfMemoryException becomes a warning, so
    /// none escapes onto the dispatcher. After a failed stop the session stays attached and the
    /// program keeps running; a successful stop ends the program.
    /// </summary>
    private static async void OnWindowExitRequested(object? sender, EventArgs e)
    {
        try
        {
            await StopAsync().ConfigureAwait(true);
            System.Windows.Application.Current?.Shutdown();
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            AppHelper.ShowWarning($"剪贴板未能保存并停止，当前会话已保留：{exception.Message}");
        }
    }

    private static Dispatcher? GetDispatcher()
    {
        // The session's dispatcher comes first, then the application's, then the window's; the
        // result is null when none exists.
        var dispatcher = _session?.Dispatcher;
        if (dispatcher is not null)
        {
            return dispatcher;
        }

        var applicationDispatcher = System.Windows.Application.Current?.Dispatcher;
        return applicationDispatcher ?? _window?.Dispatcher;
    }

    private static void InvokeOnUiThread(Action action)
    {
        Dispatcher? dispatcher = GetDispatcher();
        // With no dispatcher, or when already on its thread, the action runs inline.
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // During dispatcher shutdown the action is dropped without notice. Otherwise it runs
        // synchronously and the caller blocks until it completes.
        if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
        {
            dispatcher.Invoke(action);
        }
    }

    private static T InvokeOnUiThread<T>(Func<T> action, T fallback)
    {
        Dispatcher? dispatcher = GetDispatcher();
        if (dispatcher is null || dispatcher.CheckAccess())
        {
            return action();
        }

        // The shutdown case returns the fallback instead of invoking.
        return dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished
            ? fallback
            : dispatcher.Invoke(action);
    }

    private static Task InvokeOnUiThreadAsync(Func<Task> action, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        Dispatcher? dispatcher = GetDispatcher();
        // The token only cancels the queued dispatch; once the action starts, its own task carries
        // the outcome. Unwrap turns the Task<Task> from InvokeAsync into that inner task.
        return dispatcher is null
            ? action()
            : dispatcher.InvokeAsync(action, DispatcherPriority.Normal, cancellationToken).Task.Unwrap();
    }

    /// <summary>
    /// 本地图库写入期间临时停止监听并阻止新的即时剪贴板请求。返回的
    /// 异步作用域只有释放后才恢复监听；若宿主原本没有在监听，释放时不会
    /// 偷偷启动监听。
    /// </summary>
    public static Task<IAsyncDisposable> BeginExternalDataUpdateAsync(CancellationToken cancellationToken = default)
    {
        // hadMonitoringSession is read inside begin, on the UI thread, so it reflects the state at
        // the moment the update actually starts.
        Dispatcher? dispatcher = GetDispatcher();
        cancellationToken.ThrowIfCancellationRequested();
        // StopCoreAsync is passed rather than StopAsync because begin already runs on the
        // dispatcher. StartSilent restores monitoring through EnsureSession, which builds a new
        // session after the stop.
        Func<Task<IAsyncDisposable>> begin = () => BeginExternalDataUpdateCoreAsync(
            _session?.IsMonitoring == true,
            StopCoreAsync,
            StartSilent,
            cancellationToken);
        return dispatcher is null
            ? begin()
            : dispatcher.InvokeAsync(begin, DispatcherPriority.Normal, cancellationToken).Task.Unwrap();
    }

    internal static async Task<IAsyncDisposable> BeginExternalDataUpdateCoreAsync(
        bool hadMonitoringSession,
        Func<CancellationToken, Task> stopSession,
        Action restoreMonitoring,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stopSession);
        ArgumentNullException.ThrowIfNull(restoreMonitoring);
        cancellationToken.ThrowIfCancellationRequested();
        // Updates do not nest: a second begin while the barrier is up throws.
        ThrowIfExternalDataUpdateInProgress();

        // The owning dispatcher is kept so the barrier is lowered on the thread that raised it,
        // whichever thread the release or failure path later runs on.
        Dispatcher? owner = GetDispatcher() ?? Dispatcher.FromThread(Thread.CurrentThread);
        // Raised before stopping so no call can recreate a session during the stop.
        _externalDataUpdateInProgress = true;
        try
        {
            // 创建作用域之前先暂停监听。这样取消请求导致的停止失败也会跨线程
            // 回滚屏障，避免交给上层撤销的一侧继续保持关闭状态。
            await stopSession(cancellationToken);
            return new ExternalDataUpdateScope(owner, () =>
            {
                // The barrier is lowered before restoreMonitoring, because StartSilent goes
                // through EnsureSession, which would throw while it is still up. A restore failure
                // is wrapped in IOException after the barrier is already down.
                _externalDataUpdateInProgress = false;
                if (hadMonitoringSession)
                {
                    try
                    {
                        restoreMonitoring();
                    }
                    catch (Exception exception) when (exception is not OutOfMemoryException)
                    {
                        throw new IOException("本地数据更新已结束，但剪贴板监听未能恢复。", exception);
                    }
                }
            });
        }
        catch
        {
            // 失败时必须回到创建作用域的剪贴板 UI 拥有线程取消屏障。异步继续
            // 只能观察到监听许可已经停止，不代表监听屏障可以在后台线程复位。
            if (owner is null || owner.CheckAccess() || owner.HasShutdownStarted || owner.HasShutdownFinished)
            {
                // With no owner, on the owner's own thread, or with the owner shut down, the
                // barrier is reset right here.
                _externalDataUpdateInProgress = false;
            }
            else
            {
                // Otherwise the reset is marshalled to the owner at Send priority and awaited
                // before rethrowing.
                await owner.InvokeAsync(() => _externalDataUpdateInProgress = false, DispatcherPriority.Send)
                    .Task.ConfigureAwait(false);
            }

            // The original failure is rethrown after the reset, so the caller sees why the stop
            // failed.
            throw;
        }
    }

    private static void ThrowIfExternalDataUpdateInProgress()
    {
        if (_externalDataUpdateInProgress)
        {
            throw new InvalidOperationException("剪贴板正在更新本地数据，请稍后重试。");
        }
    }

    /// <summary>
    /// 在读取容器当前集合的 Dispatcher 拥有线程上重新验证所有权。所有权迁移在
    /// 停止会话期间发生时会返回 null，调用方必须重试而不是混用旧集合。
    /// </summary>
    internal static IReadOnlyList<ClipboardLibraryEntry>? ReadLibrarySnapshot(bool common, CancellationToken cancellationToken)
    {
        // This first read is only a quick null or closed check; the real check repeats on the
        // dispatcher below.
        ClipboardSession? session = _session;
        if (session is null || session.IsClosed)
        {
            return null;
        }

        return ReadLibrarySnapshot(
            session.Dispatcher,
            () =>
            {
                cancellationToken.ThrowIfCancellationRequested();
                // If a stop or replacement swapped the session in between, null is returned so the
                // caller retries against the new collections.
                if (!ReferenceEquals(_session, session) || session.IsClosed)
                {
                    return null;
                }

                // Common entries come from the session's groups and history entries from its
                // items; only history is sorted during projection.
                return common
                    ? ClipboardLibrary.CaptureCommon(session.CommonGroups, cancellationToken)
                    : ClipboardLibrary.CaptureHistory(session.Items, cancellationToken);
            },
            sortHistory: !common,
            cancellationToken);
    }

    internal static IReadOnlyList<ClipboardLibraryEntry>? ReadLibrarySnapshot(
        Dispatcher dispatcher,
        Func<IReadOnlyList<ClipboardLibrary.CapturedItem>?> capture,
        bool sortHistory,
        CancellationToken cancellationToken)
    {
        IReadOnlyList<ClipboardLibrary.CapturedItem>? captured = ReadLibrarySnapshotOnDispatcher(dispatcher, capture, cancellationToken);
        // Capture runs on the dispatcher, while ProjectCaptured runs on the calling thread; a null
        // from the capture passes straight through.
        return captured is null ? null : ClipboardLibrary.ProjectCaptured(captured, sortHistory, cancellationToken);
    }

    internal static IReadOnlyList<ClipboardLibrary.CapturedItem>? ReadLibrarySnapshotOnDispatcher(
        Dispatcher dispatcher,
        Func<IReadOnlyList<ClipboardLibrary.CapturedItem>?> read,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            // A shutting-down dispatcher yields null, the same retry signal as a lost session.
            return null;
        }

        if (dispatcher.CheckAccess())
        {
            return read();
        }

        try
        {
            // Queued at Background priority, so the read waits behind higher-priority dispatcher
            // work.
            return dispatcher.Invoke(read, DispatcherPriority.Background, cancellationToken);
        }
        catch (OperationCanceledException)
            when (!cancellationToken.IsCancellationRequested
                && (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished))
        {
            // Reached only when the caller's token was not cancelled and the dispatcher began
            // shutting down; a cancelled token still throws.
            return null;
        }
    }

    internal static bool CopyLibraryItem(ClipboardItem item)
    {
        return InvokeOnUiThread(() =>
        {
            ClipboardSession? session = _session;
            // With a live session the copy goes through it. Otherwise the item is written straight
            // to the system clipboard, and false means it could not be turned into transfer data
            // or the write failed.
            if (session is not null && !session.IsClosed)
            {
                return session.CopyLibraryItem(item);
            }

            return ClipboardLibraryEntry.TryCreateTransferData(item, out var data)
                && ClipboardHelper.SetDataObject(data, asyncWrite: true);
        }, false);
    }

    internal static ClipboardRealtimeSyncOptions CurrentRealtimeSyncOptions => _realtimeSyncOptions;

    public static void ConfigureRealtimeSync(ClipboardRealtimeSyncOptions? options)
    {
        // Null gives default options. The caller's PreferencesChanged is kept aside and wrapped,
        // so persistence runs only after the snapshot accepts the change.
        ClipboardRealtimeSyncOptions snapshot = options?.CreateSnapshot() ?? new ClipboardRealtimeSyncOptions();
        Action<bool, bool>? persistPreferences = snapshot.PreferencesChanged;
        snapshot.PreferencesChanged = (enabled, updateClipboard) =>
        {
            // 只有该快照仍是当前配置时才更新并持久化偏好。
            if (InvokeOnUiThread(() =>
            {
                // A snapshot replaced by a later ConfigureRealtimeSync ignores the change and does
                // not persist it.
                if (!ReferenceEquals(_realtimeSyncOptions, snapshot))
                {
                    return false;
                }

                snapshot.Enabled = enabled;
                snapshot.UpdateSystemClipboard = updateClipboard;
                return true;
            }, false))
            {
                // Persisted outside the UI-thread call, on the thread that raised the change.
                persistPreferences?.Invoke(enabled, updateClipboard);
            }
        };
        InvokeOnUiThread(() =>
        {
            // A session created later receives these options through AttachSession.
            _realtimeSyncOptions = snapshot;
            _session?.ConfigureRealtimeSync(snapshot);
        });
    }

    public static Task<bool> ReceiveRemoteTextAsync(
        ClipboardSyncText text,
        CancellationToken cancellationToken = default) => ReceiveRemoteTextCoreAsync(text, false, cancellationToken);

    public static Task<bool> ReceiveDirectedTextAsync(
        ClipboardSyncText text,
        CancellationToken cancellationToken = default) => ReceiveRemoteTextCoreAsync(text, true, cancellationToken);

    private static Task<bool> ReceiveRemoteTextCoreAsync(
        ClipboardSyncText text,
        bool confirmStoredText,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(text);
        cancellationToken.ThrowIfCancellationRequested();
        // Validation runs on the calling thread before any dispatch, so bad input throws without
        // touching the session.
        text.Validate();
        // Returns false while the data-update barrier is up, and also when no session exists and
        // sync is disabled. Otherwise EnsureSession may create and start a session just to receive
        // the text. Directed text passes confirmStoredText as true and remote text as false.
        return InvokeOnUiThread(() => _externalDataUpdateInProgress || (_session is null && !_realtimeSyncOptions.Enabled)
            ? Task.FromResult(false)
            : EnsureSession().ReceiveRemoteTextAsync(text, cancellationToken, confirmStoredText),
            Task.FromResult(false));
    }

    /// <summary>
    /// 写入互斥结束后恢复监听的异步作用域。
    /// </summary>
    private sealed class ExternalDataUpdateScope(Dispatcher? dispatcher, Action release) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            // Exchanging with null makes the release run at most once; a second dispose returns at
            // once.
            Action? releaseAction = Interlocked.Exchange(ref release, null);
            if (releaseAction is null)
            {
                return;
            }

            // With no dispatcher, or when already on its thread, the release runs inline and its
            // exceptions propagate directly.
            if (dispatcher is null || dispatcher.CheckAccess())
            {
                releaseAction();
                return;
            }

            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                // When the owning dispatcher has shut down, only the barrier is lowered and
                // monitoring is not restored, which the IOException reports.
                _externalDataUpdateInProgress = false;
                throw new IOException("本地数据更新已结束，但所属 Dispatcher 已关闭，无法恢复监听。");
            }

            // Otherwise the release runs on the owning dispatcher, and any IOException it throws
            // comes back through this await.
            await dispatcher.InvokeAsync(releaseAction).Task.ConfigureAwait(false);
        }
    }
}

/// <summary>
/// 宿主附加动作。
/// </summary>
public sealed class ClipboardWindowHostOptions
{
    /// <summary>
    /// 后台捕获产生新条目时的通知动作。
    /// </summary>
    public Action<ClipboardItem, IReadOnlyList<ClipboardItem>>? CaptureNotificationAction { get; set; }

    /// <summary>
    /// 应用自定义剪贴板格式的捕获钩子。
    /// </summary>
    public Func<ClipboardCaptureContext, CustomFormatClipboardItem?>? TryCaptureCustomFormat { get; set; }

    /// <summary>
    /// 直接发送文本到聊天的宿主动作。
    /// </summary>
    public Action<string>? SendTextAction { get; set; }

    /// <summary>
    /// 直接发送文件到聊天的宿主动作。
    /// </summary>
    public Action<string>? SendFileAction { get; set; }

    /// <summary>
    /// 识别图片内文字的宿主 OCR 回调。
    /// </summary>
    public Func<string, CancellationToken, Task<string?>>? RecognizeImageTextAsync { get; set; }

    /// <summary>
    /// Shallow copy: the clone shares each delegate with the original, but reassigning a property
    /// on either no longer affects the other.
    /// </summary>
    internal ClipboardWindowHostOptions Clone()
    {
        return new ClipboardWindowHostOptions
        {
            CaptureNotificationAction = CaptureNotificationAction,
            TryCaptureCustomFormat = TryCaptureCustomFormat,
            SendTextAction = SendTextAction,
            SendFileAction = SendFileAction,
            RecognizeImageTextAsync = RecognizeImageTextAsync,
        };
    }
}

/// <summary>
/// 自定义格式捕获上下文。
/// </summary>
public sealed class ClipboardCaptureContext
{
    /// <summary>
    /// 当前剪贴板数据对象。
    /// </summary>
    public required System.Windows.IDataObject DataObject { get; init; }

    /// <summary>
    /// 剪贴板提供的格式名列表。
    /// </summary>
    public required IReadOnlyList<string> Formats { get; init; }

    /// <summary>
    /// 来源进程可执行文件路径；读取失败时为 null。
    /// </summary>
    public string? SourceProcessPath { get; init; }

    /// <summary>
    /// 捕获批次的 UTC 时间。
    /// </summary>
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
}
