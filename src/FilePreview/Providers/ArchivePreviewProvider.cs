/*
 * Builds a read-only list of a ZIP file's entries for the preview window. CreateAsync runs
 * ReadEntries on a thread-pool task, and that method turns at most MaximumItems entries into
 * ArchiveEntryItem records, each with size strings already formatted and an icon key from
 * GetIconPath. Those records are then bound to a three-column GridView, whose path column uses the
 * template from CreatePathTemplate. The status items report how many entries are listed, the
 * file's size on disk, and a note when the listing stopped early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using ValroTra.FilePreview.Abstractions;
using ValroTra.FilePreview.Models;
using ValroTra.UI.Controls;

namespace ValroTra.FilePreview.Providers;

internal sealed class ArchivePreviewProvider : IFilePreviewProvider
{
    /// <summary>
    /// Caps the number of entries read, and the truncation note quotes this same value.
    /// </summary>
    private const int MaximumItems = 3000;

    public string Name => "ZIP";

    public bool CanPreview(FilePreviewRequest request)
    {
        // Uses exact string equality, so the extension must arrive as ".zip" with the dot and in
        // lowercase.
        return !request.IsDirectory && request.Extension is ".zip";
    }

    public async Task<FilePreviewContent> CreateAsync(
        FilePreviewRequest request,
        CancellationToken cancellationToken)
    {
        // The token is checked once per entry inside ReadEntries, so a cancelled preview stops
        // partway through the archive by throwing OperationCanceledException.
        var result = await Task.Run(
            () => ReadEntries(request.Path, cancellationToken),
            cancellationToken);
        var listView = new ListView
        {
            BorderThickness = new Thickness(0d),
            ItemsSource = result.Items
        };
        var view = new GridView();
        view.Columns.Add(new GridViewColumn
        {
            Header = "路径",
            CellTemplate = CreatePathTemplate(),
            Width = 500d
        });
        view.Columns.Add(new GridViewColumn
        {
            Header = "大小",
            DisplayMemberBinding = new Binding("Size"),
            Width = 110d
        });
        view.Columns.Add(new GridViewColumn
        {
            Header = "压缩后",
            DisplayMemberBinding = new Binding("CompressedSize"),
            Width = 110d
        });
        listView.View = view;

        // Counts only the listed items, so a truncated archive reports MaximumItems rather than
        // its true total.
        var statuses = new List<PreviewStatusItem>
        {
            new("项目", result.Items.Count.ToString()),
            new("大小", ProviderUtilities.FormatFileSize(new FileInfo(request.Path).Length))
        };
        if (result.Truncated)
        {
            statuses.Add(new PreviewStatusItem("状态", $"仅显示前 {MaximumItems} 项"));
        }

        return new FilePreviewContent(
            listView,
            statuses,
            new Size(840d, 560d));
    }

    private static DataTemplate CreatePathTemplate()
    {
        var template = new DataTemplate(typeof(ArchiveEntryItem));
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);

        var icon = new FrameworkElementFactory(typeof(IconControl));
        icon.SetValue(FrameworkElement.WidthProperty, 18d);
        icon.SetValue(FrameworkElement.HeightProperty, 18d);
        icon.SetValue(FrameworkElement.MarginProperty, new Thickness(4d, 0d, 8d, 0d));
        icon.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        icon.SetValue(DockPanel.DockProperty, Dock.Left);
        // StringFormat adds a prefix to the key, so "file.txt" becomes "icon:file.txt". OneTime is
        // enough because the records never change.
        icon.SetBinding(
            IconControl.IconProperty,
            new Binding("IconPath") { StringFormat = "icon:{0}", Mode = BindingMode.OneTime });

        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        text.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        text.SetBinding(TextBlock.TextProperty, new Binding("FullName") { Mode = BindingMode.OneTime });
        panel.AppendChild(icon);
        panel.AppendChild(text);
        template.VisualTree = panel;
        return template;
    }

    private static ArchiveReadResult ReadEntries(string path, CancellationToken cancellationToken)
    {
        using ZipArchive archive = ZipFile.OpenRead(path);
        // Takes the smaller of the entry count and the cap, so a 10-entry archive allocates 10
        // slots and a 5000-entry archive allocates 3000.
        var entries = new List<ArchiveEntryItem>(Math.Min(archive.Entries.Count, MaximumItems));
        var truncated = false;
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Runs before the add, so the flag is set only when a 3001st entry exists. An archive
            // of exactly 3000 entries is not marked truncated.
            if (entries.Count >= MaximumItems)
            {
                truncated = true;
                break;
            }

            // An entry whose full name ends in a slash has an empty Name, and it is treated as a
            // folder with blank size columns.
            var isDirectory = string.IsNullOrEmpty(entry.Name);
            entries.Add(new ArchiveEntryItem(
                entry.FullName,
                GetIconPath(entry, isDirectory),
                isDirectory ? string.Empty : ProviderUtilities.FormatFileSize(entry.Length),
                isDirectory ? string.Empty : ProviderUtilities.FormatFileSize(entry.CompressedLength)));
        }

        return new ArchiveReadResult(entries, truncated);
    }

    private static string GetIconPath(ZipArchiveEntry entry, bool isDirectory)
    {
        if (isDirectory)
        {
            return ".folder";
        }

        // For example, "Report.PDF" yields "file.pdf", and a name without a dot yields plain
        // "file".
        var extension = Path.GetExtension(entry.Name);
        return string.IsNullOrEmpty(extension)
            ? "file"
            : $"file{extension.ToLowerInvariant()}";
    }

    private sealed record ArchiveReadResult(
        IReadOnlyList<ArchiveEntryItem> Items,
        bool Truncated);

    private sealed record ArchiveEntryItem(
        string FullName,
        string IconPath,
        string Size,
        string CompressedSize);
}
