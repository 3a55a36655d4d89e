// Stand-in for AvalonEdit's RegexSearchStrategy: every search mode runs as a .NET Regex over the
// document's text; whole-words mode keeps only matches that cut no word at either end. No WPF.
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Search;

internal sealed class RegexSearchStrategy : ISearchStrategy
{
    private readonly Regex _regex;
    private readonly bool _matchWholeWords;

    // Public, so that callers holding a prepared Regex (with its own timeout) can build one by reflection.
    public RegexSearchStrategy(Regex regex, bool matchWholeWords)
    {
        _regex = regex ?? throw new ArgumentNullException(nameof(regex));
        _matchWholeWords = matchWholeWords;
    }

    /// <summary>
    /// Matches are made one at a time as the caller enumerates, so a caller can stop early.
    /// Anchors such as ^ see the whole document, not just the range. Empty matches are skipped,
    /// since there is nothing to select or replace.
    /// </summary>
    public IEnumerable<ISearchResult> FindAll(ITextSource document, int offset, int length)
    {
        ArgumentNullException.ThrowIfNull(document);
        var text = document.Text;
        var end = offset + length;
        if (offset < 0 || length < 0 || end > text.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        for (var match = _regex.Match(text, offset); match.Success; match = match.NextMatch())
        {
            if (match.Index + match.Length > end)
            {
                yield break;
            }

            if (match.Length == 0 || (_matchWholeWords && !(IsWordBorder(text, match.Index) && IsWordBorder(text, match.Index + match.Length))))
            {
                continue;
            }

            yield return new SearchResult(match);
        }
    }

    public ISearchResult? FindNext(ITextSource document, int offset, int length) => FindAll(document, offset, length).FirstOrDefault();

    public bool Equals(ISearchStrategy? other) => other is RegexSearchStrategy strategy
        && strategy._matchWholeWords == _matchWholeWords
        && strategy._regex.Options == _regex.Options
        && strategy._regex.ToString() == _regex.ToString()
        && strategy._regex.MatchTimeout == _regex.MatchTimeout;

    public override bool Equals(object? obj) => obj is ISearchStrategy strategy && Equals(strategy);

    public override int GetHashCode() => HashCode.Combine(_regex.ToString(), _regex.Options, _matchWholeWords);

    /// <summary>
    /// The match cuts no word there: the characters on the two sides of the offset are not both
    /// word characters (letters, digits or underscores). Either end of the text is a border.
    /// </summary>
    private static bool IsWordBorder(string text, int offset)
    {
        if (offset <= 0 || offset >= text.Length)
        {
            return true;
        }

        return !(IsWordCharacter(text[offset - 1]) && IsWordCharacter(text[offset]));
    }

    private static bool IsWordCharacter(char c) => char.IsLetterOrDigit(c) || c == '_';
}
