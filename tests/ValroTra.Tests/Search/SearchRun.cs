using System.IO;
using ValroTra.Applications.Search;
using ValroTra.UI.Windows;

namespace ValroTra.Tests.Search;

/// <summary>Runs the launcher's runner over the given providers, as the search window does, and returns its last update.</summary>
internal static class SearchRun
{
    public static Task<SearchUpdate> RunAsync(string query, params ISearchProvider[] providers)
        => RunAsync(new ApplicationSearchOptions { Providers = providers }, query);

    public static async Task<SearchUpdate> RunAsync(ApplicationSearchOptions options, string query, string searchTitle = "全部")
    {
        SearchUpdate? last = null;
        await foreach (var update in ApplicationSearchRunner.SearchUpdatesAsync(options, query, searchTitle, CancellationToken.None))
        {
            last = update;
        }

        Assert.NotNull(last);
        Assert.True(last.IsComplete);
        return last;
    }

    /// <summary>A provider that returns fixed items, titled and keyed by the given texts.</summary>
    public static DelegateSearchProvider Fixed(string id, int priority, params string[] titles)
        => new(id, (_, _) => Task.FromResult<IReadOnlyList<SearchResultItem>>([.. titles.Select(title => new SearchResultItem(title, title))]), priority);

    public static string[] Titles(SearchUpdate update) => [.. update.Results.Select(item => item.Title)];

    public static ApplicationSearchTarget Target(SearchResultItem item) => Assert.IsType<ApplicationSearchTarget>(item.Data);

    public static string TempDirectory()
    {
        var path = Path.Combine(Path.GetTempPath(), "valrotra-search-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(path);
        return path;
    }
}
