/*
 * Writes a clipboard history file and a common-groups file into a fresh temp folder. It then
 * searches them through the runner with ClipboardLibrarySearchProvider, whose loader reads the
 * persisted store for history or for common groups. Dispose deletes the folder.
 */
using System.IO;
using ValroTra.Applications.Search;
using ValroTra.Clipboard;
using static ValroTra.Tests.Search.SearchRun;

namespace ValroTra.Tests.Search;

/// <summary>Clipboard history and common entries read from a temporary store folder, through the runner.</summary>
public class ClipboardSearchTests : IDisposable
{
    private readonly string _store = TempDirectory();

    /// <summary>
    /// xUnit creates an instance per test, so each test writes its own folder with two history
    /// texts and one common group titled Work.
    /// </summary>
    public ClipboardSearchTests()
    {
        File.WriteAllText(Path.Combine(_store, "clipboard.json"), ClipboardHistoryJson.WriteItems(
            [new TextClipboardItem { Text = "meeting notes for friday" }, new TextClipboardItem { Text = "grocery list" }]));
        var group = new CommonGroup { Title = "Work" };
        group.Items.Add(new TextClipboardItem { Text = "weekly report template" });
        File.WriteAllText(Path.Combine(_store, "common.json"), ClipboardHistoryJson.WriteCommonGroups([group]));
    }

    public void Dispose() => Directory.Delete(_store, recursive: true);

    private ClipboardLibrarySearchProvider Provider(bool common)
        => new(common, token => Task.FromResult(ClipboardLibrary.ReadPersisted(_store, common, token)));

    [Fact]
    public async Task History_IsSearchedAndCopiesTheEntry()
    {
        var update = await RunAsync("friday", Provider(common: false));

        var item = Assert.Single(update.Results);
        Assert.Equal("meeting notes for friday", Assert.IsType<ClipboardLibraryEntry>(item.Data).TextContent);
        Assert.Equal("剪贴历史", item.DataType);
    }

    [Fact]
    public async Task CommonEntries_CarryTheirGroup()
    {
        // Both providers run together, but "report" matches only the common entry. Its description
        // starts with the group name, and the common category counts exactly one.
        ISearchProvider[] providers = [Provider(common: false), Provider(common: true)];

        var update = await RunAsync("report", providers);

        var item = Assert.Single(update.Results);
        Assert.Equal("weekly report template", Assert.IsType<ClipboardLibraryEntry>(item.Data).TextContent);
        Assert.StartsWith("常用 · Work", item.Description);
        Assert.Equal(1, update.Categories.Single(category => category.Key == SearchSourceOrder.ClipboardCommon).Count);
    }
}
