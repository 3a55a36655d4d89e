/*
 * Serializes state saves on one background chain. CreateBatch turns the dirty sections into JSON
 * text on the calling (UI) thread, so later edits of the live objects do not reach the batch.
 * Submit merges the batch into the pending texts, where a newer text of a section replaces an older
 * one, and queues one write pass behind the previous pass. A pass writes every pending section and
 * removes a text only once it is written, so a failed write stays pending: IsIdle stays false and
 * the next Submit or RetryAsync writes it again.
 */
using Newtonsoft.Json;

namespace ValroTra.Clipboard.Storage;

/// <summary>
/// The JSON text of each section to save, keyed by state key.
/// </summary>
internal sealed record ClipboardStateBatch(IReadOnlyDictionary<string, string> Sections);

internal sealed class ClipboardStateWriter : IAsyncDisposable
{
    private readonly IClipboardStateStore _store;
    private readonly object _syncRoot = new();
    private readonly Dictionary<string, string> _pending = new(StringComparer.Ordinal);
    private Task _tail = Task.CompletedTask;
    private long _submittedVersion;
    private bool _disposed;

    internal ClipboardStateWriter(IClipboardStateStore store)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
    }

    /// <summary>
    /// True when nothing waits to be written and no pass is running.
    /// </summary>
    internal bool IsIdle
    {
        get
        {
            lock (_syncRoot) return _pending.Count == 0 && _tail.IsCompleted;
        }
    }

    internal long SubmittedVersion
    {
        get
        {
            lock (_syncRoot) return _submittedVersion;
        }
    }

    /// <summary>
    /// Must run where the live objects may be read, the session's dispatcher.
    /// </summary>
    internal static ClipboardStateBatch CreateBatch(
        ClipboardStateSections sections,
        ClipboardSettings settings,
        IEnumerable<ClipboardItem> items,
        IEnumerable<CommonGroup> groups)
    {
        var texts = new Dictionary<string, string>(StringComparer.Ordinal);
        if (sections.HasFlag(ClipboardStateSections.Config))
            texts[ClipboardStateKeys.Config] = JsonConvert.SerializeObject(settings, Formatting.Indented);
        if (sections.HasFlag(ClipboardStateSections.Clipboard))
            texts[ClipboardStateKeys.Clipboard] = ClipboardHistoryJson.WriteItems(items);
        if (sections.HasFlag(ClipboardStateSections.Common))
            texts[ClipboardStateKeys.Common] = ClipboardHistoryJson.WriteCommonGroups(groups);
        return new ClipboardStateBatch(texts);
    }

    /// <summary>
    /// The commit completes when a pass has written this batch and every text still pending before
    /// it, and faults when that pass fails.
    /// </summary>
    internal ClipboardStateCommit Submit(ClipboardStateBatch batch)
    {
        ArgumentNullException.ThrowIfNull(batch);
        lock (_syncRoot)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            foreach (var (key, text) in batch.Sections) _pending[key] = text;
            var version = ++_submittedVersion;
            return new ClipboardStateCommit(version, QueuePass());
        }
    }

    /// <summary>
    /// Queues one more pass for texts left by a failed write; completes at once when nothing waits.
    /// </summary>
    internal Task RetryAsync(CancellationToken cancellationToken)
    {
        lock (_syncRoot)
        {
            if (_disposed || (_pending.Count == 0 && _tail.IsCompleted)) return Task.CompletedTask;
            return QueuePass().WaitAsync(cancellationToken);
        }
    }

    private Task QueuePass()
    {
        var pass = _tail.ContinueWith(
            _ => WritePending(),
            CancellationToken.None,
            TaskContinuationOptions.None,
            TaskScheduler.Default);
        _tail = pass;
        return pass;
    }

    private void WritePending()
    {
        KeyValuePair<string, string>[] texts;
        lock (_syncRoot) texts = _pending.ToArray();
        foreach (var (key, text) in texts)
        {
            _store.WriteState(key, text);
            lock (_syncRoot)
            {
                // A newer text submitted during the write stays pending for the next pass.
                if (_pending.TryGetValue(key, out var current) && ReferenceEquals(current, text))
                    _pending.Remove(key);
            }
        }
    }

    /// <summary>
    /// Waits for the passes already queued; their failures were reported through their commits.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        Task tail;
        lock (_syncRoot)
        {
            _disposed = true;
            tail = _tail;
        }
        try { await tail.ConfigureAwait(false); }
        catch (Exception) { }
    }
}
