/*
 * Shows colour-coded toast notifications by moving each request onto a WPF dispatcher and adding
 * it to one shared notification window. The four public methods all pass into Show, which drops
 * blank messages, looks for a live dispatcher, and then either displays the toast at once or
 * queues it. The display step remembers its dispatcher for later calls and creates the window on
 * first use. Failures during display are swallowed, so the caller carries on either way.
 */
using System;
using System.Threading;
using System.Windows.Media;
using System.Windows.Threading;
using ValroTra.UI.Windows;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace ValroTra.Utilities;
internal static class NotificationService
{
    /// <summary>
    /// Each kind has a pale background brush and a darker accent brush, built and frozen once and
    /// shared by every toast.
    /// </summary>
    private static readonly SolidColorBrush InformationBrush = CreateBrush(232, 241, 250);
    private static readonly SolidColorBrush InformationAccentBrush = CreateBrush(95, 136, 179);
    private static readonly SolidColorBrush SuccessBrush = CreateBrush(234, 245, 238);
    private static readonly SolidColorBrush SuccessAccentBrush = CreateBrush(100, 141, 112);
    private static readonly SolidColorBrush WarningBrush = CreateBrush(253, 243, 223);
    private static readonly SolidColorBrush WarningAccentBrush = CreateBrush(174, 125, 53);
    private static readonly SolidColorBrush ErrorBrush = CreateBrush(250, 234, 233);
    private static readonly SolidColorBrush ErrorAccentBrush = CreateBrush(184, 100, 97);

    /// <summary>
    /// The dispatcher that last displayed a toast. Show can run on any thread, so this is written
    /// with Volatile.Write and read with Volatile.Read.
    /// </summary>
    private static Dispatcher? _dispatcher;
    /// <summary>
    /// Used only inside ShowCore and the window's Closed handler, so it is touched on the
    /// dispatcher thread.
    /// </summary>
    private static NotificationWindow? _window;

    internal static void ShowError(string message, Action? callback = null)
    {
        Show(message, callback, NotificationKind.Error);
    }

    internal static void ShowInformation(string message, Action? callback = null)
    {
        Show(message, callback, NotificationKind.Information);
    }

    internal static void ShowSuccess(string message, Action? callback = null)
    {
        Show(message, callback, NotificationKind.Success);
    }

    internal static void ShowWarning(string message, Action? callback = null)
    {
        Show(message, callback, NotificationKind.Warning);
    }

    private static void Show(string message, Action? callback, NotificationKind kind)
    {
        if (string.IsNullOrWhiteSpace(message)) return;

        var dispatcher = GetDispatcher();
        // No usable dispatcher, for example during shutdown, so the notification is dropped
        // silently.
        if (dispatcher is null) return;

        // On the dispatcher thread the toast is added at once. From any other thread it is queued,
        // so Show returns before the toast appears.
        if (dispatcher.CheckAccess())
        {
            ShowCore();
            return;
        }

        try
        {
            dispatcher.BeginInvoke((Action)ShowCore, DispatcherPriority.Normal);
        }
        catch (InvalidOperationException)
        {
            // ディスパッチャーが終了中の場合は通知できないため無視する。
            // 他のエラーは上位に伝播させる。
        }

        void ShowCore()
        {
            try
            {
                // Recording the dispatcher running this step lets later calls from other threads
                // find it, even when Application.Current is null.
                Volatile.Write(ref _dispatcher, Dispatcher.CurrentDispatcher);
                (_window ??= CreateWindow()).Add(message, callback, GetAppearance(kind));
            }
            catch (Exception)
            {
                // 通知の表示に失敗しても、呼び出し元の処理を妨げないようにする。
            }
        }
    }

    private static Dispatcher? GetDispatcher()
    {
        // The cached dispatcher is tried first. After that come the application's dispatcher and
        // then the calling thread's, which is null if that thread has none.
        var dispatcher = Volatile.Read(ref _dispatcher);
        if (IsAvailable(dispatcher))
        {
            return dispatcher;
        }

        dispatcher = System.Windows.Application.Current?.Dispatcher
                     ?? Dispatcher.FromThread(Thread.CurrentThread);

        if (!IsAvailable(dispatcher))
        {
            return null;
        }

        return dispatcher;
    }

    private static bool IsAvailable(Dispatcher? dispatcher)
    {
        // A dispatcher counts as usable only until its shutdown begins.
        return dispatcher is not null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished;
    }

    private static NotificationWindow CreateWindow()
    {
        var window = new NotificationWindow();
        window.Closed += (_, _) =>
        {
            // The field is cleared only if it still holds this window, so a newer window is not
            // dropped.
            if (ReferenceEquals(_window, window))
            {
                _window = null;
            }
        };

        return window;
    }

    private static NotificationAppearance GetAppearance(NotificationKind kind)
    {
        // An unknown kind throws here, but ShowCore catches it, so no toast is shown.
        return kind switch
        {
            NotificationKind.Information => new NotificationAppearance(
                InformationBrush,
                InformationAccentBrush,
                "fa:Solid_Info"),
            NotificationKind.Success => new NotificationAppearance(
                SuccessBrush,
                SuccessAccentBrush,
                "fa:Solid_Check"),
            NotificationKind.Warning => new NotificationAppearance(
                WarningBrush,
                WarningAccentBrush,
                "fa:Solid_Exclamation"),
            NotificationKind.Error => new NotificationAppearance(
                ErrorBrush,
                ErrorAccentBrush,
                "fa:Solid_Times"),
            _ => throw new ArgumentOutOfRangeException(nameof(kind)),
        };
    }

    /// <summary>
    /// Frozen brushes are read-only and can be used from any thread, so these shared statics can be
    /// reused by every toast.
    /// </summary>
    private static SolidColorBrush CreateBrush(byte red, byte green, byte blue)
    {
        var brush = new SolidColorBrush(Color.FromRgb(red, green, blue));
        brush.Freeze();
        return brush;
    }

    private enum NotificationKind
    {
        Information,
        Success,
        Warning,
        Error,
    }
}

/// <summary>
/// Groups the two brushes and the icon key that are passed to the window's Add method.
/// </summary>
internal readonly struct NotificationAppearance(Brush background, Brush accent, string icon)
{
    internal Brush Background { get; } = background;
    internal Brush Accent { get; } = accent;
    internal string Icon { get; } = icon;
}
