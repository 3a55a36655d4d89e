/*
 * Tests the clipboard history's JSON storage and the rules for its in-memory list.
 * ClipboardHistoryJson writes and reads items and common groups, and ClipboardHistoryService adds,
 * deduplicates, trims and orders items in an ObservableCollection. The JSON tests pass text
 * straight to the reader and check its corrupt flag. That shows which bad elements are dropped one
 * at a time and which input makes the whole read throw. The service tests build small collections,
 * call one static method, and compare the resulting order and the returned items by reference.
 */
using System.Collections.ObjectModel;
using Newtonsoft.Json;
using ValroTra.Clipboard;
using ValroTra.Clipboard.Services;

namespace ValroTra.Tests.Clipboard;

public class ClipboardHistoryTests
{
    [Fact]
    public void HistoryJson_RoundTripsEveryItemType()
    {
        var capturedAtUtc = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        // There is one item of each of the four types, and each sets fields that only its type
        // has, so a round trip that lost the concrete type or a type-specific property would fail
        // below.
        ClipboardItem[] items =
        [
            new TextClipboardItem { Text = "hello", Title = "t", HtmlText = "<b>hello</b>", IsPinned = true, CapturedAtUtc = capturedAtUtc },
            new ImageClipboardItem { ImagePath = @"C:\i\a.png", PixelWidth = 3, PixelHeight = 4, ImageHash = "AB", ExcludeFromCloudClipboard = true },
            new FileClipboardItem { FilePaths = [@"C:\a.txt", @"C:\b.txt"], SourceDevice = "Desk" },
            new CustomFormatClipboardItem { DataFormat = "X", PayloadJson = "{}", PreviewItems = [new() { Title = "p" }] }
        ];

        // Reading back freshly written output must leave the corrupt flag unset.
        var read = ClipboardHistoryJson.ReadItems(ClipboardHistoryJson.WriteItems(items), out var wasCorrupt);

        Assert.False(wasCorrupt);
        // Comparing type and Id by position shows that order and the concrete subclass survive;
        // the test never sets the Ids, so whatever the items hold must come back unchanged.
        Assert.Equal(items.Select(item => (item.GetType(), item.Id)), read.Select(item => (item.GetType(), item.Id)));
        var text = Assert.IsType<TextClipboardItem>(read[0]);
        Assert.Equal(("hello", "<b>hello</b>", true, capturedAtUtc), (text.Text, text.HtmlText, text.IsPinned, text.CapturedAtUtc));
        Assert.True(read[1].ExcludeFromCloudClipboard);
        Assert.Equal("AB", ((ImageClipboardItem)read[1]).ImageHash);
        Assert.Equal("Desk", read[2].SourceDevice);
        Assert.Equal("p", ((CustomFormatClipboardItem)read[3]).PreviewItems.Single().Title);
    }

    [Fact]
    public void HistoryJson_SkipsCorruptElementsAndRepairsMissingIds()
    {
        // The array has five elements: a valid text item, an unknown ItemType, an unparsable date,
        // a bare number, and a file item with no Id whose paths need trimming and include an empty
        // entry.
        const string json = """
            [{"ItemType":"Text","Id":"a","Text":"kept"},
             {"ItemType":"Unknown","Id":"b"},
             {"ItemType":"Text","Id":"c","CapturedAtUtc":"not a date"},
             42,
             {"ItemType":"File","FilePaths":[" C:\\x.txt ",""]}]
            """;

        var items = ClipboardHistoryJson.ReadItems(json, out var wasCorrupt);

        // Only the first and last elements survive, and dropping the middle three sets the flag;
        // the file item gets a generated Id, and its paths are trimmed with the empty one removed.
        Assert.True(wasCorrupt);
        Assert.Equal(2, items.Count);
        Assert.Equal("kept", ((TextClipboardItem)items[0]).Text);
        var file = Assert.IsType<FileClipboardItem>(items[1]);
        Assert.False(string.IsNullOrWhiteSpace(file.Id));
        Assert.Equal(new[] { @"C:\x.txt" }, file.FilePaths);
        // A top-level object instead of an array is not repaired element by element; the
        // one-argument overload throws a Newtonsoft JsonException.
        Assert.ThrowsAny<JsonException>(() => ClipboardHistoryJson.ReadItems("{}"));
    }

    [Fact]
    public void CommonGroups_KeepGroupWhenOneItemIsCorrupt()
    {
        // The first group holds one good item and one unknown item; the second group has neither
        // an Id nor Items.
        const string json = """[{"Id":"g","Title":"Work","Items":[{"ItemType":"Text","Id":"1","Text":"a"},{"ItemType":"Nope"}]},{"Title":"no id"}]""";

        var groups = ClipboardHistoryJson.ReadCommonGroupsCollection(json, out var wasCorrupt);

        Assert.True(wasCorrupt);
        // No group is dropped: only the bad item goes, the first group keeps item 1, and the group
        // without an Id gets a generated one.
        Assert.Equal(2, groups.Count);
        Assert.Equal("1", Assert.Single(groups[0].Items).Id);
        Assert.False(string.IsNullOrWhiteSpace(groups[1].Id));
        // Writing the repaired groups and reading them back is clean, so the repairs are carried
        // into the written form.
        var again = ClipboardHistoryJson.ReadCommonGroupsCollection(ClipboardHistoryJson.WriteCommonGroups(groups), out wasCorrupt);
        Assert.False(wasCorrupt);
        Assert.Equal("Work", again[0].Title);
    }

    [Fact]
    public void AddOrPromote_InsertsNewItemsOnTopAndPromotesDuplicates()
    {
        // The older duplicate sits second, behind an unrelated item, so promoting it means moving
        // it to index 0.
        var older = new TextClipboardItem { Text = "same", CapturedAtUtc = DateTime.UtcNow.AddHours(-2) };
        var other = new TextClipboardItem { Text = "other" };
        var items = new ObservableCollection<ClipboardItem> { other, older };
        var repeat = new TextClipboardItem
        {
            Text = "same",
            SourceProcessPath = @"C:\new.exe",
            ExcludeFromCloudClipboard = true
        };

        // AddOrPromote returns the instance that ends up in the list. For a duplicate that is the
        // old item, moved to the top and given the repeat's capture time, source path and
        // cloud-exclusion flag; the repeat itself is not added.
        var kept = ClipboardHistoryService.AddOrPromote(items, repeat);

        Assert.Same(older, kept);
        Assert.Equal(new ClipboardItem[] { older, other }, items);
        Assert.Equal((repeat.CapturedAtUtc, @"C:\new.exe", true),
            (older.CapturedAtUtc, older.SourceProcessPath, older.ExcludeFromCloudClipboard));
        var fresh = new TextClipboardItem { Text = "fresh" };
        // New content is inserted at index 0, and the new instance itself is returned.
        Assert.Same(fresh, ClipboardHistoryService.AddOrPromote(items, fresh));
        Assert.Same(fresh, items[0]);
    }

    [Fact]
    public void FindDuplicate_MatchesByContentOfEachType()
    {
        var image = new ImageClipboardItem { ImageHash = "" };
        var files = new FileClipboardItem { FilePaths = [@"C:\A.txt"] };
        ClipboardItem[] items = [image, files, new CustomFormatClipboardItem { DataFormat = "X", PayloadJson = "1" }];

        // Two images with empty hashes are not treated as duplicates.
        Assert.Null(ClipboardHistoryService.FindDuplicate(items, new ImageClipboardItem { ImageHash = "" }));
        // File paths are compared ignoring case.
        Assert.Same(files, ClipboardHistoryService.FindDuplicate(items, new FileClipboardItem { FilePaths = [@"c:\a.TXT"] }));
        // A custom item with the same DataFormat but a different PayloadJson is not a match.
        Assert.Null(ClipboardHistoryService.FindDuplicate(items, new CustomFormatClipboardItem { DataFormat = "X", PayloadJson = "2" }));
    }

    [Fact]
    public void TrimToMaxItems_RemovesOldestUnpinnedOnly()
    {
        // The collection is deliberately out of time order, so trimming has to go by capture time,
        // not by position.
        var now = DateTime.UtcNow;
        var pinnedOld = new TextClipboardItem { Text = "p", IsPinned = true, CapturedAtUtc = now.AddDays(-9) };
        var oldest = new TextClipboardItem { Text = "1", CapturedAtUtc = now.AddDays(-5) };
        var middle = new TextClipboardItem { Text = "2", CapturedAtUtc = now.AddDays(-3) };
        var newest = new TextClipboardItem { Text = "3", CapturedAtUtc = now };
        var items = new ObservableCollection<ClipboardItem> { newest, oldest, pinnedOld, middle };

        // A limit of 1 keeps the newest unpinned item plus the pinned one, so the pinned item does
        // not count toward the limit.
        var removed = ClipboardHistoryService.TrimToMaxItems(items, 1);

        // Removed items come back oldest first, and the survivors keep their relative order in the
        // collection.
        Assert.Equal(new ClipboardItem[] { oldest, middle }, removed);
        Assert.Equal(new ClipboardItem[] { newest, pinnedOld }, items);
        // GetRecentItems puts the pinned item ahead of the newer unpinned one.
        Assert.Equal(new ClipboardItem[] { pinnedOld, newest }, ClipboardHistoryService.GetRecentItems(items));
    }
}
