/*
 * Keeps one live, filtered item collection per group and keeps it in step with both the group list
 * and each group's items. The constructor subscribes to the group list, and SynchronizeGroups then
 * hooks each group's item collection and Title changes. Every change ends in InvalidateGroup,
 * which refreshes that group at once or, inside a DeferRefresh scope, marks it dirty. The dirty
 * groups are then refreshed together when the outermost scope ends. ItemsChanged is raised once
 * per applied refresh batch.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;

namespace ValroTra.Clipboard.Services;

internal sealed class ClipboardCommonGroupViews : IDisposable
{
    private readonly ObservableCollection<CommonGroup> _groups;
    /// <summary>
    /// Keyed by each group's item collection, so the sender of a CollectionChanged event can be
    /// mapped back to its group.
    /// </summary>
    private readonly Dictionary<INotifyCollectionChanged, CommonGroup> _subscriptions = new();
    private readonly Dictionary<CommonGroup, ObservableCollection<ClipboardItem>> _visibleItems = new();
    private readonly Func<ClipboardItem, CommonGroup, bool> _matches;
    private readonly HashSet<CommonGroup> _dirtyGroups = [];
    private int _deferDepth;

    public ClipboardCommonGroupViews(ObservableCollection<CommonGroup> groups, Func<ClipboardItem, bool> matches)
        : this(groups, (item, _) => matches(item))
    {
    }

    public ClipboardCommonGroupViews(
        ObservableCollection<CommonGroup> groups,
        Func<ClipboardItem, CommonGroup, bool> matches)
    {
        _groups = groups;
        _matches = matches;
        _groups.CollectionChanged += GroupsChanged;
        SynchronizeGroups();
    }

    public event Action? ItemsChanged;

    /// <summary>
    /// Creates the view collection on first request and hands out the same instance afterwards, so
    /// bindings made before the first refresh still see later updates.
    /// </summary>
    internal ObservableCollection<ClipboardItem> GetItems(CommonGroup group)
    {
        if (!_visibleItems.TryGetValue(group, out var items))
            _visibleItems[group] = items = new ObservableCollection<ClipboardItem>();

        return items;
    }

    public IDisposable DeferRefresh()
    {
        _deferDepth++;
        return new RefreshScope(this);
    }

    public void Refresh()
    {
        foreach (var group in _groups)
            Refresh(group);
    }

    /// <summary>
    /// Edits the existing collection in place rather than replacing it, so bound views receive
    /// small add, move and remove notifications.
    /// </summary>
    private void Refresh(CommonGroup group)
    {
        var target = GetItems(group);
        var desired = group.Items.Where(item => _matches(item, group)).ToArray();
        var desiredSet = desired.ToHashSet();

        // Walks backwards so removals do not shift the indexes still to be visited.
        for (var i = target.Count - 1; i >= 0; i--)
        {
            if (!desiredSet.Contains(target[i]))
                target.RemoveAt(i);
        }

        // Example: target [A,B,C] and desired [C,A] become [A,C] after the removals; at i=0, C is
        // found at index 1 and moved to 0, giving [C,A], and at i=1, A already matches.
        for (var i = 0; i < desired.Length; i++)
        {
            if (i < target.Count && ReferenceEquals(target[i], desired[i]))
                continue;

            var currentIndex = target.IndexOf(desired[i]);
            if (currentIndex >= 0)
                target.Move(currentIndex, i);
            else
                target.Insert(i, desired[i]);
        }
    }

    private void GroupsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => SynchronizeGroups();

    private void SynchronizeGroups()
    {
        var current = _groups.ToHashSet();
        // Iterates a snapshot because entries are removed from the dictionary inside the loop.
        foreach (var (collection, group) in _subscriptions.ToArray())
        {
            if (current.Contains(group))
                continue;

            collection.CollectionChanged -= GroupItemsChanged;
            group.PropertyChanged -= GroupChanged;
            _subscriptions.Remove(collection);
            _visibleItems.Remove(group);
            _dirtyGroups.Remove(group);
        }

        foreach (var group in _groups)
        {
            // TryAdd returning false means the group is already subscribed, so repeated calls
            // never attach a handler twice.
            if (!_subscriptions.TryAdd(group.Items, group))
                continue;

            group.Items.CollectionChanged += GroupItemsChanged;
            group.PropertyChanged += GroupChanged;
            Refresh(group);
        }
    }

    private void GroupItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (sender is INotifyCollectionChanged collection
            && _subscriptions.TryGetValue(collection, out var group))
        {
            InvalidateGroup(group);
        }
    }

    private void GroupChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only Title changes count here, since the two-argument matcher may depend on the group as
        // well as the item.
        if (sender is CommonGroup group && e.PropertyName == nameof(CommonGroup.Title))
            InvalidateGroup(group);
    }

    private void InvalidateGroup(CommonGroup group)
    {
        if (_deferDepth > 0)
        {
            // Held in a set, so a group changed many times during a deferral is refreshed only
            // once.
            _dirtyGroups.Add(group);
            return;
        }

        Refresh(group);
        ItemsChanged?.Invoke();
    }

    private void EndDefer()
    {
        // Nested scopes only decrement the depth; the outermost one flushes, and only when
        // something is dirty.
        if (--_deferDepth != 0 || _dirtyGroups.Count == 0)
            return;

        foreach (var group in _dirtyGroups)
            Refresh(group);
        _dirtyGroups.Clear();
        ItemsChanged?.Invoke();
    }

    public void Dispose()
    {
        _groups.CollectionChanged -= GroupsChanged;
        foreach (var (collection, group) in _subscriptions)
        {
            collection.CollectionChanged -= GroupItemsChanged;
            group.PropertyChanged -= GroupChanged;
        }

        _subscriptions.Clear();
        _visibleItems.Clear();
        ItemsChanged = null;
    }

    private sealed class RefreshScope : IDisposable
    {
        private ClipboardCommonGroupViews? _owner;

        public RefreshScope(ClipboardCommonGroupViews owner) => _owner = owner;

        /// <summary>
        /// Clearing the owner atomically makes a second Dispose a no-op, so one scope can never
        /// decrement the depth twice.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.EndDefer();
    }
}
