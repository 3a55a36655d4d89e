/*
 * Checks SharedMonitorLifetime, which counts leases from Acquire together with an explicit Start
 * and drives the start and stop callbacks it is given. The invoker is bound to the test thread,
 * and _calls records the callbacks in order.
 */
using ValroTra.Domain;

namespace ValroTra.Tests.Infrastructure;

public class SharedMonitorLifetimeTests
{
    private readonly List<string> _calls = [];

    /// <summary>
    /// The start callback receives whether a refresh was asked for.
    /// </summary>
    private SharedMonitorLifetime Create()
        => new(new ThreadAffineMonitorThreadInvoker(Environment.CurrentManagedThreadId),
            refresh => _calls.Add(refresh ? "start+refresh" : "start"),
            () => _calls.Add("stop"));

    [Fact]
    public void Monitor_RunsWhileALeaseOrTheExplicitStartRemains()
    {
        var lifetime = Create();
        var first = lifetime.Acquire(true);
        var second = lifetime.Acquire(false);
        lifetime.Start(false);
        first.Dispose();
        first.Dispose();
        second.Dispose();
        // Both Acquire calls and Start invoke the start callback though it is already running;
        // disposing both leases does not stop because the explicit Start still holds, and the
        // second Dispose of first changes nothing.
        Assert.Equal(["start+refresh", "start", "start"], _calls);

        lifetime.Stop();
        Assert.Equal("stop", _calls[^1]);

        // A stop while a lease is out waits for its release.
        _calls.Clear();
        lifetime.Start(false);
        var lease = lifetime.Acquire(false);
        lifetime.Stop();
        Assert.DoesNotContain("stop", _calls);
        lease.Dispose();
        Assert.Equal("stop", _calls[^1]);
    }

    [Fact]
    public void Reset_StopsAndVoidsLeasesTakenBefore()
    {
        var lifetime = Create();
        var stale = lifetime.Acquire(false);
        // Reset stops at once even with a lease out.
        lifetime.Reset();
        Assert.Equal(["start", "stop"], _calls);

        var fresh = lifetime.Acquire(false);
        // A lease taken before Reset no longer counts, so disposing it leaves the fresh lease's
        // monitor running.
        stale.Dispose();
        Assert.Equal(["start", "stop", "start"], _calls);
        fresh.Dispose();
        Assert.Equal("stop", _calls[^1]);
    }

    [Fact]
    public void FailedStart_LeavesNoLease()
    {
        var fail = true;
        var stops = 0;
        var lifetime = new SharedMonitorLifetime(new ThreadAffineMonitorThreadInvoker(Environment.CurrentManagedThreadId),
            _ => { if (fail) throw new InvalidOperationException(); }, () => stops++);
        // A throwing start callback propagates and counts no lease, so the later Acquire and
        // Dispose stop exactly once.
        Assert.Throws<InvalidOperationException>(() => lifetime.Acquire(false));
        fail = false;
        lifetime.Acquire(false).Dispose();
        Assert.Equal(1, stops);
    }

    [Fact]
    public void OtherThread_IsRefusedByTheThreadAffineInvoker()
    {
        var lifetime = Create();
        Exception? error = null;
        // Acquire from another thread is refused before any callback runs.
        var thread = new Thread(() => error = Record.Exception(() => lifetime.Acquire(false)));
        thread.Start();
        thread.Join();
        Assert.IsType<InvalidOperationException>(error);
        Assert.Empty(_calls);
    }
}
