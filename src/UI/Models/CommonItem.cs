/*
 * The shared item shape of the lists, menus and buttons: a title, the caller's payload, and the
 * optional type label, description, icon and enabled flag that the search results and
 * CommonItemUiFactory read. The values are fixed once the item is built.
 */
namespace ValroTra.UI.Models;

/// <summary>
/// 通用条目：标题、数据与可选的类型、说明、图标和启用状态。
/// </summary>
public class CommonItem
{
    /// <summary>
    /// The title is required; the data is handed back unchanged to whoever invokes the item.
    /// </summary>
    public CommonItem(string title, object? data = null)
    {
        ArgumentNullException.ThrowIfNull(title);
        Title = title;
        Data = data;
    }

    /// <summary>
    /// 标题。
    /// </summary>
    public string Title { get; }

    /// <summary>
    /// 调用方数据。
    /// </summary>
    public object? Data { get; }

    /// <summary>
    /// 类型标签，例如“网址”或“剪贴历史”。
    /// </summary>
    public string? DataType { get; init; }

    /// <summary>
    /// 说明文字，显示为第二行或提示。
    /// </summary>
    public string? Description { get; init; }

    /// <summary>
    /// 图标：IconControl 能显示的图标文字，如 "fa:Solid_Search:#276FB1"、图片路径或网址。
    /// </summary>
    public object? Icon { get; init; }

    /// <summary>
    /// 是否可用；不可用的条目显示但不能执行。
    /// </summary>
    public bool IsEnabled { get; init; } = true;
}
