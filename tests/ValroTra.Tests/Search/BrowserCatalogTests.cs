/*
 * Checks the browser bookmark and history path against a temporary profile: the constructor writes
 * a Bookmarks JSON file and a History SQLite database, then points ChromeControl.ProfileDirectory
 * at the folder. Reads go through BrowserCatalogReader directly, through
 * BrowserCatalogCache.Shared and through BrowserCatalogSearchProvider. ProfileDirectory is static
 * shared state, which Dispose clears before deleting the folder.
 */
using System.IO;
using BrowserBridge;
using Microsoft.Data.Sqlite;
using ValroTra.Applications.Search;
using static ValroTra.Tests.Search.SearchRun;

namespace ValroTra.Tests.Search;

/// <summary>Bookmarks and history read from a temporary browser profile through the reader, the shared cache and the providers.</summary>
public class BrowserCatalogTests : IDisposable
{
    /// <summary>
    /// TempDirectory comes from the statically imported SearchRun.
    /// </summary>
    private readonly string _profile = TempDirectory();

    public BrowserCatalogTests()
    {
        // One url bookmark sits in a Work folder under the bar, one file bookmark sits directly
        // under it, and the other root is empty.
        File.WriteAllText(Path.Combine(_profile, "Bookmarks"), """
            {"roots": {
              "bookmark_bar": {"name": "书签栏", "type": "folder", "children": [
                {"name": "Work", "type": "folder", "children": [
                  {"name": "Team wiki", "type": "url", "url": "https://wiki.example.com/home"}]},
                {"name": "Local file", "type": "url", "url": "file:///C:/notes.txt"}]},
              "other": {"name": "其他书签", "type": "folder", "children": []}}}
            """);
        var now = DateTimeOffset.UtcNow;
        // Pooling=False lets disposing the connection release the database file, so Dispose can
        // delete the folder.
        using var connection = new SqliteConnection($"Data Source={Path.Combine(_profile, "History")};Pooling=False");
        connection.Open();
        using var command = connection.CreateCommand();
        // One row visited an hour ago and one 400 days ago, both unhidden and never typed.
        command.CommandText = """
            CREATE TABLE urls(id INTEGER PRIMARY KEY, url TEXT, title TEXT, visit_count INTEGER, typed_count INTEGER, last_visit_time INTEGER, hidden INTEGER);
            INSERT INTO urls(url, title, visit_count, typed_count, last_visit_time, hidden) VALUES
              ($recentUrl, $recentTitle, $recentVisits, $typed, $recent, $hidden),
              ($oldUrl, $oldTitle, $oldVisits, $typed, $old, $hidden);
            """;
        command.Parameters.AddWithValue("$recentUrl", "https://news.example.org/today");
        command.Parameters.AddWithValue("$recentTitle", "Morning news");
        command.Parameters.AddWithValue("$recentVisits", 3);
        command.Parameters.AddWithValue("$recent", ToWebKitTime(now.AddHours(-1)));
        command.Parameters.AddWithValue("$oldUrl", "https://old.example.org/");
        command.Parameters.AddWithValue("$oldTitle", "Ancient page");
        command.Parameters.AddWithValue("$oldVisits", 1);
        command.Parameters.AddWithValue("$old", ToWebKitTime(now.AddDays(-400)));
        command.Parameters.AddWithValue("$typed", 0);
        command.Parameters.AddWithValue("$hidden", 0);
        command.ExecuteNonQuery();
        // Set last, after both files exist.
        ChromeControl.ProfileDirectory = _profile;
    }

    public void Dispose()
    {
        ChromeControl.ProfileDirectory = null;
        Directory.Delete(_profile, recursive: true);
    }

    /// <summary>
    /// Converts a time to the form stored in last_visit_time: Unix milliseconds plus a fixed
    /// offset, times 1000.
    /// </summary>
    private static long ToWebKitTime(DateTimeOffset time) => (time.ToUnixTimeMilliseconds() + 11_644_473_600_000) * 1000;

    [Fact]
    public async Task BookmarksAndRecentHistory_ReachTheLauncherThroughTheSharedCache()
    {
        // A 30-day window keeps the hour-old visit and drops the 400-day-old one.
        var request = new DefaultSearchOptions { BrowserHistoryDays = 30 }.CreateBrowserRequest();

        // force: true makes the shared cache reread instead of returning an earlier snapshot.
        var snapshot = await BrowserCatalogCache.Shared.RefreshAsync(request, force: true);

        Assert.Null(snapshot.Error);
        // The environment name is the profile folder's name.
        Assert.Equal(Path.GetFileName(_profile), snapshot.Target?.EnvironmentName);
        // Folders are not bookmarks and the file bookmark is left out, leaving one.
        var bookmark = Assert.Single(snapshot.Bookmarks);
        Assert.Equal(("Team wiki", "https://wiki.example.com/home"), (bookmark.Title, bookmark.Url));
        // FolderPath lists folder names from the root down.
        Assert.Equal(["书签栏", "Work"], bookmark.FolderPath);
        Assert.Equal("https://news.example.org/today", Assert.Single(snapshot.History).Url);

        // One provider searches bookmarks, the other history.
        var providers = new ISearchProvider[] { new BrowserCatalogSearchProvider(request), new BrowserCatalogSearchProvider(request, history: true) };
        var wiki = await RunAsync("wiki", providers);
        var news = await RunAsync("morning", providers);

        Assert.Equal(("Team wiki", "https://wiki.example.com/home"), (wiki.Results[0].Title, Target(wiki.Results[0]).Value));
        // The history hit carries its own data type label.
        Assert.Equal(("浏览历史", "https://news.example.org/today"), (news.Results[0].DataType, Target(news.Results[0]).Value));
    }

    [Fact]
    public async Task HistoryOverTheLimit_IsTruncatedAndSaysSo()
    {
        // 3650 days covers both rows, but the limit of one keeps only the newest and marks the
        // result truncated.
        var request = new DefaultSearchOptions { BrowserHistoryDays = 3650, MaxBrowserHistoryItems = 1, IncludeBrowserBookmarks = false }.CreateBrowserRequest();

        var result = await BrowserCatalogReader.ReadAsync(request);

        Assert.True(result.HistoryTruncated);
        Assert.Equal("https://news.example.org/today", Assert.Single(result.History!).Url);
        // The truncation is also reported in Error, though the read succeeds.
        Assert.Contains("历史记录", result.Error);
    }

    [Fact]
    public async Task MissingProfile_FailsTheRead()
    {
        // A missing profile folder makes the read throw.
        ChromeControl.ProfileDirectory = Path.Combine(_profile, "missing");

        await Assert.ThrowsAsync<InvalidOperationException>(() => BrowserCatalogReader.ReadAsync(new BrowserCatalogReadRequest()));
    }
}
