/*
 * Checks a drag payload against the saved groups and an optional history list, and builds a plan
 * to copy history entries or move group entries into a target group, placed before an anchor
 * entry. Item identity is checked by reference, with each item's id as a second check. If an item
 * appears twice across the groups, an id is duplicated, or the anchor is not unique in the target
 * group, the drop is refused.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;

namespace ValroTra.Clipboard.UI;

internal static class ClipboardItemDropPolicy
{
    internal static bool TryCreate(
        IDataObject data,
        bool allowCommonMoves,
        System.Collections.Generic.IReadOnlyCollection<CommonGroup> groups,
        CommonGroup targetGroup,
        ClipboardItem beforeItem,
        [NotNullWhen(true)] out ClipboardItemDropPlan plan,
        DragDropEffects allowedEffects = DragDropEffects.Copy | DragDropEffects.Move,
        System.Collections.Generic.IReadOnlyCollection<ClipboardItem> history = null)
    {
        plan = null;
        ArgumentNullException.ThrowIfNull(groups);
        // Moves need the caller's permission and the Move effect, and copies need a history list
        // and the Copy effect; if neither is possible, nothing else is checked.
        var allowMoves = allowCommonMoves && (allowedEffects & DragDropEffects.Move) != 0;
        var allowCopies = history != null && (allowedEffects & DragDropEffects.Copy) != 0;
        if ((!allowMoves && !allowCopies) ||
            targetGroup == null ||
            !ClipboardDragDataBuilder.TryReadItems(data, out var draggedItems))
            return false;

        // The groups are copied to an array because they are enumerated twice, and the target
        // group must be one of them by reference.
        var allGroups = groups.ToArray();
        if (!allGroups.Any(group => ReferenceEquals(group, targetGroup)))
            return false;
        // liveItems collects every non-null entry across all groups, and ambiguousItems collects
        // the ones seen more than once; the id sets do the same for non-blank ids.
        var liveItems = new System.Collections.Generic.HashSet<ClipboardItem>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        var ambiguousItems = new System.Collections.Generic.HashSet<ClipboardItem>(System.Collections.Generic.ReferenceEqualityComparer.Instance);
        var ids = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var ambiguousIds = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        var beforeMatches = 0;
        var beforeIdMatches = 0;
        foreach (var group in allGroups)
        foreach (var item in group.Items)
        {
            if (item == null)
                continue;
            if (!liveItems.Add(item))
                ambiguousItems.Add(item);
            if (!string.IsNullOrWhiteSpace(item.Id) && !ids.Add(item.Id))
                ambiguousIds.Add(item.Id);
            // The anchor is counted only inside the target group, once by reference and once by
            // id.
            if (ReferenceEquals(group, targetGroup) && beforeItem != null)
            {
                if (ReferenceEquals(item, beforeItem))
                    beforeMatches++;
                if (string.Equals(item.Id, beforeItem.Id, StringComparison.Ordinal))
                    beforeIdMatches++;
            }
        }
        // The anchor must match exactly once both ways and have a non-blank id; for example, two
        // target entries sharing its id give beforeIdMatches 2, which refuses the drop, while a
        // null beforeItem skips this check.
        if (beforeItem != null && (beforeMatches != 1 || beforeIdMatches != 1 || string.IsNullOrWhiteSpace(beforeItem.Id)))
            return false;

        // Repeated references in the drag collapse to one, keeping their first-seen order.
        var droppedItems = draggedItems
            .Distinct<ClipboardItem>(System.Collections.Generic.ReferenceEqualityComparer.Instance)
            .ToArray();
        if (history != null)
        {
            // remaining holds the dropped items not yet found in history, and the loop stops as
            // soon as all of them are found.
            var remaining = new System.Collections.Generic.HashSet<ClipboardItem>(droppedItems, System.Collections.Generic.ReferenceEqualityComparer.Instance);
            foreach (var item in history)
            {
                if (remaining.Remove(item) && remaining.Count == 0)
                    break;
            }
            // If any dropped item is in history, the drop can only be a copy: all of them must be
            // found there, copies must be allowed, and none may already be in a group; with three
            // dropped and two found, remaining is 1 and the drop is refused.
            if (remaining.Count != droppedItems.Length)
            {
                if (!allowCopies ||
                    remaining.Count != 0 ||
                    droppedItems.Any(liveItems.Contains))
                    return false;
                plan = new ClipboardItemDropPlan(droppedItems, targetGroup, beforeItem, DragDropEffects.Copy);
                return true;
            }
        }
        if (!allowMoves)
            return false;

        // A move needs each item to be present in exactly one group entry, with a non-blank id
        // that is unique across all groups.
        foreach (var item in droppedItems)
        {
            if (!liveItems.Contains(item) ||
                ambiguousItems.Contains(item) ||
                string.IsNullOrWhiteSpace(item.Id) ||
                ambiguousIds.Contains(item.Id))
                return false;
        }
        plan = new ClipboardItemDropPlan(droppedItems, targetGroup, beforeItem, DragDropEffects.Move);
        return true;
    }
}
