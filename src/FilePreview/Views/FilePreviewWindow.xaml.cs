/*
 * Shows one path at a time through the first preview component that accepts it, and follows the
 * navigation that the component asks for (a folder's double-click opens the child in the same
 * window). Each load gets its own cancellation source: a new path or closing cancels the load in
 * flight and disposes the content shown before. A component that fails is replaced by the fallback
 * information panel, with the error in the status bar. The toolbar offers what the content
 * supports: the preview/source switch, editing and saving text in place, and copying the full text.
 * Unsaved edits are offered for saving before the window moves on or closes. ShowPreview reuses
 * the open window, so repeated previews don't pile up.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Input;
using ValroTra.FilePreview.Models;
using ValroTra.Utilities;
using MessageBox = System.Windows.MessageBox;

namespace ValroTra.FilePreview.Views;

/// <summary>
/// 文件预览窗口。
/// </summary>
public partial class FilePreviewWindow : Window
{
    private static FilePreviewWindow? _current;
    private FilePreviewContent? _content;
    private CancellationTokenSource? _contentCancellation;
    private bool _isClosed;

    public FilePreviewWindow()
    {
        InitializeComponent();
        UpdateActions();
    }

    /// <summary>
    /// 在预览窗口中显示路径；窗口已打开时切换到该路径并激活。
    /// </summary>
    /// <param name="path">文件或文件夹路径。</param>
    public static void ShowPreview(string path)
    {
        var window = _current ?? new FilePreviewWindow();
        _current = window;
        if (!window.IsVisible) window.Show();
        window.Activate();
        _ = window.NavigateAsync(path);
    }

    /// <summary>
    /// 预览路径，替换并释放当前内容。
    /// </summary>
    internal async Task NavigateAsync(string path)
    {
        if (_isClosed || !ConfirmLeaveEdit()) return;
        var cancellation = new CancellationTokenSource();
        ReleaseContent();
        _contentCancellation = cancellation;
        HideError();
        StatusItemsControl.ItemsSource = null;
        PathTextBlock.Text = path;
        FilePreviewContent? content = null;
        try
        {
            var request = new FilePreviewRequest(path, NavigateAsync);
            Title = $"{ProviderUtilities.GetDisplayName(request.Path)} - 文件预览";
            PathTextBlock.Text = request.Path;
            try
            {
                content = await FilePreviewProviders.Select(request).CreateAsync(request, cancellation.Token);
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !cancellation.IsCancellationRequested)
            {
                ShowError($"预览失败：{ex.Message}");
                content = await FilePreviewProviders.Fallback.CreateAsync(request, cancellation.Token);
            }
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            return;
        }
        catch (Exception ex)
        {
            ShowError($"预览失败：{ex.Message}");
            return;
        }

        // A newer navigation or closing has taken over while this content was being built.
        if (!ReferenceEquals(_contentCancellation, cancellation) || _isClosed)
        {
            content.Dispose();
            return;
        }

        _content = content;
        ContentHost.Content = content.View;
        StatusItemsControl.ItemsSource = content.StatusItems;
        if (content.PreferredSize is Size size)
        {
            Width = size.Width;
            Height = size.Height;
        }

        if (content.EditSession is not null) content.EditSession.StateChanged += EditSession_StateChanged;
        UpdateActions();
    }

    private async void SwitchViewButton_Click(object sender, RoutedEventArgs e)
    {
        var content = _content;
        if (content is null || !content.CanSwitchView) return;
        try
        {
            var mode = content.ViewMode == PreviewViewMode.Preview ? PreviewViewMode.Source : PreviewViewMode.Preview;
            await content.SetViewModeAsync(mode, _contentCancellation?.Token ?? CancellationToken.None);
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }
        catch (Exception ex)
        {
            ShowError($"切换视图失败：{ex.Message}");
        }

        if (ReferenceEquals(content, _content)) UpdateActions();
    }

    private void EditButton_Click(object sender, RoutedEventArgs e)
    {
        _content?.EditSession?.BeginEdit();
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        TrySave();
    }

    private async void CopyButton_Click(object sender, RoutedEventArgs e)
    {
        var content = _content;
        if (content is null || !content.CanCopyText) return;
        try
        {
            var text = await content.LoadCopyTextAsync(_contentCancellation?.Token ?? CancellationToken.None);
            if (ClipboardHelper.SetText(text)) AppHelper.ShowSuccess($"已复制全文（{text.Length:N0} 字符）");
            else AppHelper.ShowError("复制全文失败。");
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            AppHelper.ShowError($"复制全文失败：{ex.Message}");
        }
    }

    /// <summary>
    /// Esc closes the window and Ctrl+S saves an edit; keys that the content or the editor handle
    /// first don't reach here.
    /// </summary>
    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (_content?.TryHandleKey(e.Key, Keyboard.Modifiers) == true)
        {
            e.Handled = true;
        }
        else if (e.Key == Key.S && Keyboard.Modifiers == ModifierKeys.Control && _content?.EditSession?.IsEditing == true)
        {
            e.Handled = true;
            TrySave();
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            Close();
        }
    }

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (!ConfirmLeaveEdit()) e.Cancel = true;
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _isClosed = true;
        if (ReferenceEquals(_current, this)) _current = null;
        ReleaseContent();
    }

    private void EditSession_StateChanged(object? sender, EventArgs e) => UpdateActions();

    /// <summary>
    /// Asks whether unsaved edits are saved first; false keeps the current content.
    /// </summary>
    private bool ConfirmLeaveEdit()
    {
        if (_content?.EditSession?.IsModified != true) return true;
        var answer = MessageBox.Show(this, "文件已修改，是否保存？", "文件预览", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        return answer switch
        {
            MessageBoxResult.Yes => TrySave(),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    private bool TrySave()
    {
        var session = _content?.EditSession;
        if (session is not { IsModified: true }) return true;
        try
        {
            session.Save();
            HideError();
            AppHelper.ShowSuccess($"已保存（{ProviderUtilities.FormatFileSize(session.SavedByteCount)}）");
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or EncoderFallbackException)
        {
            ShowError($"保存失败：{ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Cancels the load in flight and disposes the content shown.
    /// </summary>
    private void ReleaseContent()
    {
        var cancellation = _contentCancellation;
        _contentCancellation = null;
        cancellation?.Cancel();
        cancellation?.Dispose();
        var content = _content;
        _content = null;
        ContentHost.Content = null;
        if (content is null) return;
        if (content.EditSession is not null) content.EditSession.StateChanged -= EditSession_StateChanged;
        content.Dispose();
        UpdateActions();
    }

    private void UpdateActions()
    {
        var content = _content;
        var session = content?.EditSession;
        SwitchViewButton.Visibility = content?.CanSwitchView == true ? Visibility.Visible : Visibility.Collapsed;
        SwitchViewButton.Content = content?.ViewMode == PreviewViewMode.Source ? "预览" : "源码";
        EditButton.Visibility = session is { IsEditing: false } ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.Visibility = session is { IsEditing: true } ? Visibility.Visible : Visibility.Collapsed;
        SaveButton.IsEnabled = session?.IsModified == true;
        CopyButton.Visibility = content?.CanCopyText == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ShowError(string message)
    {
        ErrorTextBlock.Text = message;
        ErrorTextBlock.ToolTip = message;
        ErrorTextBlock.Visibility = Visibility.Visible;
    }

    private void HideError()
    {
        ErrorTextBlock.Text = string.Empty;
        ErrorTextBlock.ToolTip = null;
        ErrorTextBlock.Visibility = Visibility.Collapsed;
    }
}
