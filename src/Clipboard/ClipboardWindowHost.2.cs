/*
 * Owns the one clipboard window, created on first need, and serves as the static entry point for
 * showing, hiding, querying and closing it. Calls are sent to the UI dispatcher through
 * InvokeOnUiThread. That helper runs the work inline when there is no dispatcher or the caller
 * already owns it. Once dispatcher shutdown has begun it drops the work or returns a fallback.
 * EnsureWindow builds the window, hooks up its close, pet-toggle and view-model events, and keeps
 * the pet host in step. OnWindowClosed removes those handlers and clears the field, so the next
 * request builds a new window.
 */
using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using ValroTra.Clipboard.Pet;
using ValroTra.Clipboard.ViewModels;
using ValroTra.Clipboard.Views;
using ValroTra.Utilities;

namespace ValroTra.Clipboard;

public static class ClipboardWindowHost
{
    /// <summary>
    /// Volatile so that ReadLibrarySnapshot, which may run off the UI thread, reads the latest
    /// window reference.
    /// </summary>
    private static volatile ClipboardWindow? _window;
    private static volatile ClipboardWindowHostOptions _options = new();

    /// <summary>
    /// Reads the handle without creating the window. It returns IntPtr.Zero when no window exists
    /// or the dispatcher is shutting down.
    /// </summary>
    public static IntPtr Handle => InvokeOnUiThread(() =>
        _window == null ? IntPtr.Zero : new WindowInteropHelper(_window).Handle,
        IntPtr.Zero);

    /// <summary>当前用户环境中是否已安装剪贴板宠物素材包。</summary>
    public static bool HasInstalledPet =>
        ValroTra.Clipboard.Pet.ClipboardPetPackageLoader.HasInstalledPet();

    public static void ShowPet()
    {
        // Creates the window if needed. If the window already has the pet enabled, only the pet
        // host is switched on; otherwise the window's own setter turns the setting on.
        InvokeOnUiThread(() =>
        {
            var window = EnsureWindow(ClipboardStartupView.Clipboard);
            if (window.ClipboardPetEnabled)
                ValroTra.Clipboard.Pet.ClipboardPetHost.SetEnabled(true);
            else
                window.SetClipboardPetEnabled(true);
        });
    }

    internal static void IgnoreClipboardSequence(uint sequenceNumber)
    {
        // Does nothing when no window has been created yet.
        InvokeOnUiThread(() =>
        {
            if (_window?.DataContext is ClipboardWindowViewModel viewModel)
                viewModel.IgnoreClipboardSequence(sequenceNumber);
        });
    }

    public static void Configure(ClipboardWindowHostOptions? options)
    {
        // The options are cloned on the calling thread before marshalling, so later edits to the
        // caller's object do not change the stored copy. Passing null resets to empty options.
        var snapshot = options?.Clone() ?? new ClipboardWindowHostOptions();
        InvokeOnUiThread(() =>
        {
            _options = snapshot;
            // A live window is given the new callbacks right away. A window created later reads
            // them from _options in EnsureWindow.
            if (_window != null)
            {
                _window.SetCaptureNotificationAction(_options.CaptureNotificationAction);
                _window.SetTryCaptureCustomFormat(_options.TryCaptureCustomFormat);
            }
        });
    }

    public static void StartSilent(ClipboardStartupView startupView = ClipboardStartupView.Clipboard)
    {
        // Creates the window, or applies the startup view to the existing one, without showing it.
        InvokeOnUiThread(() => EnsureWindow(startupView));
    }

    public static void Show(ClipboardStartupView startupView = ClipboardStartupView.Clipboard)
    {
        InvokeOnUiThread(() =>
        {
            // Order matters: the window is shown, then restored from minimized, then
            // PrepareForShow runs, and Activate is called last.
            var window = EnsureWindow(startupView);
            if (!window.IsVisible) window.Show();
            if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
            window.PrepareForShow(startupView);
            window.Activate();
        });
    }

    public static bool ShowQuick(ClipboardStartupView startupView = ClipboardStartupView.Clipboard)
    {
        // Returns false without running when the dispatcher is shutting down.
        return InvokeOnUiThread(() => EnsureWindow(startupView).ShowQuick(startupView), false);
    }

    public static void Hide()
    {
        InvokeOnUiThread(() =>
        {
            _window?.Hide();
        });
    }

    internal static Task<bool> PasteHistoryItemWithoutActivationAsync(string itemId)
    {
        // When dispatcher shutdown has begun, this returns a completed false task instead of
        // touching the window.
        return InvokeOnUiThread(
            () => EnsureWindow(ClipboardStartupView.Clipboard).PasteHistoryItemWithoutActivationAsync(itemId),
            Task.FromResult(false));
    }

    internal static IReadOnlyList<ClipboardItem> GetRecentHistoryItems(int count = 5)
    {
        // An existing window is used as it is. Calling EnsureWindow would re-apply the startup
        // view, and this way the current view is not switched when the window already exists.
        return InvokeOnUiThread(
            () => (_window ?? EnsureWindow(ClipboardStartupView.Clipboard)).GetRecentHistoryItems(count),
            Array.Empty<ClipboardItem>());
    }

    internal static ClipboardWindowViewModel? GetClipboardViewModel()
        => InvokeOnUiThread(
            () => (_window ?? EnsureWindow(ClipboardStartupView.Clipboard)).DataContext as ClipboardWindowViewModel,
            null);

    internal static Color GetClipboardAccentColor()
        => InvokeOnUiThread(
            () =>
            {
                var viewModel = (_window ?? EnsureWindow(ClipboardStartupView.Clipboard)).DataContext as ClipboardWindowViewModel;
                // Falls back to a fixed color when the window has no ClipboardWindowViewModel. The
                // same color is returned when the dispatcher is shutting down.
                return viewModel?.AccentColorValue ?? Color.FromRgb(33, 150, 243);
            },
            Color.FromRgb(33, 150, 243));

    internal static DataObject? CreateHistoryItemDragData(string itemId)
        => InvokeOnUiThread(
            () => EnsureWindow(ClipboardStartupView.Clipboard).CreateHistoryItemDragData(itemId),
            null);

    internal static void SetClipboardPetEnabled(bool enabled)
    {
        InvokeOnUiThread(() => EnsureWindow(ClipboardStartupView.Clipboard).SetClipboardPetEnabled(enabled));
    }

    internal static ClipboardPetSettings GetClipboardPetSettings()
        => InvokeOnUiThread(
            () => (_window ?? EnsureWindow(ClipboardStartupView.Clipboard)).GetClipboardPetSettings(),
            new ClipboardPetSettings());

    internal static void SaveClipboardPetSettings(ClipboardPetSettings settings)
    {
        // The null check runs before marshalling, so the exception is thrown on the caller's
        // thread.
        ArgumentNullException.ThrowIfNull(settings);
        InvokeOnUiThread(() => EnsureWindow(ClipboardStartupView.Clipboard).SaveClipboardPetSettings(settings));
    }

    public static void Exit()
    {
        InvokeOnUiThread(() => TryExitCore(DestroyWindow, ClipboardPetHost.Stop));
    }

    internal static void Exit(ClipboardWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A window that is no longer the current one is only force-closed. The pet keeps running
        // because it belongs to the current window.
        InvokeOnUiThread(() =>
        {
            if (ReferenceEquals(_window, window))
            {
                TryExitCore(DestroyWindow, ClipboardPetHost.Stop);
                return;
            }

            window.ForceClose();
        });
    }

    /// <summary>
    /// The pet is stopped only after the window has actually closed. If closeWindow returns false,
    /// the pet is left running and false is returned.
    /// </summary>
    internal static bool TryExitCore(Func<bool> closeWindow, Action stopPet)
    {
        ArgumentNullException.ThrowIfNull(closeWindow);
        ArgumentNullException.ThrowIfNull(stopPet);

        if (!closeWindow())
            return false;

        stopPet();
        return true;
    }

    /// <summary>
    /// Prefers the application dispatcher and falls back to the window's own dispatcher when there
    /// is no Application.
    /// </summary>
    private static Dispatcher? GetDispatcher()
    {
        var dispatcher = Application.Current?.Dispatcher;
        dispatcher ??= _window?.Dispatcher;
        return dispatcher;
    }

    private static void InvokeOnUiThread(Action action)
    {
        var dispatcher = GetDispatcher();
        // With no dispatcher at all, the action runs inline on whatever thread called.
        if (dispatcher == null || dispatcher.CheckAccess())
        {
            action();
            return;
        }

        // Once shutdown has started, the action is silently skipped rather than queued.
        if (!dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
            dispatcher.Invoke(action);
    }

    private static T InvokeOnUiThread<T>(Func<T> action, T fallback)
    {
        var dispatcher = GetDispatcher();
        if (dispatcher == null || dispatcher.CheckAccess()) return action();

        // The fallback is only used when shutdown has begun and the caller is on another thread.
        // An inline call always runs the action.
        return dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished
            ? fallback
            : dispatcher.Invoke(action);
    }

    /// <summary>
    /// Returns true only if _window is null after ForceClose. OnWindowClosed clears it when the
    /// window's Closed event fires, so a close that does not complete yields false.
    /// </summary>
    private static bool DestroyWindow()
    {
        var window = _window;
        if (window == null)
            return true;

        window.ForceClose();
        return _window == null;
    }

    private static ClipboardWindow EnsureWindow(ClipboardStartupView startupView)
    {
        // Every request through here re-applies the startup view to an existing window.
        if (_window != null)
        {
            _window.ApplyStartupView(startupView);
            return _window;
        }

        ClipboardWindow window;
        try
        {
            // Only IO and access errors get the error dialog. Any other exception propagates
            // without it, and _window is also left null.
            window = ClipboardWindow.CreateFileBacked(
                startupView,
                _options.CaptureNotificationAction,
                _options.TryCaptureCustomFormat);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 不能为了“能启动”而覆盖文件，或用空列表写回原数据。保留原数据，直接
            // 让本次请求失败；原 _window 保持 null，用户修复后可以再启动剪贴板。
            AppHelper.ShowError("剪贴板数据读取失败。为避免覆盖现有数据，本次未启动剪贴板。" + Environment.NewLine + ex.Message);
            throw;
        }

        // The handlers are attached before the window is published in _window, so no event can
        // reach a published window that has no handler.
        window.Closed += OnWindowClosed;
        window.ClipboardPetEnabledChanged += Window_ClipboardPetEnabledChanged;
        if (window.DataContext is ClipboardWindowViewModel viewModel)
            viewModel.PropertyChanged += WindowViewModel_PropertyChanged;

        _window = window;
        // The pet host is brought in line with the window's enabled state as soon as the window
        // exists.
        ValroTra.Clipboard.Pet.ClipboardPetHost.SetEnabled(window.ClipboardPetEnabled);
        return window;
    }

    private static void Window_ClipboardPetEnabledChanged(object? sender, EventArgs e)
    {
        if (sender is ClipboardWindow window)
            ValroTra.Clipboard.Pet.ClipboardPetHost.SetEnabled(window.ClipboardPetEnabled);
    }

    private static void WindowViewModel_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only changes to the item count or the accent color refresh the visible pet panel. Other
        // view-model changes are ignored.
        if (e.PropertyName is nameof(ClipboardWindowViewModel.ActiveItemCount)
            or nameof(ClipboardWindowViewModel.AccentColorValue))
        {
            ValroTra.Clipboard.Pet.ClipboardPetHost.RefreshVisiblePanel();
        }
    }

    private static void OnWindowClosed(object? sender, EventArgs e)
    {
        if (sender is ClipboardWindow closedWindow)
        {
            // Handlers are removed from the closed window so the static host holds no references
            // to it or its view model.
            closedWindow.ClipboardPetEnabledChanged -= Window_ClipboardPetEnabledChanged;
            if (closedWindow.DataContext is ClipboardWindowViewModel viewModel)
                viewModel.PropertyChanged -= WindowViewModel_PropertyChanged;
        }

        // The field is cleared only when the current window closes, so closing a stale window
        // never drops the live one.
        if (ReferenceEquals(_window, sender))
            _window = null;
    }

    /// <summary>
    /// Never creates a window and returns null when there is none. The window is read into a local
    /// so the check on the dispatcher can confirm it is still the current one.
    /// </summary>
    internal static IReadOnlyList<ClipboardLibraryEntry>? ReadLibrarySnapshot(bool common, CancellationToken cancellationToken)
    {
        var window = _window;
        if (window == null)
            return null;

        return ReadLibrarySnapshotOnDispatcher(window.Dispatcher, () =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Between scheduling and running, the window may have closed or been replaced. In that
            // case null is returned instead of a snapshot of a stale view model.
            if (!ReferenceEquals(_window, window)
                || window.DataContext is not ClipboardWindowViewModel viewModel)
            {
                return null;
            }

            // When common is true the snapshot is taken from the common groups; otherwise it is
            // taken from the history items.
            return common
                ? ClipboardLibrary.SnapshotCommon(viewModel.CommonGroups, cancellationToken)
                : ClipboardLibrary.SnapshotHistory(viewModel.Items, cancellationToken);
        }, cancellationToken);
    }

    internal static IReadOnlyList<ClipboardLibraryEntry>? ReadLibrarySnapshotOnDispatcher(
        Dispatcher dispatcher,
        Func<IReadOnlyList<ClipboardLibraryEntry>?> read,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked before any dispatcher work, so a request that is already
        // cancelled throws on the caller's thread.
        cancellationToken.ThrowIfCancellationRequested();
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return null;

        if (dispatcher.CheckAccess())
            return read();

        try
        {
            // Runs at Background priority, which lets pending input and rendering work on the
            // dispatcher go first, and the caller's token can cancel the wait.
            return dispatcher.Invoke(read, DispatcherPriority.Background, cancellationToken);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested
                                                 && (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished))
        {
            // 退出窗口和快照读取会竞争同一个 Dispatcher。窗口退出优先。
            return null;
        }
    }

    internal static bool CopyLibraryItem(ClipboardItem item)
    {
        return InvokeOnUiThread(() =>
        {
            // Never creates the window. With a live view model the copy is delegated to it;
            // otherwise the item's transfer data is placed on the clipboard directly.
            if (_window?.DataContext is ClipboardWindowViewModel viewModel)
                return viewModel.CopyLibraryItem(item);
            if (!ClipboardLibraryEntry.TryCreateTransferData(item, out var data))
                return false;
            return ClipboardHelper.SetDataObject(data, true);
        }, false);
    }
}

/// <summary>
/// Callbacks supplied by the embedding code. Both may be null.
/// </summary>
public sealed class ClipboardWindowHostOptions
{
    public Action<ClipboardItem, IReadOnlyList<ClipboardItem>>? CaptureNotificationAction { get; set; }
    public Func<ClipboardCaptureContext, CustomFormatClipboardItem?>? TryCaptureCustomFormat { get; set; }

    /// <summary>
    /// A shallow copy: both delegate references are shared with the original.
    /// </summary>
    internal ClipboardWindowHostOptions Clone()
    {
        return new ClipboardWindowHostOptions
        {
            CaptureNotificationAction = CaptureNotificationAction,
            TryCaptureCustomFormat = TryCaptureCustomFormat,
        };
    }
}
