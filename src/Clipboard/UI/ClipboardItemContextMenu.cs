/*
 * Small helpers for context menus whose entries are found by their Tag.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValroTra.Clipboard.UI;

internal static class ClipboardItemContextMenu
{
    /// <summary>
    /// Gives the entry tagged with tag exactly one Click subscription to handler, however often
    /// the menu is configured.
    /// </summary>
    internal static void ConfigureClick(ContextMenu menu, string tag, RoutedEventHandler handler)
    {
        foreach (var item in menu.Items.OfType<MenuItem>().Where(item => Equals(item.Tag, tag)))
        {
            item.Click -= handler;
            item.Click += handler;
        }
    }
}
