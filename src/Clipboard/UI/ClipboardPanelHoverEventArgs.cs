/*
 * Clipboard window layout modes and the scopes an item menu belongs to.
 */
namespace ValroTra.Clipboard.UI;

internal enum ClipboardWindowLayoutMode
{
    Normal,
    Manage,
    CommonOverview,
    Collapsed
}

internal enum ClipboardItemMenuScope
{
    History,
    Common,
    CommonOverview,
    Recent
}
