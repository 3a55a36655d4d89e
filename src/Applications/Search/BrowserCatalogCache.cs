/*
 * Keeps one process-wide snapshot of browser bookmarks and history and replaces it whole, never
 * editing it in place, with every change made under a single lock. RefreshAsync normalizes the
 * request, then does one of three things: joins a read already running for an equal request,
 * returns the snapshot if it is still fresh, or starts a new numbered operation that cancels the
 * older one. ReadAndPublishAsync runs the injected reader on the thread pool and saves its result
 * only if that operation is still the current one. Subscribers to Changed are called outside the
 * lock after each change.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ValroTra.Applications.Search;

/// <summary>
/// Owns the single process-wide background refresh for browser catalog data.
/// It never touches COM clipboard, WebView2, or window APIs directly; those
/// remain fixed read adapters. Request, generation, target, data version, and
/// immutable catalog are committed together under one lock.
/// </summary>
public sealed partial class BrowserCatalogCache
{
    public static BrowserCatalogCache Shared { get; } = new();

    /// <summary>
    /// Injected reader; it receives the current operation's token, so a newer request or
    /// CancelRefresh can stop it.
    /// </summary>
    private readonly Func<BrowserCatalogReadRequest, CancellationToken, Task<BrowserCatalogReadResult>> _read;
    private readonly TimeProvider _timeProvider;
    /// <summary>
    /// Guards _active, _generation, _snapshot and _dataVersion, which must always change together.
    /// </summary>
    private readonly object _gate = new();
    private readonly TimeSpan _refreshInterval;
    private RefreshOperation? _active;
    /// <summary>
    /// Raised when an operation starts, and also by CancelRefresh and DisableSources, so a read
    /// still running can no longer pass IsCurrent and cannot save its result.
    /// </summary>
    private long _generation;
    private BrowserCatalogCacheSnapshot _snapshot = new();
    /// <summary>
    /// Rises only when the catalog content or the request changes, not when refresh status flags
    /// change.
    /// </summary>
    private long _dataVersion;

    internal BrowserCatalogCache(
        Func<BrowserCatalogReadRequest, CancellationToken, Task<BrowserCatalogReadResult>>? read,
        TimeProvider? timeProvider = null,
        TimeSpan? refreshInterval = null)
    {
        _read = read ?? throw new ArgumentNullException(nameof(read));
        _timeProvider = timeProvider ?? TimeProvider.System;
        _refreshInterval = refreshInterval ?? TimeSpan.FromMinutes(10);
        // A zero interval turns off throttling, since age < 0 is never true after the age >= 0
        // check.
        if (_refreshInterval < TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(refreshInterval));
        }
    }

    public event EventHandler? Changed;

    public BrowserCatalogCacheSnapshot Snapshot
    {
        get
        {
            lock (_gate) return _snapshot;
        }
    }

    /// <summary>
    /// Fire-and-forget: the returned task is discarded, so results reach callers only through
    /// Snapshot and Changed.
    /// </summary>
    public void RequestRefresh(BrowserCatalogReadRequest request, bool force = false)
        => _ = RefreshAsync(request, force);

    public Task<BrowserCatalogCacheSnapshot> RefreshAsync(
        BrowserCatalogReadRequest request,
        bool force = false,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Example: a browser name of " Chrome.EXE " becomes "chrome" after trim, lowercasing and
        // removing ".exe".
        request = NormalizeRequest(request);
        if (!request.IncludeBookmarks && !request.IncludeHistory)
        {
            // With both sources off, nothing is read; the catalog is cleared instead.
            return DisableSources(request);
        }

        RefreshOperation operation;
        RefreshOperation? previous;
        lock (_gate)
        {
            // A running read for an equal request is joined even when force is set, so requests
            // never start duplicate reads.
            if (_active is { } sameOperation && sameOperation.Request == request)
            {
                return AwaitOperation(sameOperation.Completion.Task, cancellationToken);
            }

            var now = _timeProvider.GetUtcNow();
            bool sameRequest = _snapshot.Request == request;
            // Throttle example: with a 10-minute interval and a last attempt 4 minutes ago, the
            // cached snapshot is returned; a negative age (the clock moved back) triggers a
            // refresh.
            if (!force && sameRequest
                && _snapshot.LastAttemptUtc is { } last
                && now - last is { } age
                && age >= TimeSpan.Zero
                && age < _refreshInterval)
            {
                return Task.FromResult(_snapshot);
            }

            previous = _active;
            operation = new RefreshOperation(++_generation, request);
            _active = operation;
            // The same request keeps the old entries visible while refreshing and keeps its
            // DataVersion; a different request starts empty so another browser's entries never
            // show.
            _snapshot = sameRequest
                ? _snapshot with
                {
                    IsRefreshing = true,
                    IsCanceled = false,
                    RefreshError = null,
                    LastAttemptUtc = now,
                }
                : new BrowserCatalogCacheSnapshot
                {
                    Request = request,
                    IsRefreshing = true,
                    DataVersion = ++_dataVersion,
                    LastAttemptUtc = now,
                };
        }

        // Cancelled outside the lock; its awaiters see cancellation at once, even though the new
        // read has not finished.
        if (previous is not null)
        {
            CancelOperation(previous);
        }
        NotifyChanged();
        // The operation is saved as active before the read starts, so a result that arrives
        // quickly still passes IsCurrent.
        _ = Task.Run(() => ReadAndPublishAsync(operation));
        // The caller's token only stops this caller's wait; the shared read keeps running.
        return AwaitOperation(operation.Completion.Task, cancellationToken);
    }

    public void CancelRefresh()
    {
        RefreshOperation? operation;
        lock (_gate)
        {
            operation = _active;
            if (operation is null) return;
            _active = null;
            _generation++;
            // Entries stay in place; only the status flags change.
            _snapshot = _snapshot with { IsRefreshing = false, IsCanceled = true };
        }
        CancelOperation(operation);
        NotifyChanged();
    }

    internal static BrowserCatalogReadRequest NormalizeRequest(BrowserCatalogReadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        string browser = request.BrowserName?.Trim().ToLowerInvariant() ?? string.Empty;
        if (browser.EndsWith(".exe", StringComparison.Ordinal)) browser = browser[..^4];
        return request with { BrowserName = browser };
    }

    /// <summary>
    /// Compares configurations while ignoring PreferredWindow; a null actual never matches.
    /// </summary>
    internal static bool MatchesConfiguration(
        BrowserCatalogReadRequest? actual,
        BrowserCatalogReadRequest expected)
    {
        if (actual is null) return false;
        return actual with { PreferredWindow = 0 } == expected with { PreferredWindow = 0 };
    }

    private Task<BrowserCatalogCacheSnapshot> DisableSources(BrowserCatalogReadRequest request)
    {
        RefreshOperation? previous;
        BrowserCatalogCacheSnapshot snapshot;
        lock (_gate)
        {
            // Already disabled and idle: return without raising Changed.
            if (_active is null
                && _snapshot.Request == request
                && _snapshot.Target is null
                && _snapshot.Error is null
                && !_snapshot.IsCanceled
                && !_snapshot.IsRefreshing
                && _snapshot.BookmarkCount == 0
                && _snapshot.HistoryCount == 0)
            {
                return Task.FromResult(_snapshot);
            }
            previous = _active;
            _active = null;
            _generation++;
            _snapshot = new BrowserCatalogCacheSnapshot
            {
                Request = request,
                DataVersion = ++_dataVersion,
            };
            snapshot = _snapshot;
        }
        if (previous is not null) CancelOperation(previous);
        NotifyChanged();
        return Task.FromResult(snapshot);
    }

    private async Task ReadAndPublishAsync(RefreshOperation operation)
    {
        BrowserCatalogReadResult result;
        try
        {
            result = await _read(operation.Request, operation.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            lock (_gate)
            {
                // A superseded operation's completion was already cancelled by CancelOperation, so
                // nothing is published for it.
                if (!IsCurrent(operation)) return;
                _active = null;
                _snapshot = _snapshot with
                {
                    IsRefreshing = false,
                    IsCanceled = true,
                };
            }
            // TrySet is used because CancelOperation may already have completed this task.
            operation.Completion.TrySetCanceled();
            NotifyChanged();
            return;
        }
        catch (Exception ex)
        {
            BrowserCatalogCacheSnapshot failed;
            lock (_gate)
            {
                if (!IsCurrent(operation)) return;
                _active = null;
                _snapshot = _snapshot with
                {
                    IsRefreshing = false,
                    RefreshError = ex.Message,
                };
                failed = _snapshot;
            }
            operation.Completion.TrySetResult(failed);
            NotifyChanged();
            return;
        }

        // HistoryEntries is preferred; otherwise History is mapped through Trim, and a null list
        // of either kind becomes empty.
        var bookmarks = FreezeBookmarks(result.Bookmarks ?? []);
        var history = FreezeHistory(result.HistoryEntries
            ?? (result.History is null ? [] : [.. result.History.Select(Trim)]));
        var target = result.Target is null ? null : BrowserCatalogTargetIdentity.FromIdentity(result.Target);
        BrowserCatalogCacheSnapshot committed;
        lock (_gate)
        {
            if (!IsCurrent(operation)) return;
            _active = null;
            // Error is null when no target came back; otherwise it takes result.Error, then a
            // not-ready message if both lists are empty, then the target's own error.
            committed = _snapshot with
            {
                Target = target,
                Bookmarks = bookmarks,
                History = history,
                Error = target is null
                    ? null
                    : result.Error ?? (bookmarks.Count == 0 && history.Count == 0
                        ? "Browser is not ready for Quick Open"
                        : target?.Error),
                IsRefreshing = false,
                IsCanceled = false,
                RefreshError = null,
                DataVersion = ++_dataVersion,
                LastSuccessUtc = Latest(_snapshot.LastSuccessUtc, result.RefreshedUtc),
            };
            _snapshot = committed;
        }
        operation.Completion.TrySetResult(committed);
        NotifyChanged();
    }

    private bool IsCurrent(RefreshOperation operation)
        => ReferenceEquals(_active, operation) && _generation == operation.Generation;

    /// <summary>
    /// Copies the list and each FolderPath into new read-only arrays, so later changes to the
    /// reader's collections cannot reach a snapshot that was already saved.
    /// </summary>
    private static IReadOnlyList<BrowserBookmarkEntry> FreezeBookmarks(
        IReadOnlyList<BrowserBookmarkEntry> entries)
        => Array.AsReadOnly(entries.Select(entry => entry with
        {
            FolderPath = Array.AsReadOnly([.. entry.FolderPath]),
        }).ToArray());

    /// <summary>
    /// Example: (null, t) gives t, (t1, null) gives t1, (t1, t2 later) gives t2, so LastSuccessUtc
    /// never moves back.
    /// </summary>
    private static DateTimeOffset? Latest(DateTimeOffset? first, DateTimeOffset? second)
        => first is null || (second is not null && second > first) ? second : first;

    /// <summary>
    /// WaitAsync is added only when the token can actually cancel.
    /// </summary>
    private static Task<BrowserCatalogCacheSnapshot> AwaitOperation(
        Task<BrowserCatalogCacheSnapshot> task,
        CancellationToken cancellationToken)
        => cancellationToken.CanBeCanceled ? task.WaitAsync(cancellationToken) : task;

    /// <summary>
    /// The completion is cancelled first so waiters return at once; token cancellation, which runs
    /// callbacks, follows without being awaited.
    /// </summary>
    private static void CancelOperation(RefreshOperation operation)
    {
        operation.Completion.TrySetCanceled();
        _ = CancelSourceAsync(operation.Cancellation);
    }

    /// <summary>
    /// A source that was already disposed is ignored; exceptions thrown by cancellation callbacks
    /// are traced, not rethrown.
    /// </summary>
    private static async Task CancelSourceAsync(CancellationTokenSource source)
    {
        try
        {
            await source.CancelAsync().ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
        }
        catch (Exception ex)
        {
            Trace.TraceError("Browser catalog cancellation callback failed: {0}", ex);
        }
    }

    private void NotifyChanged()
    {
        // The handler list is read once, so changes to subscriptions during dispatch do not affect
        // this round.
        var handlers = Changed;
        if (handlers is null) return;
        foreach (EventHandler dispatch in handlers.GetInvocationList())
        {
            // Each handler is isolated, so one that throws does not stop the rest or the cache.
            try
            {
                dispatch(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                Trace.TraceError("Browser catalog cache observer failed: {0}", ex);
            }
        }
    }

    /// <summary>
    /// Each operation owns its own token source and completion; RunContinuationsAsynchronously
    /// keeps waiter continuations from running inline inside the TrySet calls.
    /// </summary>
    private sealed class RefreshOperation(long generation, BrowserCatalogReadRequest request)
    {
        public long Generation { get; } = generation;
        public BrowserCatalogReadRequest Request { get; } = request;
        public CancellationTokenSource Cancellation { get; } = new();
        public CancellationToken Token => Cancellation.Token;
        public TaskCompletionSource<BrowserCatalogCacheSnapshot> Completion { get; } = new(
            TaskCreationOptions.RunContinuationsAsynchronously);
    }
}
