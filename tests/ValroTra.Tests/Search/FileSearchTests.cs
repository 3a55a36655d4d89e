/*
 * Builds a small tree in a temp folder and searches it by name with FileSystemSearchProvider,
 * configured from SearchSettings via ToDefaultSearchOptions. The tree has one matching root file,
 * a matching subfolder holding a matching file, and one non-matching file. Each test varies only
 * the subdirectory flag, the result cap or whether the folder is enabled.
 */
using System.IO;
using ValroTra.Applications.Search;
using static ValroTra.Tests.Search.SearchRun;

namespace ValroTra.Tests.Search;

public class FileSearchTests : IDisposable
{
    private readonly string _root = TempDirectory();

    public FileSearchTests()
    {
        File.WriteAllText(Path.Combine(_root, "quarterly-report.txt"), "q");
        Directory.CreateDirectory(Path.Combine(_root, "reports"));
        File.WriteAllText(Path.Combine(_root, "reports", "annual-report.txt"), "a");
        File.WriteAllText(Path.Combine(_root, "notes.md"), "n");
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private FileSystemSearchProvider CreateProvider(bool includeSubdirectories, int maxFileResults = 50)
    {
        var settings = new SearchSettings { Folders = [new SearchFolderEntry { Path = _root, IncludeSubdirectories = includeSubdirectories }] };
        var options = settings.ToDefaultSearchOptions();
        // When the options have no file roots, null is passed as the root list. Apart from
        // maxFileResults and the fixed priority 70, the limits come from the options.
        return new FileSystemSearchProvider(
            options.HasFileRoots ? options.SnapshotFileRoots() : null,
            options.MaxFileScanEntries,
            maxFileResults,
            options.MaxRecentResults,
            priority: 70,
            roots: options.SnapshotFileRootOptions());
    }

    [Fact]
    public async Task Files_UnderTheRootAreFoundByName()
    {
        var update = await RunAsync("report", CreateProvider(includeSubdirectories: true));

        var paths = update.Results.Select(item => Target(item)).ToDictionary(target => Path.GetFileName(target.Value), target => target.Kind);
        Assert.Equal(ApplicationSearchResultKind.File, paths["quarterly-report.txt"]);
        Assert.Equal(ApplicationSearchResultKind.Folder, paths["reports"]);
        Assert.Equal(ApplicationSearchResultKind.File, paths["annual-report.txt"]);
        Assert.DoesNotContain("notes.md", paths.Keys);
    }

    [Fact]
    public async Task RootWithoutSubdirectories_IsSearchedAlone()
    {
        // annual-report.txt sits only inside the reports subfolder, so searching the root alone
        // returns nothing for "annual".
        var update = await RunAsync("annual", CreateProvider(includeSubdirectories: false));

        Assert.Empty(update.Results);
    }

    [Fact]
    public async Task ResultLimit_MarksTheSourceAsLimited()
    {
        // Three items match "report". A cap of 1 keeps one of them and marks the Files category as
        // limited.
        var update = await RunAsync("report", CreateProvider(includeSubdirectories: true, maxFileResults: 1));

        Assert.Single(update.Results);
        Assert.True(update.Categories.Single(category => category.Key == SearchSourceOrder.Files).IsLimited);
    }

    [Fact]
    public async Task DisabledFolders_SearchNothingInsteadOfTheDefaultRoots()
    {
        var settings = new SearchSettings { Folders = [new SearchFolderEntry { Path = _root, IsEnabled = false }] };
        var options = settings.ToDefaultSearchOptions();
        // Per the test name, a disabled folder must yield no roots rather than the defaults, so
        // even the one-letter query "a" finds nothing.
        var provider = new FileSystemSearchProvider(options.HasFileRoots ? options.SnapshotFileRoots() : null, roots: options.SnapshotFileRootOptions());

        Assert.Empty((await RunAsync("a", provider)).Results);
    }
}
