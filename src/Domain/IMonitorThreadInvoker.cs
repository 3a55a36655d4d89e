/*
 * The thread boundary behind which a shared monitor keeps its state. CheckAccess tells whether the
 * caller is on the owning thread; Invoke runs work there and returns its result. IsShuttingDown
 * and ShutdownStarted report that the owning thread is shutting down; the lifetime built on it then
 * refuses new starts and lets only the owning thread stop or release.
 */
namespace ValroTra.Domain;

/// <summary>
/// The thread boundary a shared monitor's state lives behind; see <see cref="MonitorThreadInvoker.Capture"/>.
/// </summary>
internal interface IMonitorThreadInvoker
{
    bool IsShuttingDown { get; }

    event EventHandler? ShutdownStarted;

    bool CheckAccess();

    void Invoke(Action action);

    T Invoke<T>(Func<T> action);
}
