/*
 * Phases of a WinV gesture: the key goes down, advances, is released or is canceled.
 */
namespace ValroTra.Clipboard.Services;

internal enum ClipboardWinVGestureKind
{
    Down,
    Advance,
    Released,
    Canceled
}
