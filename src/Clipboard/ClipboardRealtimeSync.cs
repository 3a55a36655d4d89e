/*
 * Defines the data shapes for real-time clipboard text sync and the window-hotkey registration.
 * ClipboardSyncText checks incoming text and sender fields against length, character and strict
 * UTF-8 byte limits. ClipboardRealtimeSyncOptions holds device preferences and send callbacks, and
 * can be copied into a snapshot. ClipboardWakeHotkeys runs on one dispatcher thread. Its Apply
 * reads session settings, tries the Win+V takeover and the toggle-window hotkey, and writes back
 * the previous values when either step fails.
 */
using System.Collections.Generic;
using System.Text;
using ValroTra.Clipboard.Services;
using ValroTra.Utilities;

namespace ValroTra.Clipboard;

/// <summary>
/// A bag of optional init-only hooks; any member left unset stays null.
/// </summary>
internal sealed class ClipboardSessionOptions
{
    public Action<ClipboardItem, IReadOnlyList<ClipboardItem>>? CaptureNotificationAction { get; init; }
    public Func<ClipboardCaptureContext, CustomFormatClipboardItem>? TryCaptureCustomFormat { get; init; }
    public Func<IDisposable>? AcquireForegroundMonitoring { get; init; }
    public Func<IDisposable>? AcquireClipboardMonitoring { get; init; }
    public Func<uint>? ClipboardSequenceReader { get; init; }
    public Func<bool>? IsEmptyWithZeroSequence { get; init; }
    public Func<string, bool>? ApplyRealtimeText { get; init; }
    public Func<uint, string, DateTime, CancellationToken, Task<ClipboardItem>>? CaptureCurrentAsync { get; init; }
    public Func<int, nint, uint, CancellationToken, Task<ClipboardPasteResult>>? SendPasteAsync { get; init; }
}

public sealed record ClipboardSyncText(
    string EventId,
    string SourceDevice,
    string Text,
    DateTimeOffset CapturedAtUtc,
    string? SourceProcessName = null)
{
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, the upper bound for the UTF-8 encoded Text.
    /// </summary>
    internal const int MaxTextBytes = 1024 * 1024;

    /// <summary>
    /// With throwOnInvalidBytes set, encoding a string with an unpaired surrogate throws
    /// EncoderFallbackException instead of substituting a replacement character, which Validate
    /// turns into an ArgumentException.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    public bool ExcludeFromHistory { get; init; }

    /// <summary>
    /// Prints only EventId; Text, SourceDevice, CapturedAtUtc and SourceProcessName are left out of
    /// the output.
    /// </summary>
    public override string ToString()
        => $"{nameof(ClipboardSyncText)} {{ {nameof(EventId)} = {EventId}, Text = [已隐藏] }}";

    /// <summary>
    /// Throws ArgumentException on the first broken rule and returns nothing on success.
    /// </summary>
    internal void Validate()
    {
        // EventId must be 1 to 64 ASCII letters, digits, '-' or '_'. SourceDevice must be
        // non-blank, at most 160 chars and free of control chars. A null SourceProcessName passes
        // because the lifted comparisons yield false. Text may be empty but not null.
        if (string.IsNullOrEmpty(EventId)
            || EventId.Length > 64
            || EventId.Any(character => !char.IsAsciiLetterOrDigit(character)
                && character is not '-' and not '_')
            || string.IsNullOrWhiteSpace(SourceDevice)
            || SourceDevice.Length > 160
            || SourceDevice.Any(char.IsControl)
            || Text is null
            || Text.Length > MaxTextBytes
            || SourceProcessName?.Length > 128
            || SourceProcessName?.IndexOfAny(['/', '\\', '\0']) >= 0
            || SourceProcessName?.Any(char.IsControl) == true)
            throw new ArgumentException("收到的剪贴同步文本或来源信息无效。");
        try
        {
            // The result is discarded; the call runs only so that invalid surrogates in
            // SourceDevice throw.
            StrictUtf8.GetByteCount(SourceDevice);
            if (SourceProcessName is not null) StrictUtf8.GetByteCount(SourceProcessName);
            // Example: 600,000 CJK chars pass the char check but take 3 bytes each, 1,800,000
            // bytes, and are rejected here.
            if (StrictUtf8.GetByteCount(Text) > MaxTextBytes)
                throw new ArgumentException("收到的剪贴同步文本超过 1 MiB 大小限制。");
        }
        catch (EncoderFallbackException)
        {
            throw new ArgumentException("收到的剪贴同步文本包含无效字符。");
        }
    }
}

/// <summary>
/// 剪贴板实时同步的设备级偏好。
/// 默认关闭。
/// </summary>
public sealed class ClipboardRealtimeSyncOptions
{
    /// <summary>是否开启设备间实时文本同步（默认关闭）。</summary>
    public bool Enabled { get; set; }

    /// <summary>本机设备显示名。</summary>
    public string SourceDevice { get; set; } = Environment.MachineName;

    /// <summary>接收到文本时是否写回本机系统剪贴板。默认开启。</summary>
    public bool UpdateSystemClipboard { get; set; } = true;

    /// <summary>发送一条文本同步的异步回调。</summary>
    public Func<ClipboardSyncText, CancellationToken, Task<ClipboardSyncSendResult>>? SendTextAsync { get; set; }

    /// <summary>读取当前可用的目标设备。</summary>
    public Func<CancellationToken, Task<IReadOnlyList<string>>>? GetSyncDevicesAsync { get; set; }

    /// <summary>只发送到指定设备的异步回调。</summary>
    public Func<string, string, CancellationToken, Task<ClipboardSyncSendResult>>? SendTextToDeviceAsync { get; set; }

    /// <summary>打开实时同步设置。</summary>
    public Action? OpenSettings { get; set; }

    /// <summary>发送一次测试文本。</summary>
    public Action? TestConnection { get; set; }

    /// <summary>开启状态或接收剪贴板设置变化时回调当前值。</summary>
    public Action<bool, bool>? PreferencesChanged { get; set; }

    /// <summary>
    /// Shallow copy: delegates are shared by reference, but later property changes on the source
    /// object don't reach the snapshot.
    /// </summary>
    internal ClipboardRealtimeSyncOptions CreateSnapshot()
        => new()
        {
            SourceDevice = SourceDevice,
            Enabled = Enabled,
            UpdateSystemClipboard = UpdateSystemClipboard,
            SendTextAsync = SendTextAsync,
            GetSyncDevicesAsync = GetSyncDevicesAsync,
            SendTextToDeviceAsync = SendTextToDeviceAsync,
            OpenSettings = OpenSettings,
            TestConnection = TestConnection,
            PreferencesChanged = PreferencesChanged,
        };
}

/// <summary>
/// ConfirmedSaved is separate from Success and stays false unless set explicitly.
/// </summary>
public sealed record ClipboardSyncSendResult(
    bool Success,
    int DeliveredDevices,
    string Message)
{
    /// <summary>接收端是否回复保存成功。</summary>
    public bool ConfirmedSaved { get; init; }
}

internal sealed class ClipboardWakeHotkeys : IDisposable
{
    private const uint ModNoRepeat = 0x4000;
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// -3 is HWND_MESSAGE, so the HwndSource below is a message-only window that just receives
    /// WM_HOTKEY.
    /// </summary>
    private static readonly nint HwndMessage = new(-3);

    private readonly System.Windows.Threading.Dispatcher _dispatcher;
    private readonly Action _toggleWindow;
    private readonly ValroTra.Clipboard.Services.ClipboardQuickInputController _winV;
    private System.Windows.Interop.HwndSource? _messageSource;
    private int _registrationId;
    private bool _disposed;

    internal bool OwnsWinVKey => _winV.OwnsWinVKey;
    internal void ObserveConsumedVKey(bool isDown) => _winV.ObserveConsumedVKey(isDown);

    private ValroTra.UI.Hotkeys.Hotkey _registered = ValroTra.UI.Hotkeys.Hotkey.None;

    internal ClipboardWakeHotkeys(
        System.Windows.Threading.Dispatcher dispatcher,
        Action toggleWindow,
        Action<ClipboardWinVGesture> winVGesture)
    {
        _dispatcher = dispatcher;
        _toggleWindow = toggleWindow;
        // Only the Win+V takeover and gesture callback are used; every other callback is a no-op.
        _winV = new ClipboardQuickInputController(
            dispatcher,
            static () => { },
            static () => { },
            static _ => { },
            static () => { },
            static _ => { },
            static _ => { },
            static _ => Task.CompletedTask,
            winVGesture: winVGesture);
    }

    /// <summary>
    /// Must run on the dispatcher thread and before Dispose.
    /// </summary>
    internal void Apply(ClipboardSession session)
    {
        _dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        var settings = session.Settings;
        var failed = false;
        if (!_winV.TrySetTakeOverWinV(settings.TakeOverWinV, out var winVDetail))
        {
            // Writes the failed choice back into settings so they match the real state.
            settings.TakeOverWinV = false;
            failed = true;
            ValroTra.Utilities.AppHelper.ShowWarning(
                "接管 Win+V 失败，已保留系统快捷键。" + winVDetail);
        }

        var requested = ValroTra.UI.Hotkeys.Hotkey
            .ParseConfigStringOrNone(settings.ToggleWindowHotkey);
        // An unchanged hotkey, including None to None, skips all registration work.
        if (requested != _registered)
        {
            if (requested.IsEmpty)
            {
                Unregister();
                // With no hotkey left, the message window is destroyed; TryRegister recreates it
                // when needed.
                _messageSource?.Dispose();
                _messageSource = null;
            }
            else if (!requested.CanRegisterGlobalHotkey(hasExtraModifiers: false)
                     || !TryRegister(requested))
            {
                // Restores the string of whatever is still registered, or None's string if nothing
                // is.
                settings.ToggleWindowHotkey = _registered.ToConfigString();
                failed = true;
                ValroTra.Utilities.AppHelper.ShowWarning(
                    $"唤出快捷键注册失败，已保留原快捷键。{requested.DisplayText}");
            }
        }
        // Flags the config only when a setting was reverted.
        if (failed) session.MarkConfigDirty();
    }

    private bool TryRegister(ValroTra.UI.Hotkeys.Hotkey requested)
    {
        _messageSource ??= new System.Windows.Interop.HwndSource(new System.Windows.Interop.HwndSourceParameters(
            "EvvovelClipboardWake")
        {
            ParentWindow = HwndMessage,
            WindowStyle = 0,
            Width = 0,
            Height = 0,
        });
        // Remove then add keeps exactly one hook attached however many times registration runs.
        _messageSource.RemoveHook(WindowProc);
        _messageSource.AddHook(WindowProc);
        // IDs alternate between 1 and 2 so the new key is registered before the old one is
        // released. Example: with ID 1 active, 2 is tried; if it fails, 1 stays registered and
        // unchanged. The first call, with ID 0, uses 1.
        var candidateId = _registrationId == 1 ? 2 : 1;
        if (!ValroTra.Utilities.Win32.NativeMethods.RegisterHotKey(
                _messageSource.Handle,
                candidateId,
                (uint)requested.Modifiers | ModNoRepeat,
                requested.VirtualKey))
            return false;
        // Must run before _registrationId changes, because Unregister releases the ID stored
        // there, which is still the old one.
        Unregister();
        _registrationId = candidateId;
        _registered = requested;
        return true;
    }

    private nint WindowProc(nint hwnd, int message, nint wParam, nint lParam, ref bool handled)
    {
        // A WM_HOTKEY carrying a stale ID is ignored.
        if (!_disposed
            && message == WmHotkey
            && wParam.ToInt32() == _registrationId)
        {
            handled = true;
            // Queued at Input priority rather than called inside the hook.
            _dispatcher.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Input,
                _toggleWindow);
        }
        return nint.Zero;
    }

    private void Unregister()
    {
        if (_messageSource is not null && !_registered.IsEmpty)
            ValroTra.Utilities.Win32.NativeMethods.UnregisterHotKey(_messageSource.Handle, _registrationId);
        // Always clears _registered but keeps _registrationId, so the next TryRegister still picks
        // the other ID.
        _registered = ValroTra.UI.Hotkeys.Hotkey.None;
    }

    public void Dispose()
    {
        _dispatcher.VerifyAccess();
        // A second Dispose returns at once.
        if (_disposed) return;
        _disposed = true;
        _winV.Dispose();
        Unregister();
        _messageSource?.RemoveHook(WindowProc);
        _messageSource?.Dispose();
        _messageSource = null;
    }
}
