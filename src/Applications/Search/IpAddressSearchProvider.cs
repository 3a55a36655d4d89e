/*
 * Recognises a query that is exactly one IPv4 or IPv6 address and turns it into search results.
 * SearchAsync trims the query, TryParse decides whether it is an address, and CreateResults builds
 * one copy result for the canonical address followed by one open result per lookup site. The site
 * list is fixed at construction. It is copied into an array and checked once for null entries,
 * case-insensitive duplicate titles and unusable templates, so result building never checks it
 * again. IpLookupSite holds each site's template and fills it with the already escaped address.
 */
using System.Net;
using System.Net.Sockets;
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

/// <summary>将完整 IPv4 或 IPv6 地址识别为可复制的网络工具目标。</summary>
public sealed class IpAddressSearchProvider : ISearchProvider
{
    /// <summary>
    /// Used when no site list is given; each template holds one address placeholder, and this order
    /// becomes the order of the lookup results.
    /// </summary>
    private static readonly IpLookupSite[] BuiltInSites =
    [
        new("PING0 归属地", "https://ping0.cc/ip/{ip}", "查看归属地、运营商、IP 类型和风控信息"),
        new("IPinfo 地址详情", "https://ipinfo.io/{ip}", "查看地址、ASN、组织和网络信息"),
        new("IP-API 地理信息", "https://ip-api.com/#/{ip}", "查看地理位置、运营商和时区"),
        new("HackerTarget 反向解析", "https://api.hackertarget.com/reversedns/?q={ip}", "查看这个 IP 的反向 DNS 记录")
    ];

    /// <summary>
    /// Read-only wrapper returned by DefaultSites, so callers cannot change the shared array.
    /// </summary>
    private static readonly IReadOnlyList<IpLookupSite> BuiltInSiteView = Array.AsReadOnly(BuiltInSites);
    private readonly IpLookupSite[] _sites;

    /// <summary>使用指定的查询站点集合创建 IP 地址搜索来源。</summary>
    /// <param name="sites">搜索结果使用的网址模板；为 <see langword="null"/> 时使用内置站点。</param>
    /// <param name="priority">搜索运行时用于排序的来源优先级，数值越大越靠前。</param>
    /// <exception cref="ArgumentException"><paramref name="sites"/> 包含 <see langword="null"/>、重复名称或无法用地址替换的模板。</exception>
    public IpAddressSearchProvider(IEnumerable<IpLookupSite>? sites = null, int priority = 78)
    {
        // Copying the sequence means later changes to the caller's collection do not affect the
        // results.
        _sites = (sites ?? BuiltInSites).ToArray();
        if (_sites.Any(site => site is null))
        {
            throw new ArgumentException("IP 查询站点集合不能包含 null。", nameof(sites));
        }

        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var site in _sites)
        {
            // Titles serve as ids and are compared ignoring case, so two sites that differ only in
            // letter case are rejected; a repeated title is reported before its template is
            // checked.
            var firstOccurrence = names.Add(site.Id);
            if (!firstOccurrence || !site.IsValid)
            {
                throw new ArgumentException(
                    firstOccurrence ? $"IP 查询站点“{site.Title}”的网址模板无效。" : $"IP 查询站点名称“{site.Title}”重复。",
                    nameof(sites));
            }
        }
        Priority = priority;
    }

    /// <inheritdoc />
    public string Id => "ip";

    /// <inheritdoc />
    public int Priority { get; }

    /// <summary>只读的内置 IP 查询站点列表。</summary>
    public static IReadOnlyList<IpLookupSite> DefaultSites => BuiltInSiteView;

    /// <inheritdoc />
    public Task<IReadOnlyList<SearchResultItem>> SearchAsync(
        SearchRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();

        var text = request.Query.Trim();
        if (!TryParse(text, out var address))
        {
            return Task.FromResult<IReadOnlyList<SearchResultItem>>([]);
        }

        return Task.FromResult(CreateResults(text, address!, cancellationToken));
    }

    internal IReadOnlyList<SearchResultItem> CreateResults(
        string query,
        IPAddress address,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var addressText = address.ToString();
        // Anything that is not IPv4 here is IPv6, because TryParse admits only those two families.
        var addressFamily = address.AddressFamily == AddressFamily.InterNetwork ? "IPv4" : "IPv6";
        // The key uses the lowercased canonical text, so "FE80::1" and "fe80::1" give the same
        // key; each site result appends the site id to it.
        var stableKey = $"ip:{addressText.ToLowerInvariant()}";
        var results = new List<SearchResultItem>(_sites.Length + 1)
        {
            new(
                $"识别为 {addressFamily}：{addressText}",
                new ApplicationSearchTarget(ApplicationSearchResultKind.IpAddress, addressText, query))
            {
                Description = "复制规范化后的 IP 地址",
                DataType = "IP地址",
                Hint = "复制",
                Icon = "fa:Solid_Globe:#4C86A8",
                StableKey = stableKey,
                Keywords = [query, addressText, addressFamily, "IP 地址"]
            }
        };

        // Escaping leaves IPv4 text unchanged but turns IPv6 colons into %3A, so ::1 becomes
        // %3A%3A1 before it is inserted into a URL.
        var escapedAddress = Uri.EscapeDataString(addressText);
        foreach (var site in _sites)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var url = site.Expand(escapedAddress);
            results.Add(new SearchResultItem(
                $"{site.Title}：{addressText}",
                new ApplicationSearchTarget(ApplicationSearchResultKind.IpLookup, url, query))
            {
                Description = $"{site.Description} · {url}",
                DataType = "IP查询",
                Hint = "打开",
                Icon = site.Icon,
                StableKey = $"{stableKey}:{site.Id}",
                Keywords = [query, addressText, addressFamily, "IP 查询", site.Title]
            });
        }
        return results.AsReadOnly();
    }

    internal static bool TryParse(string value, out IPAddress? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        var text = value.Trim();
        // Square brackets around an IPv6 literal are removed, so [::1] parses as ::1.
        if (text.Length > 2 && text[0] == '[' && text[^1] == ']')
        {
            text = text[1..^1];
        }

        if (!IPAddress.TryParse(text, out var parsed)
            || parsed.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
            || parsed.AddressFamily == AddressFamily.InterNetwork
                && !string.Equals(value.Trim(), parsed.ToString(), StringComparison.Ordinal))
        {
            return false;
        }

        address = parsed;
        return true;
    }
}

/// <summary>描述一个可通过 IP 地址搜索打开的网络查询网站。</summary>
public sealed record IpLookupSite
{
    private const string AddressPlaceholder = "{ip}";

    /// <summary>使用指定名称、网址模板、描述和可选图标创建查询站点。</summary>
    /// <param name="title">查询站点名称。</param>
    /// <param name="urlTemplate">包含 <c>{ip}</c> 的 HTTP 或 HTTPS 网址模板。</param>
    /// <param name="description">查询站点说明。</param>
    /// <param name="icon">用于绑定 <see cref="ValroTra.UI.Models.CommonItem.Icon"/> 的可选图标值。</param>
    /// <exception cref="ArgumentException"><paramref name="title"/>、<paramref name="urlTemplate"/> 或 <paramref name="description"/> 为空白。</exception>
    public IpLookupSite(
        string title,
        string urlTemplate,
        string description,
        object? icon = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        ArgumentException.ThrowIfNullOrWhiteSpace(urlTemplate);
        ArgumentException.ThrowIfNullOrWhiteSpace(description);

        Title = title.Trim();
        UrlTemplate = urlTemplate.Trim();
        Description = description.Trim();
        // Without an icon, the site uses the same globe icon as the copy result.
        Icon = icon ?? "fa:Solid_Globe:#4C86A8";
    }

    /// <summary>查询站点名称。</summary>
    public string Title { get; }

    /// <summary>包含 <c>{ip}</c> 的 HTTP 或 HTTPS 网址模板。</summary>
    public string UrlTemplate { get; }

    /// <summary>查询站点说明。</summary>
    public string Description { get; }

    /// <summary>结果列表、详情和命令补全使用的可绑定图标值。</summary>
    public object Icon { get; }

    /// <summary>查询站点标识，与名称相同。</summary>
    public string Id => Title;

    /// <summary>
    /// A template is usable only if it contains the placeholder and, once filled, forms an absolute
    /// HTTP or HTTPS URL with a host.
    /// </summary>
    internal bool IsValid =>
        UrlTemplate.Contains(AddressPlaceholder, StringComparison.Ordinal) && TryValidateTemplate(UrlTemplate);

    internal string Expand(string encodedAddress)
    {
        ArgumentNullException.ThrowIfNull(encodedAddress);
        // Every placeholder occurrence is replaced; the caller passes already escaped text, so
        // nothing is escaped here.
        return UrlTemplate.Replace(AddressPlaceholder, encodedAddress, StringComparison.Ordinal);
    }

    private static bool TryValidateTemplate(string template)
    {
        // A loopback address is substituted so the filled template can be parsed; any brace left
        // afterwards means an unknown placeholder and fails the check.
        var candidate = template.Replace(AddressPlaceholder, "127.0.0.1", StringComparison.Ordinal);
        return !candidate.Contains('{', StringComparison.Ordinal)
            && !candidate.Contains('}', StringComparison.Ordinal)
            && Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            && uri.Scheme is "http" or "https"
            && !string.IsNullOrWhiteSpace(uri.Host);
    }
}
