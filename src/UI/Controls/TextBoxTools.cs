/*
 * The built-in tool buttons that TextBoxWithToolsControl can show; the flags combine.
 */
namespace ValroTra.UI.Controls;

/// <summary>
/// 文本框工具按钮。
/// </summary>
[Flags]
public enum TextBoxTools
{
    None = 0,
    Copy = 1,
    Paste = 2,
    Clear = 4,
    Expand = 8,
}
