/*
 * Wraps a search function as a provider with a trimmed Id and a priority. Arguments are checked
 * when it is built and on every call, so bad wiring fails early with a clear exception instead of
 * deep inside the search pipeline.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

/// <summary>
/// 将可注入的稳定配置和服务委托适配为搜索提供器，使混合 WinForms/WPF 宿主无需另行拼装对象层。
/// </summary>
public sealed class DelegateSearchProvider : ISearchProvider
{
    private readonly Func<SearchRequest, CancellationToken, Task<IReadOnlyList<SearchResultItem>>> _searchAsync;

    /// <summary>
    /// 创建稳定 Id 的搜索提供器适配器；委托不得依赖 UI 对象生命周期。
    /// </summary>
    public DelegateSearchProvider(
        string id,
        Func<SearchRequest, CancellationToken, Task<IReadOnlyList<SearchResultItem>>> searchAsync,
        int priority = 0)
    {
        // Checked before trimming, so " x " becomes "x", while "" or "   " throws.
        ArgumentException.ThrowIfNullOrWhiteSpace(id);
        _searchAsync = searchAsync ?? throw new ArgumentNullException(nameof(searchAsync));
        Id = id.Trim();
        Priority = priority;
    }

    /// <summary>
    /// 稳定提供器标识。
    /// </summary>
    public string Id { get; }

    /// <summary>
    /// 搜索结果优先级。
    /// </summary>
    public int Priority { get; }

    /// <summary>
    /// 当前请求取消时提供器必须尽快中止其无关自身的查询。
    /// </summary>
    public Task<IReadOnlyList<SearchResultItem>> SearchAsync(
        SearchRequest request,
        CancellationToken cancellationToken)
    {
        // Only the request is validated; the cancellation token passes through unchanged for the
        // delegate to honour.
        ArgumentNullException.ThrowIfNull(request);
        Task<IReadOnlyList<SearchResultItem>> task = _searchAsync(request, cancellationToken);
        // Awaiting a null Task would raise a bare NullReferenceException at the caller; this
        // throws instead with the provider's Id in the message.
        return task ?? throw new InvalidOperationException($"搜索提供器“{Id}”返回了 null Task。");
    }
}
