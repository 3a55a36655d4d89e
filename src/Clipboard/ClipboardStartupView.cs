/*
 * The view the clipboard window opens on: Clipboard or Common.
 */
namespace ValroTra.Clipboard;

public enum ClipboardStartupView
{
    Clipboard,
    Common
}
