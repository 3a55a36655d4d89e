/*
 * Fixed string names for clipboard item types, with an All entry alongside the concrete kinds.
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
