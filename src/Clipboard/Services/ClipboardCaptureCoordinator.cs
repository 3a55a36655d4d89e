/*
 * Runs captures one after another on the session's dispatcher, in the order the clipboard changes
 * arrived. Each capture waits for the one before it, reads the clipboard on the dispatcher and hands
 * a produced item to the completion callback there; failures go to the failure callback, so one
 * broken capture never stops the next. DrainAsync waits for every queued capture, and Dispose
 * cancels those that have not started.
 */
using System.Windows.Threading;

namespace ValroTra.Clipboard.Services;

internal sealed class ClipboardCaptureCoordinator : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly Action<ClipboardItem> _completed;
    private readonly Action<Exception> _failed;
    private readonly Func<uint, string?, DateTime, CancellationToken, Task<ClipboardItem?>> _capture;
    private readonly CancellationTokenSource _lifetime = new();
    private readonly object _syncRoot = new();
    private Task _tail = Task.CompletedTask;

    internal ClipboardCaptureCoordinator(
        ClipboardCaptureService captureService,
        Dispatcher dispatcher,
        Action<ClipboardItem> completed,
        Action<Exception> failed,
        Func<uint, string, DateTime, CancellationToken, Task<ClipboardItem>>? captureCurrentAsync = null)
    {
        ArgumentNullException.ThrowIfNull(captureService);
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _completed = completed ?? throw new ArgumentNullException(nameof(completed));
        _failed = failed ?? throw new ArgumentNullException(nameof(failed));
        _capture = captureCurrentAsync is null
            ? captureService.CaptureCurrentAsync
            : async (sequence, path, capturedAtUtc, token) =>
                await captureCurrentAsync(sequence, path!, capturedAtUtc, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Queues one capture; ignored after Dispose.
    /// </summary>
    internal void Capture(uint expectedSequenceNumber, string? sourcePath, DateTime capturedAtUtc)
    {
        lock (_syncRoot)
        {
            if (_lifetime.IsCancellationRequested) return;
            _tail = RunAsync(_tail, expectedSequenceNumber, sourcePath, capturedAtUtc, _lifetime.Token);
        }
    }

    internal Task DrainAsync(CancellationToken cancellationToken)
    {
        lock (_syncRoot) return _tail.WaitAsync(cancellationToken);
    }

    /// <summary>
    /// A produced item is handed on even after Dispose, so the session can release its image.
    /// </summary>
    private async Task RunAsync(Task previous, uint expectedSequenceNumber, string? sourcePath,
        DateTime capturedAtUtc, CancellationToken token)
    {
        await previous.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        try
        {
            var item = await _dispatcher.InvokeAsync(
                    () => _capture(expectedSequenceNumber, sourcePath, capturedAtUtc, token),
                    DispatcherPriority.Background,
                    token)
                .Task.Unwrap().ConfigureAwait(false);
            if (item is not null) await _dispatcher.InvokeAsync(() => _completed(item)).Task.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (!_dispatcher.HasShutdownStarted)
                await _dispatcher.InvokeAsync(() => _failed(exception)).Task.ConfigureAwait(false);
        }
    }

    public void Dispose()
    {
        lock (_syncRoot) _lifetime.Cancel();
    }
}
