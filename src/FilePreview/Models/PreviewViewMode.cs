/*
 * Picks whether a file preview shows rendered output or the file's source.
 */
namespace ValroTra.FilePreview.Models;

internal enum PreviewViewMode
{
    Preview,
    Source,
}
