/*
 * The preview components in the order the preview window asks them: directory, shortcut, ZIP,
 * web, text, and the fallback information panel last, since it accepts every path. The fallback
 * also shows a path whose own provider failed.
 */
using ValroTra.FilePreview.Abstractions;
using ValroTra.FilePreview.Models;
using ValroTra.FilePreview.Providers;

namespace ValroTra.FilePreview;

internal static class FilePreviewProviders
{
    public static FallbackPreviewProvider Fallback { get; } = new();

    public static IReadOnlyList<IFilePreviewProvider> All { get; } =
    [
        new DirectoryPreviewProvider(),
        new ShellLinkPreviewProvider(),
        new ArchivePreviewProvider(),
        new WebPreviewProvider(),
        new TextPreviewProvider(),
        Fallback,
    ];

    /// <summary>
    /// 第一个接受该路径的预览组件。
    /// </summary>
    public static IFilePreviewProvider Select(FilePreviewRequest request) => All.First(provider => provider.CanPreview(request));
}
