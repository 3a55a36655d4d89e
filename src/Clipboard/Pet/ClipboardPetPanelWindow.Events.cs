/*
 * Holds the rest of the panel's state: the tool-tip elements disabled while an item menu is open,
 * the native handle exposed to the owner, and the events through which the owner follows hover,
 * drags, pinning and requests.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using ValroTra.Clipboard.UI;
using ValroTra.Clipboard.ViewModels;

namespace ValroTra.Clipboard.Pet;

internal sealed partial class ClipboardPetPanelWindow : Window
{
    private readonly HashSet<FrameworkElement> _suppressedToolTipElements = [];

    internal nint Handle => _handle;

    internal event EventHandler? PointerEntered;
    internal event EventHandler? PointerExited;
    internal event EventHandler? ItemDragStarted;
    internal event EventHandler? ItemDragCompleted;
    internal event EventHandler? PanelDragStarted;
    internal event EventHandler? PanelDragCompleted;
    internal event EventHandler? PinStateChanged;
    internal event EventHandler? SettingsRequested;
    internal event EventHandler? MoreHistoryRequested;
}
