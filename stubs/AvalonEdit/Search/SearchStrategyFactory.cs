// Stand-in for AvalonEdit's SearchStrategyFactory and SearchMode: builds the regex strategy for a
// pattern typed in plain or regex mode. No WPF.
using System.Text.RegularExpressions;

namespace ICSharpCode.AvalonEdit.Search;

public enum SearchMode
{
    /// <summary>
    /// The pattern is plain text.
    /// </summary>
    Normal,

    /// <summary>
    /// The pattern is a .NET regular expression.
    /// </summary>
    RegexSearch,
}

public static class SearchStrategyFactory
{
    /// <summary>
    /// Throws SearchPatternException when the pattern is no valid regular expression. Regex
    /// patterns see each line's start and end as ^ and $.
    /// </summary>
    public static ISearchStrategy Create(string searchPattern, bool ignoreCase, bool matchWholeWords, SearchMode mode)
    {
        ArgumentNullException.ThrowIfNull(searchPattern);
        var options = RegexOptions.Multiline | (ignoreCase ? RegexOptions.IgnoreCase : RegexOptions.None);
        var pattern = mode == SearchMode.RegexSearch ? searchPattern : Regex.Escape(searchPattern);
        try
        {
            return new RegexSearchStrategy(new Regex(pattern, options), matchWholeWords);
        }
        catch (ArgumentException exception)
        {
            throw new SearchPatternException(exception.Message, exception);
        }
    }
}
