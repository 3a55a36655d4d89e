/*
 * A clipboard item that holds a copied set of file paths and reports "File" as its kind.
 */
namespace ValroTra.Clipboard;

public class FileClipboardItem : ClipboardItem
{
    public string[] FilePaths { get; set; } = Array.Empty<string>();
    public override string ItemType => "File";
}
