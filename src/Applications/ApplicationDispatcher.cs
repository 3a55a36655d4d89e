/*
 * Runs work on a WPF dispatcher: directly when already on its thread, otherwise through a blocking
 * or asynchronous dispatcher call.
 */
using System.Windows;
using System.Windows.Threading;

namespace ValroTra.Applications;

/// <summary>
/// 将应用和窗口创建期的 WPF 调度器边界收敛到一处。
/// </summary>
internal static class ApplicationDispatcher
{
    /// <summary>
    /// The application's dispatcher wins; the window's is used only when no Application exists.
    /// </summary>
    internal static Dispatcher? Resolve(Dispatcher? windowDispatcher) =>
        Application.Current?.Dispatcher ?? windowDispatcher;

    /// <summary>
    /// Forwards to the generic overload and discards its placeholder result.
    /// </summary>
    internal static void Invoke(Dispatcher? dispatcher, Action action) =>
        Invoke(dispatcher, () =>
        {
            action();
            return true;
        });

    /// <summary>
    /// Throws InvalidOperationException before the action runs if the dispatcher is null or
    /// shutting down.
    /// </summary>
    internal static T Invoke<T>(Dispatcher? dispatcher, Func<T> action)
    {
        dispatcher = RequireDispatcher(dispatcher);
        return dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
    }

    /// <summary>
    /// Unlike the other overloads, returns fallback instead of throwing when no usable dispatcher
    /// exists.
    /// </summary>
    internal static T Invoke<T>(Dispatcher? dispatcher, Func<T> action, T fallback)
    {
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            return fallback;
        return dispatcher.CheckAccess() ? action() : dispatcher.Invoke(action);
    }

    /// <summary>
    /// Off-thread, Unwrap makes the returned task finish when the action's own task finishes;
    /// on-thread, the action's task is returned as it is.
    /// </summary>
    internal static Task InvokeAsync(Dispatcher? dispatcher, Func<Task> action)
    {
        dispatcher = RequireDispatcher(dispatcher);
        return dispatcher.CheckAccess()
            ? action()
            : dispatcher.InvokeAsync(action).Task.Unwrap();
    }

    private static Dispatcher RequireDispatcher(Dispatcher? dispatcher)
    {
        if (dispatcher is null)
            throw new InvalidOperationException("当前进程没有可用的 WPF Dispatcher。");
        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            throw new InvalidOperationException("WPF Dispatcher 已停止。");
        return dispatcher;
    }
}
