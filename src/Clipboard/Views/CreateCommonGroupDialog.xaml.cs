/*
 * A modal WPF dialog that asks for a group title, an optional item title and whether to bind the
 * current foreground process. The static Show method builds the dialog, sets its owner and
 * centering, and runs it modally. It returns Result only when the dialog is confirmed. The
 * constructor normalizes the process path before ConfigureFields uses it to enable or disable the
 * related controls. The confirm handler validates the title and stores Result before setting
 * DialogResult, which closes the window.
 */
using System.Windows;

namespace ValroTra.Clipboard.Views;

internal sealed record CreateCommonGroupDialogResult(
    string GroupTitle,
    string? ItemTitle,
    bool BindForegroundProcess);

public partial class CreateCommonGroupDialog
{
    private readonly string? _foregroundProcessPath;
    private readonly bool _itemTitleSupported;

    private CreateCommonGroupDialog(string? foregroundProcessPath, bool itemTitleSupported)
    {
        // A blank or whitespace-only path becomes null, which makes ConfigureFields disable the
        // bind checkbox. Any other path is stored trimmed.
        _foregroundProcessPath = string.IsNullOrWhiteSpace(foregroundProcessPath)
            ? null
            : foregroundProcessPath.Trim();
        _itemTitleSupported = itemTitleSupported;

        // ConfigureFields must run after InitializeComponent, because the named controls it
        // touches are created there.
        InitializeComponent();
        ConfigureFields();
    }

    internal CreateCommonGroupDialogResult? Result { get; private set; }

    internal static CreateCommonGroupDialogResult? Show(
        Window? owner,
        string? foregroundProcessPath,
        bool itemTitleSupported)
    {
        var dialog = new CreateCommonGroupDialog(foregroundProcessPath, itemTitleSupported);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        dialog.WindowStartupLocation = owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;

        // Cancel or closing the window makes ShowDialog return false or null, so callers get null
        // and never see a partial Result.
        return dialog.ShowDialog() == true
            ? dialog.Result
            : null;
    }

    private void ConfigureFields()
    {
        var processAvailable = _foregroundProcessPath is not null;
        BindForegroundProcessCheckBox.IsEnabled = processAvailable;
        ForegroundProcessTextBlock.Text = processAvailable
            ? "当前前台进程：" + _foregroundProcessPath
            : "未能识别当前前台进程，无法建立进程绑定。";
        ForegroundProcessTextBlock.ToolTip = processAvailable
            ? _foregroundProcessPath
            : null;

        if (!_itemTitleSupported)
        {
            ItemTitleTextBox.IsEnabled = false;
            ItemTitleHintTextBlock.Visibility = Visibility.Visible;
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        GroupNameTextBox.Focus();
    }

    /// <summary>
    /// Typing after a failed confirm hides the stale validation message.
    /// </summary>
    private void InputTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        if (ValidationTextBlock.Visibility == Visibility.Visible)
        {
            ClearValidation();
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        var groupTitle = (GroupNameTextBox.Text ?? string.Empty).Trim();
        if (groupTitle.Length == 0)
        {
            ShowValidation("请输入分组名称。");
            GroupNameTextBox.Focus();
            return;
        }

        // If item titles are unsupported, any text in the disabled box is ignored. Input like "  "
        // trims to an empty string, which becomes null below.
        var itemTitle = _itemTitleSupported
            ? (ItemTitleTextBox.Text ?? string.Empty).Trim()
            : string.Empty;

        Result = new CreateCommonGroupDialogResult(
            groupTitle,
            itemTitle.Length == 0 ? null : itemTitle,
            BindForegroundProcessCheckBox.IsEnabled
            && BindForegroundProcessCheckBox.IsChecked == true);

        // Setting DialogResult closes the modal window, so Result must already be assigned here.
        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void ShowValidation(string message)
    {
        ValidationTextBlock.Text = message;
        ValidationTextBlock.Foreground = SystemColors.GrayTextBrush;
        ValidationTextBlock.Visibility = Visibility.Visible;
    }

    private void ClearValidation()
    {
        ValidationTextBlock.Text = string.Empty;
        ValidationTextBlock.Visibility = Visibility.Collapsed;
    }
}
