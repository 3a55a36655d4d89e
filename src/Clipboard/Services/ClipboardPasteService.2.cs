/*
 * Sends Ctrl+V to a target window only after confirming it is still the right place to paste.
 * NormalizeTarget reduces a handle to its visible root window, and EnsureForeground tries to bring
 * that window to the front. After a delay, SendAsync checks that the foreground window still
 * equals the target and that the clipboard sequence number still equals the expected one.
 * WaitAndSendAsync takes each check and the send step as delegates.
 */
using ValroTra.Utilities.Input;
using ValroTra.Utilities.Win32;
using ValroTra.Utilities;

namespace ValroTra.Clipboard.Services;

/// <summary>
/// クリップボードアイテム貼り付け処理サービス
/// </summary>
internal static class ClipboardPasteService
{
    public static IntPtr NormalizeTarget(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero || !NativeMethods.IsWindow(hwnd))
            return IntPtr.Zero;

        // The root ancestor receives the paste, but the original handle is used when no valid root
        // is found.
        IntPtr rootWindow = NativeMethods.GetAncestor(hwnd, GetAncestorFlags.GetRoot);
        IntPtr inputWindow = rootWindow != IntPtr.Zero && NativeMethods.IsWindow(rootWindow)
            ? rootWindow
            : hwnd;
        return NativeMethods.IsWindowVisible(inputWindow) ? inputWindow : IntPtr.Zero;
    }

    public static bool EnsureForeground(IntPtr targetHwnd)
    {
        IntPtr foreground = NormalizeTarget(NativeMethods.GetForegroundWindow());
        // Even when restoring reports failure, the foreground window is read again, since it may
        // have switched to the target anyway.
        if (foreground == targetHwnd || WindowHelper.RestoreAndSetForeground(targetHwnd))
            return true;

        return NormalizeTarget(NativeMethods.GetForegroundWindow()) == targetHwnd;
    }

    /// <summary>
    /// クリップボード変換が安定してから、対象ウィンドウが維持されていることを再確認して Ctrl+V を送る。
    /// </summary>
    public static Task<ClipboardPasteResult> SendAsync(
        int delayMilliseconds,
        IntPtr targetHwnd,
        uint expectedClipboardSequence,
        CancellationToken cancellationToken)
    {
        return WaitAndSendAsync(
            delayMilliseconds,
            targetHwnd,
            expectedClipboardSequence,
            () => NormalizeTarget(NativeMethods.GetForegroundWindow()),
            ClipboardHelper.GetSequenceNumber,
            () => InputHelper.Paste(false),
            cancellationToken);
    }

    internal static async Task<ClipboardPasteResult> WaitAndSendAsync(
        int delayMilliseconds,
        IntPtr targetHwnd,
        uint expectedClipboardSequence,
        Func<IntPtr> getForegroundHwnd,
        Func<uint> getClipboardSequence,
        Func<bool> sendPaste,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (targetHwnd == IntPtr.Zero) return ClipboardPasteResult.TargetUnavailable;
        // A sequence number of 0 means the clipboard cannot be checked, so no paste is attempted.
        if (expectedClipboardSequence == 0) return ClipboardPasteResult.ClipboardVerificationUnavailable;

        // A negative delay is treated as 0. Cancelling during the wait throws instead of returning
        // a result.
        await Task.Delay(Math.Max(0, delayMilliseconds), cancellationToken).ConfigureAwait(true);
        cancellationToken.ThrowIfCancellationRequested();

        IntPtr foregroundHwnd = getForegroundHwnd();
        if (foregroundHwnd == IntPtr.Zero || foregroundHwnd != targetHwnd)
            return ClipboardPasteResult.TargetChanged;

        uint clipboardSequence = getClipboardSequence();
        if (clipboardSequence == 0) return ClipboardPasteResult.ClipboardVerificationUnavailable;
        // A different sequence number means the clipboard was written again after the expected
        // content, so pasting now would insert something else.
        if (clipboardSequence != expectedClipboardSequence) return ClipboardPasteResult.ClipboardChanged;

        return sendPaste() ? ClipboardPasteResult.Success : ClipboardPasteResult.InputFailed;
    }
}
