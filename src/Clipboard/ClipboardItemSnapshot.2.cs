/*
 * Makes independent copies of clipboard items and groups. The item overload builds a new instance
 * of the same concrete type and copies its type-specific fields. It then copies the shared base
 * fields. The file path array and the preview list are rebuilt, so changing them on the copy does
 * not touch the original. The group overload runs each item through the item overload into a new
 * collection.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace ValroTra.Clipboard;

internal static class ClipboardItemSnapshot
{
    public static ClipboardItem Create(ClipboardItem item)
    {
        // Only the four concrete item types are handled. Any other ClipboardItem subclass throws
        // NotSupportedException, so a new subclass needs its own case here.
        ClipboardItem copy = item switch
        {
            TextClipboardItem text => new TextClipboardItem
            {
                Text = text.Text,
                Title = text.Title,
                Icon = text.Icon,
            },
            ImageClipboardItem image => new ImageClipboardItem
            {
                ImagePath = image.ImagePath,
                PixelWidth = image.PixelWidth,
                PixelHeight = image.PixelHeight,
                ImageHash = image.ImageHash,
            },
            FileClipboardItem file => new FileClipboardItem
            {
                FilePaths = file.FilePaths.ToArray(),
            },
            CustomFormatClipboardItem customFormat => new CustomFormatClipboardItem
            {
                DataFormat = customFormat.DataFormat,
                Title = customFormat.Title,
                PayloadJson = customFormat.PayloadJson,
                PreviewItems = customFormat.PreviewItems.Select(preview => new CustomFormatPreviewItem
                {
                    Icon = preview.Icon,
                    Title = preview.Title,
                    Description = preview.Description,
                    Action = preview.Action,
                }).ToList(),
            },
            _ => throw new NotSupportedException("Unsupported clipboard item type: " + item.GetType().FullName),
        };
        // The base fields are copied after construction and overwrite the fresh GUID and timestamp
        // the constructor assigned. This way the copy keeps the original's identity and capture
        // time.
        copy.Id = item.Id;
        copy.CapturedAtUtc = item.CapturedAtUtc;
        copy.SourceProcessPath = item.SourceProcessPath;
        copy.HtmlText = item.HtmlText;
        // Setting IsPinned raises PropertyChanged on the copy only when the value is true, and at
        // this point nothing is subscribed to the copy yet.
        copy.IsPinned = item.IsPinned;
        return copy;
    }

    /// <summary>
    /// Id and Title are copied as they are. Items becomes a new collection of copied items, in the
    /// original order.
    /// </summary>
    public static CommonGroup Create(CommonGroup group) => new()
    {
        Id = group.Id,
        Title = group.Title,
        Items = new ObservableCollection<ClipboardItem>(group.Items.Select(Create)),
    };
}
