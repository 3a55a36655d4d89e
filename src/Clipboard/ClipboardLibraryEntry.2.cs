using System.IO;
using System.Windows;

namespace ValroTra.Clipboard;

/// <summary>
/// 记录或常用记录中一条可直接复制的元数据索引。
/// </summary>
public sealed class ClipboardLibraryEntry
{
    private readonly ClipboardItem _item;

    public ClipboardLibraryEntry(
        ClipboardItem item,
        string groupId = "",
        string groupTitle = "")
    {
        ArgumentNullException.ThrowIfNull(item);
        // Every property below reads from the snapshot, not from the item passed in.
        _item = ClipboardItemSnapshot.Create(item);
        // A null group becomes empty, so GroupId and GroupTitle are never null.
        GroupId = groupId ?? string.Empty;
        GroupTitle = groupTitle ?? string.Empty;
        TextContent = (_item as TextClipboardItem)?.Text;
        Title = CreateTitle(_item);
        // The preview uses the same text that search uses, cut to 180 chars; titles are cut to 72.
        Preview = Compact(CreateSearchContent(_item), 180);

        // 查询文本是 View 为列表过滤事先拼好的不可变字段，避免输入节流过程反复组合字符串。
        // 它只包含标题、内容、分组和来源信息。
        SearchText = string.Join(
            " ",
            Title,
            CreateSearchContent(_item),
            GroupTitle,
            _item.SourceProcessPath ?? string.Empty);
        Icon = CreateIcon(_item);
    }

    /// <summary>
    /// 记录 ID。
    /// </summary>
    public string Id => _item.Id;

    /// <summary>
    /// 常用记录所在分组的 ID；历史记录为空。
    /// </summary>
    public string GroupId { get; }

    /// <summary>
    /// 常用记录所在分组的标题；历史记录为空。
    /// </summary>
    public string GroupTitle { get; }

    /// <summary>
    /// 内容类型，取值与保存到 JSON 的 type 一致。
    /// </summary>
    public string ItemType => _item.ItemType;

    /// <summary>
    /// 记录捕获时间的 UTC 时间。
    /// </summary>
    public DateTime CapturedAtUtc => _item.CapturedAtUtc;

    /// <summary>
    /// 当前记录是否已置顶。
    /// </summary>
    public bool IsPinned => _item.IsPinned;

    /// <summary>
    /// 记录的单行标题。
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// 适合显示的单行预览文本。
    /// </summary>
    public string Preview { get; }

    /// <summary>
    /// 用于列表筛选的查询文本。
    /// </summary>
    public string SearchText { get; }

    /// <summary>
    /// 图标描述：字体图标标识或文件路径。
    /// </summary>
    public string Icon { get; }

    /// <summary>
    /// 文本记录的内容；非文本记录为 null。
    /// </summary>
    public string? TextContent { get; }

    /// <summary>
    /// 将本条记录复制到剪贴板。
    /// </summary>
    public bool Copy() => ClipboardWindowHost.CopyLibraryItem(_item);

    /// <summary>
    /// 供 WPF 拖放目标读取的可延迟数据对象；不能通过 Quicker C# 节点返回值传递。
    /// </summary>
    internal bool TryCreateTransferData(out DataObject data)
        => TryCreateTransferData(_item, out data);

    /// <summary>
    /// 创建与剪贴板记录一致的拖放数据对象；历史和常用记录共用该入口。
    /// </summary>
    internal static bool TryCreateTransferData(ClipboardItem item, out DataObject data)
    {
        // File entries whose paths are all gone give an empty DataObject and false. One path that
        // still exists is enough to go on.
        if (item is FileClipboardItem fileItem
            && !fileItem.FilePaths.Any(path => File.Exists(path) || Directory.Exists(path)))
        {
            data = new DataObject();
            return false;
        }

        return UI.ClipboardTransferDataBuilder.TryCreate([item], out data);
    }

    private static string CreateTitle(ClipboardItem item)
        => item switch
        {
            TextClipboardItem text => Compact(string.IsNullOrWhiteSpace(text.Title) ? text.Text : text.Title, 72),
            FileClipboardItem files when files.FilePaths.Length == 1 =>
                "文件 · " + Path.GetFileName(files.FilePaths[0].TrimEnd(
                    Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)),
            FileClipboardItem files => $"文件 · {files.FilePaths.Length} 项",
            ImageClipboardItem image => $"图片 · {image.PixelWidth} × {image.PixelHeight}",
            CustomFormatClipboardItem custom => Compact(
                string.IsNullOrWhiteSpace(custom.Title) ? custom.DataFormat : custom.Title, 72),
            _ => item.ItemType
        };

    private static string CreateSearchContent(ClipboardItem item)
        => item switch
        {
            TextClipboardItem text => text.Text,
            FileClipboardItem files => string.Join(Environment.NewLine, files.FilePaths),
            ImageClipboardItem image => image.ImagePath,
            CustomFormatClipboardItem custom => string.Join(
                Environment.NewLine,
                new[] { custom.Title, custom.DataFormat }.Concat(custom.PreviewItems.Select(
                    static preview => string.Join(" ", preview.Title, preview.Description)))),
            _ => string.Empty
        };

    private static string CreateIcon(ClipboardItem item)
        => item switch
        {
            TextClipboardItem text => string.IsNullOrWhiteSpace(text.Icon)
                ? "fa:Regular_FileAlt:#597594"
                : text.Icon,
            FileClipboardItem { FilePaths.Length: 1 } files => files.FilePaths[0],
            FileClipboardItem => "fa:Solid_FolderOpen:#D19C43",
            ImageClipboardItem => "fa:Regular_Image:#759D7D",
            CustomFormatClipboardItem => "fa:Solid_Cube:#9A78AA",
            _ => "fa:Regular_Clipboard:#646B7B"
        };

    private static string Compact(string? text, int maximumLength)
    {
        var singleLine = (text ?? string.Empty).Replace("\r", " ", StringComparison.Ordinal).Replace(
            "\n", " ", StringComparison.Ordinal).Trim();
        // CR and LF each become one space, so "a\r\nb" turns into "a  b" before trimming and the
        // length check.
        if (singleLine.Length <= maximumLength) return singleLine;

        // 字符串使用 UTF-16，代理对占用两个 char。
        // 在代理对中间截断会留下单独的高位代理，因此向前退一个 char。
        if (char.IsHighSurrogate(singleLine[maximumLength - 1])
            && char.IsLowSurrogate(singleLine[maximumLength]))
        {
            maximumLength--;
        }

        // The result is at most maximumLength chars plus the ellipsis.
        return string.Concat(singleLine.AsSpan(0, maximumLength), "…");
    }
}
