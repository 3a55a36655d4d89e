/*
 * Chooses the editor of a text input dialog. SingleLine is the zero value, so options that never
 * set a mode get a one-line box.
 */
namespace ValroTra.UI.Windows
{
    /// <summary>
    /// 文本输入对话框的编辑模式。
    /// </summary>
    public enum TextInputDialogMode
    {
        /// <summary>
        /// 单行输入，Enter 确认。
        /// </summary>
        SingleLine = 0,

        /// <summary>
        /// 多行输入，Enter 换行，Ctrl+Enter 确认。
        /// </summary>
        MultiLine
    }
}
