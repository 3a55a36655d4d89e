/*
 * Contract for preview components: CanPreview decides whether a request fits, then CreateAsync
 * builds its content, which the token can cancel.
 */
using ValroTra.FilePreview.Models;

namespace ValroTra.FilePreview.Abstractions;

internal interface IFilePreviewProvider
{
    string Name { get; }

    bool CanPreview(FilePreviewRequest request);
    Task<FilePreviewContent> CreateAsync(FilePreviewRequest request, CancellationToken cancellationToken);
}
