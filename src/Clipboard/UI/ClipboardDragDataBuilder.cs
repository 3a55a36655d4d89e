/*
 * Builds the payload of an item drag: the items' ordinary transfer formats for other programs,
 * plus the dragged item instances under a private format that drops inside this window read back.
 */
using System.Windows;

namespace ValroTra.Clipboard.UI;

internal static class ClipboardDragDataBuilder
{
    private const string ItemsFormat = "ValroTra.Clipboard.Items";

    internal static DataObject Create(IReadOnlyList<ClipboardItem> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        ClipboardTransferDataBuilder.TryCreate(items, out var data);
        data.SetData(ItemsFormat, items.ToArray(), false);
        return data;
    }

    /// <summary>
    /// One item shows its own short text; several show their count.
    /// </summary>
    internal static string CreatePreviewLabel(IReadOnlyList<ClipboardItem> items)
    {
        if (items.Count != 1) return $"{items.Count} 项";
        var label = items[0] switch
        {
            TextClipboardItem text => text.DisplayTitle,
            FileClipboardItem files => string.Join(" ", files.FilePaths.Select(System.IO.Path.GetFileName)),
            ImageClipboardItem image => $"图片 · {image.PixelWidth} × {image.PixelHeight}",
            CustomFormatClipboardItem custom => string.IsNullOrWhiteSpace(custom.Title) ? custom.DataFormat : custom.Title,
            _ => string.Empty
        };
        label = label.ReplaceLineEndings(" ").Trim();
        return label.Length > 40 ? label[..40] + "…" : label;
    }

    /// <summary>
    /// False for drags from other programs, or when the data cannot be read.
    /// </summary>
    internal static bool TryReadItems(IDataObject data, out IReadOnlyList<ClipboardItem> items)
    {
        items = [];
        try
        {
            if (data?.GetData(ItemsFormat, false) is not ClipboardItem[] dragged || dragged.Length == 0) return false;
            items = dragged;
            return true;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }
}
