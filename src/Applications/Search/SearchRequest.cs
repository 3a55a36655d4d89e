/*
 * Normalises a search request so providers always get non-null strings and a query matcher built
 * once, then holds it read-only. A separate failure record pairs a provider Id with the exception
 * that provider raised.
 */
using System;
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

/// <summary>
/// 描述一次搜索请求，所有可选范围都必须来自稳定配置或确定工具 Id。
/// </summary>
public sealed class SearchRequest
{
    /// <summary>
    /// 以稳定配置构造一次搜索请求，并只编译一次搜索窗口使用的公开匹配式。
    /// </summary>
    public SearchRequest(string query, string scope, string searchTitle, int maxResultCount)
    {
        // Null inputs become empty strings, so a null query reads as an empty query through
        // IsEmptyQuery and later code needs no null checks.
        Query = query ?? string.Empty;
        // Compiled from the already normalised Query, so Compile never receives null.
        CompiledQuery = SearchMatcher.Compile(Query);
        Scope = scope ?? string.Empty;
        SearchTitle = searchTitle ?? string.Empty;
        // Stored as given: zero or negative values are not rejected here.
        MaxResultCount = maxResultCount;
    }

    /// <summary>
    /// 用户当前输入的原始查询；提供器不得捕获或修改 UI 状态。
    /// </summary>
    public string Query { get; }

    /// <summary>
    /// 构造时预编译一次的匹配式。
    /// </summary>
    public CompiledSearchQuery CompiledQuery { get; }

    /// <summary>
    /// 调用方提供的稳定范围标识，绝不接收 Quicker 的 WPF/WinForms 宿主对象。
    /// </summary>
    public string Scope { get; }

    /// <summary>
    /// 本次搜索的稳定标题，用于审计配置而不影响提供器配置。
    /// </summary>
    public string SearchTitle { get; }

    /// <summary>
    /// 由窗口可见上限配置化计算的最大返回数量，提供器可查询用就不要无节制扫描。
    /// </summary>
    public int MaxResultCount { get; }

    /// <summary>
    /// 查询为空或仅含空白时为 true。
    /// </summary>
    public bool IsEmptyQuery => string.IsNullOrWhiteSpace(Query);
}

/// <summary>
/// 描述单个提供器的可诊断失败。它不携带任何用户结果。
/// </summary>
public sealed record SearchProviderFailure(string ProviderId, Exception Exception);
