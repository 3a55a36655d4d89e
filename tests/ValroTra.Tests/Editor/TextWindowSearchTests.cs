using ICSharpCode.AvalonEdit.Document;
using ValroTra.UI.Windows;

namespace ValroTra.Tests.Editor;

public class TextWindowSearchTests
{
    [Fact]
    public void Probe()
    {
        var document = new TextDocument("cat hat cat");
        Assert.Equal(2, TextWindowTextReplacer.ReplaceAll(document, "cat", "dog", false, false, false));
        Assert.Equal("dog hat dog", document.Text);
    }
}
