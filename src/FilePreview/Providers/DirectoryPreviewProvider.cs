/*
 * Lists one folder's entries as a sortable-by-nothing, folders-first grid with name, type, size
 * and modified time, plus status counts. CreateAsync reads the directory on the thread pool
 * through ReadDirectory, which returns a DirectoryResult of preformatted FileSystemEntry rows and
 * counters. It then builds a ListView whose columns use the template helpers. A ScrollChanged
 * handler calls FitColumns whenever the viewport width changes. Double-click and Return both hand
 * the selected entry's path to request.NavigateAsync.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using ValroTra.FilePreview;
using ValroTra.FilePreview.Abstractions;
using ValroTra.FilePreview.Models;

namespace ValroTra.FilePreview.Providers;

internal sealed class DirectoryPreviewProvider : IFilePreviewProvider
{
    /// <summary>
    /// Upper bound on listed entries. ReadDirectory stops before adding the 2,001st entry, so Items
    /// never exceeds this value and the status bar reports the cap.
    /// </summary>
    private const int MaximumItems = 2_000;

    public string Name => "目录";

    public bool CanPreview(FilePreviewRequest request) => request.IsDirectory;

    public async Task<FilePreviewContent> CreateAsync(FilePreviewRequest request, CancellationToken cancellationToken)
    {
        // The file-system walk runs off the calling thread; the controls below are only created
        // after the await resumes.
        var result = await Task.Run(() => ReadDirectory(request.Path, cancellationToken), cancellationToken);

        var listView = new ListView
        {
            BorderThickness = new Thickness(0),
            ItemsSource = result.Items,
        };
        // With horizontal scrolling off, the viewport width is the visible width, so FitColumns
        // shrinks columns instead of letting the grid scroll sideways.
        ScrollViewer.SetHorizontalScrollBarVisibility(listView, ScrollBarVisibility.Disabled);
        var gridView = new GridView();
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "名称",
            CellTemplate = CreateNameTemplate(),
            Width = 360,
        });
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "类型",
            CellTemplate = CreateTextTemplate(nameof(FileSystemEntry.Type)),
            Width = 100,
        });
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "大小",
            CellTemplate = CreateTextTemplate(nameof(FileSystemEntry.Size)),
            Width = 100,
        });
        gridView.Columns.Add(new GridViewColumn
        {
            Header = "修改时间",
            CellTemplate = CreateTextTemplate(nameof(FileSystemEntry.Modified)),
            Width = 160,
        });
        listView.View = gridView;
        // Column indexes used by FitColumns follow the order of the Add calls above: 0 name, 1
        // type, 2 size, 3 modified.
        listView.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            // ScrollChanged also fires for offset and extent changes; only a viewport width change
            // needs the columns refitted.
            if (e.ViewportWidthChange == 0)
            {
                return;
            }

            // The event bubbles, so a ScrollViewer nested inside this list could raise it; only
            // the one templated by this ListView is measured.
            if (e.OriginalSource is not ScrollViewer { TemplatedParent: ListView owner } scrollViewer || owner != listView)
            {
                return;
            }

            FitColumns(gridView, scrollViewer.ViewportWidth);
        }));
        listView.MouseDoubleClick += async (_, _) =>
        {
            if (listView.SelectedItem is FileSystemEntry item)
            {
                await request.NavigateAsync(item.Path);
            }
        };
        listView.KeyDown += async (_, e) =>
        {
            if (e.Key is Key.Return && listView.SelectedItem is FileSystemEntry item)
            {
                // Marked handled before the await so the Return press stops routing once
                // navigation starts.
                e.Handled = true;
                await request.NavigateAsync(item.Path);
            }
        };

        // Skipped and truncation entries are spread in only when they apply, so a clean, complete
        // read shows just the three counts.
        IReadOnlyList<PreviewStatusItem> statusItems =
        [
            new PreviewStatusItem("项目", result.Items.Count.ToString()),
            new PreviewStatusItem("文件夹", result.DirectoryCount.ToString()),
            new PreviewStatusItem("文件", result.FileCount.ToString()),
            .. result.SkippedCount > 0 ? new[] { new PreviewStatusItem("跳过", result.SkippedCount.ToString()) } : [],
            .. result.Truncated ? new[] { new PreviewStatusItem("状态", $"仅显示前 {MaximumItems} 项") } : [],
        ];

        return new FilePreviewContent(
            listView,
            statusItems,
            preferredSize: new Size(840, 560));
    }

    private static void FitColumns(GridView gridView, double viewportWidth)
    {
        // Reserves 16 units of the viewport and clamps at zero so a tiny viewport cannot yield
        // negative widths.
        var availableWidth = Math.Max(0, viewportWidth - 16);
        // Type, size and modified keep full width until 560 units are available, then shrink
        // proportionally; the name column takes whatever is left. Example: viewport 416 gives 400,
        // scale about 0.714, widths 71, 71, 114 and a name column of 400 − 256 = 144.
        var scale = Math.Min(1, availableWidth / 560);
        gridView.Columns[1].Width = Math.Floor(100 * scale);
        gridView.Columns[2].Width = Math.Floor(100 * scale);
        gridView.Columns[3].Width = Math.Floor(160 * scale);
        gridView.Columns[0].Width = Math.Max(0, availableWidth - gridView.Columns[1].Width - gridView.Columns[2].Width - gridView.Columns[3].Width);
    }

    private static DataTemplate CreateTextTemplate(string propertyName)
    {
        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        textFactory.SetValue(TextBlock.VerticalAlignmentProperty, VerticalAlignment.Center);
        textFactory.SetBinding(TextBlock.TextProperty, new Binding(propertyName));
        // The tooltip repeats the bound value so text cut off by the ellipsis can still be read in
        // full.
        textFactory.SetBinding(FrameworkElement.ToolTipProperty, new Binding(propertyName));
        return new DataTemplate(typeof(FileSystemEntry))
        {
            VisualTree = textFactory,
        };
    }

    private static DataTemplate CreateNameTemplate()
    {
        var template = new DataTemplate(typeof(FileSystemEntry));
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);

        var iconFactory = new FrameworkElementFactory(typeof(ValroTra.UI.Controls.IconControl));
        iconFactory.SetValue(FrameworkElement.WidthProperty, 18.0);
        iconFactory.SetValue(FrameworkElement.HeightProperty, 18.0);
        iconFactory.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 8, 0));
        iconFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        iconFactory.SetValue(DockPanel.DockProperty, Dock.Left);
        // The icon is keyed by the entry path prefixed with "icon:"; OneTime because entries are
        // immutable records.
        iconFactory.SetBinding(ValroTra.UI.Controls.IconControl.IconProperty, new Binding(nameof(FileSystemEntry.Path))
        {
            StringFormat = "icon:{0}",
            Mode = BindingMode.OneTime,
        });

        var textFactory = new FrameworkElementFactory(typeof(TextBlock));
        textFactory.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        textFactory.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        textFactory.SetBinding(FrameworkElement.ToolTipProperty, new Binding(nameof(FileSystemEntry.Name)));
        textFactory.SetBinding(TextBlock.TextProperty, new Binding(nameof(FileSystemEntry.Name)) { Mode = BindingMode.OneTime });

        panel.AppendChild(iconFactory);
        panel.AppendChild(textFactory);
        template.VisualTree = panel;
        return template;
    }

    private static DirectoryResult ReadDirectory(string path, CancellationToken cancellationToken)
    {
        var items = new List<FileSystemEntry>();
        var directories = 0;
        var files = 0;
        var skipped = 0;
        var truncated = false;

        // Errors from opening the folder itself are not caught here and propagate out of
        // CreateAsync; only per-entry failures are counted as skipped.
        foreach (var childPath in Directory.EnumerateFileSystemEntries(path))
        {
            // Cancellation is checked once per entry and surfaces as OperationCanceledException
            // through the Task.Run.
            cancellationToken.ThrowIfCancellationRequested();

            // Truncated becomes true only when at least one more entry exists beyond the cap.
            if (items.Count >= MaximumItems)
            {
                truncated = true;
                break;
            }

            try
            {
                var isDirectory = Directory.Exists(childPath);
                FileSystemInfo info = isDirectory ? new DirectoryInfo(childPath) : new FileInfo(childPath);
                var size = info is FileInfo file ? file.Length : 0;
                // Only the last extension is used, so "archive.tar.gz" shows "GZ"; a name with no
                // extension gets the generic file label.
                var extension = Path.GetExtension(childPath).TrimStart('.').ToUpperInvariant();
                items.Add(new FileSystemEntry(
                    ProviderUtilities.GetDisplayName(childPath),
                    childPath,
                    isDirectory ? "文件夹" : string.IsNullOrEmpty(extension) ? "文件" : extension,
                    isDirectory ? string.Empty : ProviderUtilities.FormatFileSize(size),
                    info.LastWriteTime.ToString("yyyy-MM-dd HH:mm"),
                    isDirectory));

                if (isDirectory)
                {
                    directories++;
                }
                else
                {
                    files++;
                }
            }
            catch (IOException)
            {
                // Entries whose metadata cannot be read are dropped, so Items.Count always equals
                // DirectoryCount plus FileCount.
                skipped++;
            }
            catch (UnauthorizedAccessException)
            {
                skipped++;
            }
        }

        // Sorting happens after the cap, so a truncated listing holds the first entries in
        // enumeration order, not the alphabetically first. Directories sort ahead because true
        // compares greater than false; ties fall back to a case-insensitive current-culture name
        // comparison.
        items.Sort((left, right) =>
        {
            var directoryOrder = right.IsDirectory.CompareTo(left.IsDirectory);
            return directoryOrder == 0
                ? StringComparer.CurrentCultureIgnoreCase.Compare(left.Name, right.Name)
                : directoryOrder;
        });

        return new DirectoryResult(items, directories, files, skipped, truncated);
    }

    private sealed record DirectoryResult(
        IReadOnlyList<FileSystemEntry> Items,
        int DirectoryCount,
        int FileCount,
        int SkippedCount,
        bool Truncated);

    /// <summary>
    /// All display columns are preformatted strings; a directory's Size is empty.
    /// </summary>
    private sealed record FileSystemEntry(
        string Name,
        string Path,
        string Type,
        string Size,
        string Modified,
        bool IsDirectory);
}
