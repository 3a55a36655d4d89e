/*
 * Checks the ToString text each clipboard item type shows: title before text, width×height for
 * images, one file path per line, and title before data format for custom items.
 */
using ValroTra.Clipboard;

namespace ValroTra.Tests.Pet;

public class PetPanelRowTests
{
    /// <summary>
    /// The recent-items panel binds each row's text and tooltip to the item itself.
    /// </summary>
    [Fact]
    public void Rows_ShowWhatTheClipboardWindowListShows()
    {
        Assert.Equal("标题", new TextClipboardItem { Text = "正文", Title = "标题" }.ToString());
        Assert.Equal("640×480", new ImageClipboardItem { PixelWidth = 640, PixelHeight = 480 }.ToString());
        Assert.Equal("a.txt" + Environment.NewLine + "b.txt", new FileClipboardItem { FilePaths = ["a.txt", "b.txt"] }.ToString());
        Assert.Equal("卡片", new CustomFormatClipboardItem { DataFormat = "Custom", Title = "卡片" }.ToString());
        // Without a title the data format is shown.
        Assert.Equal("Custom", new CustomFormatClipboardItem { DataFormat = "Custom" }.ToString());
    }
}
