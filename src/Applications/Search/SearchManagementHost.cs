/*
 * Keeps at most one search management window in a static field and routes every request through a
 * dispatcher taken from that window, the search host, or the calling STA thread. An existing
 * window is reused by switching its page, showing it, un-minimizing it and activating it.
 * Otherwise a new window is built from freshly loaded settings.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace ValroTra.Applications.Search;

public static class SearchManagementHost
{
    /// <summary>
    /// Set before the new window is shown, so a reentrant call made while it shows finds and reuses
    /// it instead of building a second window.
    /// </summary>
    private static SearchManagementWindow? _current;

    public static SearchManagementWindow? Current => _current;

    public static SearchManagementWindow Show(
        SearchManagementPage page = SearchManagementPage.Sources)
    {
        Dispatcher? dispatcher = _current?.Dispatcher ?? SearchHost.Current?.Dispatcher;
        dispatcher = ApplicationDispatcher.Resolve(dispatcher);
        // WPF windows need an STA thread, so only such a thread's own dispatcher is a fallback;
        // otherwise null is passed on.
        if (dispatcher is null &&
            Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
        {
            dispatcher = Dispatcher.CurrentDispatcher;
        }

        return ShowCore(dispatcher, page);
    }

    internal static SearchManagementWindow Show(
        Dispatcher dispatcher,
        SearchManagementPage page)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        return ShowCore(ApplicationDispatcher.Resolve(dispatcher), page);
    }

    private static SearchManagementWindow ShowCore(
        Dispatcher? dispatcher,
        SearchManagementPage page)
    {
        // Rejects undefined values such as (SearchManagementPage)99 before any UI work.
        if (!Enum.IsDefined(page))
            throw new ArgumentOutOfRangeException(nameof(page));

        return ApplicationDispatcher.Invoke(dispatcher, () =>
        {
            SearchHost.CaptureExternalWindow();

            SearchManagementWindow? current = _current;
            if (current is not null)
            {
                current.SelectPage(page);
                if (!current.IsVisible)
                    current.Show();
                if (current.WindowState == System.Windows.WindowState.Minimized)
                    current.WindowState = System.Windows.WindowState.Normal;
                current.Activate();
                return current;
            }

            SearchManagementWindow window =
                new(SearchSettingsStore.Load(), initialPage: page)
                {
                    ShowInTaskbar = true
                };

            window.Closed += (_, _) =>
            {
                // Identity check keeps a late Closed event from an older window from clearing a
                // newer one.
                if (ReferenceEquals(_current, window))
                    _current = null;
            };
            window.SettingsSaved += (_, _) => SearchHost.Show();
            _current = window;

            try
            {
                window.Show();
                window.Activate();
                return window;
            }
            catch
            {
                if (ReferenceEquals(_current, window))
                    _current = null;
                if (window.IsLoaded)
                    window.Close();
                throw;
            }
        });
    }
}
