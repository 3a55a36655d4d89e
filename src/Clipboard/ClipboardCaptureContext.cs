/*
 * Carries what a custom-format capture callback is given: the clipboard data object, its format
 * list, an optional source process path and the capture time.
 */
using System.Windows;

namespace ValroTra.Clipboard;

public sealed class ClipboardCaptureContext
{
    public required IDataObject DataObject { get; init; }
    public required IReadOnlyList<string> Formats { get; init; }
    public string? SourceProcessPath { get; init; }
    public DateTime CapturedAtUtc { get; init; } = DateTime.UtcNow;
}
