/*
 * Keeps the monitor running while either an explicit start flag is set or the lease count is above
 * zero. Start and each Acquire call the start delegate, even when the monitor is already running.
 * The stop delegate runs only once both reasons are gone. Every state change runs through the
 * invoker on the owning thread, which is why the fields carry no locks. A generation counter,
 * bumped by a reset, makes leases taken before the reset release nothing.
 */
using System;
using System.Threading;

namespace ValroTra.Domain;

/// <summary>
/// 规范化共享监控器的推送和轮询宿主生命周期。
/// 推送会话可以由调用方显式启动，也可以通过租约临时借用。
/// </summary>
internal sealed class SharedMonitorLifetime
{
    private readonly IMonitorThreadInvoker _invoker;
    private readonly Action<bool> _start;
    private readonly Action _stop;
    private bool _explicitStartRequested;
    private int _leaseCount;
    /// <summary>
    /// Compared on release against the generation captured by a lease. It is read without
    /// marshalling from any thread.
    /// </summary>
    private long _generation;

    public SharedMonitorLifetime(IMonitorThreadInvoker invoker, Action<bool> start, Action stop)
    {
        _invoker = invoker ?? throw new ArgumentNullException(nameof(invoker));
        _start = start ?? throw new ArgumentNullException(nameof(start));
        _stop = stop ?? throw new ArgumentNullException(nameof(stop));
    }

    public void Start(bool refreshImmediately)
    {
        // This outer check fails fast before marshalling. The inner one repeats it because
        // shutdown may begin while the call waits for the dispatcher.
        ThrowIfShuttingDown();
        // 先登记显式会话再启动，启动过程中同步重入的回调即可看到该会话；启动失败时恢复原状态。
        _invoker.Invoke(() =>
        {
            ThrowIfShuttingDown();
            var previous = _explicitStartRequested;
            _explicitStartRequested = true;
            try
            {
                _start(refreshImmediately);
            }
            catch
            {
                _explicitStartRequested = previous;
                throw;
            }
        });
    }

    public void Stop()
    {
        // 关闭期间只允许所属线程继续停止；其他线程直接返回。
        if (_invoker.IsShuttingDown && !_invoker.CheckAccess())
            return;

        _invoker.Invoke(() =>
        {
            // The flag is cleared even when leases keep the monitor alive, so the last lease
            // release will stop it.
            _explicitStartRequested = false;
            // 仍有租约时不停止监控器。
            if (_leaseCount == 0)
                _stop();
        });
    }

    public IDisposable Acquire(bool refreshImmediately)
    {
        ThrowIfShuttingDown();
        return _invoker.Invoke(() =>
        {
            ThrowIfShuttingDown();
            // 代次属于监控器所有权会话；重置后旧代次租约的释放会被忽略。
            var generation = _generation;
            // The count rises before start runs, so reentrant code sees the lease. If start
            // throws, the count is restored; for example 0 goes to 1 and back to 0, and stop is
            // not called.
            _leaseCount++;
            try
            {
                _start(refreshImmediately);
                return new Lease(this, generation);
            }
            catch
            {
                _leaseCount--;
                throw;
            }
        });
    }

    /// <summary>
    /// 在所属线程上重置生命周期状态并停止监控器，已借出的租约随之失效。
    /// </summary>
    internal void Reset()
    {
        // ResetCore's access check passes because this runs on the owning thread. Stop is then
        // called even if nothing was running.
        _invoker.Invoke(() =>
        {
            ResetCore();
            _stop();
        });
    }

    /// <summary>
    /// 使当前代次失效并清空显式会话和租约计数。调用方必须已经处于所属线程。
    /// </summary>
    internal void ResetCore()
    {
        VerifyAccess();
        // Example: a lease taken at generation 3 is disposed after a reset to 4; Release compares
        // 3 with 4 and returns without touching the count.
        _generation++;
        _explicitStartRequested = false;
        _leaseCount = 0;
    }

    private void Release(long generation)
    {
        // This pre-check lets a stale lease skip marshalling. It is repeated inside Invoke because
        // a reset may happen in between.
        if (generation != Volatile.Read(ref _generation)
            || (_invoker.IsShuttingDown && !_invoker.CheckAccess()))
            return;

        try
        {
            _invoker.Invoke(() =>
            {
                // 旧代次或已无租约时不触碰当前状态。
                if (generation != _generation || _leaseCount == 0)
                    return;

                _leaseCount--;
                // Example with no explicit start and two leases: the first release takes the count
                // from 2 to 1 and keeps running; the second goes from 1 to 0 and stops.
                if (_leaseCount == 0 && !_explicitStartRequested)
                    _stop();
            });
        }
        catch (InvalidOperationException) when (_invoker.IsShuttingDown)
        {
            // 关闭期间释放租约已无意义，不让异常传播到 Dispose 调用点。
        }
        catch (System.Threading.Tasks.TaskCanceledException) when (_invoker.IsShuttingDown)
        {
            // Dispatcher 退出期间排队项可能被取消，同样忽略。
        }
    }

    private void ThrowIfShuttingDown()
    {
        if (_invoker.IsShuttingDown)
            throw new InvalidOperationException("共享监控器所属的 Dispatcher 已开始关闭。");
    }

    private void VerifyAccess()
    {
        if (!_invoker.CheckAccess())
            throw new InvalidOperationException("共享监控器生命周期状态只能在所属线程上修改。");
    }

    private sealed class Lease : IDisposable
    {
        /// <summary>
        /// The owner reference is swapped to null atomically, so repeated or concurrent Dispose
        /// calls release only once.
        /// </summary>
        private SharedMonitorLifetime? _owner;
        private readonly long _generation;

        public Lease(SharedMonitorLifetime owner, long generation)
        {
            _owner = owner;
            _generation = generation;
        }

        public void Dispose()
        {
            Interlocked.Exchange(ref _owner, null)?.Release(_generation);
        }
    }
}
