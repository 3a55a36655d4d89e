/*
 * Outcomes a paste attempt can report. It is either success or the step that failed: finding items
 * and the target, writing or checking the clipboard, or sending input.
 */
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Forms;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;
using Clipboard = System.Windows.Clipboard;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using IDataObject = System.Windows.IDataObject;

namespace ValroTra.Clipboard.Services;

internal enum ClipboardPasteResult
{
    Success,
    NoItems,
    TargetUnavailable,
    TargetActivationFailed,
    ClipboardWriteFailed,
    ClipboardVerificationUnavailable,
    TargetChanged,
    ClipboardChanged,
    InputFailed,
    ModifierKeysHeld,
    ClipboardStateUnavailable
}
