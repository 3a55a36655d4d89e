/*
 * Declares the contract every search provider implements and the result kinds that decide how a
 * result is opened. Each provider exposes an Id and a Priority, and SearchAsync returns that
 * provider's items for one request.
 */
using System.IO;
using ValroTra.UI.Models;
using ValroTra.UI.Windows;
using ValroTra.Utilities.Extensions;

namespace ValroTra.Applications.Search;

/// <summary>决定一个搜索结果接受哪一种打开动作的中性种类。</summary>
public enum ApplicationSearchResultKind
{
    Text,
    File,
    Folder,
    Url,
    WebSearch,
    IpAddress,
    IpLookup,
    Calculation,
    QuickLaunch
}

/// <summary>搜索提供器的最小替换边界：继续使用 CommonItem，但不绑定具体实现。</summary>
public interface ISearchProvider
{
    string Id { get; }
    int Priority { get; }
    Task<IReadOnlyList<SearchResultItem>> SearchAsync(SearchRequest request, CancellationToken cancellationToken);
}

/// <summary>表示提供器由于本地限制而未枚举完整结果集。</summary>
internal interface ISearchResultCoverage
{
    bool IsLimited { get; }
}
