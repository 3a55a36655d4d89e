/*
 * Capture stores a clipboard sequence, and CheckBeforeWrite later confirms that the target is
 * still foreground and the sequence is unchanged. A null Sequence, which is also the default
 * value, means the capture was not trusted. Any check that passes the target tests then returns
 * ClipboardStateUnavailable.
 */
namespace ValroTra.Clipboard.Services;

/// <summary>
/// A single baseline observation between an explicit user action and a scheduled
/// paste send attempt. The baseline consumes only its captured operating-system
/// clipboard sequence. A zero sequence is accepted only when the caller also
/// verified that the clipboard is truly empty.
/// </summary>
internal readonly record struct ClipboardPasteBaseline(uint? Sequence) {
    internal static ClipboardPasteBaseline Capture(
        Func<uint> readSequence,
        Func<bool> isEmptyWithZeroSequence) {
        uint sequence = readSequence();
        if (sequence == 0 && !isEmptyWithZeroSequence()) {
            // default leaves Sequence null.
            return default;
        }
        return new ClipboardPasteBaseline(sequence);
    }

    internal ClipboardPasteResult CheckBeforeWrite(
        IntPtr target,
        Func<IntPtr> getForeground,
        Func<uint> readSequence,
        Func<bool> isEmptyWithZeroSequence) {
        if (target == IntPtr.Zero) {
            return ClipboardPasteResult.TargetUnavailable;
        }

        // The foreground reading is compared unchanged, so getForeground must return handles in
        // the same form as target.
        if (getForeground() != target) {
            return ClipboardPasteResult.TargetChanged;
        }

        if (Sequence is not uint expectedSequence) {
            return ClipboardPasteResult.ClipboardStateUnavailable;
        }

        uint sequenceNow = readSequence();
        // Zero counts as a real reading only when the clipboard is confirmed empty. Example:
        // baseline 0 with an empty clipboard still reading 0 gives Success.
        if (sequenceNow == 0 && !isEmptyWithZeroSequence()) {
            return ClipboardPasteResult.ClipboardStateUnavailable;
        }
        return sequenceNow == expectedSequence
            ? ClipboardPasteResult.Success
            : ClipboardPasteResult.ClipboardChanged;
    }
}
