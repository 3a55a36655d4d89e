/*
 * Debounces work onto one dispatcher: each Debounce call replaces the pending action and restarts
 * the delay, so only the last action of a burst runs, once the calls have paused for the whole
 * interval. Cancel drops the pending action; Dispose cancels and refuses later calls. Debounce and
 * Cancel may be called from any thread; the action runs on the dispatcher at the given priority.
 */
using System.Windows.Threading;

namespace ValroTra.UI.Threading;

/// <summary>
/// 在指定调度器上执行防抖动作。
/// </summary>
public sealed class ActionRateLimiter : IDisposable
{
    private readonly object _gate = new();
    private readonly DispatcherTimer _timer;
    private Action? _pending;
    private bool _disposed;

    public ActionRateLimiter(TimeSpan interval, Dispatcher dispatcher, DispatcherPriority priority)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentOutOfRangeException.ThrowIfLessThan(interval, TimeSpan.Zero);
        _timer = new DispatcherTimer(priority, dispatcher) { Interval = interval };
        _timer.Tick += OnTick;
    }

    /// <summary>
    /// 延迟执行；间隔内再次调用时只执行最后一个动作。
    /// </summary>
    public void Debounce(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);
        lock (_gate)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            _pending = action;
            // Stop then Start restarts the interval from now.
            _timer.Stop();
            _timer.Start();
        }
    }

    /// <summary>
    /// 取消尚未执行的动作。
    /// </summary>
    public void Cancel()
    {
        lock (_gate)
        {
            _pending = null;
            _timer.Stop();
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _pending = null;
            _timer.Stop();
        }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        Action? action;
        lock (_gate)
        {
            _timer.Stop();
            action = _pending;
            _pending = null;
        }

        // Runs outside the lock, so the action may debounce again.
        action?.Invoke();
    }
}
