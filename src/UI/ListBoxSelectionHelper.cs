/*
 * Drives a ListBox's selection through extension methods that work the same way in Single and
 * multi-selection modes. In multi modes they edit SelectedItems directly and also move the Items
 * view's current position to the focused item. Each ListBox remembers a shift-range anchor in a
 * private attached property. Single selection, toggle-on, SelectItems, SelectAllItems and
 * SelectItemAtIndex set the anchor. SelectShiftRange reads it to pick the start of a range, and
 * SelectRange leaves it alone, so repeated shift-selections all extend from the same anchor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ValroTra.UI;

public static class ListBoxSelectionHelper
{
    /// <summary>
    /// The anchor is stored per ListBox instance. It defaults to null, which SelectShiftRange
    /// treats as "no anchor".
    /// </summary>
    private static readonly DependencyProperty ShiftRangeAnchorProperty =
        DependencyProperty.RegisterAttached(
            "ShiftRangeAnchor",
            typeof(object),
            typeof(ListBoxSelectionHelper),
            new PropertyMetadata(null));

    public static IReadOnlyList<T> GetItems<T>(this ListBox listBox) where T : class
    {
        ArgumentNullException.ThrowIfNull(listBox);
        // OfType drops nulls and items not of type T. The result is a new list, so later changes
        // to the ListBox do not alter it.
        return listBox.Items.OfType<T>().ToList();
    }

    public static IReadOnlyList<T> GetSelectedItems<T>(this ListBox listBox) where T : class
    {
        ArgumentNullException.ThrowIfNull(listBox);
        return listBox.SelectedItems.OfType<T>().ToList();
    }

    public static void SelectSingleItem<T>(this ListBox listBox, T item, bool scrollIntoView = true) where T : class
    {
        ArgumentNullException.ThrowIfNull(listBox);
        ArgumentNullException.ThrowIfNull(item);
        // An item that is not in the list is ignored silently, and the selection and anchor stay
        // unchanged.
        if (!listBox.Items.Contains(item))
        {
            return;
        }

        if (listBox.SelectionMode == SelectionMode.Single)
        {
            listBox.SelectedItem = item;
        }
        else
        {
            listBox.SelectedItems.Clear();
            listBox.SelectedItems.Add(item);
            MoveCurrentTo(listBox, item);
        }

        SetShiftRangeAnchor(listBox, item);

        if (scrollIntoView)
        {
            listBox.ScrollIntoView(item);
        }
    }

    /// <summary>
    /// Returns whether the item is selected afterwards. In Single mode an item cannot be toggled
    /// off, so it is always selected and the method returns true.
    /// </summary>
    public static bool ToggleItemSelection<T>(
        this ListBox listBox,
        T item,
        bool makeCurrentWhenSelected = true,
        bool scrollIntoView = true) where T : class
    {
        ArgumentNullException.ThrowIfNull(listBox);
        ArgumentNullException.ThrowIfNull(item);
        if (!listBox.Items.Contains(item))
        {
            return false;
        }

        if (listBox.SelectionMode == SelectionMode.Single)
        {
            listBox.SelectedItem = item;
            SetShiftRangeAnchor(listBox, item);
            if (scrollIntoView)
            {
                listBox.ScrollIntoView(item);
            }

            return true;
        }

        var isSelected = listBox.SelectedItems.Contains(item);
        if (isSelected)
        {
            // Deselecting leaves the anchor and the current position where they were, and does not
            // scroll.
            listBox.SelectedItems.Remove(item);
            return false;
        }

        listBox.SelectedItems.Add(item);
        if (makeCurrentWhenSelected)
        {
            MoveCurrentTo(listBox, item);
        }

        SetShiftRangeAnchor(listBox, item);

        if (scrollIntoView)
        {
            listBox.ScrollIntoView(item);
        }

        return true;
    }

    public static void SelectItems<T>(
        this ListBox listBox,
        IEnumerable<T> items,
        T? currentItem = null,
        bool scrollIntoView = true) where T : class
    {
        ArgumentNullException.ThrowIfNull(listBox);
        ArgumentNullException.ThrowIfNull(items);

        // Nulls and items absent from the list are dropped, using equality matching as
        // Items.Contains does.
        var validItems = items.Where(x => x != null && listBox.Items.Contains(x)).ToList();
        // If nothing valid remains, the selection and the anchor are both cleared.
        if (validItems.Count == 0)
        {
            if (listBox.SelectionMode == SelectionMode.Single)
            {
                listBox.SelectedItem = null;
            }
            else
            {
                listBox.SelectedItems.Clear();
            }

            listBox.ResetShiftRange();
            return;
        }

        // Example: with valid items [b, c] and currentItem a, which is not among them, b becomes
        // current, anchor and scroll target.
        var targetCurrent = currentItem != null && validItems.Contains(currentItem)
            ? currentItem
            : validItems[0];

        if (listBox.SelectionMode == SelectionMode.Single)
        {
            listBox.SelectedItem = targetCurrent;
        }
        else
        {
            listBox.SelectedItems.Clear();
            foreach (var item in validItems)
            {
                listBox.SelectedItems.Add(item);
            }

            MoveCurrentTo(listBox, targetCurrent);
        }

        SetShiftRangeAnchor(listBox, targetCurrent);

        if (scrollIntoView)
        {
            listBox.ScrollIntoView(targetCurrent);
        }
    }

    public static void SelectAllItems(this ListBox listBox, bool scrollToFirst = true)
    {
        ArgumentNullException.ThrowIfNull(listBox);
        // On an empty list the method returns early, so the existing anchor is kept.
        if (listBox.Items.Count == 0)
        {
            return;
        }

        var first = listBox.Items[0]!;

        // In Single mode only the first item can be selected, so selecting everything reduces to
        // index 0.
        if (listBox.SelectionMode == SelectionMode.Single)
        {
            listBox.SelectedIndex = 0;
        }
        else
        {
            listBox.SelectedItems.Clear();
            foreach (var item in listBox.Items)
            {
                listBox.SelectedItems.Add(item);
            }

            MoveCurrentTo(listBox, first);
        }

        SetShiftRangeAnchor(listBox, first);

        if (scrollToFirst)
        {
            listBox.ScrollIntoView(first);
        }
    }

    public static object? SelectItemAtIndex(
        this ListBox listBox,
        int index,
        bool scrollIntoView = true)
    {
        ArgumentNullException.ThrowIfNull(listBox);
        // An out-of-range index returns null and leaves the selection unchanged.
        if (index < 0 || index >= listBox.Items.Count)
        {
            return null;
        }

        var target = listBox.Items[index]!;

        if (listBox.SelectionMode == SelectionMode.Single)
        {
            listBox.SelectedIndex = index;
        }
        else
        {
            listBox.SelectedItems.Clear();
            listBox.SelectedItems.Add(target);
            MoveCurrentTo(listBox, target);
        }

        SetShiftRangeAnchor(listBox, target);

        if (scrollIntoView)
        {
            listBox.ScrollIntoView(target);
        }

        return target;
    }

    public static object? MoveSingleSelection(
        this ListBox listBox,
        Key navigationKey,
        int pageStep = 10,
        bool scrollIntoView = true)
    {
        ArgumentNullException.ThrowIfNull(listBox);
        if (listBox.Items.Count == 0)
        {
            return null;
        }

        // The selected item's position is looked up first. If it cannot be found, SelectedIndex is
        // used instead, which is -1 when nothing is selected.
        var currentIndex = listBox.SelectedItem == null
            ? -1
            : listBox.Items.IndexOf(listBox.SelectedItem);
        if (currentIndex < 0)
        {
            currentIndex = listBox.SelectedIndex;
        }

        // A pageStep of zero or less becomes 1.
        var step = Math.Max(1, pageStep);
        // Example with 25 items and pageStep 10: PageUp from index 3 gives Max(0, -7) = 0, and
        // PageDown from index 20 gives Min(24, 30) = 24. With nothing selected, every movement key
        // lands on 0. Unlisted keys keep currentIndex; if that is -1, SelectItemAtIndex returns
        // null and nothing changes.
        var targetIndex = navigationKey switch
        {
            Key.Up => currentIndex <= 0 ? 0 : currentIndex - 1,
            Key.Down => currentIndex < 0 ? 0 : Math.Min(listBox.Items.Count - 1, currentIndex + 1),
            Key.Home => 0,
            Key.End => listBox.Items.Count - 1,
            Key.PageUp => currentIndex <= 0 ? 0 : Math.Max(0, currentIndex - step),
            Key.PageDown => currentIndex < 0 ? 0 : Math.Min(listBox.Items.Count - 1, currentIndex + step),
            _ => currentIndex
        };

        // In multi modes this replaces the whole selection with the one target item.
        return listBox.SelectItemAtIndex(targetIndex, scrollIntoView);
    }

    public static void SelectRange<T>(this ListBox listBox, T startItem, T endItem, bool scrollIntoView = true)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(listBox);
        ArgumentNullException.ThrowIfNull(startItem);
        ArgumentNullException.ThrowIfNull(endItem);
        // Only endItem's membership is checked up front. A missing startItem is handled by the
        // index check below.
        if (!listBox.Items.Contains(endItem))
        {
            return;
        }

        // Single mode cannot hold a range, so only endItem is selected, and the anchor is not
        // updated.
        if (listBox.SelectionMode == SelectionMode.Single)
        {
            listBox.SelectedItem = endItem;
            if (scrollIntoView)
            {
                listBox.ScrollIntoView(endItem);
            }

            return;
        }

        // Indices are matched by reference, unlike Contains above. An equal but different instance
        // gives -1 and falls back to selecting endItem alone, which also makes it the anchor.
        var startIndex = IndexOfByReference(listBox, startItem);
        var endIndex = IndexOfByReference(listBox, endItem);
        if (startIndex < 0 || endIndex < 0)
        {
            listBox.SelectSingleItem(endItem, scrollIntoView);
            return;
        }

        // The range is inclusive in either direction. Example: start at index 5 and end at index 2
        // selects 2, 3, 4 and 5.
        var min = Math.Min(startIndex, endIndex);
        var max = Math.Max(startIndex, endIndex);
        listBox.SelectedItems.Clear();
        for (var i = min; i <= max; i++)
        {
            listBox.SelectedItems.Add(listBox.Items[i]!);
        }

        // Current moves to endItem, while the anchor is not changed, so the next shift-selection
        // still starts from the same start item.
        MoveCurrentTo(listBox, endItem);

        if (scrollIntoView)
        {
            listBox.ScrollIntoView(endItem);
        }
    }

    public static void SelectShiftRange<T>(this ListBox listBox, T item, bool scrollIntoView = true)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(listBox);
        ArgumentNullException.ThrowIfNull(item);
        var anchor = listBox.GetValue(ShiftRangeAnchorProperty) as T;
        // An anchor that is missing, not of type T, or removed from the list falls back to a
        // single selection, which then becomes the new anchor.
        if (anchor == null || !listBox.Items.Contains(anchor))
        {
            listBox.SelectSingleItem(item, scrollIntoView);
            return;
        }

        listBox.SelectRange(anchor, item, scrollIntoView);
    }

    public static void ResetShiftRange(this ListBox listBox)
    {
        ArgumentNullException.ThrowIfNull(listBox);
        // Clearing restores the null default, so the next SelectShiftRange acts as a single
        // selection.
        listBox.ClearValue(ShiftRangeAnchorProperty);
    }

    public static void FocusSelectedItem(this ListBox listBox)
    {
        ArgumentNullException.ThrowIfNull(listBox);
        if (listBox.SelectedItem == null)
        {
            return;
        }

        // Uses SelectedItem, so in multi modes the item focused is the one SelectedItem reports.
        var container = UiHelper.GetItemContainer<ListBoxItem>(listBox, listBox.SelectedItem);
        UiHelper.SetFocus(container);
    }

    private static void SetShiftRangeAnchor(ListBox listBox, object item)
    {
        listBox.SetValue(ShiftRangeAnchorProperty, item);
    }

    private static void MoveCurrentTo(ListBox listBox, object item)
    {
        // The guard skips items not in the list, so the current position is left untouched for
        // them.
        if (listBox.Items.Contains(item))
        {
            listBox.Items.MoveCurrentTo(item);
        }
    }

    private static int IndexOfByReference(ListBox listBox, object value)
    {
        // Linear scan that returns the first identical instance, or -1 if there is none.
        for (var i = 0; i < listBox.Items.Count; i++)
        {
            if (ReferenceEquals(listBox.Items[i], value))
            {
                return i;
            }
        }

        return -1;
    }
}
