/*
 * Shows a modal window that collects a group title, an optional item title and a choice to bind
 * the foreground process, and returns them as a record only when the user confirms. Show builds
 * the dialog and blocks on ShowDialog. The constructor first normalizes the process path, then
 * sets up the fields after the XAML has loaded. The confirm handler validates the input, stores
 * Result and sets DialogResult, which closes the window. Cancelling or closing yields null. Any
 * validation message is hidden again on the next edit of the group name.
 */
using ValroTra.Clipboard.Catalog;
using ValroTra.Clipboard.Services;
using Microsoft.Win32;
using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Xml.Serialization;
namespace ValroTra.Clipboard.Views;

internal sealed record CreateCommonGroupDialogResult(string GroupTitle, string? ItemTitle, bool BindForegroundProcess);

public partial class CreateCommonGroupDialog : Window
{
    private readonly string? _foregroundProcessPath;
    private readonly bool _itemTitleSupported;

    private CreateCommonGroupDialog(string? foregroundProcessPath, bool itemTitleSupported)
    {
        // A null or whitespace-only path such as "  " becomes null, which disables binding; any
        // other path is trimmed before it is shown.
        _foregroundProcessPath = string.IsNullOrWhiteSpace(foregroundProcessPath)
            ? null
            : foregroundProcessPath.Trim();
        _itemTitleSupported = itemTitleSupported;
        // InitializeComponent must run before ConfigureFields, because the named controls are null
        // until the XAML is loaded.
        InitializeComponent();
        ConfigureFields();
    }

    internal CreateCommonGroupDialogResult? Result { get; private set; }

    internal static CreateCommonGroupDialogResult? Show(Window? owner, string? foregroundProcessPath, bool itemTitleSupported)
    {
        var dialog = new CreateCommonGroupDialog(foregroundProcessPath, itemTitleSupported);
        if (owner is not null)
        {
            dialog.Owner = owner;
        }

        dialog.WindowStartupLocation = owner is null
            ? WindowStartupLocation.CenterScreen
            : WindowStartupLocation.CenterOwner;
        var confirmed = dialog.ShowDialog();
        // ShowDialog returns bool?, and only an explicit true yields Result, so Cancel, Escape or
        // the title-bar close all return null.
        return confirmed == true ? dialog.Result : null;
    }

    private void ConfigureFields()
    {
        var hasForegroundProcess = _foregroundProcessPath is not null;
        BindForegroundProcessCheckBox.IsEnabled = hasForegroundProcess;
        ForegroundProcessTextBlock.Text = hasForegroundProcess
            ? $"当前前台进程：{_foregroundProcessPath}"
            : "未能识别当前前台进程，无法建立进程绑定。";
        ForegroundProcessTextBlock.ToolTip = hasForegroundProcess ? _foregroundProcessPath : null;

        // With item titles unsupported, the box is disabled and the hint is shown, and
        // ConfirmButton_Click then ignores any text in the box.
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

    private void InputTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Clearing only when a message is visible avoids rewriting the text block on every
        // keystroke.
        if (ValidationTextBlock.Visibility == Visibility.Visible)
        {
            ClearValidation();
        }
    }

    private void ConfirmButton_Click(object sender, RoutedEventArgs e)
    {
        var groupTitle = (GroupNameTextBox.Text ?? string.Empty).Trim();
        // For example, input "  " trims to "" and is rejected, leaving the dialog open.
        if (groupTitle.Length == 0)
        {
            ShowValidation("请输入分组名称。");
            GroupNameTextBox.Focus();
            return;
        }

        var itemTitle = _itemTitleSupported
            ? (ItemTitleTextBox.Text ?? string.Empty).Trim()
            : string.Empty;
        // An empty item title becomes null, and binding counts only if the checkbox is both
        // enabled (a process path exists) and checked.
        Result = new CreateCommonGroupDialogResult(
            groupTitle,
            itemTitle.Length == 0 ? null : itemTitle,
            BindForegroundProcessCheckBox.IsEnabled && BindForegroundProcessCheckBox.IsChecked == true);
        // Setting DialogResult on a modal window closes it and makes ShowDialog return true.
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
