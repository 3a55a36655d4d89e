/*
 * Formatting shared by the preview providers: file sizes in binary units, a file's format label
 * from its extension, the name shown for a path, and the format and size status items of a file.
 */
using System.IO;
using ValroTra.FilePreview.Models;

namespace ValroTra.FilePreview;

internal static class ProviderUtilities
{
    private static readonly string[] SizeUnits = ["KB", "MB", "GB", "TB"];

    /// <summary>
    /// Bytes below 1024 are shown exactly; larger sizes use the largest binary unit with at most one
    /// decimal, so 1536 gives "1.5 KB" and 32 MiB gives "32 MB".
    /// </summary>
    public static string FormatFileSize(long bytes)
    {
        if (bytes < 1024) return $"{bytes} B";
        double value = bytes;
        var unit = -1;
        while (value >= 1024 && unit < SizeUnits.Length - 1)
        {
            value /= 1024;
            unit++;
        }

        return $"{value:0.#} {SizeUnits[unit]}";
    }

    /// <summary>
    /// ".pdf" gives "PDF"; a file without an extension is a plain file.
    /// </summary>
    public static string FormatExtension(string extension)
    {
        var name = extension.TrimStart('.');
        return string.IsNullOrEmpty(name) ? "文件" : name.ToUpperInvariant();
    }

    /// <summary>
    /// The last part of the path; a drive or share root has none and is shown whole.
    /// </summary>
    public static string GetDisplayName(string path)
    {
        var name = Path.GetFileName(Path.TrimEndingDirectorySeparator(path));
        return string.IsNullOrEmpty(name) ? path : name;
    }

    /// <summary>
    /// 文件的格式和大小状态项。
    /// </summary>
    public static IReadOnlyList<PreviewStatusItem> CreateFileStatus(string extension, long size)
        => [new PreviewStatusItem("格式", FormatExtension(extension)), new PreviewStatusItem("大小", FormatFileSize(size))];
}
