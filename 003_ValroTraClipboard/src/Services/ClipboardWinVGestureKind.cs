/*
 * Phases of a WinV gesture: it starts, advances, is released or is canceled.
 */
namespace ValroTra.Clipboard.Services;

internal enum ClipboardWinVGestureKind
{
    Started,
    Advance,
    Released,
    Canceled
}
