/*
 * One event of a held Win+V gesture. Every gesture gets a new, growing Id at its Down, and its
 * Advance, Released and Canceled events carry the same Id.
 */
namespace ValroTra.Clipboard.Services;

internal sealed record ClipboardWinVGesture(ClipboardWinVGestureKind Kind, long Id);
