/*
 * Builds the clipboard and drag payload for clipboard items. One item is written in its own
 * formats: text with its HTML, an image as a bitmap, files as a file drop, a custom format under
 * its format name with its title as text. Several items are combined: their texts joined line by
 * line as text, and their file and image paths as one file drop. Any item excluded from the cloud
 * clipboard marks the whole payload as excluded.
 */
using System.Collections.Specialized;
using System.IO;
using System.Windows;
using ValroTra.Utilities.Imaging;

namespace ValroTra.Clipboard.UI;

internal static class ClipboardTransferDataBuilder
{
    /// <summary>
    /// Clipboard format that keeps the content out of the cloud clipboard when it holds a zero
    /// DWORD.
    /// </summary>
    internal const string CanUploadToCloudClipboardFormat = "CanUploadToCloudClipboard";

    internal static bool TryCreate(IReadOnlyList<ClipboardItem> items, out DataObject data)
    {
        ArgumentNullException.ThrowIfNull(items);
        data = new DataObject();
        if (items.Count == 0) return false;
        if (items.Count == 1 && !TryFill(data, items[0])) return false;
        if (items.Count > 1)
        {
            var paths = GetPaths(items).ToArray();
            var hasText = TryCreateText(items, out var text);
            if (!hasText && paths.Length == 0) return false;
            if (hasText) data.SetText(text, TextDataFormat.UnicodeText);
            if (paths.Length > 0) SetFileDrop(data, paths);
        }
        SetCloudExclusion(data, items.Any(item => item.ExcludeFromCloudClipboard));
        return true;
    }

    /// <summary>
    /// Joins the text of the text items, one per line; false when none has text.
    /// </summary>
    internal static bool TryCreateText(IReadOnlyList<ClipboardItem> items, out string text)
    {
        text = string.Join(Environment.NewLine, items.OfType<TextClipboardItem>()
            .Select(item => item.Text)
            .Where(value => !string.IsNullOrEmpty(value)));
        return text.Length > 0;
    }

    /// <summary>
    /// Joins the file and image paths, one per line; false when there is none.
    /// </summary>
    internal static bool TryCreatePathText(IReadOnlyList<ClipboardItem> items, out string text)
    {
        text = string.Join(Environment.NewLine, GetPaths(items));
        return text.Length > 0;
    }

    internal static string? GetFirstExistingPath(IEnumerable<ClipboardItem> items) =>
        GetPaths(items).FirstOrDefault(path => File.Exists(path) || Directory.Exists(path));

    internal static void SetCloudExclusion(DataObject data, bool exclude)
    {
        if (exclude) data.SetData(CanUploadToCloudClipboardFormat, new MemoryStream(new byte[4]), false);
    }

    private static bool TryFill(DataObject data, ClipboardItem item)
    {
        switch (item)
        {
            case TextClipboardItem text:
                data.SetText(text.Text ?? string.Empty, TextDataFormat.UnicodeText);
                if (!string.IsNullOrWhiteSpace(text.HtmlText)) data.SetText(text.HtmlText, TextDataFormat.Html);
                return true;
            case ImageClipboardItem image when File.Exists(image.ImagePath):
                data.SetImage(ImageHelper.LoadBitmapSource(image.ImagePath));
                return true;
            case FileClipboardItem files when files.FilePaths.Length > 0:
                SetFileDrop(data, files.FilePaths);
                return true;
            case CustomFormatClipboardItem custom when !string.IsNullOrWhiteSpace(custom.DataFormat):
                data.SetData(custom.DataFormat, custom.PayloadJson ?? string.Empty, false);
                if (!string.IsNullOrWhiteSpace(custom.Title)) data.SetText(custom.Title, TextDataFormat.UnicodeText);
                return true;
            default:
                return false;
        }
    }

    private static IEnumerable<string> GetPaths(IEnumerable<ClipboardItem> items) =>
        items.SelectMany(item => item switch
        {
            FileClipboardItem files => files.FilePaths,
            ImageClipboardItem image when !string.IsNullOrWhiteSpace(image.ImagePath) => [image.ImagePath],
            _ => Array.Empty<string>()
        }).Where(path => !string.IsNullOrWhiteSpace(path));

    private static void SetFileDrop(DataObject data, IEnumerable<string> paths)
    {
        var list = new StringCollection();
        list.AddRange(paths.ToArray());
        data.SetFileDropList(list);
    }
}
