/*
 * A clipboard item that points to an image stored at a path, with its hash and pixel size, and
 * reports "Image" as its kind.
 */
namespace ValroTra.Clipboard;

public class ImageClipboardItem : ClipboardItem
{
    public string ImagePath { get; set; } = string.Empty;
    public string ImageHash { get; set; } = string.Empty;
    public int PixelWidth { get; set; }
    public int PixelHeight { get; set; }
    public override string ItemType => "Image";
}
