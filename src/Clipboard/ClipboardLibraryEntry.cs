/*
 * Wraps one clipboard item as an entry whose display strings are all computed once in the
 * constructor. Each one is chosen by a switch on the item's concrete type. The public constructor
 * snapshots the caller's item itself, while the internal one receives items that ClipboardLibrary
 * has already snapshotted. Copy and TryCreateTransferData hand the held item back to
 * ClipboardWindowHost and ClipboardTransferDataBuilder.
 */
using System.IO;
using System.Windows;
using ValroTra.Clipboard.Services;
using ValroTra.Clipboard.UI;

namespace ValroTra.Clipboard;

/// <summary>一条公开、只读且已经脱离 UI 的剪切板快照。</summary>
public sealed class ClipboardLibraryEntry
{
    private readonly ClipboardItem _item;

    public ClipboardLibraryEntry(ClipboardItem item, string groupId = "", string groupTitle = "")
        : this(item, groupId, groupTitle, ownsSnapshot: false)
    {
    }

    internal ClipboardLibraryEntry(ClipboardLibrary.CapturedItem captured)
        : this(captured.Item, captured.GroupId, captured.GroupTitle, ownsSnapshot: true)
    {
    }

    private ClipboardLibraryEntry(
        ClipboardItem item,
        string groupId,
        string groupTitle,
        bool ownsSnapshot)
    {
        ArgumentNullException.ThrowIfNull(item);
        // ownsSnapshot is true only for items that come from ClipboardLibrary's Capture stage; any
        // item passed in from outside is snapshotted here.
        _item = ownsSnapshot ? item : ClipboardItemSnapshot.Create(item);
        GroupId = groupId ?? string.Empty;
        GroupTitle = groupTitle ?? string.Empty;
        TextContent = (_item as TextClipboardItem)?.Text;

        Title = CreateTitle(_item);
        var searchContent = CreateSearchContent(_item);
        Preview = Compact(searchContent, 180);
        // The parts are joined with single spaces even when some are empty, so an ungrouped item
        // with no source path ends in two spaces.
        SearchText = string.Join(' ', Title, searchContent, GroupTitle, _item.SourceProcessPath ?? string.Empty);
        Icon = CreateIcon(_item);
    }

    public string Id => _item.Id;

    public string GroupId { get; }

    public string GroupTitle { get; }

    public string ItemType => _item.ItemType;

    public DateTime CapturedAtUtc => _item.CapturedAtUtc;

    public bool IsPinned => _item.IsPinned;

    /// <summary>供搜索和列表显示使用的短标题。</summary>
    public string Title { get; }

    /// <summary>不含截图或文件内容的紧凑预览。</summary>
    public string Preview { get; }

    /// <summary>包含标题、内容、分组和来源路径的展示级搜索文本。</summary>
    public string SearchText { get; }

    /// <summary>剪切板 UI 图标；单个文件项为该文件路径。</summary>
    public string Icon { get; }

    /// <summary>文本条目的纯文本副本；非文本条目为 null。</summary>
    public string? TextContent { get; }

    /// <summary>复制真实条目。</summary>
    public bool Copy() => ClipboardWindowHost.CopyLibraryItem(_item);

    /// <summary>按持有的文件、图片、文本或快照条目重建真实 DataObject 拖出载荷。</summary>
    internal bool TryCreateTransferData(out DataObject data) => TryCreateTransferData(_item, out data);

    internal static bool TryCreateTransferData(ClipboardItem item, out DataObject data)
    {
        // A file item is refused when none of its paths exists, and also when it has no paths at
        // all; one existing path is enough to go on. On refusal the out value is an empty
        // DataObject, never null.
        if (item is FileClipboardItem file && !file.FilePaths.Any(path => File.Exists(path) || Directory.Exists(path)))
        {
            data = new DataObject();
            return false;
        }
        return ClipboardTransferDataBuilder.TryCreate([item], out data);
    }

    private static string CreateTitle(ClipboardItem item) => item switch
    {
        TextClipboardItem text => Compact(string.IsNullOrWhiteSpace(text.Title) ? text.Text : text.Title, 72),
        FileClipboardItem files when files.FilePaths.Length is 1 => "文件 · " + Path.GetFileName(files.FilePaths[0].TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
        FileClipboardItem files => $"文件 · {files.FilePaths.Length} 项",
        ImageClipboardItem image => $"图片 · {image.PixelWidth} × {image.PixelHeight}",
        CustomFormatClipboardItem custom => Compact(string.IsNullOrWhiteSpace(custom.Title) ? custom.DataFormat : custom.Title, 72),
        _ => item.ItemType
    };

    private static string CreateSearchContent(ClipboardItem item) => item switch
    {
        TextClipboardItem text => text.Text,
        FileClipboardItem files => string.Join(Environment.NewLine, files.FilePaths),
        ImageClipboardItem image => image.ImagePath,
        CustomFormatClipboardItem custom => string.Join(
            Environment.NewLine,
            new[] { custom.Title, custom.DataFormat }
                .Concat(custom.PreviewItems.Select(preview => string.Join(' ', [preview.Title, preview.Description])))),
        _ => string.Empty
    };

    private static string CreateIcon(ClipboardItem item) => item switch
    {
        TextClipboardItem text when text.HasUrl || !string.IsNullOrWhiteSpace(text.Icon) => ClipboardWebsiteIconPolicy.GetDisplayIcon(text, useSourceProcessIcon: false),
        TextClipboardItem => "fa:Regular_FileAlt:#597594",
        FileClipboardItem files when files.FilePaths.Length is 1 => files.FilePaths[0],
        FileClipboardItem => "fa:Solid_FolderOpen:#D19C43",
        ImageClipboardItem => "fa:Regular_Image:#759D7D",
        CustomFormatClipboardItem => "fa:Solid_Cube:#9A78AA",
        _ => "fa:Regular_Clipboard:#646B7B"
    };

    private static string Compact(string text, int maximumLength)
    {
        // CR and LF are each replaced by a space, so CRLF becomes two spaces; outer whitespace is
        // trimmed before the length is measured.
        var compact = (text ?? string.Empty).Replace("\r", " ", StringComparison.Ordinal).Replace("\n", " ", StringComparison.Ordinal).Trim();
        if (compact.Length <= maximumLength)
        {
            return compact;
        }
        // This runs only when compact is longer than the limit, so index maximumLength exists. If
        // a surrogate pair sits at 71 and 72 with a limit of 72, the result keeps 71 characters
        // and then the ellipsis.
        if (char.IsHighSurrogate(compact[maximumLength - 1]) && char.IsLowSurrogate(compact[maximumLength]))
        {
            maximumLength--;
        }
        return compact[..maximumLength] + "…";
    }
}
