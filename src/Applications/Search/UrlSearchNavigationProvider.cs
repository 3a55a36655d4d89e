/*
 * Turns saved site-search address templates into addresses that can be opened. UrlSearchTemplate
 * validates a template whose only brace placeholder is {searchText}: it swaps the placeholder for
 * a sentinel, normalizes the address, then swaps the placeholder back. TryExpand then
 * percent-encodes the query into the template. When the query is empty, it uses the home address
 * or the site root instead. On each search, UrlCatalogSearchProvider runs every item whose Data is
 * a UrlSearchTemplateTarget through TryExpand and passes all other items through unchanged.
 */
using System.Text;
using ValroTra.UI.Models;
using ValroTra.UI.Windows;
using ValroTra.Utilities.Extensions;

namespace ValroTra.Applications.Search;

/// <summary>网址搜索模板及查询为空时使用的主页地址。</summary>
public sealed record UrlSearchTemplateTarget(string Template, string? HomeUrl = null);

/// <summary>把查询文本展开为 HTTP/HTTPS 搜索地址。</summary>
public sealed class UrlCatalogSearchProvider : ISearchProvider
{
    private readonly SearchResultItem[] _items;

    public UrlCatalogSearchProvider(IEnumerable<SearchResultItem> items, int priority = 85)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Items are copied once, and a null entry throws here, so SearchAsync never checks for
        // null.
        _items = items.ToArray();
        if (_items.Any(static item => item is null)) throw new ArgumentException("网址结果集合不能包含 null。", nameof(items));
        Priority = priority;
    }

    public string Id => "url-catalog";
    public int Priority { get; }

    public Task<IReadOnlyList<SearchResultItem>> SearchAsync(SearchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var query = request.Query.Trim();
        var results = new List<SearchResultItem>(_items.Length);
        foreach (var item in _items)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Items that are not templates are returned as-is on every search.
            if (item.Data is not UrlSearchTemplateTarget target)
            {
                results.Add(item);
                continue;
            }
            // A template that fails to expand drops its item from this search without error.
            if (!UrlSearchTemplate.TryExpand(target.Template, query, target.HomeUrl, out var url)) continue;
            // An empty query produces an address with kind Url and hint "主页" instead of a web
            // search.
            var hasQuery = query.Length > 0;
            var title = hasQuery ? item.Title + "：" + query : item.Title;
            results.Add(new SearchResultItem(title, new ApplicationSearchTarget(hasQuery ? ApplicationSearchResultKind.WebSearch : ApplicationSearchResultKind.Url, url, query))
            {
                Description = url,
                DataType = hasQuery ? "网址搜索" : "网址",
                Hint = hasQuery ? "网页" : "主页",
                Icon = item.Icon ?? "fa:Solid_Search:#276FB1",
                IsEnabled = item.IsEnabled,
                StableKey = item.StableKey ?? "url-template:" + target.Template,
                Keywords = [.. item.Keywords.Append(query).Append(url)]
            });
        }
        return Task.FromResult<IReadOnlyList<SearchResultItem>>(results);
    }
}

/// <summary>把语法合法的 HTTP/HTTPS 网址模板展开为实际网址。</summary>
public static class UrlSearchTemplate
{
    /// <summary>模板中搜索内容唯一允许出现的占位符。</summary>
    public const string Placeholder = "{searchText}";

    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static bool ContainsPlaceholder(string? template)
    {
        return template is not null && template.Contains(Placeholder, StringComparison.Ordinal);
    }

    /// <summary>
    /// Swaps the real placeholder for plain text, then flags any leftover brace or any '%' not
    /// followed by two hex digits. For example, "%zz" returns true, while "%20" with {searchText}
    /// returns false.
    /// </summary>
    public static bool ContainsUnsupportedPlaceholder(string? template)
    {
        if (string.IsNullOrEmpty(template)) return false;
        var sample = template.Replace(Placeholder, "searchText", StringComparison.Ordinal);
        if (sample.Contains('{') || sample.Contains('}')) return true;
        for (var index = 0; index < sample.Length; index++)
        {
            if (sample[index] != '%') continue;
            if (index + 2 >= sample.Length || !Uri.IsHexDigit(sample[index + 1]) || !Uri.IsHexDigit(sample[index + 2])) return true;
            index += 2;
        }
        return false;
    }

    /// <summary>只有语法合法的 HTTP/HTTPS 模板会返回 true；非法输入不会抛异常。</summary>
    public static bool TryNormalize(string? template, out string normalizedTemplate)
    {
        normalizedTemplate = string.Empty;
        if (string.IsNullOrWhiteSpace(template) || !ContainsPlaceholder(template) || ContainsUnsupportedPlaceholder(template)) return false;
        var candidate = template.Trim();
        try
        {
            // With throwOnInvalidBytes, text that cannot be encoded, such as a lone surrogate,
            // throws an exception derived from ArgumentException, which is caught below.
            StrictUtf8.GetByteCount(candidate);
            var sentinel = "kkjsearchplaceholder";
            var unescaped = Uri.UnescapeDataString(candidate);
            // The sentinel grows by "x" until it appears in neither the raw nor the unescaped
            // template, so swapping back only touches positions that held the placeholder.
            while (candidate.Contains(sentinel, StringComparison.OrdinalIgnoreCase) || unescaped.Contains(sentinel, StringComparison.OrdinalIgnoreCase))
            {
                sentinel += "x";
            }
            candidate = candidate.Replace(Placeholder, sentinel, StringComparison.Ordinal);
            if (!candidate.TryNormalizeUrl(out var normalized, allowPaths: true)) return false;
            var uri = new Uri(normalized);
            // The placeholder may not sit in the host or user info.
            if (uri.Host.Contains(sentinel, StringComparison.OrdinalIgnoreCase) || uri.UserInfo.Contains(sentinel, StringComparison.OrdinalIgnoreCase)) return false;
            // The swap back is ordinal, so if normalization changed the sentinel's case, the check
            // below fails and the template is rejected.
            normalizedTemplate = normalized.Replace(sentinel, Placeholder, StringComparison.Ordinal);
            if (!ContainsPlaceholder(normalizedTemplate))
            {
                normalizedTemplate = string.Empty;
                return false;
            }
            return true;
        }
        catch (ArgumentException) { return false; }
        catch (UriFormatException) { return false; }
    }

    /// <summary>
    /// Validates the template again on every call.
    /// </summary>
    public static bool TryExpand(string? template, string? query, string? homeUrl, out string url)
    {
        url = string.Empty;
        if (!TryNormalize(template, out var normalizedTemplate)) return false;
        query = query?.Trim() ?? string.Empty;
        // The home address is used only for an empty query, and it must not contain a placeholder
        // itself.
        if (query.Length == 0 && !string.IsNullOrWhiteSpace(homeUrl))
        {
            try
            {
                StrictUtf8.GetByteCount(homeUrl);
                return !ContainsPlaceholder(homeUrl) && !ContainsUnsupportedPlaceholder(homeUrl) && homeUrl.TryNormalizeUrl(out url, allowPaths: true);
            }
            catch (ArgumentException) { return false; }
        }
        try
        {
            StrictUtf8.GetByteCount(query);
        }
        catch (ArgumentException)
        {
            return false;
        }
        // Percent-encodes the query as UTF-8; for example, "a b" becomes "a%20b".
        var escaped = Uri.EscapeDataString(query);
        normalizedTemplate = normalizedTemplate.Replace(Placeholder, escaped, StringComparison.Ordinal);
        try
        {
            if (!normalizedTemplate.TryNormalizeUrl(out var normalized, allowPaths: true)) return false;
            // With an empty query and no home address, only the scheme, host and port of the
            // expanded address are kept, followed by "/".
            if (query.Length == 0)
            {
                var uri = new Uri(normalized);
                url = uri.GetLeftPart(UriPartial.Authority) + "/";
            }
            else
            {
                url = normalized;
            }
            return true;
        }
        catch (ArgumentException) { return false; }
        catch (UriFormatException) { return false; }
    }
}
