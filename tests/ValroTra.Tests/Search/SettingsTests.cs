/*
 * Covers SearchSettingsStore's save and load through a JSON file in a temp folder, and
 * SearchBatchImport's parsing of pasted URL and text lists. The round trip shows what is
 * normalized on load. An unreadable file shows defaults that refuse to be saved over it. The
 * import cases show which line formats are accepted and how invalid and repeated lines are
 * counted.
 */
using System.IO;
using ValroTra.Applications.Search;

namespace ValroTra.Tests.Search;

/// <summary>The settings file and the bulk import that fills it.</summary>
public class SettingsTests : IDisposable
{
    private readonly string _folder = SearchRun.TempDirectory();

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void SavedSettings_LoadBackNormalized()
    {
        var path = Path.Combine(_folder, "search.json");
        var settings = new SearchSettings
        {
            CalculatorChineseUppercaseEnabled = false,
            BrowserName = " MSEdge ",
            BrowserHistoryLimit = 50,
            SourceOrder = ["web", "files", "URL"],
            Folders = [new SearchFolderEntry { Path = _folder + Path.DirectorySeparatorChar, IncludeSubdirectories = false }],
            Urls = [new SearchUrlEntry { Url = "https://example.com/a" }, new SearchUrlEntry { Url = "https://example.com/a" }],
            Texts = [new SearchTextEntry { Content = "第一行\n第二行" }],
        };

        SearchSettingsStore.Save(settings, path);
        var loaded = SearchSettingsStore.Load(path);

        Assert.Null(loaded.LoadError);
        Assert.False(loaded.CalculatorChineseUppercaseEnabled);
        // The browser name is trimmed and lowercased, and a saved history limit of 50 loads back
        // as 100.
        Assert.Equal(("msedge", 100), (loaded.BrowserName, loaded.BrowserHistoryLimit));
        // "web" and "URL" both name the Url source, so the repeat is dropped. The missing sources
        // follow the given ones, with Text first.
        Assert.Equal([SearchSourceOrder.Url, SearchSourceOrder.Files, SearchSourceOrder.Text], loaded.SourceOrder.Take(3));
        // The trailing directory separator is removed from the folder path.
        Assert.Equal((_folder, false), (loaded.Folders.Single().Path, loaded.Folders.Single().IncludeSubdirectories));
        // The duplicate URL is kept once, with its empty title filled from the host. The text's
        // empty title becomes its first line.
        Assert.Equal("example.com", loaded.Urls.Single().Title);
        Assert.Equal("第一行", loaded.Texts.Single().Title);
        // Loading the same file twice yields equal snapshot keys.
        Assert.Equal(SearchSettingsStore.CreateSnapshotKey(loaded), SearchSettingsStore.CreateSnapshotKey(SearchSettingsStore.Load(path)));
    }

    [Fact]
    public void UnreadableFile_GivesDefaultsThatRefuseToOverwriteIt()
    {
        var path = Path.Combine(_folder, "search.json");
        File.WriteAllText(path, "{ not json");

        var loaded = SearchSettingsStore.Load(path);

        Assert.NotNull(loaded.LoadError);
        // Save throws on settings that carry a LoadError, so the broken file is left intact. A
        // missing file is no error and simply gives defaults.
        Assert.Throws<InvalidOperationException>(() => SearchSettingsStore.Save(loaded, path));
        Assert.Equal("{ not json", File.ReadAllText(path));
        Assert.Null(SearchSettingsStore.Load(Path.Combine(_folder, "none", "search.json")).LoadError);
    }

    [Fact]
    public void UrlImport_ReadsTabPipeAndMarkdownLinesAndCountsTheRest()
    {
        var result = SearchBatchImport.ParseUrls("""
            Docs	https://docs.example.com	api reference
            Blog | https://blog.example.com | posts
            [Wiki](https://wiki.example.com/start)
            not a link at all
            https://docs.example.com
            """);

        // Tab and pipe lines give title, URL and keywords, and a Markdown link gives title and URL
        // with empty keywords. The plain sentence counts as invalid, and the bare docs URL counts
        // as a duplicate of the first line.
        Assert.Equal(
            [("Docs", "api reference"), ("Blog", "posts"), ("Wiki", "")],
            result.Entries.Select(entry => (entry.Title, entry.Keywords)));
        Assert.Equal("https://wiki.example.com/start", result.Entries[2].Url);
        Assert.Equal((1, 1), (result.InvalidLines, result.DuplicateLines));
    }

    [Fact]
    public void TextImport_SplitsByModeAndDropsRepeats()
    {
        const string text = "签名\t此致 敬礼\n地址\n\n地址\n第二段";

        var lines = SearchBatchImport.ParseTexts(text, SearchTextImportMode.Lines, " 工作 ");
        var paragraphs = SearchBatchImport.ParseTexts(text, SearchTextImportMode.Paragraphs);

        // In Lines mode, a tab splits title from content, and a line without one serves as both.
        // The blank line is skipped, the repeated line is dropped, and the group is trimmed.
        // Paragraphs mode splits only at the blank line.
        Assert.Equal([("签名", "此致 敬礼"), ("地址", "地址"), ("第二段", "第二段")], lines.Select(entry => (entry.Title, entry.Content)));
        Assert.All(lines, entry => Assert.Equal("工作", entry.Group));
        Assert.Equal(["签名\t此致 敬礼\n地址", "地址\n第二段"], paragraphs.Select(entry => entry.Content));
    }
}
