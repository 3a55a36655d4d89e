/*
 * Checks how ApplicationSearchRunner merges provider output, using Fixed providers whose titles
 * double as keys so that match quality decides ranking. The cases cover ranking by match and then
 * priority, source-order overrides, source presets with per-source counts, failures and timeouts
 * reported alongside the other results, and partial updates that end in a complete one.
 */
using System.IO;
using ValroTra.Applications.Search;
using ValroTra.UI.Windows;
using static ValroTra.Tests.Search.SearchRun;

namespace ValroTra.Tests.Search;

/// <summary>How the runner ranks, orders, filters and reports the providers' results.</summary>
public class RunnerTests
{
    [Fact]
    public async Task Results_AreRankedByMatchThenByProviderPriority()
    {
        // The prefix matches beat xaxbxc's scattered letters. Between the two prefix matches,
        // files at priority 100 outranks text at 10, and "zzz" doesn't match at all.
        var update = await RunAsync("abc", Fixed("text", 10, "abc one", "zzz"), Fixed("files", 100, "xaxbxc", "abc two"));

        Assert.Equal(["abc two", "abc one", "xaxbxc"], Titles(update));
    }

    [Fact]
    public async Task SourceOrder_OverridesTheProviderPriorities()
    {
        // The priorities put text first, but CreatePriorityOverrides from the order list puts
        // files ahead, and the overrides win.
        ISearchProvider[] providers = [Fixed("text", 100, "alpha note"), Fixed("files", 10, "alpha file")];
        var options = new ApplicationSearchOptions
        {
            Providers = providers,
            ProviderPriorityOverrides = SearchSourceOrder.CreatePriorityOverrides(providers, ["files", "text"]),
        };

        Assert.Equal(["alpha file", "alpha note"], Titles(await RunAsync(options, "alpha")));
    }

    [Fact]
    public async Task SourcePreset_KeepsOnlyThatSourceAndSummariesCountPerSource()
    {
        var options = new ApplicationSearchOptions
        {
            Providers = [Fixed("url-catalog", 85, "alpha site"), Fixed("web", 30, "alpha web"), Fixed("files", 70, "alpha file")],
            ProviderFilter = DefaultSearchNavigation.IncludesProvider,
        };

        var all = await RunAsync(options, "alpha");
        // The preset is chosen by the title of the url source. ProviderFilter decides which
        // provider ids it keeps, and both url-catalog and web fall under Url.
        var urls = await RunAsync(options, "alpha", SearchSourceOrder.Find("url")!.Title);

        // The unfiltered run counts 3 under All and 2 under Url. The filtered run reports no Files
        // category at all.
        Assert.Equal(3, all.Categories.Single(category => category.Key == ApplicationSearchRunner.AllCategoryKey).Count);
        Assert.Equal(2, all.Categories.Single(category => category.Key == SearchSourceOrder.Url).Count);
        Assert.Equal(["alpha site", "alpha web"], Titles(urls));
        Assert.DoesNotContain(urls.Categories, category => category.Key == SearchSourceOrder.Files);
    }

    [Fact]
    public async Task FailingAndSlowProviders_AreReportedWhileTheOthersShow()
    {
        var failures = new List<SearchProviderFailure>();
        var options = new ApplicationSearchOptions
        {
            Providers =
            [
                Fixed("text", 10, "alpha"),
                new DelegateSearchProvider("files", (_, _) => throw new IOException("disk gone")),
                new DelegateSearchProvider("ip", (_, _) => new TaskCompletionSource<IReadOnlyList<SearchResultItem>>().Task),
            ],
            ProviderTimeout = TimeSpan.FromMilliseconds(200),
            ProviderFailed = failure => { lock (failures) failures.Add(failure); },
        };

        var update = await RunAsync(options, "alpha");

        Assert.Equal(["alpha"], Titles(update));
        // Failures arrive in no fixed order, so the ids are sorted before comparing.
        Assert.Equal(["files", "ip"], failures.Select(failure => failure.ProviderId).Order());
        Assert.IsType<TimeoutException>(failures.Single(failure => failure.ProviderId == "ip").Exception);
        Assert.Equal("disk gone", update.Categories.Single(category => category.Key == SearchSourceOrder.Files).Message);
    }

    [Fact]
    public async Task Updates_StreamAsEachProviderFinishes()
    {
        var slow = new TaskCompletionSource<IReadOnlyList<SearchResultItem>>();
        var options = new ApplicationSearchOptions { Providers = [Fixed("text", 10, "alpha"), new DelegateSearchProvider("files", (_, _) => slow.Task)] };
        var updates = new List<SearchUpdate>();

        await foreach (var update in ApplicationSearchRunner.SearchUpdatesAsync(options, "alpha", "全部", CancellationToken.None))
        {
            updates.Add(update);
            // The slow provider completes only after the first update arrives. This yields exactly
            // two updates: one with files still searching, then the complete one with both
            // results.
            slow.TrySetResult([new SearchResultItem("alpha file")]);
        }

        Assert.Equal([false, true], updates.Select(update => update.IsComplete));
        Assert.True(updates[0].Categories.Single(category => category.Key == SearchSourceOrder.Files).IsSearching);
        Assert.Equal(2, updates[1].Results.Count);
    }
}
