/*
 * Replaces text in a TextDocument using the same time-limited search that the editor uses. Both
 * replace paths first rerun a whole-document search with the given options. ReplaceExact changes
 * one match, and only when a match sits exactly at the given offset and length. ReplaceAll
 * rewrites every match inside one update. Errors from building or running the search reach the
 * caller unchanged.
 */
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Search;

namespace ValroTra.UI.Windows;

internal static class TextWindowTextReplacer
{
    public static bool ReplaceExact(
        TextDocument document,
        int offset,
        int length,
        string? searchPattern,
        string replacement,
        bool matchCase,
        bool wholeWords,
        bool useRegex,
        out int replacementLength)
    {
        ArgumentNullException.ThrowIfNull(document);
        replacementLength = 0;

        // The search is rerun so that a stale selection is never replaced. For offset 10 and
        // length 3, a result must start at 10 and be 3 long.
        var match = FindAll(document, searchPattern, matchCase, wholeWords, useRegex)
            .FirstOrDefault(x => x.Offset == offset && x.Length == length);
        if (match == null)
        {
            return false;
        }

        // In regex mode ReplaceWith expands group references from the match, while plain mode
        // inserts the text literally.
        var newText = useRegex ? match.ReplaceWith(replacement) : replacement;
        document.Replace(match.Offset, match.Length, newText);
        replacementLength = newText.Length;
        return true;
    }

    public static int ReplaceAll(
        TextDocument document,
        string? searchPattern,
        string replacement,
        bool matchCase,
        bool wholeWords,
        bool useRegex)
    {
        ArgumentNullException.ThrowIfNull(document);
        var matches = FindAll(document, searchPattern, matchCase, wholeWords, useRegex);
        if (matches.Length == 0)
        {
            return 0;
        }

        // EndUpdate sits in finally, so the update is closed even when a replacement throws
        // partway.
        document.BeginUpdate();
        try
        {
            // Going from last to first keeps earlier offsets valid. With matches at 2 and 10, each
            // 3 long, and a 5-character replacement, replacing at 10 first leaves offset 2
            // correct, whereas the reverse order would shift the second match to 12.
            for (var i = matches.Length - 1; i >= 0; i--)
            {
                var match = matches[i];
                var newText = useRegex ? match.ReplaceWith(replacement) : replacement;
                document.Replace(match.Offset, match.Length, newText);
            }
        }
        finally
        {
            document.EndUpdate();
        }

        return matches.Length;
    }

    public static ISearchResult[] FindAll(ITextSource document, string? searchPattern, bool matchCase, bool wholeWords, bool useRegex)
    {
        ArgumentNullException.ThrowIfNull(document);
        // A null or empty pattern never builds a strategy and matches nothing.
        if (string.IsNullOrEmpty(searchPattern))
        {
            return [];
        }

        var strategy = TextWindowSearchStrategy.Create(searchPattern, matchCase, wholeWords, useRegex);
        return strategy.FindAll(document, 0, document.TextLength).ToArray();
    }
}
