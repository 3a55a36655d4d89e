/*
 * Holds the mutable settings of a text input dialog: title, prompt, initial text and button
 * labels, a required flag with its error message, and a validator whose non-empty return blocks
 * closing and is shown as the message. MaxLength, Width and Mode keep their zero or default values
 * unless set.
 */
using System;

namespace ValroTra.UI.Windows
{
    /// <summary>
    /// 文本输入对话框配置。
    /// </summary>
    public sealed class TextInputDialogOptions
    {
        public string Title { get; set; } = "输入";

        public string Prompt { get; set; } = "内容";

        public string InitialText { get; set; } = string.Empty;

        public bool IsRequired { get; set; }

        public string RequiredErrorMessage { get; set; } = "请输入内容。";

        /// <summary>
        /// 返回空字符串或 null 表示通过；返回非空文本会阻止关闭对话框并显示消息。
        /// </summary>
        public Func<string, string?>? Validator { get; set; }

        public int MaxLength { get; set; }

        public double Width { get; set; }

        public string ConfirmButtonText { get; set; } = "确定";

        public string CancelButtonText { get; set; } = "取消";

        public TextInputDialogMode Mode { get; set; }

        /// <summary>
        /// 依次执行必填检查和校验器，返回要显示的错误文案；输入通过时返回 <c>null</c>。
        /// </summary>
        /// <param name="value">当前输入的文本。</param>
        /// <returns>错误文案，或 <c>null</c>。</returns>
        internal string? GetValidationError(string value)
        {
            // Whitespace-only text such as three spaces counts as empty here. Accepted text is
            // returned untrimmed. The required check runs before the validator, so a required
            // dialog never passes blank text to it.
            if (IsRequired && string.IsNullOrWhiteSpace(value))
            {
                return string.IsNullOrWhiteSpace(RequiredErrorMessage) ? TextInputDialog.DefaultRequiredErrorMessage : RequiredErrorMessage;
            }

            if (Validator is null)
            {
                return null;
            }

            string? error;
            try
            {
                error = Validator(value);
            }
            catch (Exception)
            {
                // An exception from the caller's validator becomes a generic message instead of
                // escaping the event handler, and the dialog stays open.
                return "无法验证输入内容，请重试。";
            }

            // A validator result that is null, empty or whitespace means the input passes.
            return string.IsNullOrWhiteSpace(error) ? null : error;
        }
    }
}
