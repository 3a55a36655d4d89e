/*
 * Drives the compact quick mode of the clipboard window and the paste flow it shares with the
 * normal mode. TryShow captures the paste target before showing. After that, keyboard input, the
 * hold-to-cycle gesture, outside clicks and foreground changes all act on one presentation,
 * identified by _epoch. Every deferred callback and in-flight paste records the epoch it started
 * in and gives up once AdvancePresentation has moved it on, so work from a dismissed or reshown
 * window never lands. Pastes run through PasteCoreAsync on the dispatcher, and a failed quick
 * paste reopens the same filter, group, search and selection before the failure is reported.
 */
using System.Globalization;
using System.Threading;
using System.Windows.Threading;
using ValroTra.Clipboard.ViewModels;
using ValroTra.Domain;
using ValroTra.Utilities;
using ValroTra.Utilities.Hooks;
using ValroTra.Utilities.Win32;
namespace ValroTra.Clipboard.Services;

internal sealed class ClipboardQuickInteractionController : IDisposable
{
    private readonly IClipboardQuickInteractionView _view;
    private readonly ClipboardWindowViewModel _model;
    private readonly Func<IReadOnlyList<ClipboardItem>> _selectedItems;
    private readonly Func<bool, bool> _setInputActive;
    private readonly Action _disposeInput;
    /// <summary>
    /// Installs outside-click tracking and returns the handle that removes it; ClearQuickResources
    /// disposes that handle.
    /// </summary>
    private readonly Func<Action, IDisposable> _trackOutsideClick;
    /// <summary>
    /// Argument true asks for the quick target captured at show time, false for the normal window's
    /// target.
    /// </summary>
    private readonly Func<bool, nint> _getPasteTarget;
    private readonly Func<nint, string> _getTargetProcessPath;
    private readonly Func<nint> _getForegroundRoot;
    /// <summary>
    /// Ordinary pastes use _pasteItems and the gesture-release paste uses _releasePasteItems; the
    /// defaults below differ only in publishInternalClipboardWrites.
    /// </summary>
    private readonly Func<IReadOnlyList<ClipboardItem>, nint, bool, ClipboardPasteBaseline?, CancellationToken, Task<ClipboardPasteResult>> _pasteItems;
    private readonly Func<IReadOnlyList<ClipboardItem>, nint, bool, ClipboardPasteBaseline?, CancellationToken, Task<ClipboardPasteResult>> _releasePasteItems;
    private readonly Action<string> _reportFailure;
    private readonly CancellationTokenSource _lifetime = new();
    private IDisposable? _outsideClick;
    /// <summary>
    /// Non-null while PasteCoreAsync runs, which is what IsPasting reports; AdvancePresentation
    /// cancels it.
    /// </summary>
    private CancellationTokenSource? _pasteCancellation;
    /// <summary>
    /// Window captured by TryShow in quick mode; NotifyForegroundChanged treats it as the only
    /// foreground that keeps quick mode open.
    /// </summary>
    private nint _quickPasteTarget;
    /// <summary>
    /// Generation counter of the presentation, raised by AdvancePresentation; any copy taken
    /// earlier goes stale once it moves.
    /// </summary>
    private int _epoch;
    /// <summary>
    /// Above zero while ChangeVisibility runs, so OnVisibilityChanged can tell the controller's own
    /// show or hide from any other.
    /// </summary>
    private int _controlledVisibilityChanges;
    /// <summary>
    /// _dismissRequestedEpoch is the epoch a dismiss was queued for, and _heldValidationEpoch marks
    /// an epoch that already has a revalidation queued; int.MinValue means none.
    /// </summary>
    private int _dismissRequestedEpoch = int.MinValue, _heldValidationEpoch = int.MinValue;
    /// <summary>
    /// True during TryShow, so a reentrant show or a paste arriving meanwhile is refused.
    /// </summary>
    private bool _entering;
    /// <summary>
    /// Volatile because NotifyForegroundChanged and PasteAsync read these without first checking
    /// the dispatcher.
    /// </summary>
    private volatile bool _quickMode, _disposed;
    /// <summary>
    /// _latestWinVGestureId is the highest Down id seen; _winVGestureId and _winVGestureEpoch bind
    /// the later events of one gesture to the presentation its Down opened, with id 0 meaning no
    /// gesture.
    /// </summary>
    private long _latestWinVGestureId, _winVGestureId;
    private int _winVGestureEpoch;
    /// <summary>
    /// Non-null while a held selection is armed: the frozen list that Advance cycles through, each
    /// entry with a content snapshot.
    /// </summary>
    private HeldCandidate[]? _heldCandidates;
    /// <summary>
    /// Disposable from AcquireHeldImageReferences, kept until the held selection ends.
    /// </summary>
    private IDisposable? _heldImageReferences;
    /// <summary>
    /// Each optional delegate falls back to the live model, window or Win32 behaviour, so callers
    /// pass only the pieces they replace.
    /// </summary>
    internal ClipboardQuickInteractionController(IClipboardQuickInteractionView view, ClipboardWindowViewModel model, Func<IReadOnlyList<ClipboardItem>> selectedItems, (Func<bool, bool> SetActive, Action Dispose)? inputControl = null, Func<Action, IDisposable>? trackOutsideClick = null, Func<bool, nint>? getPasteTarget = null, Func<IReadOnlyList<ClipboardItem>, nint, bool, ClipboardPasteBaseline?, CancellationToken, Task<ClipboardPasteResult>>? pasteItems = null, Action<string>? reportFailure = null, Func<nint, string>? getTargetProcessPath = null, Func<IReadOnlyList<ClipboardItem>, nint, bool, ClipboardPasteBaseline?, CancellationToken, Task<ClipboardPasteResult>>? releasePasteItems = null, Func<nint>? getForegroundRoot = null)
    {
        _view = view; _model = model; _selectedItems = selectedItems;
        _trackOutsideClick = trackOutsideClick ?? TrackOutsideClick;
        _getPasteTarget = getPasteTarget ?? (quick => quick ? model.CaptureQuickPasteTargetHwnd() : model.GetPasteTargetHwnd(view.Handle));
        _getTargetProcessPath = getTargetProcessPath ?? (target => WindowHelper.GetProcessFilePath(WindowHelper.GetWindowProcessId(target)));
        _getForegroundRoot = getForegroundRoot ?? (() => NormalizeRootWindow(NativeMethods.GetForegroundWindow()));
        _pasteItems = pasteItems ?? ((items, target, activate, sequence, token) => model.PasteItemsAsync(items, target, activate, token, publishInternalClipboardWrites: false, initialClipboardSequence: sequence));
        _releasePasteItems = releasePasteItems ?? ((items, target, activate, sequence, token) => model.PasteItemsAsync(items, target, activate, token, publishInternalClipboardWrites: true, initialClipboardSequence: sequence));
        _reportFailure = reportFailure ?? (message => ValroTra.Utilities.AppHelper.ShowWarning(message));
        // A supplied input pair replaces the keyboard controller entirely, and Dispose calls its
        // Dispose.
        if (inputControl is { } input) { _setInputActive = input.SetActive; _disposeInput = input.Dispose; }
        else
        {
            // The default keyboard input routes keys back into this controller; its epoch and
            // clipboard-sequence callbacks let it tag a paste with the presentation and baseline
            // current at keypress time.
            var keyboard = new ClipboardQuickInputController(
                view.Dispatcher,
                toggle: ToggleQuick,
                hide: HideQuick,
                appendText: AppendSearchText,
                removeTextElement: RemoveLastSearchTextElement,
                moveSelection: MoveSelection,
                moveSelectionToBoundary: MoveSelectionToBoundary,
                pasteAsync: sequence => PasteAsync(null, sequence),
                captureEpoch: () => Volatile.Read(ref _epoch),
                pasteAtVisibleIndexAsync: (index, sequence) => PasteAtVisibleIndexAsync(index, sequence),
                captureClipboardSequence: model.Session.CapturePasteBaseline);
            _setInputActive = active => keyboard.TrySetQuickModeActive(active, out _);
            _disposeInput = keyboard.Dispose;
        }
        // If the foreground subscription throws, the input controller just built is disposed
        // before the exception propagates.
        try { AppState.ForegroundWindowChanged += ForegroundWindowChanged; }
        catch { _disposeInput(); throw; }
        _model.PropertyChanged += ModelPropertyChanged;
    }
    internal bool IsQuickMode => _quickMode;
    internal bool IsPasting => _pasteCancellation != null;
    internal bool IsReleasePasteArmed => _heldCandidates != null;
    private ClipboardStartupView CurrentStartupView => _model.IsCommonView ? ClipboardStartupView.Common : ClipboardStartupView.Clipboard;
    internal bool TryShow(ClipboardStartupView startupView = ClipboardStartupView.Clipboard) => TryShow(startupView, null);

    /// <summary>
    /// Runs on the UI thread. Down toggles the window, Advance cycles a frozen selection, Released
    /// pastes it, and Canceled hides.
    /// </summary>
    internal void HandleWinVGesture(ClipboardWinVGesture gesture)
    {
        _view.Dispatcher.VerifyAccess();
        if (_disposed || _model.Session.IsClosing || _model.Session.IsClosed) return;
        if (gesture.Kind == ClipboardWinVGestureKind.Down)
        {
            // Ids only grow, so a repeated or older Down is ignored.
            if (gesture.Id <= _latestWinVGestureId) return;
            _latestWinVGestureId = gesture.Id;
            CancelWinVGesture();
            // Down on a visible window hides it; otherwise a successful show binds this gesture id
            // and the new epoch for the events that follow.
            if (_view.IsVisible) _view.Hide();
            else if (TryShow(CurrentStartupView)) { _winVGestureId = gesture.Id; _winVGestureEpoch = _epoch; }
            return;
        }
        // Non-Down events are dropped if they come from another gesture or from a presentation
        // that has since been replaced.
        if (gesture.Id != _winVGestureId || _winVGestureEpoch != _epoch) return;
        if (gesture.Kind == ClipboardWinVGestureKind.Canceled) { CancelWinVGesture(); HideQuick(); return; }
        // A dismiss already queued for this epoch ends the gesture without cycling or pasting.
        if (!IsQuickMode || !_view.IsVisible || Volatile.Read(ref _dismissRequestedEpoch) == _epoch) { CancelWinVGesture(); return; }
        if (gesture.Kind == ClipboardWinVGestureKind.Advance)
        {
            // The first Advance freezes the candidate list; with no items it cancels and returns.
            if (_heldCandidates == null && !BeginHeldSelection()) return;
            if (!ValidateHeldSelection()) { HideQuick(); return; }
            var heldItems = _heldCandidates!.Select(candidate => candidate.Item).ToArray();
            var index = Array.IndexOf(heldItems, _model.SelectedItem);
            // Steps once through the frozen order and wraps. With 3 candidates and index 2 the
            // next index is (2+1+3)%3 = 0; a selection outside the list gives index -1 and lands
            // on the first.
            _model.SelectedItem = heldItems[(index + 1 + heldItems.Length) % heldItems.Length];
            SynchronizeSelection();
            return;
        }
        if (gesture.Kind == ClipboardWinVGestureKind.Released)
        {
            if (_heldCandidates == null) { CancelWinVGesture(); return; }
            // The baseline is taken at release, before validation, and travels with the paste as
            // its initial clipboard sequence.
            var baseline = _model.Session.CapturePasteBaseline();
            if (!ValidateHeldSelection() || _model.SelectedItem is not { } selectedItem) { HideQuick(); return; }
            // Pastes a snapshot of the selected item; the held state itself is cleared later
            // inside PasteCoreAsync, after hiding.
            var selection = new[] { ClipboardItemSnapshot.Create(selectedItem) };
            var epoch = _epoch;
            // Zeroing the id makes any further event from this gesture fail the id check.
            _winVGestureId = 0;
            // Fire-and-forget; PasteReleasedSelectionAsync reports its exceptions.
            _ = PasteReleasedSelectionAsync(epoch, selection, baseline);
        }
    }

    /// <summary>
    /// Arms the held selection from the visible items; on any failure CancelWinVGesture undoes
    /// whatever was already set before rethrowing.
    /// </summary>
    private bool BeginHeldSelection()
    {
        var candidates = _model.GetActiveItemsSnapshot();
        if (candidates.Count == 0) { CancelWinVGesture(); return false; }
        try
        {
            // Each candidate keeps the item reference for membership checks and a snapshot for
            // SameContent.
            _heldCandidates = candidates.Select(item => new HeldCandidate(item, ClipboardItemSnapshot.Create(item))).ToArray();
            _heldImageReferences = _model.Session.AcquireHeldImageReferences(candidates);
            // CancelWinVGesture later passes null here to undo this.
            _model.SetQuickSelectionItems(candidates);
            _view.SetHoldPasteHint(true);
            return true;
        }
        catch { CancelWinVGesture(); throw; }
    }

    /// <summary>
    /// Always clears the gesture id, but tears down held state only when it is armed. The using
    /// block disposes the image references even if resetting the hint or the selection list throws.
    /// </summary>
    private void CancelWinVGesture()
    {
        _winVGestureId = 0;
        if (_heldCandidates == null) return;
        _heldCandidates = null;
        using (_heldImageReferences)
        {
            _heldImageReferences = null;
            _view.SetHoldPasteHint(false);
            _model.SetQuickSelectionItems(null);
        }
    }

    /// <summary>
    /// Returns whether the frozen candidates still match the model, cancelling the held selection
    /// when they do not.
    /// </summary>
    private bool ValidateHeldSelection()
    {
        if (_heldCandidates == null) return false;
        bool currentMembership;
        // With the overview shown, the candidates must equal the overview items in the same order;
        // otherwise each candidate must still be in the current list or group, compared by
        // reference.
        if (_model.IsCommonOverviewVisible)
            currentMembership = _model.EnumerateOverviewItems().SequenceEqual(_heldCandidates.Select(candidate => candidate.Item));
        else
        {
            var current = (!_model.IsCommonView ? _model.Items : _model.SelectedCommonGroup?.Items) ?? Enumerable.Empty<ClipboardItem>();
            var membership = new HashSet<ClipboardItem>(current, ReferenceEqualityComparer.Instance);
            currentMembership = _heldCandidates.All(candidate => membership.Contains(candidate.Item));
        }
        // Membership alone is not enough: every item must also still match its snapshot's content.
        currentMembership &= _heldCandidates.All(candidate => SameContent(candidate.Item, candidate.Snapshot));
        if (!currentMembership) CancelWinVGesture();
        return currentMembership;
    }
    /// <summary>
    /// HTML text must match ordinally, then per-type fields must match; file and image paths ignore
    /// case, and items of different or unknown types never match.
    /// </summary>
    private static bool SameContent(ClipboardItem item, ClipboardItem snapshot) =>
        string.Equals(item.HtmlText, snapshot.HtmlText, StringComparison.Ordinal) && item switch
        {
            TextClipboardItem text when snapshot is TextClipboardItem right => text.Text == right.Text && text.Title == right.Title,
            FileClipboardItem files when snapshot is FileClipboardItem right => files.FilePaths.AsSpan().SequenceEqual(right.FilePaths.AsSpan(), StringComparer.OrdinalIgnoreCase),
            ImageClipboardItem image when snapshot is ImageClipboardItem right => string.Equals(image.ImagePath, right.ImagePath, StringComparison.OrdinalIgnoreCase) && image.ImageHash == right.ImageHash && image.PixelWidth == right.PixelWidth && image.PixelHeight == right.PixelHeight,
            CustomFormatClipboardItem custom when snapshot is CustomFormatClipboardItem right => custom.DataFormat == right.DataFormat && custom.PayloadJson == right.PayloadJson && custom.Title == right.Title,
            _ => false,
        };

    /// <summary>
    /// Reacts to model changes only while a held selection is armed.
    /// </summary>
    private void ModelPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (_heldCandidates == null || _disposed) return;
        switch (e.PropertyName)
        {
            // Changes that swap the visible list or open the manage panel end the gesture and hide
            // quick mode.
            case nameof(ClipboardWindowViewModel.MainViewMode) or nameof(ClipboardWindowViewModel.SelectedCommonGroup)
               or nameof(ClipboardWindowViewModel.ActiveFilter) or nameof(ClipboardWindowViewModel.SearchText)
               or nameof(ClipboardWindowViewModel.IsCommonOverviewExpanded) or nameof(ClipboardWindowViewModel.IsManagePanelVisible):
                CancelWinVGesture();
                HideQuick();
                return;
        }
        // Any other change queues at most one revalidation per epoch, at DataBind priority. The
        // callback clears the marker so a later change can queue another, and it does nothing if
        // the epoch moved or the gesture already ended.
        var epoch = _epoch;
        if (_heldValidationEpoch == epoch) return;
        _heldValidationEpoch = epoch;
        _view.Dispatcher.BeginInvoke(DispatcherPriority.DataBind, () =>
        {
            if (_heldValidationEpoch == epoch) _heldValidationEpoch = int.MinValue;
            if (!_disposed && _epoch == epoch && _heldCandidates != null && !ValidateHeldSelection()) HideQuick();
        });
    }

    /// <summary>
    /// Enters quick mode; a non-null restore reapplies a saved presentation instead of the startup
    /// view. If the window is already visible, it returns whether it is already quick.
    /// </summary>
    private bool TryShow(ClipboardStartupView startupView, QuickPresentationState? restore)
    {
        _view.Dispatcher.VerifyAccess();
        if (_disposed || _entering || _model.Session.IsClosing || _model.Session.IsClosed) return false;
        if (_view.IsVisible) return IsQuickMode;
        // Target and input activation come first, so if either fails nothing else has changed.
        var target = _getPasteTarget(true);
        if (target == nint.Zero || !_setInputActive(true)) return false;
        // The fresh epoch invalidates older callbacks, and the epoch captured below ties the
        // outside-click dismiss to this presentation.
        AdvancePresentation();
        _quickPasteTarget = target;
        _quickMode = true;
        _entering = true;
        var epoch = _epoch;
        try
        {
            _view.SetQuickStyle(true);
            _view.Expand();
            if (restore == null)
            {
                _model.ApplyStartupView(startupView);
                if (_model.AutoSwitchCommonGroupEnabled)
                    _model.ApplyCommonGroupAutoSwitch(_getTargetProcessPath(target));
                _model.SetQuickSearchText(string.Empty);
            }
            else RestorePresentation(restore);
            _model.IsManagePanelVisible = false;
            _view.PlaceNearMouse();
            // Shown through ChangeVisibility, so OnVisibilityChanged does not advance the epoch
            // just captured.
            ChangeVisibility(_view.Show);
            _view.SetQuickStyle(true);
            // Failure to install outside-click tracking is ignored, and quick mode still opens
            // without it.
            try { _outsideClick = _trackOutsideClick(() => QueueDismiss(epoch)); }
            catch (Exception) { }
            // A fresh show selects the newest item; a restore keeps the selection that
            // RestorePresentation set.
            if (restore == null) _model.SelectNewestQuickItem();
            SynchronizeSelection();
            return true;
        }
        catch
        {
            // On failure the epoch moves, quick state is cleared and the window is hidden before
            // rethrowing; finally always clears _entering.
            AdvancePresentation(); ClearQuickResources();
            if (_view.IsVisible) ChangeVisibility(_view.Hide);
            throw;
        }
        finally { _entering = false; }
    }

    /// <summary>
    /// Leaves quick mode for the normal window: a new epoch, then quick resources are released.
    /// </summary>
    internal void BeginNormalPresentation()
    {
        _view.Dispatcher.VerifyAccess();
        if (_disposed) return;
        AdvancePresentation(); ClearQuickResources();
    }

    internal void OnVisibilityChanged(bool visible)
    {
        _view.Dispatcher.VerifyAccess();
        if (_disposed) return;
        // A show or hide made outside ChangeVisibility starts a new presentation. Every hide
        // releases quick resources, including hides made by the controller.
        if (_controlledVisibilityChanges == 0) AdvancePresentation();
        if (!visible) ClearQuickResources();
    }

    internal void ToggleQuick()
    {
        if (_disposed) return;
        // This hide is not wrapped in ChangeVisibility, so it counts as a new presentation.
        if (_view.IsVisible) _view.Hide();
        else TryShow(CurrentStartupView);
    }

    internal void HideQuick()
    {
        // Does nothing in normal mode, so quick-mode triggers never hide the normal window.
        if (!_disposed && IsQuickMode && _view.IsVisible) _view.Hide();
    }

    internal void PromoteToNormal()
    {
        if (_disposed || !IsQuickMode) return;
        BeginNormalPresentation();
        _view.ActivateAndFocus();
    }

    /// <summary>
    /// Closes or collapses the normal window after it loses activation. The check runs again at
    /// Background priority, so a new epoch, a paste, quick mode or suppress turning true in between
    /// cancels it; fixed windows and an open manage panel are left alone.
    /// </summary>
    internal void OnDeactivated(Func<bool> suppress)
    {
        if (_disposed || IsQuickMode || IsPasting || suppress()) return;
        var epoch = _epoch;
        _view.Dispatcher.BeginInvoke(DispatcherPriority.Background, () =>
        {
            if (_disposed || epoch != _epoch || IsQuickMode || IsPasting || !_view.IsVisible || suppress()
                || _model.IsFixed || _model.IsManagePanelVisible) return;
            if (_model.CollapseOnDeactivate) _view.Collapse(); else _view.Close();
        });
    }

    /// <summary>
    /// Appends typed text to the quick search, capped at 256 UTF-16 chars and cut only at
    /// text-element boundaries. With 254 chars present and input "xyz", remaining is 2 and "xy" is
    /// appended; if the first element is a two-char surrogate pair and remaining is 1, nothing is
    /// appended.
    /// </summary>
    internal void AppendSearchText(string text)
    {
        if (!IsQuickMode || _disposed || string.IsNullOrEmpty(text)) return;
        var remaining = 256 - _model.SearchText.Length;
        if (remaining <= 0) return;
        var length = 0;
        var elements = StringInfo.GetTextElementEnumerator(text);
        while (elements.MoveNext())
        {
            var element = elements.GetTextElement();
            if (length + element.Length > remaining) break;
            length += element.Length;
        }
        if (length == 0) return;
        _model.SetQuickSearchText(_model.SearchText + text[..length]);
        SynchronizeSelection();
    }

    internal void RemoveLastSearchTextElement()
    {
        if (!IsQuickMode || _disposed || _model.SearchText.Length == 0) return;
        var starts = StringInfo.ParseCombiningCharacters(_model.SearchText);
        _model.SetQuickSearchText(_model.SearchText[..starts[^1]]);
        SynchronizeSelection();
    }

    internal void MoveSelection(int offset)
    {
        if (!IsQuickMode || _disposed) return;
        _model.MoveQuickSelection(offset);
        SynchronizeSelection();
    }

    internal void MoveSelectionToBoundary(bool last)
    {
        if (!IsQuickMode || _disposed) return;
        _model.MoveQuickSelectionToBoundary(last);
        SynchronizeSelection();
    }

    private void SynchronizeSelection() => _view.SynchronizeSelection(_model.SelectedItem);

    /// <summary>
    /// May be called off the UI thread. The epoch is read first, so the queued dismiss targets the
    /// presentation current now; a zero root or the captured paste target does not dismiss.
    /// </summary>
    internal void NotifyForegroundChanged(nint normalizedRoot)
    {
        var epoch = Volatile.Read(ref _epoch);
        if (_disposed || !IsQuickMode || normalizedRoot == nint.Zero ||
            normalizedRoot == Volatile.Read(ref _quickPasteTarget)) return;
        QueueDismiss(epoch);
    }

    private void ForegroundWindowChanged(object? sender, ForegroundWindowChangedEventArgs e)
        => NotifyForegroundChanged(_getForegroundRoot());

    /// <summary>
    /// Records the dismissed epoch at once, so an in-flight paste or gesture for that epoch stops
    /// before the queued hide runs at Input priority. The hide re-checks epoch and quick mode, and
    /// an InvalidOperationException from a dispatcher shutting down between the check and the post
    /// is ignored.
    /// </summary>
    private void QueueDismiss(int epoch)
    {
        var dispatcher = _view.Dispatcher;
        if (_disposed || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished) return;
        Volatile.Write(ref _dismissRequestedEpoch, epoch);
        try
        {
            _ = dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (!_disposed && epoch == _epoch && IsQuickMode && _view.IsVisible) _view.Hide();
            });
        }
        catch (InvalidOperationException) { }
    }

    internal Task PasteAsync() => PasteAsync(null);

    /// <summary>
    /// Pastes the item at a visible index in quick mode; refused while a paste runs or a held
    /// selection is armed. The uint cast rejects negatives in the same compare: -1 becomes
    /// 4294967295.
    /// </summary>
    internal Task PasteAtVisibleIndexAsync(int index, ClipboardPasteBaseline? initialClipboardSequence = null)
    {
        _view.Dispatcher.VerifyAccess();
        if (_disposed || !IsQuickMode || !_view.IsVisible || IsPasting || IsReleasePasteArmed) return Task.CompletedTask;
        var baseline = initialClipboardSequence ?? _model.Session.CapturePasteBaseline();
        var visible = _model.GetActiveItemsSnapshot();
        if ((uint)index >= (uint)visible.Count) return Task.CompletedTask;
        var selected = visible[index];
        _model.SelectedItem = selected;
        SynchronizeSelection();
        return PasteAsync(new[] { selected }, baseline);
    }

    /// <summary>
    /// Pastes without HTML by clearing HtmlText on the snapshot from ClipboardItemSnapshot.Create,
    /// not on item.
    /// </summary>
    internal Task PasteAsPlainTextAsync(TextClipboardItem item)
    {
        _view.Dispatcher.VerifyAccess();
        var selection = ClipboardItemSnapshot.Create(item);
        selection.HtmlText = string.Empty;
        return PasteAsync(new ClipboardItem[] { selection });
    }

    /// <summary>
    /// Callable from any thread. The epoch and, in quick mode, the clipboard baseline are captured
    /// at call time. On the UI thread the selection is also resolved, its image references taken
    /// and any held gesture cancelled; otherwise PasteCoreAsync resolves the selection later.
    /// References are disposed when the core finishes or if scheduling throws.
    /// </summary>
    private Task PasteAsync(ClipboardItem[]? selection, ClipboardPasteBaseline? initialClipboardSequence = null)
    {
        if (_disposed || _view.Dispatcher.HasShutdownStarted || _view.Dispatcher.HasShutdownFinished)
            return Task.CompletedTask;
        var epoch = Volatile.Read(ref _epoch);
        if (IsQuickMode && initialClipboardSequence == null)
            initialClipboardSequence = _model.Session.CapturePasteBaseline();
        var references = new List<IDisposable>();
        try
        {
            if (_view.Dispatcher.CheckAccess())
            {
                selection ??= _selectedItems().ToArray();
                foreach (var item in selection)
                    if (_model.AcquireImageReference(item) is { } reference) references.Add(reference);
                CancelWinVGesture();
            }
            var operation = _view.Dispatcher.InvokeAsync(() => PasteCoreAsync(epoch, selection, initialClipboardSequence),
                DispatcherPriority.Input).Task.Unwrap();
            return ReleaseReferencesAfterAsync(operation);
        }
        catch
        {
            foreach (var reference in references) reference.Dispose();
            throw;
        }

        async Task ReleaseReferencesAfterAsync(Task operation)
        {
            try { await operation; }
            finally
            {
                foreach (var reference in references) reference.Dispose();
            }
        }
    }

    /// <summary>
    /// Exceptions other than OutOfMemoryException are reported only if the presentation is still
    /// current.
    /// </summary>
    private async Task PasteReleasedSelectionAsync(int epoch, ClipboardItem[] items, ClipboardPasteBaseline initialClipboardSequence)
    {
        try { await PasteCoreAsync(epoch, items, initialClipboardSequence, releaseCommit: true); }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            if (!_disposed && epoch == _epoch) _reportFailure($"自动粘贴失败：{exception.Message}");
        }
    }

    /// <summary>
    /// Refuses while entering, pasting or closing, or on a stale epoch. Otherwise it hides as
    /// needed, checks target and clipboard, pastes, and then restores the window or reports on
    /// failure.
    /// </summary>
    private async Task PasteCoreAsync(int requestedEpoch, ClipboardItem[]? selection, ClipboardPasteBaseline? initialClipboardSequence, bool releaseCommit = false)
    {
        if (_disposed || requestedEpoch != _epoch || _entering || IsPasting || _model.Session.IsClosing || _model.Session.IsClosed) return;
        var items = selection ?? _selectedItems().ToArray();
        if (items.Length == 0) return;
        // Mode and target are read before hiding, because a hide reported to OnVisibilityChanged
        // clears _quickMode and _quickPasteTarget. Quick mode always hides first; normal mode
        // hides only when the window is neither fixed nor set to collapse on deactivate.
        var quick = IsQuickMode;
        var hideBeforePaste = _view.IsVisible && (quick || (!_model.IsFixed && !_model.CollapseOnDeactivate));
        var target = quick ? _quickPasteTarget : _getPasteTarget(false);
        if (target == nint.Zero) { CancelWinVGesture(); _reportFailure("未找到可用的粘贴目标窗口。"); return; }
        // Saved quick view, used to reopen the same list if the paste fails.
        var presentation = quick
            ? new QuickPresentationState(CurrentStartupView, _model.ActiveFilter, _model.SelectedCommonGroup,
                _model.SearchText, _model.SelectedItem)
            : null;
        var epoch = _epoch;
        // Linked to _lifetime so Dispose cancels it; storing it in _pasteCancellation marks
        // IsPasting and lets AdvancePresentation cancel it.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _pasteCancellation = cancellation;
        var references = new List<IDisposable>();
        try
        {
            foreach (var item in items)
                if (_model.AcquireImageReference(item) is { } reference) references.Add(reference);
            // Ordinary pastes end a held gesture before hiding and the release paste only after.
            // Only ordinary pastes wait 80 ms after hiding, and a cancel during that wait lands in
            // the OperationCanceledException catch.
            if (!releaseCommit) CancelWinVGesture();
            if (hideBeforePaste)
            {
                ChangeVisibility(_view.Hide);
                if (!releaseCommit) await Task.Delay(80, cancellation.Token);
            }
            if (releaseCommit) CancelWinVGesture();
            // If anything went stale while hiding or waiting (new epoch, dismiss, cancel, close),
            // the paste stops quietly.
            if (!IsCurrentPaste(epoch, cancellation)) return;
            // Quick pastes pass CheckBeforePaste against target and baseline first; only normal,
            // non-release pastes ask the paste call to activate the target.
            var result = quick ? _model.Session.CheckBeforePaste(target, initialClipboardSequence.GetValueOrDefault(), _getForegroundRoot) : ClipboardPasteResult.Success;
            if (result == ClipboardPasteResult.Success) result = await (releaseCommit ? _releasePasteItems : _pasteItems)(items, target, !releaseCommit && !quick, initialClipboardSequence, cancellation.Token);
            if (!IsCurrentPaste(epoch, cancellation)) return;
            if (result != ClipboardPasteResult.Success)
            {
                var retryWithClipboard = result is ClipboardPasteResult.ClipboardChanged or ClipboardPasteResult.ClipboardWriteFailed or ClipboardPasteResult.ClipboardVerificationUnavailable or ClipboardPasteResult.ClipboardStateUnavailable;
                // Release pastes, and quick pastes whose clipboard failed or whose foreground is
                // no longer the target, only report the failure without reopening.
                if (releaseCommit || (quick && (retryWithClipboard || _getForegroundRoot() != target)))
                { _reportFailure(GetPasteFailureMessage(result)); return; }
                if (presentation != null)
                {
                    // A target/focus failure is reported only after Quick has been restored with the exact items the user attempted to paste.
                    if (!TryShow(presentation.StartupView, presentation) && !_view.IsVisible)
                    {
                        // If quick mode cannot reopen and nothing is visible, the saved view is
                        // restored into the normal window instead.
                        RestorePresentation(presentation);
                        BeginNormalPresentation();
                        ChangeVisibility(_view.Show);
                        _view.ActivateAndFocus();
                    }
                    _reportFailure(GetPasteFailureMessage(result));
                    return;
                }
                // Normal mode reshows the window it hid before reporting.
                if (hideBeforePaste && !_view.IsVisible)
                {
                    ChangeVisibility(_view.Show);
                    _view.ActivateAndFocus();
                }
                _reportFailure(GetPasteFailureMessage(result));
            }
            else if (!quick && !_model.IsFixed)
            {
                // A successful normal paste collapses or closes the window unless it is fixed.
                if (_model.CollapseOnDeactivate) { if (_view.IsVisible) _view.Collapse(); }
                else _view.Close();
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Clears _pasteCancellation only if no newer paste has replaced it; references are
            // released whether the paste succeeded, failed or was cancelled.
            if (ReferenceEquals(_pasteCancellation, cancellation)) _pasteCancellation = null;
            foreach (var reference in references) reference.Dispose();
        }
    }

    /// <summary>
    /// A paste is current while nothing is disposed or closing, its epoch is unchanged and not
    /// dismissed, and its token is the live one.
    /// </summary>
    private bool IsCurrentPaste(int epoch, CancellationTokenSource cancellation) =>
        !_disposed && !_model.Session.IsClosing && !_model.Session.IsClosed && epoch == _epoch
        && Volatile.Read(ref _dismissRequestedEpoch) != epoch && !cancellation.IsCancellationRequested
        && ReferenceEquals(_pasteCancellation, cancellation);

    /// <summary>
    /// The filter and group are reapplied only if they are still present in the model.
    /// </summary>
    private void RestorePresentation(QuickPresentationState state)
    {
        _model.ApplyStartupView(state.StartupView);
        if (state.Filter != null && _model.Filters.Contains(state.Filter))
            _model.UseFilterCommand.Execute(state.Filter);
        if (state.Group != null && _model.CommonGroups.Contains(state.Group))
            _model.SelectedCommonGroup = state.Group;
        _model.SetQuickSearchText(state.SearchText);
        _model.RestoreQuickSelection(state.SelectedItem);
    }

    /// <summary>
    /// Order matters: the held gesture ends, the epoch moves so callbacks go stale, and then any
    /// running paste is cancelled.
    /// </summary>
    private void AdvancePresentation()
    {
        CancelWinVGesture();
        _epoch++;
        _pasteCancellation?.Cancel();
    }

    private void ChangeVisibility(Action change)
    {
        // The counter is decremented in finally, so a throwing show or hide does not leave later
        // changes marked as controlled.
        _controlledVisibilityChanges++;
        try { change(); }
        finally { _controlledVisibilityChanges--; }
    }

    /// <summary>
    /// Each step swallows its own exception so one failure does not skip the rest; quick styling is
    /// reset only if quick mode was on.
    /// </summary>
    private void ClearQuickResources()
    {
        CancelWinVGesture();
        var wasQuick = _quickMode; _quickMode = false; _quickPasteTarget = nint.Zero;
        var outside = _outsideClick; _outsideClick = null;
        try { outside?.Dispose(); }
        catch (Exception) { }
        try { _setInputActive(false); }
        catch (Exception) { }
        if (wasQuick)
        {
            try { _view.SetQuickStyle(false); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Installs a global mouse hook that calls outsideClick on a button-down outside the owner
    /// window.
    /// </summary>
    private IDisposable TrackOutsideClick(Action outsideClick)
    {
        var owner = _view.Handle;
        var hook = new GlobalMouseHook();
        Action<MouseRawInfo> handler = e =>
        {
            if (e.Message is not (MouseMessage.WM_LBUTTONDOWN or MouseMessage.WM_RBUTTONDOWN
                or MouseMessage.WM_MBUTTONDOWN or MouseMessage.WM_XBUTTONDOWN)) return;
            var hit = NativeMethods.WindowFromPoint(new POINT { X = e.X, Y = e.Y });
            // A click on the window, or on a window whose root owner or root is the window, counts
            // as inside; a point with no window under it counts as outside.
            if (hit == owner) return;
            var root = hit == nint.Zero ? nint.Zero : NativeMethods.GetAncestor(hit, GetAncestorFlags.GetRootOwner);
            if (hit == nint.Zero || (root != owner && WindowHelper.GetRootWindow(hit) != owner)) outsideClick();
        };
        hook.MouseRawEvent += handler;
        // If installation fails, the handler is detached and the hook disposed before rethrowing.
        try { hook.Install(); return new MouseSubscription(hook, handler); }
        catch { hook.MouseRawEvent -= handler; hook.Dispose(); throw; }
    }

    /// <summary>
    /// Interlocked.Exchange makes Dispose act once, even when called repeatedly or concurrently.
    /// </summary>
    private sealed class MouseSubscription(GlobalMouseHook hook, Action<MouseRawInfo> handler) : IDisposable
    {
        private GlobalMouseHook? _hook = hook;

        public void Dispose()
        {
            var owned = Interlocked.Exchange(ref _hook, null);
            if (owned == null) return;
            owned.MouseRawEvent -= handler;
            owned.Dispose();
        }
    }

    /// <summary>
    /// Maps a window to its root for comparison with the paste target; a zero or invalid handle
    /// gives zero, and a window without a root ancestor maps to itself.
    /// </summary>
    private static nint NormalizeRootWindow(nint hwnd)
    {
        if (hwnd == nint.Zero || !NativeMethods.IsWindow(hwnd)) return nint.Zero;
        var root = NativeMethods.GetAncestor(hwnd, GetAncestorFlags.GetRoot);
        return root != nint.Zero ? root : hwnd;
    }

    /// <summary>
    /// Unlisted results get a generic retry message.
    /// </summary>
    private static string GetPasteFailureMessage(ClipboardPasteResult result) => result switch
    {
        ClipboardPasteResult.NoItems => "没有可粘贴的内容。",
        ClipboardPasteResult.TargetUnavailable => "未找到可用的粘贴目标窗口。",
        ClipboardPasteResult.TargetActivationFailed => "无法切换到粘贴目标窗口，请重试。",
        ClipboardPasteResult.ClipboardWriteFailed => "写入剪贴板失败，请重试。",
        ClipboardPasteResult.ClipboardStateUnavailable => "暂时无法确认剪贴板状态，已取消本次粘贴。",
        ClipboardPasteResult.ClipboardVerificationUnavailable => "已写入选中项，但无法确认剪贴板里仍是该项，已取消本次粘贴。",
        ClipboardPasteResult.TargetChanged => "粘贴已取消：目标窗口发生了变化。",
        ClipboardPasteResult.ClipboardChanged => "粘贴已取消：剪贴板内容已被其他程序更改。",
        ClipboardPasteResult.InputFailed => "发送粘贴按键失败。",
        ClipboardPasteResult.ModifierKeysHeld => "用户已开始其他快捷键，自动粘贴已取消。",
        _ => "粘贴失败，请重试。",
    };
    /// <summary>
    /// Setting _disposed first makes queued callbacks and in-flight pastes bail.
    /// AdvancePresentation and _lifetime.Cancel stop a running paste before handlers are removed,
    /// and _lifetime is disposed last.
    /// </summary>
    public void Dispose()
    {
        _view.Dispatcher.VerifyAccess();
        if (_disposed) return;
        _disposed = true; AdvancePresentation(); _lifetime.Cancel();
        AppState.ForegroundWindowChanged -= ForegroundWindowChanged;
        _model.PropertyChanged -= ModelPropertyChanged;
        ClearQuickResources();
        _disposeInput();
        _lifetime.Dispose();
    }
    /// <summary>
    /// Item is the live reference checked for membership, and Snapshot holds the content that
    /// SameContent compares.
    /// </summary>
    private sealed record HeldCandidate(ClipboardItem Item, ClipboardItem Snapshot);
    private sealed record QuickPresentationState(ClipboardStartupView StartupView, ClipboardFilterRule? Filter,
        CommonGroup? Group, string SearchText, ClipboardItem? SelectedItem);
}
