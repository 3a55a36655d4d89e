/*
 * Builds WPF buttons, menu entries and context menus from a CommonItem, wiring each element to a
 * command that receives the item itself as its parameter. The Action overloads wrap the callback
 * in a DelegateCommand and defer to the ICommand overloads, which do the actual building. Every
 * element gets the item's title as its accessible name and its description as tooltip. An icon is
 * shown only when HasIcon accepts the item's Icon value.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ValroTra.UI.Commands;
using ValroTra.UI.Controls;
using ValroTra.UI.Models;

namespace ValroTra.UI;

public static class CommonItemUiFactory
{
    public static Button CreateButton(CommonItem item, Action<CommonItem> invoked, Style? style = null)
    {
        ArgumentNullException.ThrowIfNull(invoked);
        // The item is null-checked by the ICommand overload this call forwards to.
        return CreateButton(item, new DelegateCommand<CommonItem>(invoked, null), style);
    }

    public static Button CreateButton(CommonItem item, ICommand command, Style? style = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(command);

        // Passing the item as CommandParameter lets one command instance serve many elements. Tag
        // keeps the item reachable from the element. IsEnabled is assigned once here, not bound,
        // so later changes to the item are not reflected.
        var button = new Button
        {
            Command = command,
            CommandParameter = item,
            Content = CreateButtonContent(item),
            IsEnabled = item.IsEnabled,
            Tag = item,
        };

        // The style is only assigned when given, so a null argument does not overwrite a style the
        // element would otherwise pick up.
        if (style != null)
        {
            button.Style = style;
        }

        ApplyDescription(button, item);
        return button;
    }

    public static MenuItem CreateMenuItem(CommonItem item, Action<CommonItem> invoked, Style? style = null)
    {
        ArgumentNullException.ThrowIfNull(invoked);
        return CreateMenuItem(item, new DelegateCommand<CommonItem>(invoked, null), style);
    }

    public static MenuItem CreateMenuItem(CommonItem item, ICommand command, Style? style = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(command);

        var menuItem = new MenuItem
        {
            Command = command,
            CommandParameter = item,
            Header = item.Title,
            IsEnabled = item.IsEnabled,
            Tag = item,
        };

        if (style != null)
        {
            menuItem.Style = style;
        }

        if (HasIcon(item.Icon))
        {
            menuItem.Icon = new IconControl
            {
                Width = 16,
                Height = 16,
                Icon = item.Icon
            };
        }

        ApplyDescription(menuItem, item);
        return menuItem;
    }

    public static ContextMenu CreateContextMenu(
        IEnumerable<CommonItem> items,
        Action<CommonItem> invoked,
        Style? itemStyle = null)
    {
        ArgumentNullException.ThrowIfNull(invoked);
        return CreateContextMenu(items, new DelegateCommand<CommonItem>(invoked, null), itemStyle);
    }

    public static ContextMenu CreateContextMenu(
        IEnumerable<CommonItem> items,
        ICommand command,
        Style? itemStyle = null)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentNullException.ThrowIfNull(command);

        var menu = new ContextMenu();
        // All entries share the same command and differ only by CommandParameter. An empty
        // sequence yields an empty menu, and a null entry makes CreateMenuItem throw.
        foreach (var item in items)
        {
            menu.Items.Add(CreateMenuItem(item, command, itemStyle));
        }

        return menu;
    }

    private static FrameworkElement CreateButtonContent(CommonItem item)
    {
        // The icon, if any, is docked left and the title fills the remaining width. A narrow
        // button truncates the title with an ellipsis rather than pushing the icon out.
        var panel = new DockPanel
        {
            LastChildFill = true
        };

        if (HasIcon(item.Icon))
        {
            var iconControl = new IconControl
            {
                Width = 16,
                Height = 16,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Icon = item.Icon
            };
            DockPanel.SetDock(iconControl, Dock.Left);
            panel.Children.Add(iconControl);
        }

        var text = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            Text = item.Title,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        panel.Children.Add(text);

        return panel;
    }

    private static void ApplyDescription(FrameworkElement element, CommonItem item)
    {
        // The accessible name is always set, even when the tooltip is skipped.
        System.Windows.Automation.AutomationProperties.SetName(element, item.Title);

        if (!string.IsNullOrWhiteSpace(item.Description))
        {
            element.ToolTip = item.Description;
        }
    }

    private static bool HasIcon(object? icon)
    {
        // Null has no icon, and neither does a string that is empty or whitespace. Any other
        // object counts as an icon, so "" and "  " return false and a non-string value returns
        // true.
        return icon != null && (icon is not string text || !string.IsNullOrWhiteSpace(text));
    }
}
