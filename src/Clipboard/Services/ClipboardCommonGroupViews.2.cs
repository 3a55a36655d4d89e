/*
 * Keeps each group's VisibleItems equal to the items of its Items collection that pass a
 * predicate, refiltering a group whenever its Items collection raises a change. Subscriptions are
 * tracked per Items collection; any change to the groups collection unsubscribes removed groups
 * and subscribes and initially filters newly added ones. DeferRefresh scopes can nest: item
 * changes inside them only mark groups dirty, and the outermost scope's end refreshes those groups
 * and raises ItemsChanged once.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;

namespace ValroTra.Clipboard.Services;

//機能: 履歴のコモングループごとに filtered view を同期する
// 入出力: groups を監視し、公開済みの各 group の VisibleItems を更新する
// 例外: 不正な group は同期処理で null 参照例外になる
internal sealed class ClipboardCommonGroupViews : IDisposable
{
    private readonly ObservableCollection<CommonGroup> _groups;
    private readonly Func<ClipboardItem, CommonGroup, bool> _matches;
    /// <summary>
    /// Keyed by the Items collection because that collection is the sender of item change events,
    /// which lets the handler find its group.
    /// </summary>
    private readonly Dictionary<INotifyCollectionChanged, CommonGroup> _subscriptions = [];
    private readonly HashSet<CommonGroup> _dirtyGroups = [];
    private int _deferDepth;

    public event Action? ItemsChanged;

    /// <summary>
    /// Adapts a predicate that ignores the group to the two-argument form.
    /// </summary>
    public ClipboardCommonGroupViews(ObservableCollection<CommonGroup> groups, Func<ClipboardItem, bool> matches) : this(groups,
        (item, _) => matches(item))
    {
        
    }

    public ClipboardCommonGroupViews(ObservableCollection<CommonGroup> groups,
        Func<ClipboardItem, CommonGroup, bool> matches)
    {
        _groups = groups;
        _matches = matches;
        _groups.CollectionChanged += GroupsChanged;
        SynchronizeGroups();
    }

    public IDisposable DeferRefresh()
    {
        _deferDepth++;
        return new RefreshScope(this);
    }

    public void Refresh()
    {
        foreach (var group in _groups) Refresh(group);
    }

    // 機能: 単一 group の表示対象を再計算する
    // 入出力: true の item だけを group.VisibleItems へ追加する
    // 例外: group や条件判定の例外を呼び出し元へ送出する
    private void Refresh(CommonGroup group)
    {
        // The filter is fully evaluated before Clear, so an exception from the predicate leaves
        // VisibleItems unchanged.
        var visibleItems = group.Items.Where(item => _matches(item, group)).ToArray();
        group.VisibleItems.Clear();
        foreach (var item in visibleItems) group.VisibleItems.Add(item);
    }

    private void GroupsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        SynchronizeGroups();
    }

    // 機能: 削除済み group の購読を解除し、追加済み group の購読と初期表示を行う
    // 入出力: 現在の groups を正とする
    private void SynchronizeGroups()
    {
        var currentGroups = _groups.ToHashSet();
        // Copied first so entries can be removed from the dictionary while looping.
        foreach (var (source, group) in _subscriptions.ToArray())
        {
            if (currentGroups.Contains(group)) continue;
            source.CollectionChanged -= GroupItemsChanged;
            _subscriptions.Remove(source);
        }

        foreach (var group in _groups)
            if (_subscriptions.TryAdd(group.Items, group))
            {
                group.Items.CollectionChanged += GroupItemsChanged;
                Refresh(group);
            }
    }

    private void GroupItemsChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (sender is not INotifyCollectionChanged source
            || !_subscriptions.TryGetValue(source, out var group))
            return;
        if (_deferDepth > 0)
        {
            _dirtyGroups.Add(group);
            return;
        }

        Refresh(group);
        ItemsChanged?.Invoke();
    }

    // 機能: 延期中の変更加算を減らす
    // 入出力: 変更加算が 0 になった時だけ dirty な group を更新する
    // 例外: なし
    private void EndDefer()
    {
        // With two nested scopes, the first end takes the depth from 2 to 1 and returns; only the
        // end that reaches 0 refreshes.
        if (--_deferDepth != 0 || _dirtyGroups.Count == 0) return;
        foreach (var group in _dirtyGroups) Refresh(group);
        _dirtyGroups.Clear();
        ItemsChanged?.Invoke();
    }

    public void Dispose()
    {
        _groups.CollectionChanged -= GroupsChanged;
        foreach (var source in _subscriptions.Keys) source.CollectionChanged -= GroupItemsChanged;
        _subscriptions.Clear();
        ItemsChanged = null;
    }

    private sealed class RefreshScope(ClipboardCommonGroupViews owner) : IDisposable
    {
        private ClipboardCommonGroupViews? _owner = owner;

        public void Dispose()
        {
            // Exchange makes a second Dispose find null, so the depth is never decremented twice.
            Interlocked.Exchange(ref _owner, null)?.EndDefer();
        }
    }
}
