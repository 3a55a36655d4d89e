/*
 * String constants naming clipboard item kinds, plus an All value alongside the specific kinds.
 */
namespace ValroTra.Clipboard;

internal static class ClipboardItemTypes
{
  public const string All = "All";
  public const string Text = "Text";
  public const string Image = "Image";
  public const string File = "File";
  public const string CustomFormat = "CustomFormat";
}
