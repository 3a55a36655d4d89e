/*
 * A label and value pair for a preview's status items.
 */
namespace ValroTra.FilePreview.Models;

internal sealed record PreviewStatusItem(string Label, string Value);
