/*
 * The session's side of real-time text sync. The program holds no transport of its own: the host
 * hands in ClipboardRealtimeSyncOptions, whose SendTextAsync is the host's text channel, and calls
 * ClipboardWindowHost.ReceiveRemoteTextAsync for texts from other devices. EnqueueLocalText wraps
 * a local capture as a ClipboardSyncText and queues it; one background loop sends the queue in
 * order, so texts reach the host one at a time and in capture order. Status reports the current
 * preferences with the outcome of the last send and receive.
 */
using System.Threading.Channels;

namespace ValroTra.Clipboard.Sync;

/// <summary>
/// Current sync preferences and the most recent results.
/// </summary>
internal sealed record ClipboardRealtimeSyncStatus(
    bool Enabled,
    bool UpdateSystemClipboard,
    string SourceDevice,
    string? LastReceivedDevice = null,
    ClipboardSyncSendResult? LastSendResult = null);

internal sealed class ClipboardRealtimeSyncService : IDisposable
{
    private readonly Channel<ClipboardSyncText> _outgoing =
        Channel.CreateBounded<ClipboardSyncText>(new BoundedChannelOptions(64)
        {
            SingleReader = true,
            FullMode = BoundedChannelFullMode.DropOldest
        });
    private readonly CancellationTokenSource _lifetime = new();
    private readonly Task _sendLoop;
    private volatile ClipboardRealtimeSyncOptions _options;
    private volatile string? _lastReceivedDevice;
    private volatile ClipboardSyncSendResult? _lastSendResult;

    internal ClipboardRealtimeSyncService(ClipboardRealtimeSyncOptions? options)
    {
        _options = options ?? new ClipboardRealtimeSyncOptions();
        _sendLoop = Task.Run(SendLoopAsync);
    }

    /// <summary>
    /// Read from the options on each call, since the host changes Enabled and UpdateSystemClipboard
    /// on its snapshot in place.
    /// </summary>
    internal ClipboardRealtimeSyncStatus Status
    {
        get
        {
            var options = _options;
            return new(options.Enabled, options.UpdateSystemClipboard, options.SourceDevice,
                _lastReceivedDevice, _lastSendResult);
        }
    }

    /// <summary>
    /// Replaces the preferences and callbacks; texts already queued go out through the new ones.
    /// </summary>
    internal void Configure(ClipboardRealtimeSyncOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <summary>
    /// Queues a local text for the other devices. Nothing is queued while sync is off or the host
    /// gave no channel, and a text that breaks the sync limits (for example over 1 MiB) is dropped.
    /// </summary>
    internal bool EnqueueLocalText(string text, DateTimeOffset capturedAtUtc, string? sourceProcessPath,
        bool excludeFromHistory)
    {
        var options = _options;
        if (!options.Enabled || options.SendTextAsync is null || _lifetime.IsCancellationRequested) return false;
        // The file name alone goes out, split on either slash like the search document's process name.
        var processName = sourceProcessPath?.Split(['\\', '/']).Last().Trim();
        var syncText = new ClipboardSyncText(
            Guid.NewGuid().ToString("N"),
            options.SourceDevice,
            text,
            capturedAtUtc.ToUniversalTime(),
            string.IsNullOrEmpty(processName) ? null : processName)
        {
            ExcludeFromHistory = excludeFromHistory
        };
        try { syncText.Validate(); }
        catch (ArgumentException) { return false; }
        return _outgoing.Writer.TryWrite(syncText);
    }

    internal void MarkReceived(string sourceDevice)
    {
        _lastReceivedDevice = sourceDevice;
    }

    /// <summary>
    /// A failed or throwing send is kept as the last result and the loop goes on with the next text.
    /// </summary>
    private async Task SendLoopAsync()
    {
        var token = _lifetime.Token;
        try
        {
            await foreach (var text in _outgoing.Reader.ReadAllAsync(token).ConfigureAwait(false))
            {
                var options = _options;
                if (!options.Enabled || options.SendTextAsync is not { } send) continue;
                ClipboardSyncSendResult result;
                try
                {
                    result = await send(text, token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception exception)
                {
                    result = new ClipboardSyncSendResult(false, 0, exception.Message);
                }
                _lastSendResult = result;
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    public void Dispose()
    {
        if (_lifetime.IsCancellationRequested) return;
        _outgoing.Writer.TryComplete();
        _lifetime.Cancel();
    }
}
