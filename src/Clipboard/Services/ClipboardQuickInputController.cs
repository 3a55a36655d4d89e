/*
 * Reads the keyboard through one low-level hook for two jobs. While the quick popup is active it
 * has no focus, so its keys are taken globally: Esc hides, Up/Down and Home/End move the selection,
 * Enter pastes, 1-9 paste the visible item of that number, Backspace and letters edit the search.
 * With the Win+V takeover, V pressed while Win is held is kept from the system: the first press of
 * a hold is a gesture's Down, each further press an Advance, releasing Win its Released and Esc its
 * Canceled; without a gesture callback Win+V simply toggles. The hook runs on the dispatcher's
 * thread; each action is queued there at Input priority with the presentation epoch and clipboard
 * baseline of the key press, and is dropped when the epoch has moved on meanwhile.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using ValroTra.Utilities.Hooks;
using ValroTra.Utilities.Input;

namespace ValroTra.Clipboard.Services;

internal sealed class ClipboardQuickInputController : IDisposable
{
    private const uint VkBack = 0x08, VkReturn = 0x0D, VkEscape = 0x1B, VkSpace = 0x20;
    private const uint VkEnd = 0x23, VkHome = 0x24, VkUp = 0x26, VkDown = 0x28;
    private const uint VkLWin = 0x5B, VkRWin = 0x5C, VkV = 0x56;
    /// <summary>
    /// An unassigned key code, tapped once per gesture so that releasing Win does not open Start.
    /// </summary>
    private const byte VkUnassigned = 0xE8;
    private const uint KeyEventKeyUp = 0x0002;

    private readonly Dispatcher _dispatcher;
    private readonly Action _toggle;
    private readonly Action _hide;
    private readonly Action<string> _appendText;
    private readonly Action _removeTextElement;
    private readonly Action<int> _moveSelection;
    private readonly Action<bool> _moveSelectionToBoundary;
    private readonly Func<ClipboardPasteBaseline?, Task> _pasteAsync;
    private readonly Func<int> _captureEpoch;
    private readonly Func<int, ClipboardPasteBaseline?, Task>? _pasteAtVisibleIndexAsync;
    private readonly Func<ClipboardPasteBaseline>? _captureClipboardSequence;
    private readonly Action<ClipboardWinVGesture>? _winVGesture;
    private GlobalKeyboardHook? _hook;
    private bool _quickModeActive;
    private bool _takeOverWinV;
    private bool _winDown;
    private bool _disposed;
    /// <summary>
    /// Id of the gesture of the current Win hold, 0 when V has not been pressed in it.
    /// </summary>
    private long _gestureId;
    private long _lastGestureId;

    internal ClipboardQuickInputController(
        Dispatcher dispatcher,
        Action toggle,
        Action hide,
        Action<string> appendText,
        Action removeTextElement,
        Action<int> moveSelection,
        Action<bool> moveSelectionToBoundary,
        Func<ClipboardPasteBaseline?, Task> pasteAsync,
        Func<int>? captureEpoch = null,
        Func<int, ClipboardPasteBaseline?, Task>? pasteAtVisibleIndexAsync = null,
        Func<ClipboardPasteBaseline>? captureClipboardSequence = null,
        Action<ClipboardWinVGesture>? winVGesture = null)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _toggle = toggle;
        _hide = hide;
        _appendText = appendText;
        _removeTextElement = removeTextElement;
        _moveSelection = moveSelection;
        _moveSelectionToBoundary = moveSelectionToBoundary;
        _pasteAsync = pasteAsync;
        _captureEpoch = captureEpoch ?? (static () => 0);
        _pasteAtVisibleIndexAsync = pasteAtVisibleIndexAsync;
        _captureClipboardSequence = captureClipboardSequence;
        _winVGesture = winVGesture;
    }

    /// <summary>
    /// True while the Win+V takeover holds the hook.
    /// </summary>
    internal bool OwnsWinVKey => _takeOverWinV && _hook is not null;

    internal bool TrySetQuickModeActive(bool active, out string? detail)
    {
        _dispatcher.VerifyAccess();
        _quickModeActive = active;
        if (UpdateHook(out detail)) return true;
        _quickModeActive = false;
        return false;
    }

    internal bool TrySetTakeOverWinV(bool takeOver, out string? detail)
    {
        _dispatcher.VerifyAccess();
        _takeOverWinV = takeOver;
        if (UpdateHook(out detail)) return true;
        _takeOverWinV = false;
        return false;
    }

    /// <summary>
    /// Reports a V press or release that another component consumed while Win was held, so the
    /// gesture goes on as if the hook had seen it.
    /// </summary>
    internal void ObserveConsumedVKey(bool isDown)
    {
        if (isDown && _takeOverWinV && !_disposed) OnWinV();
    }

    /// <summary>
    /// Installs the hook when either job needs it and removes it when none does.
    /// </summary>
    private bool UpdateHook(out string? detail)
    {
        detail = null;
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_quickModeActive && !_takeOverWinV)
        {
            RemoveHook();
            return true;
        }
        if (_hook is not null) return true;
        var hook = new GlobalKeyboardHook();
        hook.KeyboardEvent += OnKeyboardEvent;
        try
        {
            hook.Install();
            _hook = hook;
            return true;
        }
        catch (Exception exception) when (exception is Win32Exception or InvalidOperationException)
        {
            hook.KeyboardEvent -= OnKeyboardEvent;
            hook.Dispose();
            detail = exception.Message;
            return false;
        }
    }

    private void RemoveHook()
    {
        var hook = _hook;
        _hook = null;
        _winDown = false;
        _gestureId = 0;
        if (hook is null) return;
        hook.KeyboardEvent -= OnKeyboardEvent;
        hook.Dispose();
    }

    private void OnKeyboardEvent(object? sender, KeyboardHookEventArgs e)
    {
        if (_disposed) return;
        var isDown = e.Message is KeyboardMessage.KeyDown or KeyboardMessage.SystemKeyDown;
        var key = e.VirtualKeyCode;
        if (key is VkLWin or VkRWin)
        {
            _winDown = isDown;
            if (!isDown && _gestureId != 0)
            {
                Raise(ClipboardWinVGestureKind.Released);
                _gestureId = 0;
            }
            return;
        }
        if (_takeOverWinV && _winDown && key == VkV)
        {
            e.Handled = true;
            if (isDown) OnWinV();
            return;
        }
        if (_takeOverWinV && _gestureId != 0 && key == VkEscape)
        {
            e.Handled = true;
            if (isDown)
            {
                Raise(ClipboardWinVGestureKind.Canceled);
                _gestureId = 0;
            }
            return;
        }
        if (_quickModeActive && !_winDown && TryGetQuickAction(key, out var action))
        {
            e.Handled = true;
            if (!isDown) return;
            var epoch = _captureEpoch();
            var baseline = _captureClipboardSequence?.Invoke();
            _dispatcher.BeginInvoke(DispatcherPriority.Input, () =>
            {
                if (!_disposed && _quickModeActive && _captureEpoch() == epoch) action(baseline);
            });
        }
    }

    private void OnWinV()
    {
        if (_winVGesture is null)
        {
            _dispatcher.BeginInvoke(DispatcherPriority.Input, _toggle);
            return;
        }
        if (_gestureId != 0)
        {
            Raise(ClipboardWinVGestureKind.Advance);
            return;
        }
        _gestureId = ++_lastGestureId;
        keybd_event(VkUnassigned, 0, 0, 0);
        keybd_event(VkUnassigned, 0, KeyEventKeyUp, 0);
        Raise(ClipboardWinVGestureKind.Down);
    }

    private void Raise(ClipboardWinVGestureKind kind)
    {
        if (_winVGesture is not { } callback) return;
        var gesture = new ClipboardWinVGesture(kind, _gestureId);
        _dispatcher.BeginInvoke(DispatcherPriority.Input, () => { if (!_disposed) callback(gesture); });
    }

    /// <summary>
    /// Keys held with Ctrl or Alt are left to the foreground program.
    /// </summary>
    private bool TryGetQuickAction(uint key, out Action<ClipboardPasteBaseline?> action)
    {
        action = _ => { };
        if (InputHelper.IsCtrlDown() || InputHelper.IsAltDown()) return false;
        switch (key)
        {
            case VkEscape: action = _ => _hide(); return true;
            case VkUp: action = _ => _moveSelection(-1); return true;
            case VkDown: action = _ => _moveSelection(1); return true;
            case VkHome: action = _ => _moveSelectionToBoundary(false); return true;
            case VkEnd: action = _ => _moveSelectionToBoundary(true); return true;
            case VkReturn: action = baseline => _ = _pasteAsync(baseline); return true;
            case VkBack: action = _ => _removeTextElement(); return true;
            case VkSpace: action = _ => _appendText(" "); return true;
            case >= 0x31 and <= 0x39 when _pasteAtVisibleIndexAsync is { } pasteAt:
                var index = (int)key - 0x31;
                action = baseline => _ = pasteAt(index, baseline);
                return true;
            case >= 0x41 and <= 0x5A:
                var letter = ((char)key).ToString();
                var text = InputHelper.IsShiftDown() ? letter : letter.ToLowerInvariant();
                action = _ => _appendText(text);
                return true;
            default:
                return false;
        }
    }

    [DllImport("user32.dll")]
    private static extern void keybd_event(byte virtualKey, byte scanCode, uint flags, nuint extraInfo);

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _quickModeActive = false;
        _takeOverWinV = false;
        RemoveHook();
    }
}
