/*
 * Outcomes of a paste attempt: success, or one of several reasons it did not complete.
 */
namespace ValroTra.Clipboard.Services;

internal enum ClipboardPasteResult
{
  Success,
  NoItems,
  TargetUnavailable,
  TargetActivationFailed,
  ClipboardWriteFailed,
  ClipboardVerificationUnavailable,
  TargetChanged,
  ClipboardChanged,
  InputFailed,
}
