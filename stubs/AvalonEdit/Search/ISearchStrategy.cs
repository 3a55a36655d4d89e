// Stand-in for AvalonEdit's search contracts: a strategy that finds results in a text. No WPF.
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Search;

/// <summary>
/// Finds the matches of one pattern with one set of options.
/// </summary>
public interface ISearchStrategy : IEquatable<ISearchStrategy>
{
    /// <summary>
    /// The matches that lie wholly inside offset..offset+length, in document order.
    /// </summary>
    IEnumerable<ISearchResult> FindAll(ITextSource document, int offset, int length);

    /// <summary>
    /// The first match inside the range, or null.
    /// </summary>
    ISearchResult? FindNext(ITextSource document, int offset, int length);
}

/// <summary>
/// One match.
/// </summary>
public interface ISearchResult
{
    int Offset { get; }

    int Length { get; }

    /// <summary>
    /// The text that replaces this match; regex strategies expand group references such as $1.
    /// </summary>
    string ReplaceWith(string replacement);
}
