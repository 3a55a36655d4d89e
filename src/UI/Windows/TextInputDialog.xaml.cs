/*
 * Shows a modal window that collects one line or a block of text and returns it only when the user
 * confirms. The static Show helpers build a TextInputDialogOptions, and the constructor applies it
 * to the XAML controls before the window appears. The Loaded handler then resolves brushes from
 * the owner's or the application's resources and focuses the editor. Enter, Ctrl+Enter and the
 * confirm button all go through Submit, which runs the required check and then the caller's
 * validator, and sets DialogResult to true only when both pass; Escape and the cancel button set
 * it to false. The error flag and the three cached border brushes are shared state that
 * UpdateInputBorder reads whenever focus or error status changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ValroTra.UI.Windows
{
    /// <summary>
    /// 简短文本输入对话框。
    /// </summary>
    public sealed partial class TextInputDialog : Window
    {
        /// <summary>
        /// 输入为空且未提供自定义错误文案时使用的默认提示。
        /// </summary>
        internal const string DefaultRequiredErrorMessage = "请输入内容。";

        /// <summary>
        /// 打开对话框时传入的选项。
        /// </summary>
        private readonly TextInputDialogOptions _options;

        /// <summary>
        /// Set only by ShowValidationError and cleared only by ClearValidationError. It lets
        /// TextChanged skip clearing when no error is shown, and it makes the danger brush win over
        /// the focus colours.
        /// </summary>
        private bool _hasValidationError;
        /// <summary>
        /// These start as system brushes so UpdateInputBorder has usable values before Loaded.
        /// ApplyOwnerResources later replaces them with theme brushes.
        /// </summary>
        private Brush _normalInputBorderBrush = SystemColors.ActiveBorderBrush;
        private Brush _focusedInputBorderBrush = SystemColors.HighlightBrush;
        private Brush _dangerBrush = Brushes.Firebrick;

        /// <summary>
        /// 使用指定选项初始化对话框。
        /// </summary>
        /// <param name="options">对话框选项。</param>
        public TextInputDialog(TextInputDialogOptions? options = null)
        {
            // A null argument becomes a fresh options object, so _options is never null in the
            // rest of the class.
            _options = options ?? new TextInputDialogOptions();
            InitializeComponent();
            // ApplyOptions writes to named XAML elements, so it must run after
            // InitializeComponent. Owner resources are not applied here because Show assigns Owner
            // only after construction.
            ApplyOptions();
        }

        /// <summary>
        /// 获取确认后的文本。
        /// </summary>
        public string TextValue => InputTextBox.Text ?? string.Empty;

        /// <summary>
        /// 显示模态文本输入对话框。
        /// </summary>
        /// <param name="owner">用于主题资源和居中的父窗口。</param>
        /// <param name="options">对话框选项。</param>
        /// <returns>用户确认时返回文本，取消时返回 <c>null</c>。</returns>
        public static string? Show(Window? owner, TextInputDialogOptions? options = null)
        {
            var dialog = new TextInputDialog(options);
            if (owner is not null)
            {
                dialog.Owner = owner;
            }

            // CenterOwner is used only when an owner was actually assigned; a dialog without an
            // owner centres on the screen.
            dialog.WindowStartupLocation = owner is null
                ? WindowStartupLocation.CenterScreen
                : WindowStartupLocation.CenterOwner;

            // Only an explicit true from Submit returns the text. Cancel, or closing the window
            // any other way, makes Show return null.
            return dialog.ShowDialog() == true ? dialog.TextValue : null;
        }

        /// <summary>
        /// 显示单行文本输入对话框。
        /// </summary>
        /// <param name="owner">用于主题资源和居中的父窗口。</param>
        /// <param name="title">对话框标题。</param>
        /// <param name="prompt">输入框标签。</param>
        /// <param name="initialText">初始文本。</param>
        /// <param name="isRequired">是否要求非空白文本。</param>
        /// <param name="maxLength">最大字符数；小于等于 0 时不限制。</param>
        /// <param name="validator">返回 <c>null</c> 或空白表示通过，否则返回错误文案。</param>
        /// <returns>用户确认时返回文本，取消时返回 <c>null</c>。</returns>
        public static string? ShowSingleLine(
            Window? owner,
            string title,
            string prompt,
            string? initialText = null,
            bool isRequired = false,
            int maxLength = 0,
            Func<string, string?>? validator = null)
        {
            // CreateOptions does not assign width, button labels or the required error message, so
            // they keep the options type's own defaults and fall back in ApplyOptions where blank.
            // This wrapper and ShowMultiLine differ only in the mode they pass.
            return Show(owner, CreateOptions(title, prompt, initialText, TextInputDialogMode.SingleLine, isRequired, maxLength, validator));
        }

        /// <summary>
        /// 显示多行文本输入对话框。
        /// </summary>
        /// <param name="owner">用于主题资源和居中的父窗口。</param>
        /// <param name="title">对话框标题。</param>
        /// <param name="prompt">输入框标签。</param>
        /// <param name="initialText">初始文本。</param>
        /// <param name="isRequired">是否要求非空白文本。</param>
        /// <param name="maxLength">最大字符数；小于等于 0 时不限制。</param>
        /// <param name="validator">返回 <c>null</c> 或空白表示通过，否则返回错误文案。</param>
        /// <returns>用户确认时返回文本，取消时返回 <c>null</c>。</returns>
        public static string? ShowMultiLine(
            Window? owner,
            string title,
            string prompt,
            string? initialText = null,
            bool isRequired = false,
            int maxLength = 0,
            Func<string, string?>? validator = null)
        {
            return Show(owner, CreateOptions(title, prompt, initialText, TextInputDialogMode.MultiLine, isRequired, maxLength, validator));
        }

        /// <summary>
        /// 将装饰、初始值和编辑器约束应用到界面元素。
        /// </summary>
        private void ApplyOptions()
        {
            var isMultiLine = _options.Mode == TextInputDialogMode.MultiLine;

            Title = NormalizeText(_options.Title, "输入");
            // A finite positive width is raised to at least MinWidth (320 in the XAML): 200
            // becomes 320 and 600 stays 600. NaN, infinity, zero or a negative width fall back to
            // 520 for multi-line or 380 for single-line.
            Width = double.IsFinite(_options.Width) && _options.Width > 0
                ? Math.Max(MinWidth, _options.Width)
                : isMultiLine ? 520 : 380;

            // A multi-line window has a fixed starting height and a resize grip so the editor can
            // grow. A single-line window sizes its height to the content and cannot be resized.
            if (isMultiLine)
            {
                Height = 340;
                MinHeight = 260;
                SizeToContent = SizeToContent.Manual;
                ResizeMode = ResizeMode.CanResizeWithGrip;
            }
            else
            {
                SizeToContent = SizeToContent.Height;
                ResizeMode = ResizeMode.NoResize;
            }

            // A star height lets the input row absorb the extra space when a multi-line window is
            // resized. Auto keeps the single-line row at its content height.
            InputRow.Height = isMultiLine ? new GridLength(1, GridUnitType.Star) : GridLength.Auto;

            var prompt = NormalizeText(_options.Prompt, "内容");
            PromptText.Text = prompt;

            InputTextBox.AcceptsReturn = isMultiLine;
            InputTextBox.TextWrapping = isMultiLine ? TextWrapping.Wrap : TextWrapping.NoWrap;
            InputTextBox.VerticalScrollBarVisibility = isMultiLine ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            InputTextBox.VerticalContentAlignment = isMultiLine ? VerticalAlignment.Top : VerticalAlignment.Center;
            InputTextBox.Padding = isMultiLine ? new Thickness(8, 6, 8, 6) : new Thickness(8, 0, 8, 0);
            InputTextBox.MinHeight = isMultiLine ? 150 : 32;
            // Negative limits are clamped to 0, which a WPF TextBox treats as no limit.
            InputTextBox.MaxLength = Math.Max(0, _options.MaxLength);
            InputTextBox.Text = _options.InitialText ?? string.Empty;

            // NaN lets the border stretch with the star row in multi-line mode, while 34 fixes the
            // single-line border height.
            InputBorder.Height = isMultiLine ? double.NaN : 34;
            InputBorder.MinHeight = isMultiLine ? 150 : 34;

            TipText.Text = isMultiLine ? "Ctrl+Enter 确认，Enter 换行" : string.Empty;
            TipText.Visibility = isMultiLine ? Visibility.Visible : Visibility.Collapsed;
            // The counter is shown only for a positive limit. UpdateCharacterCount also writes
            // only in that case, so a hidden counter is never updated.
            CharacterCountText.Visibility = _options.MaxLength > 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateCharacterCount();

            ConfirmButton.Content = NormalizeText(_options.ConfirmButtonText, "确定");
            // In multi-line mode Enter must reach the text box as a newline, so the confirm button
            // is not the default button there; Ctrl+Enter submits through PreviewKeyDown instead.
            ConfirmButton.IsDefault = !isMultiLine;
            CancelButton.Content = NormalizeText(_options.CancelButtonText, "取消");

            // The automation name and label link the input to its prompt, so screen readers can
            // announce what to type.
            System.Windows.Automation.AutomationProperties.SetName(InputTextBox, prompt);
            System.Windows.Automation.AutomationProperties.SetLabeledBy(InputTextBox, PromptText);
        }

        /// <summary>
        /// 在对话框加载完成后应用所属窗口的主题资源并聚焦输入框。
        /// </summary>
        /// <param name="sender">事件发送者，当前不使用。</param>
        /// <param name="e">路由事件数据，当前不使用。</param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs on Loaded rather than in the constructor because Owner is known only by then.
            ApplyOwnerResources();
            // Multi-line puts the caret at the end of the text; single-line selects everything, so
            // typing replaces the initial text.
            FocusInput(_options.Mode == TextInputDialogMode.MultiLine);
        }

        /// <summary>
        /// 在用户编辑后清理当前错误提示。
        /// </summary>
        /// <param name="sender">文本框。</param>
        /// <param name="e">文本变更事件数据，当前不使用。</param>
        private void InputTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Any edit after a failed submit hides the error and restores the normal or focus
            // border. The counter is refreshed on every change.
            if (_hasValidationError)
            {
                ClearValidationError();
            }

            UpdateCharacterCount();
        }

        /// <summary>
        /// 在输入框键盘焦点变化时更新边框颜色。
        /// </summary>
        /// <param name="sender">事件发送者，当前不使用。</param>
        /// <param name="e">键盘焦点事件数据，当前不使用。</param>
        private void InputTextBox_KeyboardFocusChanged(object sender, KeyboardFocusChangedEventArgs e)
        {
            UpdateInputBorder();
        }

        /// <summary>
        /// 处理 Esc、单行确认以及多行编辑器确认快捷键。
        /// </summary>
        /// <param name="sender">事件发送者，当前不使用。</param>
        /// <param name="e">键盘按下事件数据。</param>
        private void InputTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Handling Escape in the tunnelling preview phase means the text box never receives
            // the key.
            if (e.Key == Key.Escape)
            {
                Cancel();
                e.Handled = true;
                return;
            }

            if (e.Key != Key.Enter && e.Key != Key.Return)
            {
                return;
            }

            var hasControl = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;
            // In single-line mode any Enter submits. In multi-line mode only Ctrl+Enter submits;
            // plain or Shift+Enter is left unhandled, so AcceptsReturn inserts a newline.
            if (_options.Mode == TextInputDialogMode.SingleLine || hasControl)
            {
                Submit();
                // The key is marked handled even when validation fails, so a rejected Ctrl+Enter
                // does not also add a newline.
                e.Handled = true;
            }
        }

        /// <summary>
        /// 确认当前输入。
        /// </summary>
        /// <param name="sender">按钮。</param>
        /// <param name="e">路由事件数据，当前不使用。</param>
        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            Submit();
        }

        /// <summary>
        /// 取消输入。
        /// </summary>
        /// <param name="sender">按钮。</param>
        /// <param name="e">路由事件数据，当前不使用。</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Cancel();
        }

        /// <summary>
        /// 验证当前输入。
        /// </summary>
        /// <exception cref="InvalidOperationException">窗口未以模态方式显示时抛出。</exception>
        private void Submit()
        {
            // Clearing first lets every attempt start without a stale error. The required check
            // runs before the validator, so a required dialog never passes blank text to it.
            ClearValidationError();

            var error = _options.GetValidationError(TextValue);
            if (error is not null)
            {
                ShowValidationError(error);
                return;
            }

            // Assigning DialogResult on a modal window closes it, and ShowDialog then returns
            // true.
            DialogResult = true;
        }

        /// <summary>
        /// 关闭对话框并返回取消结果。
        /// </summary>
        /// <exception cref="InvalidOperationException">窗口尚未模态显示或已经关闭时抛出。</exception>
        private void Cancel()
        {
            // Assigning false closes the window, so Show returns null.
            DialogResult = false;
        }

        /// <summary>
        /// 显示验证错误并更新无障碍帮助文本。
        /// </summary>
        /// <param name="message">错误文案。</param>
        private void ShowValidationError(string? message)
        {
            // A blank message is replaced with a generic one, so a visible error line is never
            // empty.
            ValidationText.Text = string.IsNullOrWhiteSpace(message) ? "输入内容不符合要求。" : message;
            _hasValidationError = true;
            ValidationText.Visibility = Visibility.Visible;
            // The help text mirrors the error so assistive tools can read it from the input.
            System.Windows.Automation.AutomationProperties.SetHelpText(InputTextBox, ValidationText.Text);

            UpdateInputBorder();
            // Focus returns to the input so the user can correct it at once. The danger brush
            // still wins because the flag is already set.
            InputTextBox.Focus();
        }

        /// <summary>
        /// 清除输入错误和无障碍帮助文本。
        /// </summary>
        private void ClearValidationError()
        {
            _hasValidationError = false;
            ValidationText.Text = string.Empty;
            ValidationText.Visibility = Visibility.Collapsed;
            System.Windows.Automation.AutomationProperties.SetHelpText(InputTextBox, string.Empty);
            // With the flag cleared, the border goes back to the focus or normal brush.
            UpdateInputBorder();
        }

        /// <summary>
        /// 根据焦点和验证状态应用输入框边框颜色。
        /// </summary>
        private void UpdateInputBorder()
        {
            // Priority is error, then keyboard focus inside the text box, then the normal brush.
            InputBorder.BorderBrush = _hasValidationError
                ? _dangerBrush
                : InputTextBox.IsKeyboardFocusWithin ? _focusedInputBorderBrush : _normalInputBorderBrush;
        }

        /// <summary>
        /// 按当前文本和上限更新字符数。
        /// </summary>
        private void UpdateCharacterCount()
        {
            if (_options.MaxLength > 0)
            {
                // For example, 12 characters with a limit of 50 shows "12 / 50". Length counts
                // UTF-16 units, the same unit MaxLength limits.
                CharacterCountText.Text = $"{TextValue.Length} / {_options.MaxLength}";
            }
        }

        /// <summary>
        /// 聚焦输入框。
        /// </summary>
        /// <param name="isMultiLine">为 <c>true</c> 时光标置于文本末尾，否则全选现有文本。</param>
        private void FocusInput(bool isMultiLine)
        {
            InputTextBox.Focus();

            if (isMultiLine)
            {
                // The caret goes to the end, and scrolling keeps the last line of long initial
                // text visible.
                InputTextBox.CaretIndex = InputTextBox.Text.Length;
                InputTextBox.ScrollToEnd();
            }
            else
            {
                InputTextBox.SelectAll();
            }
        }

        /// <summary>
        /// 从所属窗口或应用资源解析主题画刷，并应用到对话框各元素。
        /// </summary>
        private void ApplyOwnerResources()
        {
            var owner = Owner;
            // Each brush tries its keys in order, checking the owner and then the application,
            // before the system default. For example, surface uses BgCard, then BgInput, then
            // WindowBrush.
            var background = FindBrush(owner, SystemColors.WindowBrush, "BgPanel");
            var surface = FindBrush(owner, SystemColors.WindowBrush, "BgCard", "BgInput");
            var foreground = FindBrush(owner, SystemColors.ControlTextBrush, "FgPrimary");
            var muted = FindBrush(owner, SystemColors.GrayTextBrush, "FgSecondary");
            var normalBorder = FindBrush(owner, SystemColors.ActiveBorderBrush, "BorderInput", "BorderBrush");
            var focusBorder = FindBrush(owner, SystemColors.HighlightBrush, "StrongSelectionBrush", "AccentBrush");
            var danger = FindBrush(owner, Brushes.Firebrick, "DangerBrush");

            // The border brushes are cached in fields so that later UpdateInputBorder calls,
            // including the one below, use the theme colours.
            _normalInputBorderBrush = normalBorder;
            _focusedInputBorderBrush = focusBorder;
            _dangerBrush = danger;

            Background = background;
            InputBorder.Background = surface;
            UpdateInputBorder();

            InputTextBox.Foreground = foreground;
            InputTextBox.CaretBrush = foreground;
            // The selection highlight reuses the focus border brush.
            InputTextBox.SelectionBrush = focusBorder;
            ValidationText.Foreground = danger;
            PromptText.Foreground = muted;
            TipText.Foreground = muted;
            CharacterCountText.Foreground = muted;
        }

        /// <summary>
        /// 创建公共选项快照。
        /// </summary>
        /// <param name="title">对话框标题。</param>
        /// <param name="prompt">输入标签。</param>
        /// <param name="initialText">初始文本。</param>
        /// <param name="mode">编辑器模式。</param>
        /// <param name="isRequired">是否必填。</param>
        /// <param name="maxLength">最大字符数。</param>
        /// <param name="validator">业务校验器。</param>
        /// <returns>已填入的选项。</returns>
        private static TextInputDialogOptions CreateOptions(
            string title,
            string prompt,
            string? initialText,
            TextInputDialogMode mode,
            bool isRequired,
            int maxLength,
            Func<string, string?>? validator)
        {
            // A null initial text is stored as empty. All other options keep the options type's
            // defaults.
            return new TextInputDialogOptions
            {
                Title = title,
                Prompt = prompt,
                InitialText = initialText ?? string.Empty,
                Mode = mode,
                IsRequired = isRequired,
                MaxLength = maxLength,
                Validator = validator,
            };
        }

        /// <summary>
        /// 从父窗口优先读取命名资源，缺失时回退到应用资源，最后使用系统画刷。
        /// </summary>
        /// <param name="owner">父窗口，资源解析时可能为空。</param>
        /// <param name="fallback">两个资源范围均未命中时使用的系统画刷。</param>
        /// <param name="keys">按优先级排列的画刷资源键。</param>
        /// <returns>已解析或预先提供的非空画刷。</returns>
        private static Brush FindBrush(Window? owner, Brush fallback, params string[] keys)
        {
            foreach (var key in keys)
            {
                // Lookup through the owner already falls through to application resources, so the
                // second lookup mainly matters when there is no owner.
                var resource = owner?.TryFindResource(key) ?? Application.Current?.TryFindResource(key);
                // A key that resolves to a resource that is not a Brush, such as a Color, is
                // skipped and the next key is tried.
                if (resource is Brush brush)
                {
                    return brush;
                }
            }

            return fallback;
        }

        /// <summary>
        /// 将空白文本替换为回退文案。
        /// </summary>
        /// <param name="text">候选文本。</param>
        /// <param name="fallback">候选文本为空白时返回的非空回退值。</param>
        /// <returns>规范化后的文本。</returns>
        private static string NormalizeText(string? text, string fallback)
        {
            // Whitespace-only text counts as blank. Non-blank text is returned as is, without
            // trimming.
            return string.IsNullOrWhiteSpace(text) ? fallback : text;
        }
    }
}
