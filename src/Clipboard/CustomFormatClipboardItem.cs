/*
 * A clipboard item for a custom format, of the kind produced by a custom-format capture callback.
 * It holds a format name, a title, JSON payload text and preview rows, each with icon, title,
 * description and action strings.
 */
namespace ValroTra.Clipboard;

public class CustomFormatClipboardItem : ClipboardItem
{
    public string DataFormat { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string PayloadJson { get; set; } = string.Empty;
    public List<CustomFormatPreviewItem> PreviewItems { get; set; } = new();
    public override string ItemType => "CustomFormat";

    public void EnsurePreviewItems()
    {
        // Restores an empty list if PreviewItems was set to null. ClipboardItemSnapshot.Create
        // enumerates this list.
        PreviewItems ??= new List<CustomFormatPreviewItem>();
    }
}

public class CustomFormatPreviewItem
{
    public string Icon { get; set; } = string.Empty;
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
}
