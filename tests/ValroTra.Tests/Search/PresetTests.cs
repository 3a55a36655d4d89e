using ValroTra.Applications.Search;
using ValroTra.UI.Windows;
using static ValroTra.Tests.Search.SearchRun;

namespace ValroTra.Tests.Search;

/// <summary>The source presets: the filter behind the launcher's source buttons and the per-source summaries.</summary>
public class PresetTests
{
    [Fact]
    public async Task SourcePreset_KeepsOnlyThatSourceAndSummariesCountPerSource()
    {
        var options = new ApplicationSearchOptions
        {
            Providers = [Fixed("url-catalog", 85, "alpha site"), Fixed("web", 30, "alpha web"), Fixed("files", 70, "alpha file")],
            ProviderFilter = DefaultSearchNavigation.IncludesProvider,
        };

        var all = await RunAsync(options, "alpha");
        var urls = await RunAsync(options, "alpha", SearchSourceOrder.Find("url")!.Title);

        Assert.Equal(3, all.Categories.Single(category => category.Key == ApplicationSearchRunner.AllCategoryKey).Count);
        Assert.Equal(2, all.Categories.Single(category => category.Key == SearchSourceOrder.Url).Count);
        Assert.Equal(["alpha site", "alpha web"], Titles(urls));
        Assert.DoesNotContain(urls.Categories, category => category.Key == SearchSourceOrder.Files);
    }
}
