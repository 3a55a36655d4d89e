using ValroTra.Clipboard;
using ValroTra.Clipboard.Storage;

namespace ValroTra.Tests.Clipboard;

/// <summary>
/// Editing an item. The edit session's save puts the edited fields on a ClipboardItemSnapshot copy,
/// and the clipboard session saves its history through ClipboardStateWriter; both sessions need a
/// WPF dispatcher, so the copy and the saved history are followed here.
/// </summary>
public class ClipboardEditTests
{
    [Fact]
    public void EditedCopy_LeavesTheShownItem_AndItsTextAndHtmlReachTheSavedHistory()
    {
        var item = new TextClipboardItem { Title = "t", Text = "old", HtmlText = "<b>old</b>", SourceProcessPath = @"C:\a.exe", IsPinned = true };

        var edited = Assert.IsType<TextClipboardItem>(ClipboardItemSnapshot.Create(item));
        edited.Text = "new";
        edited.HtmlText = "<i>new</i>";
        var batch = ClipboardStateWriter.CreateBatch(ClipboardStateSections.Clipboard, new ClipboardSettings(), [edited], []);

        Assert.Equal(("old", "<b>old</b>"), (item.Text, item.HtmlText));
        var saved = Assert.IsType<TextClipboardItem>(Assert.Single(ClipboardHistoryJson.ReadItems(batch.Sections[ClipboardStateKeys.Clipboard])));
        Assert.Equal((item.Id, "t", "new", "<i>new</i>", @"C:\a.exe", true),
            (saved.Id, saved.Title, saved.Text, saved.HtmlText, saved.SourceProcessPath, saved.IsPinned));
    }
}
