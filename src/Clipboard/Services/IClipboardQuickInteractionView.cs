/*
 * Contract for a quick clipboard view. It exposes its dispatcher, visibility and handle, plus
 * calls to show, place, expand, collapse, focus and close it and to sync its selection.
 */
using System.Windows.Threading;

namespace ValroTra.Clipboard.Services;

internal interface IClipboardQuickInteractionView
{
    Dispatcher Dispatcher { get; }
    bool IsVisible { get; }
    nint Handle { get; }

    void SetQuickStyle(bool active);
    void Expand();
    void PlaceNearMouse();
    void SetHoldPasteHint(bool active);
    void Show();
    void Hide();
    void ActivateAndFocus();
    void Collapse();
    void Close();
    void SynchronizeSelection(ClipboardItem item);
}
