/*
 * Offers a single top action for a query. If the trimmed query normalizes as a web address, it
 * offers to open that address; otherwise, it expands the configured search template with the
 * query. The template is validated once in the constructor, so each search only expands it.
 */
using ValroTra.UI.Models;
using ValroTra.UI.Windows;
using ValroTra.Utilities.Extensions;

namespace ValroTra.Applications.Search;

/// <summary>在搜索结果顶部提供明确的打开网址或网页搜索动作。</summary>
public sealed class WebSearchProvider : ISearchProvider
{
    private readonly string _urlTemplate;

    /// <summary>
    /// Throws ArgumentException for a blank template or one TryNormalize rejects; the normalized
    /// form is stored.
    /// </summary>
    public WebSearchProvider(string urlTemplate = "https://www.bing.com/search?q={searchText}", int priority = 30)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(urlTemplate);
        if (!UrlSearchTemplate.TryNormalize(urlTemplate, out var normalized)) throw new ArgumentException("网页搜索地址必须是 HTTP 或 HTTPS 地址，且只支持 {searchText} 占位符。", nameof(urlTemplate));
        _urlTemplate = normalized;
        Priority = priority;
    }

    public string Id => "web";
    public int Priority { get; }

    public Task<IReadOnlyList<SearchResultItem>> SearchAsync(SearchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var query = request.Query.Trim();
        if (query.Length == 0) return Task.FromResult<IReadOnlyList<SearchResultItem>>(Array.Empty<SearchResultItem>());

        // The address check runs first, so a query that normalizes as an address never gets a
        // web-search item.
        if (query.TryNormalizeUrl(out var url, allowPaths: true))
        {
            var uri = new Uri(url);
            var item = new SearchResultItem($"打开网址 {uri.Host}", new ApplicationSearchTarget(ApplicationSearchResultKind.Url, url, query))
            {
                Description = url,
                DataType = "网址",
                Hint = "打开",
                Icon = "fa:Regular_Globe:#147D82",
                StableKey = "url:" + url,
                Keywords = new[] { query, url, uri.Host }
            };
            return Task.FromResult<IReadOnlyList<SearchResultItem>>(new[] { item });
        }

        // Expansion can still fail, for example on a query with a lone surrogate; then no item is
        // returned.
        if (!UrlSearchTemplate.TryExpand(_urlTemplate, query, null, out var webUrl)) return Task.FromResult<IReadOnlyList<SearchResultItem>>(Array.Empty<SearchResultItem>());
        var searchItem = new SearchResultItem($"在网上搜索：{query}", new ApplicationSearchTarget(ApplicationSearchResultKind.WebSearch, webUrl, query))
        {
            Description = webUrl,
            DataType = "网页搜索",
            Hint = "搜索",
            Icon = "fa:Solid_Search:#276FB1",
            StableKey = "web:" + query,
            Keywords = new[] { query, "搜索", "网页", "web" }
        };
        return Task.FromResult<IReadOnlyList<SearchResultItem>>(new[] { searchItem });
    }
}
