/*
 * Holds the clipboard history, the snippet groups and the settings for one dispatcher thread, and
 * coordinates loading, debounced saving, capture, sync and pasting. The constructor reads the
 * three state sections and attaches change handlers. Those handlers mark sections dirty, which
 * feeds a 250 ms debounced save that submits a batch to the writer. Captures from clipboard change
 * events pass through the capture coordinator into AddOrPromoteCore, while the session's own
 * writes record their sequence numbers so the change they cause is skipped. CloseAsync drains
 * captures and flushes repeatedly until no work remains, then tears everything down; nearly every
 * member expects the dispatcher thread.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using ValroTra.Clipboard.Services;
using ValroTra.Clipboard.Storage;
using ValroTra.Clipboard.Sync;
using ValroTra.Clipboard.UI;
using ValroTra.Domain;
using ValroTra.UI.Threading;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;

namespace ValroTra.Clipboard;

/// <summary>
/// Implements IAsyncDisposable by routing DisposeAsync to CloseAsync, so disposal waits for pending
/// saves to finish.
/// </summary>
internal sealed class ClipboardSession : IAsyncDisposable
{
    /// <summary>
    /// Unpinned history images captured this many days ago or earlier are removed by
    /// RemoveExpiredClipboardImages.
    /// </summary>
    private const int ClipboardImageRetentionDays = 30;
    /// <summary>
    /// Minimum gap between non-forced retention sweeps; captures that arrive sooner skip the sweep.
    /// </summary>
    private const int ClipboardImageRetentionCheckHours = 6;

    private readonly IClipboardStateStore _stateStore;
    /// <summary>
    /// These three are optional views of the same store object, obtained by casting. Each is null
    /// when the store lacks that capability: disposal, file paths for messages, or recovery copies.
    /// </summary>
    private readonly IDisposable? _stateStoreLifetime;
    private readonly ClipboardFileStateStore? _fileStateStore;
    private readonly IClipboardRecoveryStore? _recoveryStore;
    private readonly ClipboardStateWriter _writer;
    /// <summary>
    /// Debounces saves on the dispatcher at Background priority with a 250 ms window; see
    /// ScheduleSave.
    /// </summary>
    private readonly ActionRateLimiter _saveLimiter;
    private readonly ClipboardImageLifecycleService _imageLifecycleService;
    private readonly ClipboardCaptureService _captureService;
    private readonly ClipboardCaptureCoordinator _captureCoordinator;
    /// <summary>
    /// These delegates come from options when supplied, and otherwise default to AppState,
    /// ClipboardHelper and ClipboardPasteService.
    /// </summary>
    private readonly Func<IDisposable> _acquireForegroundMonitoring;
    private readonly Func<IDisposable> _acquireClipboardMonitoring;
    private readonly Func<uint> _clipboardSequenceReader;
    private readonly Func<bool> _isEmptyWithZeroSequence;
    private readonly Func<string, bool, bool> _applyRealtimeText;
    private readonly Func<int, nint, uint, CancellationToken, Task<ClipboardPasteResult>> _sendPasteAsync;
    private Action<ClipboardItem, IReadOnlyList<ClipboardItem>>? _captureNotificationAction;
    /// <summary>
    /// The foreground lease is kept across StopMonitor and released only at close. The clipboard
    /// lease is released on every stop.
    /// </summary>
    private IDisposable? _foregroundMonitoringLease;
    private IDisposable? _clipboardMonitoringLease;
    /// <summary>
    /// Maps each state key, compared case-insensitively, to its backup path. A second corrupt
    /// report for the same key reuses the first copy instead of backing up again.
    /// </summary>
    private readonly Dictionary<string, string> _recoveryPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> _startupWarnings = [];
    /// <summary>
    /// Lets only one ReceiveRemoteTextAsync call run at a time, so the duplicate check and the
    /// sequence comparison of one text never interleave with another's.
    /// </summary>
    private readonly SemaphoreSlim _syncReceiveGate = new(1, 1);
    /// <summary>
    /// Makes concurrent CloseAsync calls run one after another; a later caller finds the session
    /// disposed and returns.
    /// </summary>
    private readonly SemaphoreSlim _closeGate = new(1, 1);
    /// <summary>
    /// Cancelled at close to abort receives that are in flight; ReceiveRemoteTextAsync turns that
    /// cancellation into a false result.
    /// </summary>
    private readonly CancellationTokenSource _syncReceiveLifetime = new();
    /// <summary>
    /// Not readonly because a close that fails after cancelling this source replaces it with a
    /// fresh one.
    /// </summary>
    private CancellationTokenSource _pasteLifetime = new();
    /// <summary>
    /// Together with the queue below, this forms a bounded duplicate filter for received sync
    /// events. The queue keeps insertion order so the oldest key can be evicted.
    /// </summary>
    private readonly HashSet<string> _receivedSyncEvents = new(StringComparer.Ordinal);
    private readonly Queue<string> _receivedSyncEventOrder = new();
    /// <summary>
    /// Holds the sequence numbers of clipboard writes made by this session; a matching change event
    /// is consumed and skipped.
    /// </summary>
    private readonly HashSet<uint> _ignoredClipboardSequenceNumbers = [];
    /// <summary>
    /// Holds the history membership as of the last change, compared against the new membership to
    /// find which items a change removed.
    /// </summary>
    private readonly HashSet<ClipboardItem> _historyItems = [];
    /// <summary>
    /// Per group, a snapshot of its items used for the same removal diff. The keys also record
    /// which groups currently have handlers attached.
    /// </summary>
    private readonly Dictionary<CommonGroup, HashSet<ClipboardItem>> _groupItems = [];
    /// <summary>
    /// Filters and rules that currently carry handlers, so removed ones can be unsubscribed.
    /// </summary>
    private readonly HashSet<ClipboardFilterRule> _filters = [];
    private readonly HashSet<CommonGroupAutoSwitchRule> _autoSwitchRules = [];
    /// <summary>
    /// Holds captures that completed while closing. CloseAsync either stores them or, if the close
    /// fails, replays them through OnCaptureCompleted.
    /// </summary>
    private readonly List<ClipboardItem> _deferredCaptures = [];
    /// <summary>
    /// Flags for the state sections changed since the last submitted batch; only SubmitPending
    /// clears them.
    /// </summary>
    private ClipboardStateSections _dirtySections;
    /// <summary>
    /// Nesting depth of BatchChanges; saves are scheduled only when it returns to zero.
    /// </summary>
    private int _batchDepth;
    /// <summary>
    /// True while the session writes the clipboard, so change events raised during the write are
    /// ignored. Nested writes restore the previous value.
    /// </summary>
    private bool _isWritingClipboard;
    private bool _isDisposed;
    /// <summary>
    /// Newest capture time seen from any source: local captures, local writes, external changes and
    /// received sync text. Remote text older than this is not written to the system clipboard.
    /// </summary>
    private DateTimeOffset _latestSyncClipboardCaptureUtc = DateTimeOffset.MinValue;
    /// <summary>
    /// Highest commit version whose failure has been reported. Each failing version is reported at
    /// most once, and an older version that fails later stays silent.
    /// </summary>
    private long _lastReportedFailedVersion;
    /// <summary>
    /// Earliest time the next non-forced image sweep may run; MinValue lets the first sweep run at
    /// once.
    /// </summary>
    private DateTime _nextImageRetentionCleanupUtc = DateTime.MinValue;

    /// <summary>
    /// Must run on the dispatcher thread. If any read or setup step throws, the helpers already
    /// created are disposed and the exception is rethrown, so a session whose data cannot be read
    /// is never returned.
    /// </summary>
    internal ClipboardSession(IClipboardStateStore store, Dispatcher dispatcher, ClipboardSessionOptions? options = null)
    {
        _stateStore = store ?? throw new ArgumentNullException(nameof(store));
        Dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        Dispatcher.VerifyAccess();
        options ??= new ClipboardSessionOptions();
        _stateStoreLifetime = store as IDisposable;
        _fileStateStore = store as ClipboardFileStateStore;
        _recoveryStore = store as IClipboardRecoveryStore;
        _acquireForegroundMonitoring = options.AcquireForegroundMonitoring ?? (() => AppState.AcquireForegroundMonitoring());
        _acquireClipboardMonitoring = options.AcquireClipboardMonitoring ?? AppState.AcquireClipboardMonitoring;
        _clipboardSequenceReader = options.ClipboardSequenceReader ?? ClipboardHelper.GetSequenceNumber;
        _isEmptyWithZeroSequence = options.IsEmptyWithZeroSequence ?? ClipboardHelper.IsEmptyWithZeroSequence;
        // A caller-supplied ApplyRealtimeText ignores the excludeFromHistory flag; the default
        // passes it through to the clipboard data.
        _applyRealtimeText = options.ApplyRealtimeText is { } applyText
            ? (text, _) => applyText(text)
            : (text, excludeFromHistory) => ApplyPlainTextToClipboard(text, excludeFromHistory: excludeFromHistory);
        _sendPasteAsync = options.SendPasteAsync ?? ClipboardPasteService.SendAsync;
        _captureNotificationAction = options.CaptureNotificationAction;
        try
        {
            bool configNeedsSave;
            Settings = ReadConfig(out configNeedsSave);
            bool historyNeedsSave;
            Items = ReadItemsCollection(out historyNeedsSave);
            bool commonNeedsSave;
            CommonGroups = ReadCommonGroupsCollection(out commonNeedsSave);
            // Captured before the default-group and metadata fixes, so it is true only when
            // reading found corruption. In that case the startup cleanup below is skipped.
            bool defaultsNeedSave = historyNeedsSave || commonNeedsSave;
            // The default group is added before CollectionChanged is subscribed, so its addition
            // reaches the save only through commonNeedsSave.
            commonNeedsSave |= EnsureDefaultCommonGroup();
            commonNeedsSave |= ClearCommonHistoryMetadata();
            _writer = new ClipboardStateWriter(store);
            _saveLimiter = new ActionRateLimiter(TimeSpan.FromMilliseconds(250), dispatcher, DispatcherPriority.Background);
            // The predicate given to the image service is true only when the session is open, not
            // batching, has nothing dirty and the writer is idle.
            _imageLifecycleService = new ClipboardImageLifecycleService(store, () =>
                !_isDisposed && _batchDepth == 0 && _dirtySections == ClipboardStateSections.None && _writer.IsIdle);
            RealtimeSync = new ClipboardRealtimeSyncService(null);
            _captureService = new ClipboardCaptureService(
                _imageLifecycleService.CreateImagePath,
                options.TryCaptureCustomFormat,
                () => RealtimeSync.Status.Enabled);
            _captureService.CustomFormatCaptureFailed += ReportFailure;
            _captureCoordinator = new ClipboardCaptureCoordinator(
                _captureService,
                dispatcher,
                OnCaptureCompleted,
                ReportFailure,
                options.CaptureCurrentAsync);
            // Seeds the history snapshot before subscribing, so the first change reports only
            // items removed after loading.
            _historyItems.UnionWith(Items);
            Items.CollectionChanged += OnHistoryChanged;
            CommonGroups.CollectionChanged += OnGroupsChanged;
            // Attaches handlers to each loaded group and snapshots its items.
            SynchronizeGroups();
            Settings.Filters.CollectionChanged += OnSettingsCollectionsChanged;
            Settings.IgnoredSourceExePaths.CollectionChanged += OnSettingsCollectionsChanged;
            Settings.AutoSwitchCommonGroupRules.CollectionChanged += OnSettingsCollectionsChanged;
            Settings.SearchPresets.CollectionChanged += OnSettingsCollectionsChanged;
            // Subscribes the filters and rules loaded with the settings; later additions are
            // picked up by OnSettingsCollectionsChanged.
            SynchronizeSettingsSubscriptions();
            // Dirty marks from reading are set only after subscriptions exist. MarkConfigDirty
            // also raises SettingsChanged.
            if (configNeedsSave) MarkConfigDirty();
            if (historyNeedsSave) MarkHistoryDirty();
            if (commonNeedsSave) MarkCommonDirty();
            if (!defaultsNeedSave)
            {
                // One batch around the startup removals, so they lead to a single scheduled save.
                BatchChanges(() =>
                {
                    RemoveUnavailableFileBackedItems();
                    RemoveExpiredClipboardImages(force: true);
                });
                // Runs after the removals, so orphan detection sees the final history and groups.
                CleanupOrphanedManagedImages();
            }
        }
        catch
        {
            _pasteLifetime.Dispose();
            _saveLimiter?.Dispose();
            _captureCoordinator?.Dispose();
            RealtimeSync?.Dispose();
            _writer?.DisposeAsync().AsTask();
            _stateStoreLifetime?.Dispose();
            throw;
        }
    }

    internal Dispatcher Dispatcher { get; }
    internal ObservableCollection<ClipboardItem> Items { get; }
    internal ObservableCollection<CommonGroup> CommonGroups { get; }
    internal ClipboardSettings Settings { get; }
    internal ClipboardRealtimeSyncService RealtimeSync { get; }
    internal bool IsMonitoring { get; private set; }
    internal bool IsClosed => _isDisposed;
    internal bool IsClosing { get; private set; }
    internal bool IsBatchingChanges => _batchDepth > 0;
    internal string? DataDirectory => _fileStateStore?.RootDirectory;
    internal IReadOnlyList<string> StartupWarnings => _startupWarnings;
    internal event Action<ClipboardItem>? Captured;
    internal event Action<ClipboardItem>? ItemChanged;
    internal event Action? MonitoringChanged;
    internal event Action? SettingsChanged;
    internal event Action? BatchCompleted;
    internal event Action<Exception>? OperationFailed;

    internal void SetCaptureNotificationAction(Action<ClipboardItem, IReadOnlyList<ClipboardItem>>? callback)
    {
        _captureNotificationAction = callback;
    }

    internal void SetTryCaptureCustomFormat(Func<ClipboardCaptureContext, CustomFormatClipboardItem?>? callback)
    {
        _captureService.SetTryCaptureCustomFormat(callback);
    }

    internal void ConfigureRealtimeSync(ClipboardRealtimeSyncOptions options)
    {
        RealtimeSync.Configure(options);
    }

    /// <summary>
    /// A second call while already monitoring does nothing. The foreground lease is acquired only
    /// once, while the clipboard lease and the event subscription are renewed on every start.
    /// </summary>
    internal void StartMonitor()
    {
        VerifyOpen();
        if (IsMonitoring) return;
        _foregroundMonitoringLease ??= _acquireForegroundMonitoring();
        _clipboardMonitoringLease = _acquireClipboardMonitoring();
        AppState.ClipboardChanged += OnClipboardChanged;
        IsMonitoring = true;
        PublishNotification(MonitoringChanged);
    }

    /// <summary>
    /// Ignored sequence numbers are dropped because no change events are handled while stopped.
    /// </summary>
    internal void StopMonitor()
    {
        Dispatcher.VerifyAccess();
        if (!IsMonitoring) return;
        AppState.ClipboardChanged -= OnClipboardChanged;
        _clipboardMonitoringLease?.Dispose();
        _clipboardMonitoringLease = null;
        _ignoredClipboardSequenceNumbers.Clear();
        IsMonitoring = false;
        PublishNotification(MonitoringChanged);
    }

    /// <summary>
    /// Passes expected sequence 0 and the current time, whereas change events pass the sequence
    /// they observed.
    /// </summary>
    internal void CaptureNow()
    {
        VerifyOpen();
        QueueCapture(0, GetCaptureSourcePath(), DateTime.UtcNow);
    }

    /// <summary>
    /// Nested calls only adjust the depth. When the outermost call ends, even by exception, dirty
    /// sections get one scheduled save and BatchCompleted is raised. For example, two
    /// MarkHistoryDirty calls inside a batch set the flag twice but schedule one save.
    /// </summary>
    internal void BatchChanges(Action action)
    {
        Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        _batchDepth++;
        try { action(); }
        finally
        {
            _batchDepth--;
            if (_batchDepth == 0)
            {
                if (_dirtySections != ClipboardStateSections.None) ScheduleSave();
                PublishNotification(BatchCompleted);
            }
        }
    }

    internal void MarkConfigDirty()
    {
        MarkDirty(ClipboardStateSections.Config);
        PublishNotification(SettingsChanged);
    }

    internal void MarkHistoryDirty() => MarkDirty(ClipboardStateSections.Clipboard);

    internal void MarkCommonDirty() => MarkDirty(ClipboardStateSections.Common);

    /// <summary>
    /// Ignored after disposal. Outside a batch each mark schedules a save at once; inside a batch
    /// the flags only accumulate.
    /// </summary>
    private void MarkDirty(ClipboardStateSections sections)
    {
        Dispatcher.VerifyAccess();
        if (_isDisposed) return;
        _dirtySections |= sections;
        if (_batchDepth == 0) ScheduleSave();
    }

    /// <summary>
    /// No save is scheduled while closing, because CloseAsync flushes directly. Errors from the
    /// debounced save go to OperationFailed instead of the dispatcher.
    /// </summary>
    private void ScheduleSave()
    {
        if (!IsClosing)
        {
            _saveLimiter.Debounce(() =>
            {
                try { SubmitPending(); }
                catch (Exception ex) { ReportFailure(ex); }
            });
        }
    }

    /// <summary>
    /// Cancels any pending debounced save, since this call saves now. It builds a batch of only the
    /// dirty sections from the live objects, submits it, and clears the flags at once, so later
    /// changes mark a new batch. Returns null when nothing was dirty.
    /// </summary>
    private ClipboardStateCommit? SubmitPending()
    {
        Dispatcher.VerifyAccess();
        _saveLimiter.Cancel();
        if (_dirtySections == ClipboardStateSections.None) return null;
        var batch = ClipboardStateWriter.CreateBatch(_dirtySections, Settings, Items, CommonGroups);
        var commit = _writer.Submit(batch);
        _dirtySections = ClipboardStateSections.None;
        _ = ObserveCommitAsync(commit);
        return commit;
    }

    /// <summary>
    /// Not awaited by its caller. After success it runs post-commit cleanup on the dispatcher. On
    /// failure it reports only if the session is still open and this version is newer than the last
    /// one reported.
    /// </summary>
    private async Task ObserveCommitAsync(ClipboardStateCommit commit)
    {
        try
        {
            await commit.Completion.ConfigureAwait(false);
            await OnDispatcherAsync(CollectAfterCommit).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            await OnDispatcherAsync(() =>
            {
                if (!_isDisposed && commit.Version > _lastReportedFailedVersion)
                {
                    _lastReportedFailedVersion = commit.Version;
                    ReportFailure(ex);
                }
            }).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Submits pending changes, or with nothing dirty waits on RetryAsync when the writer is not
    /// idle, then runs post-commit cleanup. It returns the version it waited for, which CloseAsync
    /// compares against to detect saves submitted during the wait.
    /// </summary>
    internal async Task<long> FlushAsync(CancellationToken cancellationToken = default)
    {
        var pending = await OnDispatcherAsync(() =>
        {
            ObjectDisposedException.ThrowIf(_isDisposed, this);
            var commit = SubmitPending();
            var version = commit?.Version ?? _writer.SubmittedVersion;
            var completion = commit?.Completion
                             ?? (_writer.IsIdle ? Task.CompletedTask : _writer.RetryAsync(CancellationToken.None));
            return (version, completion);
        }, cancellationToken).ConfigureAwait(false);
        await pending.completion.WaitAsync(cancellationToken).ConfigureAwait(false);
        await OnDispatcherAsync(CollectAfterCommit).ConfigureAwait(false);
        return pending.version;
    }

    /// <summary>
    /// Recovery files and pending images are collected only when everything is saved: no dirty
    /// sections and an idle writer.
    /// </summary>
    private void CollectAfterCommit()
    {
        if (_isDisposed || _dirtySections != ClipboardStateSections.None || !_writer.IsIdle) return;
        _recoveryStore?.CleanupRecoveryFiles();
        CollectPendingManagedImages();
    }

    /// <summary>
    /// Marks the session closing, stops monitoring, cancels pastes and drains in-flight captures.
    /// It then loops until a pass ends with no deferred captures, nothing dirty and no newer
    /// submission, and only then disposes everything. For example, a capture deferred during the
    /// first flush is added to history in the next pass, which marks history dirty and forces
    /// another flush.
    /// </summary>
    internal async Task CloseAsync(CancellationToken cancellationToken = default)
    {
        await _closeGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var wasMonitoring = false;
        try
        {
            // A caller that waited on the gate finds the session already disposed and returns.
            if (_isDisposed) return;
            await OnDispatcherAsync(() =>
            {
                wasMonitoring = IsMonitoring;
                IsClosing = true;
                StopMonitor();
                _pasteLifetime.Cancel();
                _saveLimiter.Cancel();
            }, cancellationToken).ConfigureAwait(false);
            await _captureCoordinator.DrainAsync(cancellationToken).ConfigureAwait(false);
            while (true)
            {
                var version = await FlushAsync(cancellationToken).ConfigureAwait(false);
                if (await OnDispatcherAsync(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        // Deferred captures are stored without publishing events or sync. Those
                        // whose source has become ignored only release their image.
                        if (_deferredCaptures.Count > 0)
                        {
                            foreach (var deferred in _deferredCaptures.ToArray())
                            {
                                if (IsIgnoredSource(deferred.SourceProcessPath))
                                    DeleteImageIfUnreferenced(deferred);
                                else AddOrPromoteCore(deferred, publish: false);
                            }
                            _deferredCaptures.Clear();
                            // Returning false repeats the loop so the history change just made is
                            // flushed.
                            return false;
                        }
                        // A different submitted version means a save was submitted after this
                        // flush began, so another pass is needed.
                        if (_dirtySections != ClipboardStateSections.None || _writer.SubmittedVersion != version)
                            return false;
                        // From here the session counts as closed, and detaching the handlers stops
                        // later collection edits from marking anything dirty.
                        _isDisposed = true;
                        DetachStateSubscriptions();
                        _syncReceiveLifetime.Cancel();
                        _pasteLifetime.Dispose();
                        RealtimeSync.Dispose();
                        _captureCoordinator.Dispose();
                        _saveLimiter.Dispose();
                        _foregroundMonitoringLease?.Dispose();
                        _foregroundMonitoringLease = null;
                        return true;
                    }, cancellationToken).ConfigureAwait(false)) break;
            }
            // The writer and store are disposed outside the dispatcher call, after the loop has
            // confirmed that nothing is pending.
            await _writer.DisposeAsync().ConfigureAwait(false);
            _stateStoreLifetime?.Dispose();
        }
        catch
        {
            // On failure or cancellation before disposal the session reopens. A cancelled paste
            // source is replaced, deferred captures are processed normally, pending changes are
            // scheduled, and monitoring resumes if it was on.
            if (!_isDisposed)
            {
                await OnDispatcherAsync(() =>
                {
                    if (_pasteLifetime.IsCancellationRequested)
                    {
                        _pasteLifetime.Dispose();
                        _pasteLifetime = new CancellationTokenSource();
                    }
                    IsClosing = false;
                    foreach (var item in _deferredCaptures.ToArray()) OnCaptureCompleted(item);
                    _deferredCaptures.Clear();
                    if (_dirtySections != ClipboardStateSections.None) ScheduleSave();
                    if (wasMonitoring) StartMonitor();
                }).ConfigureAwait(false);
            }
            throw;
        }
        finally { _closeGate.Release(); }
    }

    /// <summary>
    /// DisposeAsync passes no token, so it waits for the full flush.
    /// </summary>
    public ValueTask DisposeAsync() => new(CloseAsync());

    /// <summary>
    /// Guard for public operations: caller on the dispatcher, session not disposed and not closing.
    /// </summary>
    private void VerifyOpen()
    {
        Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_isDisposed, this);
        if (IsClosing) throw new InvalidOperationException("剪贴板正在保存并关闭。");
    }

    /// <summary>
    /// Runs inline when already on the dispatcher; otherwise queues at Background priority. During
    /// dispatcher shutdown the action is skipped, and a cancellation caused by shutdown rather than
    /// by the caller's token is swallowed.
    /// </summary>
    private async Task OnDispatcherAsync(Action action, CancellationToken cancellationToken = default)
    {
        if (Dispatcher.CheckAccess())
        {
            cancellationToken.ThrowIfCancellationRequested();
            action();
            return;
        }
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        try
        {
            await Dispatcher.InvokeAsync(action, DispatcherPriority.Background, cancellationToken).Task
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested &&
                                                 Dispatcher.HasShutdownStarted)
        {
        }
    }

    /// <summary>
    /// Unlike the void overload, this one neither skips work nor swallows exceptions during
    /// shutdown.
    /// </summary>
    private Task<T> OnDispatcherAsync<T>(Func<T> action, CancellationToken cancellationToken = default)
    {
        if (Dispatcher.CheckAccess())
        {
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(action());
        }
        return Dispatcher.InvokeAsync(action, DispatcherPriority.Background, cancellationToken).Task;
    }

    /// <summary>
    /// Calls each handler separately and drops its exceptions, so one failing listener neither
    /// stops the others nor recurses into ReportFailure.
    /// </summary>
    private void ReportFailure(Exception exception)
    {
        var handlers = OperationFailed;
        if (handlers == null) return;
        foreach (Action<Exception> handler in handlers.GetInvocationList())
        {
            try { handler(exception); }
            catch (Exception) { }
        }
    }

    private void PublishCaptured(ClipboardItem item)
    {
        PublishItemEvent(Captured, item);
    }

    /// <summary>
    /// Handler exceptions go to ReportFailure, so the remaining handlers still run.
    /// </summary>
    private void PublishItemEvent(Action<ClipboardItem>? handlers, ClipboardItem item)
    {
        if (handlers == null) return;
        foreach (Action<ClipboardItem> handler in handlers.GetInvocationList())
        {
            try { handler(item); }
            catch (Exception ex) { ReportFailure(ex); }
        }
    }

    private void PublishNotification(Action? handlers)
    {
        if (handlers == null) return;
        foreach (Action handler in handlers.GetInvocationList())
        {
            try { handler(); }
            catch (Exception ex) { ReportFailure(ex); }
        }
    }

    /// <summary>
    /// Imports a text from another device into history and, when allowed, writes it to the system
    /// clipboard. It returns false for duplicates, disabled sync, a closing session, or, with
    /// confirmStoredText, when history holds no matching text. Texts marked ExcludeFromHistory skip
    /// history and are only written to the clipboard.
    /// </summary>
    internal async Task<bool> ReceiveRemoteTextAsync(ClipboardSyncText text, CancellationToken cancellationToken = default,
        bool confirmStoredText = false)
    {
        ArgumentNullException.ThrowIfNull(text);
        text.Validate();
        using var operation =
            CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _syncReceiveLifetime.Token);
        var token = operation.Token;
        // The history id doubles as the duplicate key for received events.
        var eventKey = ClipboardSyncHistoryImporter.GetHistoryId(text);
        var initialSequence = 0u;
        var acquired = false;

        // Matches by exact text, so an existing history item with the same text also confirms the
        // store.
        bool ContainsResolvedSyncText() => Items.OfType<TextClipboardItem>()
            .Any(item => string.Equals(item.Text, text.Text, StringComparison.Ordinal));

        try
        {
            await _syncReceiveGate.WaitAsync(token).ConfigureAwait(false);
            acquired = true;
            if (!await OnDispatcherAsync(() =>
                {
                    ObjectDisposedException.ThrowIf(_isDisposed, this);
                    if (IsClosing || !RealtimeSync.Status.Enabled || _receivedSyncEvents.Contains(eventKey))
                        return false;
                    // Records the sequence before any change; if it differs later, the clipboard
                    // has changed in between and the remote text is not written over it.
                    initialSequence = _clipboardSequenceReader();
                    if (text.ExcludeFromHistory)
                        return !confirmStoredText && RealtimeSync.Status.UpdateSystemClipboard;
                    BatchChanges(() =>
                    {
                        ClipboardSyncHistoryImporter.Merge(Items, [text]);
                        ClipboardHistoryService.TrimToMaxItems(Items, Settings.MaxItems);
                    });
                    return !confirmStoredText || ContainsResolvedSyncText();
                }, token).ConfigureAwait(false)) return false;
            // History is saved before the system clipboard is touched.
            if (!text.ExcludeFromHistory) await FlushAsync(token).ConfigureAwait(false);
            return await OnDispatcherAsync(() =>
            {
                token.ThrowIfCancellationRequested();
                if (_isDisposed || IsClosing || !RealtimeSync.Status.Enabled) return false;
                if (confirmStoredText && !ContainsResolvedSyncText()) return false;
                // Writes the clipboard only when sync may update it, the text is not older than
                // the newest capture seen, and the sequence is unchanged. For example, text
                // captured 2 s before the latest local copy is stored but not applied.
                var shouldApplyClipboard = RealtimeSync.Status.UpdateSystemClipboard
                    && text.CapturedAtUtc >= _latestSyncClipboardCaptureUtc
                    && _clipboardSequenceReader() == initialSequence;
                if (text.ExcludeFromHistory && !shouldApplyClipboard) return false;
                if (shouldApplyClipboard)
                {
                    // isLocalUserWrite is false, so this write does not move the newest capture
                    // time to now; below, the time advances only to the text's own capture time.
                    if (!WriteClipboardIgnoringCapture(
                            () => _applyRealtimeText(text.Text, text.ExcludeFromHistory),
                            out _, isLocalUserWrite: false))
                    {
                        // When confirmation was requested and the text is already stored, a failed
                        // clipboard write is reported but the call still succeeds.
                        if (text.ExcludeFromHistory) throw new IOException("系统剪贴板暂不可写，请重试。");
                        var exception = new IOException("同步文本已加入历史，但系统剪贴板暂不可写，请重试。");
                        if (!confirmStoredText) throw exception;
                        ReportFailure(exception);
                    }
                }
                if (text.CapturedAtUtc > _latestSyncClipboardCaptureUtc)
                    _latestSyncClipboardCaptureUtc = text.CapturedAtUtc;
                // The key is recorded only after success, so a failed attempt can be retried.
                _receivedSyncEvents.Add(eventKey);
                _receivedSyncEventOrder.Enqueue(eventKey);
                // Keeps at most 512 keys by evicting the oldest from both collections.
                while (_receivedSyncEventOrder.Count > 512)
                    _receivedSyncEvents.Remove(_receivedSyncEventOrder.Dequeue());
                RealtimeSync.MarkReceived(text.SourceDevice);
                return true;
            }, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (_syncReceiveLifetime.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
        {
            return false;
        }
        finally { if (acquired) _syncReceiveGate.Release(); }
    }

    /// <summary>
    /// Finds removed items by diffing against the previous snapshot instead of reading the event
    /// arguments, so Reset, Remove and Replace are handled alike. Removed items' images are deleted
    /// only when nothing still references them.
    /// </summary>
    private void OnHistoryChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        var current = Items.ToHashSet();
        var removed = _historyItems.Where(item => !current.Contains(item)).ToArray();
        _historyItems.Clear();
        _historyItems.UnionWith(current);
        MarkHistoryDirty();
        foreach (var removedItem in removed) DeleteImageIfUnreferenced(removedItem);
    }

    private void OnGroupsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        MarkCommonDirty();
        SynchronizeGroups();
        RemoveAutoSwitchRulesForMissingGroups();
    }

    /// <summary>
    /// Groups that are gone lose their handlers, and their items' images are released. New groups
    /// get handlers and a snapshot, and TryAdd leaves groups that are already tracked untouched.
    /// </summary>
    private void SynchronizeGroups()
    {
        foreach (var group in _groupItems.Keys.Except(CommonGroups).ToArray())
        {
            group.Items.CollectionChanged -= OnCommonItemsChanged;
            group.PropertyChanged -= OnCommonGroupChanged;
            var removed = _groupItems[group].ToArray();
            _groupItems.Remove(group);
            foreach (var item in removed) DeleteImageIfUnreferenced(item);
        }
        foreach (var group in CommonGroups)
        {
            if (!_groupItems.TryAdd(group, group.Items.ToHashSet())) continue;
            group.Items.CollectionChanged += OnCommonItemsChanged;
            group.PropertyChanged += OnCommonGroupChanged;
        }
    }

    private void OnCommonItemsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        // Looks the group up by its Items instance because the event sender is the collection, not
        // the group.
        var group = _groupItems.Keys.FirstOrDefault(candidate => ReferenceEquals(candidate.Items, sender));
        if (group == null) return;
        var current = group.Items.ToHashSet();
        var removed = _groupItems[group].Where(item => !current.Contains(item)).ToArray();
        _groupItems[group] = current;
        MarkCommonDirty();
        foreach (var item in removed) DeleteImageIfUnreferenced(item);
    }

    /// <summary>
    /// Only title changes mark the groups dirty; other property changes are not saved from here.
    /// </summary>
    private void OnCommonGroupChanged(object? sender, PropertyChangedEventArgs args)
    {
        if (args.PropertyName == nameof(CommonGroup.Title)) MarkCommonDirty();
    }

    private void OnSettingsCollectionsChanged(object? sender, NotifyCollectionChangedEventArgs args)
    {
        SynchronizeSettingsSubscriptions();
        MarkConfigDirty();
    }

    /// <summary>
    /// Where(_filters.Add) both filters and records. Only objects newly added to the set are
    /// subscribed, so repeated calls never subscribe twice.
    /// </summary>
    private void SynchronizeSettingsSubscriptions()
    {
        foreach (var filter in _filters.Except(Settings.Filters).ToArray())
        {
            filter.PropertyChanged -= OnSettingChanged;
            filter.SourceExePathsChanged -= OnSettingSourcesChanged;
            _filters.Remove(filter);
        }
        foreach (var filter in Settings.Filters.Where(_filters.Add))
        {
            filter.PropertyChanged += OnSettingChanged;
            filter.SourceExePathsChanged += OnSettingSourcesChanged;
        }
        foreach (var rule in _autoSwitchRules.Except(Settings.AutoSwitchCommonGroupRules).ToArray())
        {
            rule.PropertyChanged -= OnSettingChanged;
            _autoSwitchRules.Remove(rule);
        }
        foreach (var rule in Settings.AutoSwitchCommonGroupRules.Where(_autoSwitchRules.Add))
            rule.PropertyChanged += OnSettingChanged;
    }

    private void OnSettingChanged(object? sender, PropertyChangedEventArgs args) => MarkConfigDirty();

    private void OnSettingSourcesChanged(object? sender, EventArgs args) => MarkConfigDirty();

    /// <summary>
    /// Undoes every subscription made by the constructor and the sync methods; called once when
    /// closing.
    /// </summary>
    private void DetachStateSubscriptions()
    {
        Items.CollectionChanged -= OnHistoryChanged;
        CommonGroups.CollectionChanged -= OnGroupsChanged;
        foreach (var group in _groupItems.Keys)
        {
            group.Items.CollectionChanged -= OnCommonItemsChanged;
            group.PropertyChanged -= OnCommonGroupChanged;
        }
        Settings.Filters.CollectionChanged -= OnSettingsCollectionsChanged;
        Settings.IgnoredSourceExePaths.CollectionChanged -= OnSettingsCollectionsChanged;
        Settings.AutoSwitchCommonGroupRules.CollectionChanged -= OnSettingsCollectionsChanged;
        Settings.SearchPresets.CollectionChanged -= OnSettingsCollectionsChanged;
        foreach (var filter in _filters)
        {
            filter.PropertyChanged -= OnSettingChanged;
            filter.SourceExePathsChanged -= OnSettingSourcesChanged;
        }
        foreach (var rule in _autoSwitchRules) rule.PropertyChanged -= OnSettingChanged;
    }

    internal bool CopyLibraryItem(ClipboardItem item) => TryCopyItems([item], out _);

    /// <summary>
    /// Copies the edited fields into the existing item, and types must match. Edited HtmlText is
    /// copied; otherwise changed content clears it. A history item gets a new capture time and
    /// moves to where that time sorts, while an item found only in groups has its source metadata
    /// cleared.
    /// </summary>
    internal void ApplyItemEdit(ClipboardItem item, ClipboardItem edited)
    {
        VerifyOpen();
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(edited);

        var isHistoryItem = Items.Contains(item);
        var isInCommonGroup = CommonGroups.Any(group => group.Items.Contains(item));
        if (!isHistoryItem && !isInCommonGroup)
            throw new InvalidOperationException("该条目已经移除，无法保存修改。");

        string? oldManagedImagePath = null;
        bool contentChanged;
        switch (item)
        {
            case TextClipboardItem text when edited is TextClipboardItem editedText:
                contentChanged = !string.Equals(text.Text, editedText.Text, StringComparison.Ordinal);
                // The icon is built before any field is assigned, so if building it throws the
                // item is left unchanged.
                var icon = ClipboardCaptureService.CreateTextIcon(editedText.Text);
                text.Title = editedText.Title;
                text.Text = editedText.Text;
                text.Icon = icon;
                break;
            case FileClipboardItem file when edited is FileClipboardItem editedFiles:
                contentChanged = !file.FilePaths.SequenceEqual(
                    editedFiles.FilePaths, StringComparer.OrdinalIgnoreCase);
                file.FilePaths = [.. editedFiles.FilePaths];
                break;
            case ImageClipboardItem image when edited is ImageClipboardItem editedImage:
                // Refreshes size and hash from the new file first; throwing here leaves the item
                // unchanged.
                if (!ClipboardCaptureService.TryRefreshImageMetadata(editedImage))
                    throw new InvalidOperationException("图片路径无效或图片无法读取。");
                // A differing hash counts as changed content only when the old item had a hash.
                contentChanged = !string.Equals(
                        image.ImagePath, editedImage.ImagePath, StringComparison.OrdinalIgnoreCase)
                    || (!string.IsNullOrWhiteSpace(image.ImageHash) &&
                        !string.Equals(image.ImageHash, editedImage.ImageHash, StringComparison.OrdinalIgnoreCase));
                oldManagedImagePath = image.ImagePath;
                image.ImagePath = editedImage.ImagePath;
                image.PixelWidth = editedImage.PixelWidth;
                image.PixelHeight = editedImage.PixelHeight;
                image.ImageHash = editedImage.ImageHash;
                break;
            case CustomFormatClipboardItem custom when edited is CustomFormatClipboardItem editedCustom:
                contentChanged = !string.Equals(custom.DataFormat, editedCustom.DataFormat, StringComparison.Ordinal)
                    || !string.Equals(custom.PayloadJson, editedCustom.PayloadJson, StringComparison.Ordinal);
                custom.Title = editedCustom.Title;
                custom.DataFormat = editedCustom.DataFormat;
                custom.PayloadJson = editedCustom.PayloadJson;
                break;
            default:
                throw new ArgumentException("编辑内容的类型与原条目不一致。", nameof(edited));
        }

        // Edited HTML is kept; otherwise changed content drops the HTML that described the old one.
        if (!string.Equals(item.HtmlText, edited.HtmlText, StringComparison.Ordinal)) item.HtmlText = edited.HtmlText ?? string.Empty;
        else if (contentChanged) item.HtmlText = string.Empty;
        if (isHistoryItem)
        {
            item.CapturedAtUtc = DateTime.UtcNow;
            // The target index is the number of other items at least as new. With a fresh time
            // this is usually 0, the top, and items with an equal or later time stay ahead.
            var insertIndex = Items.Count(candidate =>
                !ReferenceEquals(candidate, item) && candidate.CapturedAtUtc >= item.CapturedAtUtc);
            Items.Move(Items.IndexOf(item), insertIndex);
        }
        else
        {
            ClearCommonHistoryMetadata(item);
        }

        if (isHistoryItem) MarkHistoryDirty();
        if (isInCommonGroup) MarkCommonDirty();
        PublishItemEvent(ItemChanged, item);
        // Runs after the item points at its new path, so the old file is deleted only if nothing
        // else still uses it; an unchanged path is still referenced.
        DeleteImageFileIfUnreferenced(oldManagedImagePath);
    }

    /// <summary>
    /// Exactly one item is written in its own formats; any other count, including zero, goes
    /// through the combined data object builder.
    /// </summary>
    internal bool TryCopyItems(IReadOnlyList<ClipboardItem> items, out uint sequence)
    {
        VerifyOpen();
        return items.Count == 1
            ? ApplyItemToClipboard(items[0], out sequence)
            : ApplyItemsToClipboard(items, out sequence);
    }

    internal bool TryCopyPlainText(string text, out uint sequence)
    {
        VerifyOpen();
        return WriteClipboardIgnoringCapture(() => ApplyPlainTextToClipboard(text), out sequence);
    }

    internal void CollectImageIfUnreferenced(ClipboardItem item)
    {
        DeleteImageIfUnreferenced(item);
    }

    internal void CollectImageFileIfUnreferenced(string? path)
    {
        DeleteImageFileIfUnreferenced(path);
    }

    private void CollectPendingManagedImages()
    {
        _imageLifecycleService.CollectPending(Items, CommonGroups);
    }

    /// <summary>
    /// An empty list does nothing, and write failures are not reported to the caller.
    /// </summary>
    public void CopyItems(IReadOnlyList<ClipboardItem> items)
    {
        VerifyOpen();
        if (items.Count == 0) return;
        if (items.Count == 1) ApplyItemToClipboard(items[0]);
        else ApplyItemsToClipboard(items);
    }

    /// <summary>
    /// If any item is excluded from the cloud clipboard, the combined text is excluded as well.
    /// </summary>
    public bool CopyItemsAsText(IReadOnlyList<ClipboardItem> items)
    {
        VerifyOpen();
        if (!ClipboardTransferDataBuilder.TryCreateText(items, out var text))
            return false;

        return WriteClipboardIgnoringCapture(() => ApplyPlainTextToClipboard(
            text,
            excludeFromCloud: items.Any(item => item.ExcludeFromCloudClipboard)));
    }

    public bool CopyFilePathsAsText(IReadOnlyList<ClipboardItem> items)
    {
        VerifyOpen();
        if (!ClipboardTransferDataBuilder.TryCreatePathText(items, out var text))
            return false;

        return WriteClipboardIgnoringCapture(() => ApplyPlainTextToClipboard(
            text,
            excludeFromCloud: items.Any(item => item.ExcludeFromCloudClipboard)));
    }

    internal ClipboardPasteBaseline CapturePasteBaseline()
    {
        return ClipboardPasteBaseline.Capture(_clipboardSequenceReader, _isEmptyWithZeroSequence);
    }

    internal ClipboardPasteResult CheckBeforePaste(nint target, ClipboardPasteBaseline baseline,
        Func<nint> getForeground)
    {
        return baseline.CheckBeforeWrite(target, getForeground, _clipboardSequenceReader, _isEmptyWithZeroSequence);
    }

    /// <summary>
    /// Without activation, or when modifier keys must be released, the write is guarded. canWrite
    /// checks the baseline and the foreground window once before writing and is also passed into
    /// the write, and guardResult keeps the reason for a refusal. Otherwise the target is brought
    /// to the foreground and no guard is used.
    /// </summary>
    public async Task<ClipboardPasteResult> PasteItemsAsync(IReadOnlyList<ClipboardItem> items, nint targetHwnd,
        bool activateTarget = true, CancellationToken cancellationToken = default,
        bool requireReleasedModifiers = false,
        ClipboardPasteBaseline? clipboardSequenceBeforePaste = null)
    {
        VerifyOpen();
        cancellationToken.ThrowIfCancellationRequested();
        if (items.Count == 0) return ClipboardPasteResult.NoItems;
        targetHwnd = ClipboardPasteService.NormalizeTarget(targetHwnd);
        if (targetHwnd == IntPtr.Zero) return ClipboardPasteResult.TargetUnavailable;
        Func<bool>? canWrite = null;
        var guardResult = ClipboardPasteResult.Success;
        if (!activateTarget || requireReleasedModifiers)
        {
            var baseline = clipboardSequenceBeforePaste ?? CapturePasteBaseline();
            canWrite = () =>
            {
                if (cancellationToken.IsCancellationRequested) return false;
                guardResult = CheckBeforePaste(targetHwnd, baseline,
                    () => ClipboardPasteService.NormalizeTarget(NativeMethods.GetForegroundWindow()));
                if (guardResult == ClipboardPasteResult.Success && requireReleasedModifiers &&
                    !ClipboardPasteService.AreModifiersReleased())
                    guardResult = ClipboardPasteResult.ModifierKeysHeld;
                return guardResult == ClipboardPasteResult.Success;
            };
            // A refusal caused by cancellation throws; any other refusal returns its reason.
            if (!canWrite()) { cancellationToken.ThrowIfCancellationRequested(); return guardResult; }
        }
        else if (!ClipboardPasteService.EnsureForeground(targetHwnd))
        {
            return ClipboardPasteResult.TargetActivationFailed;
        }
        cancellationToken.ThrowIfCancellationRequested();
        uint sequence;
        var copied = items.Count == 1
            ? ApplyItemToClipboard(items[0], out sequence, canWrite)
            : ApplyItemsToClipboard(items, out sequence, canWrite);
        cancellationToken.ThrowIfCancellationRequested();
        // A refused guard returns its own reason; otherwise a failed write becomes
        // ClipboardWriteFailed.
        if (!copied) return guardResult == ClipboardPasteResult.Success ? ClipboardPasteResult.ClipboardWriteFailed : guardResult;
        return await SendPasteToTargetAsync(targetHwnd, sequence, cancellationToken, requireReleasedModifiers);
    }

    /// <summary>
    /// Chooses among the current, last foreground and last external windows while skipping the
    /// clipboard window itself; see ResolvePasteTargetHwnd.
    /// </summary>
    public nint GetPasteTargetHwnd(nint clipboardWindowHwnd)
    {
        AppState.RefreshForeground();
        return ResolvePasteTargetHwnd(
            ClipboardPasteService.NormalizeTarget(NativeMethods.GetForegroundWindow()),
            ClipboardPasteService.NormalizeTarget(clipboardWindowHwnd),
            ClipboardPasteService.NormalizeTarget(AppState.LastForegroundHwnd),
            ClipboardPasteService.NormalizeTarget(AppState.LastExternalHwnd));
    }

    /// <summary>
    /// Prefers the current foreground window even if it is the clipboard window, and falls back to
    /// the recorded windows only when there is none.
    /// </summary>
    public nint CaptureQuickPasteTargetHwnd()
    {
        AppState.RefreshForeground();
        var currentHwnd = ClipboardPasteService.NormalizeTarget(NativeMethods.GetForegroundWindow());
        return currentHwnd != IntPtr.Zero ? currentHwnd : ResolveRecordedPasteTargetHwnd();
    }

    private static nint ResolveRecordedPasteTargetHwnd()
    {
        var lastForegroundHwnd = ClipboardPasteService.NormalizeTarget(AppState.LastForegroundHwnd);
        if (lastForegroundHwnd != IntPtr.Zero)
            return lastForegroundHwnd;

        return ClipboardPasteService.NormalizeTarget(AppState.LastExternalHwnd);
    }

    /// <summary>
    /// Returns the first of current, last foreground and last external that is non-zero and not the
    /// clipboard window, or zero. Example: current equals clipboard window A and lastForeground is
    /// B, so the result is B. If the first two are A or zero and lastExternal is A, the result is
    /// zero.
    /// </summary>
    internal static nint ResolvePasteTargetHwnd(nint currentHwnd, nint clipboardWindowHwnd,
        nint lastForegroundHwnd, nint lastExternalHwnd)
    {
        if (currentHwnd != IntPtr.Zero && currentHwnd != clipboardWindowHwnd)
            return currentHwnd;
        if (lastForegroundHwnd != IntPtr.Zero && lastForegroundHwnd != clipboardWindowHwnd)
            return lastForegroundHwnd;
        return lastExternalHwnd == clipboardWindowHwnd ? IntPtr.Zero : lastExternalHwnd;
    }

    /// <summary>
    /// Linked to the paste lifetime, so CloseAsync cancels sends in progress. Cancellation is
    /// rethrown and any other failure becomes InputFailed. With requireReleasedModifiers the
    /// service is called directly, bypassing the injected sender and the configured delay.
    /// </summary>
    internal async Task<ClipboardPasteResult> SendPasteToTargetAsync(nint targetHwnd,
        uint expectedClipboardSequence, CancellationToken cancellationToken,
        bool requireReleasedModifiers = false)
    {
        VerifyOpen();
        using var operation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, _pasteLifetime.Token);
        var token = operation.Token;
        try
        {
            return requireReleasedModifiers
                ? await ClipboardPasteService.SendAfterModifierReleaseAsync(
                    targetHwnd, expectedClipboardSequence, token)
                : await _sendPasteAsync(Settings.PasteBeforeSendDelayMs, targetHwnd, expectedClipboardSequence, token);
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception)
        {
            return ClipboardPasteResult.InputFailed;
        }
    }

    private bool ApplyItemToClipboard(ClipboardItem item)
    {
        return ApplyItemToClipboard(item, out _);
    }

    /// <summary>
    /// With SendTextAsPlainText, text items are written as plain Unicode text rather than through
    /// the capture service, keeping their cloud exclusion flag.
    /// </summary>
    private bool ApplyItemToClipboard(ClipboardItem item, out uint clipboardSequence, Func<bool>? canWrite = null)
    {
        return WriteClipboardIgnoringCapture(() =>
        {
            if (Settings.SendTextAsPlainText &&
                item is TextClipboardItem text)
            {
                return ApplyPlainTextToClipboard(
                    text.Text,
                    text.ExcludeFromCloudClipboard,
                    canWrite: canWrite);
            }

            return _captureService.ApplyToClipboard(item, canWrite);
        }, out clipboardSequence);
    }

    /// <summary>
    /// Null text is written as an empty string. excludeFromHistory adds the
    /// CanIncludeInClipboardHistory format to the data object.
    /// </summary>
    private static bool ApplyPlainTextToClipboard(
        string text,
        bool excludeFromCloud = false,
        bool excludeFromHistory = false,
        Func<bool>? canWrite = null)
    {
        var dataObject = new DataObject();
        ClipboardTransferDataBuilder.SetCloudExclusion(dataObject, excludeFromCloud);
        if (excludeFromHistory)
            dataObject.SetData("CanIncludeInClipboardHistory", new MemoryStream(new byte[4]), false);
        dataObject.SetText(text ?? string.Empty, TextDataFormat.UnicodeText);
        return ClipboardHelper.SetDataObject(dataObject, canWrite: canWrite);
    }

    private bool WriteClipboardIgnoringCapture(Func<bool> write)
    {
        return WriteClipboardIgnoringCapture(write, out _);
    }

    /// <summary>
    /// Only after a successful write is the new sequence read and added to the ignore set; failures
    /// leave it at 0. Local writes move the newest capture time to now, so older remote text does
    /// not replace what the user just copied.
    /// </summary>
    private bool WriteClipboardIgnoringCapture(Func<bool> write, out uint clipboardSequence,
        bool isLocalUserWrite = true)
    {
        var wasWriting = _isWritingClipboard;
        _isWritingClipboard = true;
        clipboardSequence = 0;
        try
        {
            var copied = write();
            if (copied)
            {
                clipboardSequence = _clipboardSequenceReader();
                IgnoreClipboardSequence(clipboardSequence);
                if (isLocalUserWrite)
                {
                    var capturedAtUtc = DateTimeOffset.UtcNow;
                    if (capturedAtUtc > _latestSyncClipboardCaptureUtc)
                        _latestSyncClipboardCaptureUtc = capturedAtUtc;
                }
            }
            return copied;
        }
        finally
        {
            _isWritingClipboard = wasWriting;
        }
    }

    /// <summary>
    /// Zero is never recorded. Reaching 32 entries clears the whole set, so the change events of
    /// earlier entries are no longer skipped.
    /// </summary>
    internal void IgnoreClipboardSequence(uint sequenceNumber)
    {
        if (sequenceNumber == 0) return;
        if (_ignoredClipboardSequenceNumbers.Count >= 32) _ignoredClipboardSequenceNumbers.Clear();
        _ignoredClipboardSequenceNumbers.Add(sequenceNumber);
    }

    private bool ApplyItemsToClipboard(IReadOnlyList<ClipboardItem> items)
    {
        return ApplyItemsToClipboard(items, out _);
    }

    /// <summary>
    /// When the builder cannot make a data object, nothing is written and the sequence is 0.
    /// </summary>
    private bool ApplyItemsToClipboard(IReadOnlyList<ClipboardItem> items, out uint clipboardSequence,
        Func<bool>? canWrite = null)
    {
        if (!ClipboardTransferDataBuilder.TryCreate(items, out var dataObject))
        {
            clipboardSequence = 0;
            return false;
        }

        return WriteClipboardIgnoringCapture(
            () => ClipboardHelper.SetDataObject(dataObject, canWrite: canWrite),
            out clipboardSequence);
    }

    /// <summary>
    /// Changes that are filtered out, such as the session's own writes or events arriving while
    /// closed, never reach the capture coordinator.
    /// </summary>
    private void OnClipboardChanged(object? sender, EventArgs e)
    {
        var sequenceNumber = AppState.ClipboardSequenceNumber;
        var capturedAtUtc = DateTimeOffset.UtcNow;
        if (!TryRecordExternalClipboardChange(sequenceNumber, capturedAtUtc)) return;

        QueueCapture(sequenceNumber, GetCaptureSourcePath(), capturedAtUtc.UtcDateTime);
    }

    /// <summary>
    /// Returns false when disposed, closing, not monitoring or during the session's own write, or
    /// when the sequence is in the ignore set. Removing the matched number means it skips only one
    /// event. Accepted changes advance the newest capture time.
    /// </summary>
    internal bool TryRecordExternalClipboardChange(uint sequenceNumber,
        DateTimeOffset capturedAtUtc)
    {
        if (_isDisposed || IsClosing || !IsMonitoring || _isWritingClipboard) return false;
        if (sequenceNumber != 0 && _ignoredClipboardSequenceNumbers.Remove(sequenceNumber)) return false;
        if (capturedAtUtc > _latestSyncClipboardCaptureUtc)
            _latestSyncClipboardCaptureUtc = capturedAtUtc;
        return true;
    }

    /// <summary>
    /// Ignored source programs are filtered before capture, and again when the capture completes,
    /// since settings may change in between.
    /// </summary>
    private void QueueCapture(uint expectedSequenceNumber, string? sourcePath, DateTime capturedAtUtc)
    {
        if (_isDisposed || IsClosing || IsIgnoredSource(sourcePath)) return;
        _captureCoordinator.Capture(expectedSequenceNumber, sourcePath, capturedAtUtc);
    }

    /// <summary>
    /// Checks are ordered: closing but not disposed defers the item, disposed discards it, and an
    /// ignored source only releases its image. Anything else is stored.
    /// </summary>
    private void OnCaptureCompleted(ClipboardItem item)
    {
        if (IsClosing && !_isDisposed)
        {
            _deferredCaptures.Add(item);
            return;
        }
        if (_isDisposed)
        {
            ClipboardCaptureService.Discard(item);
            return;
        }
        if (IsIgnoredSource(item.SourceProcessPath))
        {
            DeleteImageIfUnreferenced(item);
            return;
        }
        AddOrPromote(item);
    }

    internal void AddOrPromote(ClipboardItem item)
    {
        VerifyOpen();
        AddOrPromoteCore(item, publish: true);
    }

    /// <summary>
    /// History-excluded text is never stored; when publishing it is only forwarded to sync unless
    /// cloud-excluded. Other items are merged into history, and if the merge returned an existing
    /// item the new one's image is released. Trimming and a throttled image sweep follow.
    /// </summary>
    private void AddOrPromoteCore(ClipboardItem item, bool publish)
    {
        if (item is TextClipboardItem text && text.ExcludeFromHistory)
        {
            if (publish && !text.ExcludeFromCloudClipboard)
                RealtimeSync.EnqueueLocalText(
                    text.Text,
                    text.CapturedAtUtc.ToUniversalTime(),
                    text.SourceProcessPath,
                    excludeFromHistory: true);
            return;
        }

        ClipboardItem? savedItem = null;
        BatchChanges(() => savedItem = ClipboardHistoryService.AddOrPromote(Items, item));
        if (!ReferenceEquals(savedItem, item)) DeleteImageIfUnreferenced(item);
        TrimToMaxItems();
        RemoveExpiredClipboardImages();
        // A capture time of Local or Unspecified kind is converted with ToUniversalTime before the
        // comparison.
        var capturedAtUtc = new DateTimeOffset(
            item.CapturedAtUtc.Kind == DateTimeKind.Utc
                ? item.CapturedAtUtc
                : item.CapturedAtUtc.ToUniversalTime());
        if (capturedAtUtc > _latestSyncClipboardCaptureUtc)
            _latestSyncClipboardCaptureUtc = capturedAtUtc;
        if (publish)
        {
            // Events and notifications carry the item kept in history, which may be an existing
            // one rather than the new capture.
            PublishCaptured(savedItem!);
            if (item is TextClipboardItem capturedText && !item.ExcludeFromCloudClipboard)
                RealtimeSync.EnqueueLocalText(
                    capturedText.Text,
                    capturedAtUtc,
                    capturedText.SourceProcessPath,
                    excludeFromHistory: false);
            NotifyCapture(savedItem!);
        }
    }

    private void NotifyCapture(ClipboardItem item)
    {
        if (!Settings.CaptureNotificationEnabled || _captureNotificationAction == null) return;
        // The callback receives a snapshot array of history, so later edits do not change what it
        // sees.
        try { _captureNotificationAction(item, Items.ToArray()); }
        catch (Exception ex) { ReportFailure(ex); }
    }

    /// <summary>
    /// Each item removed by the trim has its image released only if nothing still references it.
    /// </summary>
    internal void TrimToMaxItems()
    {
        List<ClipboardItem> removedItems = [];
        BatchChanges(() => removedItems = ClipboardHistoryService.TrimToMaxItems(Items, Settings.MaxItems));
        foreach (var removedItem in removedItems) DeleteImageIfUnreferenced(removedItem);
    }

    internal ClipboardItem? GetHistoryItemById(string itemId)
    {
        if (string.IsNullOrWhiteSpace(itemId)) return null;
        return Items.FirstOrDefault(item => string.Equals(item.Id, itemId, StringComparison.Ordinal));
    }

    internal IReadOnlyList<ClipboardItem> GetRecentHistoryItems(int count)
    {
        return ClipboardHistoryService.GetRecentItems(Items, count);
    }

    /// <summary>
    /// History removals run in a batch and are saved through OnHistoryChanged. For group removals,
    /// a single explicit dirty mark follows the loop.
    /// </summary>
    private void RemoveUnavailableFileBackedItems()
    {
        var removedCommonItems = false;
        BatchChanges(() =>
        {
            foreach (var item in Items
                         .Where(item => !item.IsPinned && IsUnavailableFileBackedItem(item))
                         .ToArray())
            {
                Items.Remove(item);
                DeleteImageIfUnreferenced(item);
            }
        });

        foreach (var group in CommonGroups)
        {
            foreach (var item in group.Items
                         .Where(item => !item.IsPinned && IsUnavailableFileBackedItem(item))
                         .ToArray())
            {
                group.Items.Remove(item);
                DeleteImageIfUnreferenced(item);
                removedCommonItems = true;
            }
        }

        if (removedCommonItems) MarkCommonDirty();
    }

    /// <summary>
    /// An image with a blank path, or a file item with zero paths, counts as unavailable; nothing
    /// is checked on disk.
    /// </summary>
    private static bool IsUnavailableFileBackedItem(ClipboardItem item)
    {
        return item switch
        {
            ImageClipboardItem image => string.IsNullOrWhiteSpace(image.ImagePath),
            FileClipboardItem files => files.FilePaths.Length == 0,
            _ => false
        };
    }

    /// <summary>
    /// The next check time is set before any work, so even a failing sweep delays the next one by
    /// six hours. Unless forced, two calls two hours apart sweep only once; items captured 30 or
    /// more days ago are removed unless pinned.
    /// </summary>
    private void RemoveExpiredClipboardImages(bool force = false)
    {
        var now = DateTime.UtcNow;
        if (!force && now < _nextImageRetentionCleanupUtc) return;
        _nextImageRetentionCleanupUtc = now.AddHours(ClipboardImageRetentionCheckHours);
        var cutoffUtc = now.AddDays(-ClipboardImageRetentionDays);
        BatchChanges(() =>
        {
            foreach (var image in Items
                         .OfType<ImageClipboardItem>()
                         .Where(item => !item.IsPinned && item.CapturedAtUtc <= cutoffUtc)
                         .ToArray())
            {
                Items.Remove(image);
                DeleteImageIfUnreferenced(image);
            }
        });
    }

    /// <summary>
    /// A parse failure of these kinds aborts startup with a message naming the state file. Unlike
    /// history and groups, no partial corruption flag is read here.
    /// </summary>
    private ClipboardSettings ReadConfig(out bool needsSave)
    {
        try
        {
            return ClipboardSettings.Read(
                _stateStore.ReadState("config", "{}"),
                out needsSave);
        }
        catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or DecoderFallbackException or ArgumentException)
        {
            throw CreateUnreadableStateException("config", "剪贴板设置", ex);
        }
    }

    /// <summary>
    /// Partial corruption is tolerated: a recovery backup is made first, which throws and aborts
    /// startup on failure, and needsSave then causes the section to be rewritten. A whole-file
    /// parse failure aborts startup.
    /// </summary>
    private ObservableCollection<ClipboardItem> ReadItemsCollection(out bool needsSave)
    {
        try
        {
            var items = ClipboardHistoryJson.ReadItemsCollection(
                _stateStore.ReadState("clipboard", "[]"),
                out var corrupt);
            if (corrupt) ReportCorruptStateFile("clipboard", "剪贴板历史");
            needsSave = corrupt;
            return items;
        }
        catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or DecoderFallbackException or ArgumentException)
        {
            throw CreateUnreadableStateException("clipboard", "剪贴板历史", ex);
        }
    }

    private ObservableCollection<CommonGroup> ReadCommonGroupsCollection(out bool needsSave)
    {
        try
        {
            var groups = ClipboardHistoryJson.ReadCommonGroupsCollection(
                _stateStore.ReadState("common", "[]"),
                out var corrupt);
            if (corrupt) ReportCorruptStateFile("common", "常用项");
            needsSave = corrupt;
            return groups;
        }
        catch (Exception ex) when (ex is Newtonsoft.Json.JsonException or DecoderFallbackException or ArgumentException)
        {
            throw CreateUnreadableStateException("common", "常用项", ex);
        }
    }

    /// <summary>
    /// Startup warnings are collected for the caller and include the backup path.
    /// </summary>
    private void ReportCorruptStateFile(string key, string title)
    {
        var warning = title + "数据文件包含无法读取的内容，已保留临时保护副本并继续启动。";
        var backupPath = EnsureCorruptStateBackedUp(key, title);
        warning += Environment.NewLine + "临时保护副本已保存到：" + backupPath;
        _startupWarnings.Add(warning);
    }

    /// <summary>
    /// Includes the state file path only when the store is file based.
    /// </summary>
    private InvalidDataException CreateUnreadableStateException(string key, string title, Exception innerException)
    {
        var message = title + "数据文件无法读取。" + Environment.NewLine +
                      "为避免覆盖原数据，原文件保持不变，剪贴板未启动。";
        if (_fileStateStore != null)
            message += Environment.NewLine + "文件：" + _fileStateStore.GetStateFilePath(key);
        return new InvalidDataException(message, innerException);
    }

    /// <summary>
    /// Refuses to continue without a usable backup. A missing recovery store, an IO or access
    /// failure, or a blank path all throw, aborting construction before the section can be
    /// rewritten.
    /// </summary>
    private string EnsureCorruptStateBackedUp(string key, string title)
    {
        if (_recoveryPaths.TryGetValue(key, out var existingBackupPath))
            return existingBackupPath;
        if (_recoveryStore == null)
            throw new IOException(title +
                                  "数据文件包含无法读取的内容，但当前状态存储不支持创建恢复副本。" +
                                  "为避免覆盖原数据，剪贴板未启动。");
        string backupPath;
        try { backupPath = _recoveryStore.BackupStateFile(key); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new IOException(title + "数据文件包含无法读取的内容，但恢复副本创建失败。" +
                                  "为避免覆盖原文件，剪贴板未启动。", ex);
        }
        if (string.IsNullOrWhiteSpace(backupPath))
            throw new IOException(title +
                                  "数据文件包含无法读取的内容，但状态存储未生成恢复副本。" +
                                  "为避免覆盖原数据，剪贴板未启动。");
        _recoveryPaths.Add(key, backupPath);
        return backupPath;
    }
    /// <summary>
    /// Rules with a blank group id are kept. Each removal raises CollectionChanged on the rules,
    /// which resubscribes handlers and marks config dirty.
    /// </summary>
    private void RemoveAutoSwitchRulesForMissingGroups()
    {
        var groupIds = CommonGroups
            .Select(group => group.Id)
            .Where(id => !string.IsNullOrWhiteSpace(id))
            .ToHashSet(StringComparer.Ordinal);
        foreach (var rule in Settings.AutoSwitchCommonGroupRules
                     .Where(rule => !string.IsNullOrWhiteSpace(rule.CommonGroupId) &&
                                     !groupIds.Contains(rule.CommonGroupId))
                     .ToArray())
        {
            Settings.AutoSwitchCommonGroupRules.Remove(rule);
        }
    }

    /// <summary>
    /// Guarantees at least one group after loading; returns true so the addition is saved.
    /// </summary>
    private bool EnsureDefaultCommonGroup()
    {
        if (CommonGroups.Count > 0) return false;
        CommonGroups.Add(new CommonGroup { Id = "default", Title = "默认" });
        return true;
    }

    /// <summary>
    /// Any failure yields null, which IsIgnoredSource treats as not ignored.
    /// </summary>
    private string? GetCaptureSourcePath()
    {
        try
        {
            AppState.RefreshForeground();
            return AppState.CurrentExePath;
        }
        catch
        {
            return null;
        }
    }

    private bool IsIgnoredSource(string? source)
    {
        return Settings.IgnoredSourceExePaths.Any(path => IsSameSource(path, source));
    }

    /// <summary>
    /// Blank paths never match. Otherwise the comparison trims and ignores case, so a path with a
    /// trailing space and different letter case matches the same path.
    /// </summary>
    internal static bool IsSameSource(string? left, string? right)
    {
        if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right)) return false;
        return string.Equals(left.Trim(), right.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns whether any group item was changed, so the constructor knows to save the groups.
    /// </summary>
    private bool ClearCommonHistoryMetadata()
    {
        var changed = false;
        foreach (var item in CommonGroups.SelectMany(group => group.Items))
        {
            changed |= ClearCommonHistoryMetadata(item);
        }
        return changed;
    }

    /// <summary>
    /// Group items keep no source path, source device or capture time; each is reset, and the
    /// result reports whether anything changed.
    /// </summary>
    internal static bool ClearCommonHistoryMetadata(ClipboardItem item)
    {
        var changed = false;
        if (!string.IsNullOrWhiteSpace(item.SourceProcessPath))
        {
            item.SourceProcessPath = null;
            changed = true;
        }
        if (item.SourceDevice != null)
        {
            item.SourceDevice = null;
            changed = true;
        }
        if (item.CapturedAtUtc != DateTime.MinValue)
        {
            item.CapturedAtUtc = DateTime.MinValue;
            changed = true;
        }
        return changed;
    }

    /// <summary>
    /// Returns null for items that are not images, since they hold no file.
    /// </summary>
    internal IDisposable? AcquireImageReference(ClipboardItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item is ImageClipboardItem image ? AcquireImageFileReference(image.ImagePath) : null;
    }

    /// <summary>
    /// The release callback can run on any thread. It is marshalled to the dispatcher, and it is
    /// skipped after disposal or once shutdown has started.
    /// </summary>
    internal IDisposable AcquireImageFileReference(string? imagePath)
    {
        return _imageLifecycleService.AcquireReference(imagePath, path =>
        {
            if (_isDisposed || Dispatcher.HasShutdownStarted) return;
            if (Dispatcher.CheckAccess()) DeleteImageFileIfUnreferenced(path);
            else Dispatcher.BeginInvoke(() => DeleteImageFileIfUnreferenced(path));
        });
    }

    /// <summary>
    /// Must be called on the dispatcher, and the release callback likewise checks the dispatcher
    /// thread before deleting files that are no longer referenced.
    /// </summary>
    internal IDisposable AcquireHeldImageReferences(IReadOnlyList<ClipboardItem> items)
    {
        Dispatcher.VerifyAccess();
        return _imageLifecycleService.AcquireReferences(items, paths =>
        {
            Dispatcher.VerifyAccess();
            if (!_isDisposed && !Dispatcher.HasShutdownStarted)
                _imageLifecycleService.DeleteFilesIfUnreferenced(paths, Items, CommonGroups);
        });
    }

    /// <summary>
    /// History and all groups are passed as the full reference set, so a file still used anywhere
    /// is kept.
    /// </summary>
    private void DeleteImageIfUnreferenced(ClipboardItem item)
    {
        _imageLifecycleService.DeleteIfUnreferenced(item, Items, CommonGroups);
    }

    private void DeleteImageFileIfUnreferenced(string? imagePath)
    {
        _imageLifecycleService.DeleteFileIfUnreferenced(imagePath, Items, CommonGroups);
    }

    private void CleanupOrphanedManagedImages()
    {
        _imageLifecycleService.CleanupOrphans(Items, CommonGroups);
    }
}
