// Stand-in for AvalonEdit's SearchCommands: the commands that the search panel handles.
using System.Windows.Input;

namespace ICSharpCode.AvalonEdit.Search;

public static class SearchCommands
{
    public static RoutedCommand FindNext { get; } = new(nameof(FindNext), typeof(SearchCommands), [new KeyGesture(Key.F3)]);

    public static RoutedCommand FindPrevious { get; } = new(nameof(FindPrevious), typeof(SearchCommands), [new KeyGesture(Key.F3, ModifierKeys.Shift)]);

    public static RoutedCommand CloseSearchPanel { get; } = new(nameof(CloseSearchPanel), typeof(SearchCommands), [new KeyGesture(Key.Escape)]);
}
