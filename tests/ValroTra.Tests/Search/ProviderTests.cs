/*
 * Runs the providers that read the query itself through the runner and checks the target each
 * result carries: IP addresses, typed URLs, web search, snippets and URL templates. Snippets and
 * URL templates are fed snapshots taken from SearchSettings. These tests therefore also cover how
 * settings entries become searchable items.
 */
using ValroTra.Applications.Search;
using static ValroTra.Tests.Search.SearchRun;

namespace ValroTra.Tests.Search;

/// <summary>The query-driven sources (IP, typed URL, web search) and the snippets, each through the runner.</summary>
public class ProviderTests
{
    [Theory]
    [InlineData("192.168.1.10", "192.168.1.10", "IPv4")]
    [InlineData("[2001:DB8::1]", "2001:db8::1", "IPv6")]
    public async Task IpAddress_GivesACopyItemAndOneLookupPerSite(string query, string canonical, string family)
    {
        // An address gives one copy item first, then one lookup item per entry in DefaultSites,
        // hence 1 plus the site count.
        var update = await RunAsync(query, new IpAddressSearchProvider());

        Assert.Equal(1 + IpAddressSearchProvider.DefaultSites.Count, update.Results.Count);
        var copy = Target(update.Results[0]);
        // The copied value is canonical. IPv6 brackets are stripped and hex digits are lowercased,
        // so [2001:DB8::1] becomes 2001:db8::1.
        Assert.Equal((ApplicationSearchResultKind.IpAddress, canonical), (copy.Kind, copy.Value));
        Assert.Contains(family, update.Results[0].Title);
        Assert.All(update.Results.Skip(1), item => Assert.Equal(ApplicationSearchResultKind.IpLookup, Target(item).Kind));
        // The lookup link holds the address escaped with Uri.EscapeDataString, so the IPv6 colons
        // arrive encoded.
        Assert.Contains(Uri.EscapeDataString(canonical), Target(update.Results[1]).Value);
    }

    [Theory]
    [InlineData("192.168.001.010")]
    [InlineData("999.1.1.1")]
    public async Task NonCanonicalIpv4_IsNoAddress(string query)
    {
        // Both leading zeros and an octet above 255 are rejected, so only the plain dotted form
        // counts as IPv4.
        Assert.Empty((await RunAsync(query, new IpAddressSearchProvider())).Results);
    }

    [Fact]
    public async Task TypedUrl_OpensTheAddress()
    {
        var update = await RunAsync("https://example.com/docs", new WebSearchProvider());

        var target = Target(Assert.Single(update.Results));
        Assert.Equal(ApplicationSearchResultKind.Url, target.Kind);
        Assert.Equal("https://example.com/docs", target.Value);
    }

    [Fact]
    public async Task OtherText_IsSearchedOnTheWebWithTheTemplate()
    {
        // {searchText} in the template is replaced with the query. Only the prefix up to the first
        // word is checked, leaving the escaping of the space to the provider.
        var update = await RunAsync("hello world", new WebSearchProvider("https://search.example.com/find?q={searchText}"));

        var item = Assert.Single(update.Results);
        Assert.Equal((ApplicationSearchResultKind.WebSearch, "hello world"), (Target(item).Kind, Target(item).Query));
        Assert.StartsWith("https://search.example.com/find?q=hello", Target(item).Value);
        Assert.Equal("网页搜索", item.DataType);
    }

    [Fact]
    public async Task Snippets_FromSettingsAreRankedByTheQuery()
    {
        var settings = new SearchSettings
        {
            Texts =
            [
                new SearchTextEntry { Title = "邮件签名", Content = "此致 敬礼", Keywords = "signature", Group = string.Empty },
                new SearchTextEntry { Title = "地址", Content = "北京市海淀区", Keywords = string.Empty, Group = "个人" },
                new SearchTextEntry { Title = "停用", Content = "signature old", IsEnabled = false },
            ]
        };
        var options = settings.ToDefaultSearchOptions();

        // includeCurrentClipboard is off, so only settings snippets are searched. The disabled
        // entry also contains "signature" but is skipped, leaving the entry found by its keywords.
        var update = await RunAsync("signature", new TextSearchProvider(options.SnapshotTextItems(), includeCurrentClipboard: false));

        var item = Assert.Single(update.Results);
        Assert.Equal("邮件签名", item.Title);
        Assert.Equal((ApplicationSearchResultKind.Text, "此致 敬礼"), (Target(item).Kind, Target(item).Value));
    }

    [Fact]
    public async Task UrlTemplates_ExpandTheQueryAndOpenTheHomePageWhenEmpty()
    {
        var settings = new SearchSettings
        {
            Urls = [new SearchUrlEntry { Title = "Docs", Url = "https://docs.example.com/search?q={searchText}", HomeUrl = "https://docs.example.com/" }]
        };
        var provider = new UrlCatalogSearchProvider(settings.ToDefaultSearchOptions().SnapshotUrlItems());

        // Text fills the template as a WebSearch with the space escaped as %20. An empty query
        // instead opens HomeUrl as a plain Url target.
        var search = Target(Assert.Single((await RunAsync("docs span", provider)).Results));
        var home = Target(Assert.Single((await RunAsync(string.Empty, provider)).Results));

        Assert.Equal((ApplicationSearchResultKind.WebSearch, "https://docs.example.com/search?q=docs%20span"), (search.Kind, search.Value));
        Assert.Equal((ApplicationSearchResultKind.Url, "https://docs.example.com/"), (home.Kind, home.Value));
    }
}
