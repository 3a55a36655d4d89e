// Stand-in for AvalonEdit's SearchOptionsChangedEventArgs: the search panel's pattern and options after a change. No WPF.
namespace ICSharpCode.AvalonEdit.Search;

public sealed class SearchOptionsChangedEventArgs(string searchPattern, bool matchCase, bool useRegex, bool wholeWords) : EventArgs
{
    public string SearchPattern { get; } = searchPattern;

    public bool MatchCase { get; } = matchCase;

    public bool UseRegex { get; } = useRegex;

    public bool WholeWords { get; } = wholeWords;
}
