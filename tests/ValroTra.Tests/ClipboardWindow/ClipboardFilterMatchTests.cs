/*
 * Checks ClipboardWindowViewModel.MatchesFilter against a text rule narrowed to one source
 * program, then against the same rule disabled and an all rule.
 */
using ValroTra.Clipboard;
using ValroTra.Clipboard.ViewModels;

namespace ValroTra.Tests.ClipboardWindow;

public class ClipboardFilterMatchTests
{
    [Fact]
    public void MatchesFilter_TakesTheRuleTypeAndSourcePrograms()
    {
        var rule = ClipboardFilterRule.Create("text", "文本", "Text");
        rule.SourceExePaths.Add(@"C:\Apps\Editor.exe");

        // The path comparison ignores case and surrounding spaces.
        Assert.True(ClipboardWindowViewModel.MatchesFilter(new TextClipboardItem { SourceProcessPath = @" c:\apps\editor.EXE" }, rule));
        Assert.False(ClipboardWindowViewModel.MatchesFilter(new TextClipboardItem { SourceProcessPath = @"C:\Apps\Other.exe" }, rule));
        // The right program is not enough when the item type differs from the rule's.
        Assert.False(ClipboardWindowViewModel.MatchesFilter(new ImageClipboardItem { SourceProcessPath = @"C:\Apps\Editor.exe" }, rule));

        rule.IsEnabled = false;
        // A disabled rule lets any item through, whatever its type.
        Assert.True(ClipboardWindowViewModel.MatchesFilter(new ImageClipboardItem(), rule));
        Assert.True(ClipboardWindowViewModel.MatchesFilter(new FileClipboardItem(), ClipboardFilterRule.Create("all", "全部", "All")));
    }
}
