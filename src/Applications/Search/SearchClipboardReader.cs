/*
 * Reads clipboard text on a dedicated thread with a bounded wait, and overlapping callers share
 * one read. ReadAsync starts or joins the pending ReadOperation under a lock, and the worker
 * thread completes it with the text or an empty string. Every waiter stops at the same deadline,
 * measured from when that read began.
 */
using System.Windows;
using System.Diagnostics;

namespace ValroTra.Applications.Search;

// 剪贴板访问属于 STA UI 资源：ESC 必须能够立即返回，而剪贴板宿主可能被其它进程长时间占用。
// 因而放到专用 STA 线程中读取，超时后返回空文本。
internal sealed class SearchClipboardReader
{
    /// <summary>
    /// Returns empty when the clipboard holds no Unicode text.
    /// </summary>
    private static readonly Func<string> ReadText = () => System.Windows.Clipboard.ContainsText(TextDataFormat.UnicodeText)
        ? System.Windows.Clipboard.GetText(TextDataFormat.UnicodeText)
        : string.Empty;

    public static SearchClipboardReader Shared { get; } = new();

    private readonly object _gate = new();
    private readonly Func<string> _read;
    private readonly TimeSpan _timeout;
    private ReadOperation? _pending;

    internal SearchClipboardReader(Func<string> read, TimeSpan timeout)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
        // The timeout must be positive and at most one minute.
        if (timeout <= TimeSpan.Zero || timeout > TimeSpan.FromMinutes(1))
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
        _timeout = timeout;
    }

    private SearchClipboardReader()
        : this(ReadText, TimeSpan.FromMilliseconds(250))
    {
    }

    public async Task<string> ReadAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        ReadOperation operation;
        var start = false;
        lock (_gate)
        {
            // 仅复用仍在运行的读取；保持读取任务唯一，避免连续输入触发多次剪贴板访问。
            if (_pending is null || _pending.Completion.Task.IsCompleted)
            {
                _pending = new ReadOperation();
                start = true;
            }
            operation = _pending;
        }
        if (start)
        {
            // The thread is started outside the lock; the operation is already published, so
            // callers arriving meanwhile wait on it.
            StartRead(operation);
        }

        // A caller joining late waits only the remainder: with the 250 ms default and a read
        // started 200 ms earlier, it waits 50 ms.
        var remaining = _timeout - Stopwatch.GetElapsedTime(operation.Started);
        if (remaining <= TimeSpan.Zero)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return string.Empty;
        }

        try
        {
            var text = await operation.Completion.Task.WaitAsync(remaining, cancellationToken)
                .ConfigureAwait(false);
            // A cancellation seen after the text arrived still takes precedence over returning it.
            cancellationToken.ThrowIfCancellationRequested();
            return text;
        }
        catch (TimeoutException)
        {
            cancellationToken.ThrowIfCancellationRequested();
            return string.Empty;
        }
    }

    private void StartRead(ReadOperation operation)
    {
        var thread = new Thread(() =>
        {
            try
            {
                // A null result or any exception from the reader becomes an empty string, so every
                // waiter gets a result.
                operation.Completion.TrySetResult(_read() ?? string.Empty);
            }
            catch
            {
                operation.Completion.TrySetResult(string.Empty);
            }
        })
        {
            // A background thread does not keep the process alive if the clipboard read never
            // returns.
            IsBackground = true,
            Name = "ValroTra.SearchClipboard"
        };

        try
        {
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }
        catch
        {
            operation.Completion.TrySetResult(string.Empty);
        }
    }

    private sealed class ReadOperation
    {
        public TaskCompletionSource<string> Completion { get; } =
            new(TaskCreationOptions.RunContinuationsAsynchronously);
        public long Started { get; } = Stopwatch.GetTimestamp();
    }
}
