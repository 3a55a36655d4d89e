/*
 * Picks, once and at creation time, the thread boundary that every later monitor call must
 * respect. Capture prefers the calling thread's own live dispatcher, then the application's
 * dispatcher, and otherwise a plain owner-thread check. The dispatcher-backed invoker runs work
 * inline on the owning thread and otherwise blocks the caller while marshalling at Send priority.
 * It refuses work once shutdown has started for cross-thread calls, or has finished for
 * owner-thread calls. The thread-affine invoker never marshals: a wrong-thread call throws, and it
 * never reports shutdown.
 */
using System;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace ValroTra.Domain;

/// <summary>
/// 捕获“创建组列表监控器的线程”对应的调度器边界。
/// 首选当前线程自身的 <see cref="Dispatcher"/>；命令/HTTP 工作线程没有时才回退到主 UI 调度器。
/// </summary>
internal static class MonitorThreadInvoker
{
    /// <summary>
    /// 捕获共享监控器所属的 Dispatcher。
    /// 不能只回退 <see cref="Application.Current"/>，否则跨轻量窗口按钮创建的监控器会错误绑定主窗口线程。
    /// </summary>
    public static IMonitorThreadInvoker Capture()
    {
        // FromThread yields null when this thread has no dispatcher, so a worker thread falls
        // through to the application's dispatcher.
        var monitorDispatcher = Dispatcher.FromThread(Thread.CurrentThread);
        if (IsUsable(monitorDispatcher))
            return new DispatcherMonitorThreadInvoker(monitorDispatcher!);

        monitorDispatcher = Application.Current?.Dispatcher;
        if (IsUsable(monitorDispatcher))
            return new DispatcherMonitorThreadInvoker(monitorDispatcher!);

        // The creating thread's managed id becomes the only thread allowed to call the monitor
        // from now on.
        return new ThreadAffineMonitorThreadInvoker(Environment.CurrentManagedThreadId);
    }

    /// <summary>
    /// A dispatcher that has begun shutting down would not run queued work, so it is treated the
    /// same as having none.
    /// </summary>
    private static bool IsUsable(Dispatcher? dispatcher)
        => dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished;
}

/// <summary>使用创建该监控器的 WPF Dispatcher 作为所有 EntryList 操作的线程边界。</summary>
internal sealed class DispatcherMonitorThreadInvoker : IMonitorThreadInvoker
{
    private readonly Dispatcher _dispatcher;

    public DispatcherMonitorThreadInvoker(Dispatcher dispatcher)
    {
        _dispatcher = dispatcher ?? throw new System.ArgumentNullException(nameof(dispatcher));
    }

    public bool IsShuttingDown => _dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished;

    public event EventHandler? ShutdownStarted
    {
        add => _dispatcher.ShutdownStarted += value;
        remove => _dispatcher.ShutdownStarted -= value;
    }

    public bool CheckAccess() => _dispatcher.CheckAccess();

    public void Invoke(System.Action action)
    {
        System.ArgumentNullException.ThrowIfNull(action);
        // Work on the owning thread runs inline, so an owner-thread call made after shutdown
        // starts but before it finishes still executes.
        if (CheckAccess())
        {
            // Dispatcher 已完成关闭时，不再在所属线程上运行回调。
            if (_dispatcher.HasShutdownFinished)
                throw CreateShutdownException();
            action();
            return;
        }

        // 关闭开始后排队的调用不会再执行，直接拒绝。
        if (IsShuttingDown)
            throw CreateShutdownException();

        // The caller blocks until the delegate has run on the dispatcher thread, and an exception
        // thrown by the delegate reaches the caller.
        _dispatcher.Invoke(action, DispatcherPriority.Send);
    }

    public T Invoke<T>(System.Func<T> action)
    {
        System.ArgumentNullException.ThrowIfNull(action);
        if (CheckAccess())
        {
            if (_dispatcher.HasShutdownFinished)
                throw CreateShutdownException();
            return action();
        }

        if (IsShuttingDown)
            throw CreateShutdownException();

        return _dispatcher.Invoke(action, DispatcherPriority.Send);
    }

    private static System.InvalidOperationException CreateShutdownException()
        => new("共享监控器所属的 Dispatcher 已开始关闭。");
}

/// <summary>
/// 没有可用 Dispatcher 的宿主仍需要拒绝跨线程 EntryList COM 访问。
/// 构造时的线程即所属线程，其他线程的调用直接失败而不是隐式调度。
/// </summary>
internal sealed class ThreadAffineMonitorThreadInvoker : IMonitorThreadInvoker
{
    private readonly int _ownerThreadId;

    public ThreadAffineMonitorThreadInvoker(int ownerThreadId)
    {
        _ownerThreadId = ownerThreadId;
    }

    /// <summary>
    /// This invoker never reports shutdown, so callers' shutdown guards never trip with it.
    /// </summary>
    public bool IsShuttingDown => false;

    public event EventHandler? ShutdownStarted
    {
        // Handlers are dropped because this invoker never raises a shutdown signal.
        add { }
        remove { }
    }

    /// <summary>
    /// The check is a plain id comparison, so work is never moved to the owning thread, only
    /// rejected.
    /// </summary>
    public bool CheckAccess() => Environment.CurrentManagedThreadId == _ownerThreadId;

    public void Invoke(System.Action action)
    {
        System.ArgumentNullException.ThrowIfNull(action);
        VerifyAccess();
        action();
    }

    public T Invoke<T>(System.Func<T> action)
    {
        System.ArgumentNullException.ThrowIfNull(action);
        VerifyAccess();
        return action();
    }

    private void VerifyAccess()
    {
        if (!CheckAccess())
            throw new System.InvalidOperationException("未找到可用的 WPF Dispatcher；共享监控器必须在首次使用它的线程上调用。");
    }
}
