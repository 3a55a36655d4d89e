/*
 * Wraps a provider's result list with a flag telling whether matching stopped at a limit. Callers
 * can enumerate it like a plain list and also read coverage through ISearchResultCoverage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

/// <summary>
/// 表示提供器是否曾在完整扫描前因配置上限停止匹配。
/// </summary>
internal sealed class SearchProviderResultSet :
    IReadOnlyList<SearchResultItem>,
    ISearchResultCoverage
{
    /// <summary>
    /// Held by reference and never copied; Count, the indexer and enumeration all delegate to it.
    /// </summary>
    private readonly IReadOnlyList<SearchResultItem> _items;

    /// <summary>
    /// 创建具备显式配置上限信息的提供器结果。null <paramref name="items"/> 是编程错误。
    /// </summary>
    public SearchProviderResultSet(IReadOnlyList<SearchResultItem> items, bool isLimited)
    {
        ArgumentNullException.ThrowIfNull(items);
        _items = items;
        // The provider supplies this flag. Nothing here compares Count to a limit, so true may
        // come with any count.
        IsLimited = isLimited;
    }

    /// <summary>
    /// 命中数量可能受提供器配置上限截断。
    /// </summary>
    public bool IsLimited { get; }

    /// <summary>
    /// 结果数量。
    /// </summary>
    public int Count => _items.Count;

    /// <summary>
    /// 按索引读取结果。
    /// </summary>
    public SearchResultItem this[int index] => _items[index];

    /// <summary>
    /// 枚举结果。
    /// </summary>
    public IEnumerator<SearchResultItem> GetEnumerator() => _items.GetEnumerator();

    /// <summary>
    /// 提供非泛型枚举能力。
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
