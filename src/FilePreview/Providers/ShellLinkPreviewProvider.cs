/*
 * Builds a preview for .lnk shortcut files. CanPreview accepts only non-directory requests whose
 * extension is .lnk, in any letter case. CreateAsync reads the link once into a ShellLinkInfo
 * record and checks whether the target exists on disk. It then builds a scrollable WPF view with
 * status items: a header holding the shortcut's icon and name, followed by label/value rows. Blank
 * fields are left out, except the target row, which is always shown with its copy and locate
 * buttons. All work runs synchronously and is returned as a completed task.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValroTra.FilePreview.Abstractions;
using ValroTra.FilePreview.Models;
using ValroTra.UI.Controls;
using ValroTra.Utilities;
using MessageBox = System.Windows.MessageBox;

namespace ValroTra.FilePreview.Providers;

/// <summary>
/// .lnk 快捷方式预览（使用 ShellLink 工具读取目标信息）。
/// </summary>
internal sealed class ShellLinkPreviewProvider : IFilePreviewProvider
{
    public string Name => "快捷方式";

    public bool CanPreview(FilePreviewRequest request)
    {
        return !request.IsDirectory
               && string.Equals(request.Extension, ".lnk", StringComparison.OrdinalIgnoreCase);
    }

    public Task<FilePreviewContent> CreateAsync(FilePreviewRequest request, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var link = ReadLink(request.Path);

        // Cancellation is checked again after the link is read, so a cancelled request skips the
        // existence checks and view construction.
        cancellationToken.ThrowIfCancellationRequested();

        // Directory.Exists is tried first so the status can tell a folder from a file, and
        // File.Exists runs only when the target is not a directory. A blank target fails both
        // checks, so targetExists is false and the status reads unavailable.
        var targetIsDirectory = Directory.Exists(link.TargetPath);
        var targetExists = targetIsDirectory || File.Exists(link.TargetPath);

        FrameworkElement view = CreateView(request, link, targetExists);

        // FileInfo describes the .lnk file itself, so the size and modified time belong to the
        // shortcut, not to its target.
        var info = new FileInfo(request.Path);
        // File status items come first, then the target kind (folder, file or unavailable), then
        // the shortcut's local last-write time to the minute.
        IReadOnlyList<PreviewStatusItem> status =
        [
            .. ProviderUtilities.CreateFileStatus(request.Extension, info.Length),
            new PreviewStatusItem("目标", targetExists ? targetIsDirectory ? "文件夹" : "文件" : "不可用"),
            new PreviewStatusItem("修改", info.LastWriteTime.ToString("yyyy-MM-dd HH:mm"))
        ];

        return Task.FromResult(new FilePreviewContent(view, status, new Size(760, 520)));
    }

    /// <summary>
    /// Every field is copied out while the ShellLink is inside a using block, so the link object is
    /// disposed before the plain record is returned.
    /// </summary>
    private static ShellLinkInfo ReadLink(string path)
    {
        using var link = new ShellLink(path);

        return new ShellLinkInfo(
            link.TargetPath,
            link.Arguments,
            link.WorkingDirectory,
            link.Description,
            link.IconPath,
            link.IconIndex,
            link.ShowCommand);
    }

    /// <summary>
    /// The header puts the 64-pixel icon in an auto-width column and the name and subtitle in the
    /// star column. Below it come a separator and the field rows in a fixed order. Horizontal
    /// scrolling is disabled, so long paths wrap instead of widening the panel.
    /// </summary>
    private static FrameworkElement CreateView(FilePreviewRequest request, ShellLinkInfo link, bool targetExists)
    {
        var panel = new StackPanel
        {
            Margin = new Thickness(40),
            MaxWidth = 760,
            VerticalAlignment = VerticalAlignment.Center
        };

        var header = new Grid();
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // The icon comes from the shortcut's own path, not from its target.
        var icon = new IconControl
        {
            Icon = request.Path,
            Width = 64,
            Height = 64,
            PreferredIconPixels = 64,
            Margin = new Thickness(0, 0, 20, 0),
            VerticalAlignment = VerticalAlignment.Center
        };

        var headerText = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        
        var titleBox = CreateSelectableText(Path.GetFileName(request.Path));
        titleBox.FontSize = 24;
        titleBox.FontWeight = FontWeights.SemiBold;
        headerText.Children.Add(titleBox);

        var subtitle = new TextBlock
        {
            Text = "Windows 快捷方式",
            Margin = new Thickness(1, 5, 0, 0),
            Foreground = Brushes.Gray,
            FontSize = 13
        };
        headerText.Children.Add(subtitle);

        // Only the text needs an explicit column; the icon stays in the default column 0.
        Grid.SetColumn(headerText, 1);
        header.Children.Add(icon);
        header.Children.Add(headerText);

        panel.Children.Add(header);

        panel.Children.Add(new Separator { Margin = new Thickness(0, 24, 0, 18) });

        AddTargetField(panel, link.TargetPath, targetExists);
        AddField(panel, "参数", link.Arguments);
        AddField(panel, "工作目录", link.WorkingDirectory);
        AddField(panel, "描述", link.Description);
        // Path and index are joined as "path, index", so app.exe with index 2 shows "app.exe, 2".
        // A blank path gives an empty string, which makes AddField drop the row even when the
        // index is nonzero.
        AddField(panel, "图标",
            string.IsNullOrWhiteSpace(link.IconPath) ? string.Empty : $"{link.IconPath}, {link.IconIndex}");
        AddField(panel, "启动方式", FormatShowCommand(link.ShowCommand));

        return new ScrollViewer
        {
            Content = panel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
    }

    /// <summary>
    /// Unlike AddField, this row is added even for a blank target, which shows placeholder text
    /// instead. CreateFieldRow supplies columns 0 and 1, and the two auto columns added here hold
    /// the buttons at 2 and 3.
    /// </summary>
    private static void AddTargetField(StackPanel panel, string targetPath, bool targetExists)
    {
        var hasTarget = !string.IsNullOrWhiteSpace(targetPath);
        var row = CreateFieldRow("目标");
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = CreateSelectableText(hasTarget ? targetPath : "未提供文件系统路径");
        text.Margin = new Thickness(0, 1, 8, 1);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        var copyButton = CreateIconButton("fa:Regular_Copy", "复制目标路径");
        // Copy needs only a non-blank path, while locate needs the target to exist, so the path of
        // a missing target can still be copied.
        copyButton.IsEnabled = hasTarget;
        copyButton.Click += (_, _) => CopyTargetPath(targetPath);
        Grid.SetColumn(copyButton, 2);
        row.Children.Add(copyButton);

        var locateButton = CreateIconButton("fa:Regular_FolderOpen", targetExists ? "在资源管理器中定位" : "目标不存在，无法定位");
        locateButton.IsEnabled = targetExists;
        locateButton.Click += (_, _) => AppHelper.OpenPathInExplorer(targetPath);
        // The tooltip stays visible while the locate button is disabled, so it can explain why
        // locating is unavailable.
        ToolTipService.SetShowOnDisabled(locateButton, true);
        Grid.SetColumn(locateButton, 3);
        row.Children.Add(locateButton);

        panel.Children.Add(row);
    }

    private static Button CreateIconButton(string icon, string toolTip)
    {
        return new Button
        {
            Content = new IconControl { Icon = icon, Width = 15, Height = 15 },
            Width = 28,
            Height = 26,
            Margin = new Thickness(2, 0, 0, 0),
            Padding = new Thickness(5),
            VerticalAlignment = VerticalAlignment.Top,
            Focusable = false,
            ToolTip = toolTip
        };
    }

    /// <summary>
    /// Shows exactly one notification. A thrown exception and a false return from SetText both
    /// count as failure, but only the exception case adds its message on a new line.
    /// </summary>
    private static void CopyTargetPath(string targetPath)
    {
        var succeeded = false;
        string? errorMessage = null;

        try
        {
            succeeded = ClipboardHelper.SetText(targetPath);
        }
        catch (Exception ex)
        {
            errorMessage = ex.Message;
        }

        if (succeeded)
        {
            AppHelper.ShowSuccess($"已复制目标路径：{targetPath}");
        }
        else
        {
            AppHelper.ShowError($"复制目标路径失败：{targetPath}{(string.IsNullOrWhiteSpace(errorMessage) ? string.Empty : Environment.NewLine + errorMessage)}");
        }
    }

    private static void AddField(StackPanel panel, string label, string value)
    {
        // Blank or whitespace-only values produce no row at all.
        if (string.IsNullOrWhiteSpace(value))
        {
            return;
        }

        var row = CreateFieldRow(label);
        var text = CreateSelectableText(value);
        text.Margin = new Thickness(0, 1, 0, 1);
        Grid.SetColumn(text, 1);
        row.Children.Add(text);

        panel.Children.Add(row);
    }

    private static Grid CreateFieldRow(string label)
    {
        var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
        // A fixed 100-unit label column keeps values aligned across rows, and the value takes the
        // remaining width.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var labelBlock = new TextBlock
        {
            Text = label,
            Foreground = Brushes.Gray,
            Margin = new Thickness(0, 3, 16, 3),
            VerticalAlignment = VerticalAlignment.Top
        };
        row.Children.Add(labelBlock);
        return row;
    }

    private static TextBox CreateSelectableText(string text)
    {
        // A read-only, borderless, transparent TextBox looks like a label but still lets the user
        // select and copy the text.
        return new TextBox
        {
            Text = text,
            IsReadOnly = true,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0),
            TextWrapping = TextWrapping.Wrap,
            VerticalContentAlignment = VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Values 1, 3 and 7 map to the normal, maximized and minimized labels. Any other value is
    /// shown as its number; for example, 2 displays as "2".
    /// </summary>
    private static string FormatShowCommand(int command)
    {
        return command switch
        {
            1 => "普通窗口",
            3 => "最大化",
            7 => "最小化",
            _ => command.ToString()
        };
    }

    /// <summary>
    /// This record keeps the view and status independent of the disposed ShellLink.
    /// </summary>
    private sealed record ShellLinkInfo(
        string TargetPath,
        string Arguments,
        string WorkingDirectory,
        string Description,
        string IconPath,
        int IconIndex,
        int ShowCommand);
}
