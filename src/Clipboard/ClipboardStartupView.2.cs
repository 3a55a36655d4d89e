/*
 * Names the view a clipboard window opens with; the pet's menu opens the Clipboard view.
 */
namespace ValroTra.Clipboard;

public enum ClipboardStartupView
{
  Clipboard,
  Common,
}
