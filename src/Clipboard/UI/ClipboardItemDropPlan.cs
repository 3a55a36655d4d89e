/*
 * What a drop of clipboard items does: copy history items (Copy) or move group items (Move) into
 * TargetGroup, placed before BeforeItem, or at the end when it is null.
 */
using System.Windows;

namespace ValroTra.Clipboard.UI;

internal sealed record ClipboardItemDropPlan(
    IReadOnlyList<ClipboardItem> Items,
    CommonGroup TargetGroup,
    ClipboardItem? BeforeItem,
    DragDropEffects Effect);
