/*
 * Wraps an AvalonEdit search strategy so that one search has a total time budget. Create builds
 * the library's internal regex strategy through reflection and gives it a Regex with a per-match
 * timeout, escaping plain text so it matches literally. When that type cannot be found, it falls
 * back to the library's normal-mode strategy, which handles plain text only. FindAll drains the
 * inner results into a list and checks the elapsed time after each result and once more at the
 * end. It throws RegexMatchTimeoutException when the budget is exceeded.
 */
using System.Diagnostics;
using System.Reflection;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Search;

namespace ValroTra.UI.Windows;

internal sealed class TextWindowSearchStrategy : ISearchStrategy
{
    /// <summary>
    /// Limits each single regex match attempt, while TotalTimeout caps the whole FindAll call.
    /// </summary>
    internal static readonly TimeSpan MatchTimeout = TimeSpan.FromMilliseconds(100);
    internal static readonly TimeSpan TotalTimeout = TimeSpan.FromMilliseconds(250);

    // The bundled assembly contains the internal RegexSearchStrategy, whose constructor
    // receives an already prepared Regex object.
    private static readonly ConstructorInfo? NativeConstructor = typeof(ISearchStrategy).Assembly
        .GetType("ICSharpCode.AvalonEdit.Search.RegexSearchStrategy")
        ?.GetConstructor([typeof(Regex), typeof(bool)]);

    private readonly ISearchStrategy _inner;
    private readonly string _pattern;
    private readonly TimeSpan _totalTimeout;

    internal TextWindowSearchStrategy(ISearchStrategy inner, string pattern, TimeSpan totalTimeout)
    {
        _inner = inner;
        _pattern = pattern;
        _totalTimeout = totalTimeout;
    }

    /// <summary>
    /// The type check guarantees that the cast of the constructed object to ISearchStrategy in
    /// Create succeeds.
    /// </summary>
    internal static bool SupportsRegex => NativeConstructor != null && typeof(ISearchStrategy).IsAssignableFrom(NativeConstructor.DeclaringType);

    internal static TextWindowSearchStrategy Create(string pattern, bool matchCase, bool wholeWords, bool useRegex)
    {
        if (!SupportsRegex)
        {
            if (useRegex)
            {
                throw new NotSupportedException("当前编辑器版本不支持受限正则查找，请使用普通查找。");
            }

            // The factory takes an ignore-case flag, so matchCase is negated here.
            var normalStrategy = SearchStrategyFactory.Create(pattern, !matchCase, wholeWords, SearchMode.Normal);
            return new TextWindowSearchStrategy(normalStrategy, pattern, TotalTimeout);
        }

        Regex regex;
        try
        {
            // Escaping sends plain searches through the same regex path, so they also get the
            // per-match timeout.
            var text = useRegex ? pattern : Regex.Escape(pattern);
            // Multiline lets ^ and $ match at each line of the document, not only at its ends.
            var options = RegexOptions.Multiline | (matchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
            regex = new Regex(text, options, MatchTimeout);
        }
        catch (ArgumentException exception)
        {
            // A malformed pattern is rethrown as SearchPatternException, with the original kept as
            // the inner exception.
            throw new SearchPatternException(exception.Message, exception);
        }

        var strategy = (ISearchStrategy)NativeConstructor!.Invoke([regex, wholeWords]);
        return new TextWindowSearchStrategy(strategy, pattern, TotalTimeout);
    }

    public IEnumerable<ISearchResult> FindAll(ITextSource document, int offset, int length)
    {
        var started = Stopwatch.GetTimestamp();
        var results = new List<ISearchResult>();
        foreach (var result in _inner.FindAll(document, offset, length))
        {
            // The budget is checked between results, so a search that is slow before its first
            // result is caught only after that result or at the final check.
            ThrowIfOverBudget(document, started);
            results.Add(result);
        }

        ThrowIfOverBudget(document, started);
        // Returning an array means later enumeration never reruns the inner search.
        return results.ToArray();
    }

    public ISearchResult? FindNext(ITextSource document, int offset, int length)
    {
        // Scans the whole given range and keeps only the first result, so it costs as much as
        // FindAll.
        return FindAll(document, offset, length).FirstOrDefault();
    }

    public bool Equals(ISearchStrategy? other)
    {
        return ReferenceEquals(this, other);
    }

    private void ThrowIfOverBudget(ITextSource document, long started)
    {
        if (Stopwatch.GetElapsedTime(started) > _totalTimeout)
        {
            throw new RegexMatchTimeoutException(document.Text, _pattern, _totalTimeout);
        }
    }
}
