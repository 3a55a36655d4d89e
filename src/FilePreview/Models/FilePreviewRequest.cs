/*
 * Normalizes the requested path once: the full path, whether it is an existing directory, and a
 * lowercased extension that is empty for directories. For example, C:\Docs\Page.HTML gives .html.
 * Navigation goes to the callback given at creation.
 */
using System.IO;

namespace ValroTra.FilePreview.Models;

internal sealed class FilePreviewRequest
{
    private readonly Func<string, Task> _navigateAsync;

    internal FilePreviewRequest(string path, Func<string, Task> navigateAsync)
    {
        Path = System.IO.Path.GetFullPath(path);
        IsDirectory = Directory.Exists(Path);
        Extension = IsDirectory ? string.Empty : System.IO.Path.GetExtension(Path).ToLowerInvariant();
        _navigateAsync = navigateAsync;
    }

    public string Path { get; }
    public string Extension { get; }
    public bool IsDirectory { get; }
    public Task NavigateAsync(string path) => _navigateAsync(path);
}
