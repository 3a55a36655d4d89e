/*
 * Produces copies of clipboard entries and groups that do not share mutable state with the
 * originals, so edits to a copy do not reach the source. Create picks the concrete type by pattern
 * matching and copies that kind's own fields into a new object. It then copies the shared base
 * fields, including Id, so the copy keeps the original's identity. Group copying runs the item
 * overload over every entry.
 */
using System.Collections.ObjectModel;
using System.Linq;

namespace ValroTra.Clipboard;

/// <summary>
/// Copies item content into new objects.
/// </summary>
internal static class ClipboardItemSnapshot
{
    /// <summary>
    /// Creates an independent copy that retains the item's identity and metadata.
    /// </summary>
    /// <param name="item">Item to copy.</param>
    /// <returns>Independent item of the same concrete type.</returns>
    public static ClipboardItem Create(ClipboardItem item)
    {
        // Arrays and preview rows get new instances, while strings are shared because they are
        // immutable. Any subclass not listed here throws NotSupportedException, so a new item kind
        // has to be added to this switch.
        ClipboardItem copy = item switch
        {
            TextClipboardItem text => new TextClipboardItem
            {
                Text = text.Text,
                Title = text.Title,
                Icon = text.Icon
            },
            ImageClipboardItem image => new ImageClipboardItem
            {
                ImagePath = image.ImagePath,
                PixelWidth = image.PixelWidth,
                PixelHeight = image.PixelHeight,
                ImageHash = image.ImageHash
            },
            FileClipboardItem file => new FileClipboardItem
            {
                FilePaths = file.FilePaths.ToArray()
            },
            CustomFormatClipboardItem custom => new CustomFormatClipboardItem
            {
                DataFormat = custom.DataFormat,
                Title = custom.Title,
                PayloadJson = custom.PayloadJson,
                PreviewItems = custom.PreviewItems.Select(preview => new CustomFormatPreviewItem
                {
                    Icon = preview.Icon,
                    Title = preview.Title,
                    Description = preview.Description,
                    Action = preview.Action
                }).ToList()
            },
            _ => throw new NotSupportedException($"Unsupported clipboard item type: {item.GetType().FullName}")
        };

        // Base fields are set after the switch so one block serves every kind; Id and
        // CapturedAtUtc overwrite the new GUID and current time that the copy got at construction.
        copy.Id = item.Id;
        copy.CapturedAtUtc = item.CapturedAtUtc;
        copy.SourceProcessPath = item.SourceProcessPath;
        // Goes through the normalizing setter again, which leaves an already trimmed or null label
        // unchanged.
        copy.SourceDevice = item.SourceDevice;
        copy.ExcludeFromCloudClipboard = item.ExcludeFromCloudClipboard;
        copy.HtmlText = item.HtmlText;
        // Setting IsPinned raises PropertyChanged, but no handler is attached to the new copy at
        // this point.
        copy.IsPinned = item.IsPinned;
        return copy;
    }

    /// <summary>
    /// Creates an independent group with copies of its items.
    /// </summary>
    /// <param name="group">Group to copy.</param>
    /// <returns>Independent group.</returns>
    public static CommonGroup Create(CommonGroup group)
        => new()
        {
            Id = group.Id,
            Title = group.Title,
            Items = new ObservableCollection<ClipboardItem>(group.Items.Select(Create))
        };
}
