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
