/*
 * Wraps pre-processed search terms so one query can score single items or filter and rank lists
 * many times. Both public methods pass this instance to SearchMatcher, which reads Terms and
 * HasPositiveTerms.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace ValroTra.UI.Windows;

public sealed class CompiledSearchQuery
{
    /// <summary>
    /// The constructor keeps the array it is given, and Terms exposes it as a read-only span.
    /// </summary>
    private readonly CompiledSearchTerm[] _terms;

    internal CompiledSearchQuery(CompiledSearchTerm[] terms, bool hasPositiveTerms)
    {
        _terms = terms;
        HasPositiveTerms = hasPositiveTerms;
    }

    internal ReadOnlySpan<CompiledSearchTerm> Terms => _terms;
    internal bool HasPositiveTerms { get; }

    public SearchMatch Score(SearchResultItem item)
    {
        return SearchMatcher.ScoreCompiled(item, this);
    }

    public IReadOnlyList<SearchResultItem> FilterAndRank(
        IReadOnlyList<SearchResultItem> items,
        int maxResultCount = 0,
        CancellationToken cancellationToken = default)
    {
        return SearchMatcher.FilterAndRankCompiled(items, this, maxResultCount, cancellationToken);
    }
}

internal readonly record struct CompiledSearchTerm(
    string Text,
    bool IsExcluded,
    bool IsExact,
    string CompactText,
    bool IsShortAscii,
    bool ContainsCjk);
