/*
 * Path checks the clipboard, the launcher and the image windows share: whether a path names an
 * image (or a GIF) by its extension, and whether text names a file or folder that exists now.
 */
using System.IO;

namespace ValroTra.Utilities.Extensions;

public static class PathExtensions
{
    private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".dib", ".gif", ".tif", ".tiff", ".ico", ".webp", ".heic", ".heif", ".avif", ".jxr", ".wdp",
    };

    /// <summary>True when the path ends in an image extension WPF's codecs can read.</summary>
    public static bool IsImagePath(this string? path)
        => !string.IsNullOrWhiteSpace(path) && ImageExtensions.Contains(Path.GetExtension(path.Trim()));

    public static bool IsGifPath(this string? path)
        => !string.IsNullOrWhiteSpace(path) && string.Equals(Path.GetExtension(path.Trim()), ".gif", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads text as a fully qualified path to a file or folder that exists: surrounding spaces
    /// and one pair of double quotes go, environment variables expand, and the result is the
    /// full path without a trailing separator (except at a drive root).
    /// </summary>
    public static bool TryNormalizeExistingPath(this string? text, out string path)
    {
        path = string.Empty;
        var candidate = (text ?? string.Empty).Trim();
        if (candidate.Length >= 2 && candidate[0] == '"' && candidate[^1] == '"') candidate = candidate[1..^1].Trim();
        if (candidate.Length == 0 || candidate.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
        candidate = Environment.ExpandEnvironmentVariables(candidate);
        if (!Path.IsPathFullyQualified(candidate)) return false;
        try
        {
            candidate = Path.GetFullPath(candidate);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
        var root = Path.GetPathRoot(candidate);
        if (candidate.Length > (root?.Length ?? 0)) candidate = Path.TrimEndingDirectorySeparator(candidate);
        if (!File.Exists(candidate) && !Directory.Exists(candidate)) return false;
        path = candidate;
        return true;
    }
}
