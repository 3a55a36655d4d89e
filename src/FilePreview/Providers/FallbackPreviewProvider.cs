/*
 * Builds a plain information panel for any path, showing its name, a message chosen by whether the
 * request is a folder, and status items. A file gets its format and, when its length can be read,
 * the size details from ProviderUtilities; a folder gets a folder type. The modified time is added
 * only for existing paths whose timestamp reads without IO or access errors.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValroTra.FilePreview;
using ValroTra.FilePreview.Abstractions;
using ValroTra.FilePreview.Models;

namespace ValroTra.FilePreview.Providers;

internal sealed class FallbackPreviewProvider : IFilePreviewProvider
{
    public string Name => "文件信息";

    /// <summary>
    /// Accepts every request, so it can serve when no other provider matches.
    /// </summary>
    public bool CanPreview(FilePreviewRequest request) => true;

    public Task<FilePreviewContent> CreateAsync(FilePreviewRequest request, CancellationToken cancellationToken)
    {
        // The only cancellation check; everything after runs synchronously and is wrapped in a
        // completed task.
        cancellationToken.ThrowIfCancellationRequested();

        FileSystemInfo info = request.IsDirectory
            ? new DirectoryInfo(request.Path)
            : new FileInfo(request.Path);

        var panel = new StackPanel
        {
            Margin = new Thickness(32),
            VerticalAlignment = VerticalAlignment.Center,
        };

        var nameTextBox = CreateSelectableText(info.Name);
        nameTextBox.FontSize = 24;
        nameTextBox.FontWeight = FontWeights.SemiBold;
        panel.Children.Add(nameTextBox);

        var messageTextBox = CreateSelectableText(request.IsDirectory
            ? "无法读取此文件夹内容"
            : "此格式暂不支持内容预览");
        messageTextBox.Margin = new Thickness(0, 12, 0, 0);
        messageTextBox.Foreground = Brushes.Gray;
        messageTextBox.FontSize = 14;
        panel.Children.Add(messageTextBox);

        var statusItems = new List<PreviewStatusItem>();
        // A missing path still yields a panel with its name and format, just without size or
        // modified time.
        var exists = info.Exists;
        if (info is FileInfo file)
        {
            if (exists && TryRead(() => file.Length, out var sizeBytes))
            {
                statusItems.AddRange(ProviderUtilities.CreateFileStatus(request.Extension, sizeBytes));
            }
            else
            {
                statusItems.Add(new PreviewStatusItem("格式", ProviderUtilities.FormatExtension(request.Extension)));
            }
        }
        else
        {
            statusItems.Add(new PreviewStatusItem("类型", "文件夹"));
        }

        if (exists && TryRead(() => info.LastWriteTime, out var modified))
        {
            statusItems.Add(new PreviewStatusItem("修改", modified.ToString("yyyy-MM-dd HH:mm")));
        }

        return Task.FromResult(new FilePreviewContent(
            panel,
            statusItems,
            preferredSize: new Size(720, 440)));
    }

    /// <summary>
    /// A read-only, borderless TextBox is used instead of a TextBlock so the user can select and
    /// copy the text.
    /// </summary>
    private static TextBox CreateSelectableText(string text)
    {
        return new TextBox
        {
            Text = text,
            IsReadOnly = true,
            IsTabStop = false,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
        };
    }

    /// <summary>
    /// Only IO and access exceptions are swallowed; any other exception propagates to the caller.
    /// On failure value is default and must not be used.
    /// </summary>
    private static bool TryRead<T>(Func<T> read, out T value)
    {
        try
        {
            value = read();
            return true;
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }

        value = default!;
        return false;
    }
}
