/*
 * Turns a raw query into normalized terms, compiles them once, and scores each result item field
 * by field to filter and order a result list. ParseTerms splits the query on unquoted whitespace
 * while tracking quotes, escapes and a leading minus. Compile adds precomputed data to each term.
 * ScoreCompiled requires every positive term to match some field and every excluded term to match
 * none. MatchField returns the first tier that applies: exact, prefix, word start, substring,
 * compacted substring, then subsequence. FilterAndRankCompiled sorts by tier, then score, start
 * position and input order.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace ValroTra.UI.Windows
{
    public static class SearchMatcher
    {
        /// <summary>
        /// Lower tiers rank first because sorting is ascending. FuzzyTier also caps the tier after
        /// field offsets are added.
        /// </summary>
        private const int ExactTier = 0;
        private const int PrefixTier = 1;
        private const int WordPrefixTier = 2;
        private const int ContainsTier = 3;
        private const int FuzzyTier = 4;
        /// <summary>
        /// Shared result for queries that parse to no terms, which makes FilterAndRankCompiled
        /// return items unfiltered.
        /// </summary>
        private static readonly CompiledSearchQuery EmptyQuery = new(Array.Empty<CompiledSearchTerm>(), false);

        /// <summary>
        /// Example: `foo -"bar baz"` yields foo (positive, not exact) and "bar baz" (excluded,
        /// exact), because the space inside the quotes does not end the token.
        /// </summary>
        public static IReadOnlyList<SearchQueryTerm> ParseTerms(string? query)
        {
            if (string.IsNullOrWhiteSpace(query))
            {
                return Array.Empty<SearchQueryTerm>();
            }

            var terms = new List<SearchQueryTerm>();
            var buffer = new StringBuilder();
            var inQuotes = false;
            var quoteOpensPath = false;
            var escapeNextCharacter = false;
            var tokenWasQuoted = false;
            var tokenIsExcluded = false;
            var tokenHasUnquotedText = false;

            // Per-token flags are reset even when the buffer is empty. A lone `-` or an empty `""`
            // therefore does not carry exclusion or exactness into the next token.
            void Flush()
            {
                if (buffer.Length == 0)
                {
                    tokenWasQuoted = false;
                    tokenIsExcluded = false;
                    tokenHasUnquotedText = false;
                    return;
                }

                // Each token is normalized again so that trimming removes whitespace kept inside
                // quotes. `" a "` becomes "a", and a token that trims to nothing is dropped below.
                var normalized = Normalize(buffer.ToString());
                buffer.Clear();
                // A token counts as exact only if all of its text came from inside quotes.
                // `foo"bar"` becomes "foobar", which is not exact.
                var isExact = tokenWasQuoted && !tokenHasUnquotedText;
                var isExcluded = tokenIsExcluded;
                tokenWasQuoted = false;
                tokenIsExcluded = false;
                tokenHasUnquotedText = false;

                if (normalized.Length == 0)
                {
                    return;
                }

                terms.Add(new SearchQueryTerm(normalized, isExcluded, isExact));
            }

            // The whole query is folded first (NFKC, trim, lowercase), so compatibility forms of
            // the quote and minus characters are already plain before the checks below.
            var normalizedQuery = Normalize(query);
            for (var index = 0; index < normalizedQuery.Length; index++)
            {
                var ch = normalizedQuery[index];

                // An escaped character is appended literally and marked as quoted or unquoted
                // according to the current quote state.
                if (escapeNextCharacter)
                {
                    buffer.Append(ch);
                    if (!inQuotes)
                    {
                        tokenHasUnquotedText = true;
                    }
                    else
                    {
                        tokenWasQuoted = true;
                    }
                    escapeNextCharacter = false;
                    continue;
                }

                // A backslash escapes only a following quote, and only inside a quote that does
                // not begin a path. `"say \"hi\""` gives `say "hi"`, while `"C:\temp\"` keeps its
                // trailing backslash and closes at the final quote.
                if (ch == '\\' && inQuotes && !quoteOpensPath && index + 1 < normalizedQuery.Length && normalizedQuery[index + 1] == '"')
                {
                    escapeNextCharacter = true;
                    continue;
                }

                if (ch == '"')
                {
                    if (!inQuotes && buffer.Length == 0)
                    {
                        tokenWasQuoted = true;
                    }
                    if (!inQuotes && buffer.Length > 0)
                    {
                        tokenHasUnquotedText = true;
                    }
                    // The lookahead runs only when a quote opens. On a closing quote `!inQuotes`
                    // is false, so the flag resets.
                    quoteOpensPath = !inQuotes && IsQuotedPathStart(normalizedQuery.AsSpan(index + 1));
                    inQuotes = !inQuotes;
                    continue;
                }

                // A minus excludes only at the very start of an unquoted token, and only once.
                // `--foo` excludes "-foo", and `a-b` keeps its hyphen.
                if (!inQuotes && ch == '-' && buffer.Length == 0 && !tokenIsExcluded)
                {
                    tokenIsExcluded = true;
                    continue;
                }

                if (!inQuotes && char.IsWhiteSpace(ch))
                {
                    Flush();
                    continue;
                }

                buffer.Append(ch);
                if (inQuotes)
                {
                    tokenWasQuoted = true;
                }
                else
                {
                    tokenHasUnquotedText = true;
                }
            }

            // Emits the last token. An unclosed quote such as `"abc` still yields an exact term.
            Flush();
            return terms;
        }

        /// <summary>
        /// Checks for a drive letter with a slash, a UNC prefix, or a relative `./` or `../` prefix
        /// in either slash style. The query is already lowercased, and IsAsciiLetter accepts either
        /// case.
        /// </summary>
        private static bool IsQuotedPathStart(ReadOnlySpan<char> text)
        {
            var hasDrivePath = text.Length >= 3 && char.IsAsciiLetter(text[0]) && text[1] == ':' && (text[2] == '/' || text[2] == '\\');
            return hasDrivePath ||
                   text.StartsWith(@"\\".AsSpan(), StringComparison.Ordinal) ||
                   text.StartsWith(@".\".AsSpan(), StringComparison.Ordinal) ||
                   text.StartsWith(@"..\".AsSpan(), StringComparison.Ordinal) ||
                   text.StartsWith("./".AsSpan(), StringComparison.Ordinal) ||
                   text.StartsWith("../".AsSpan(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Compact text is left empty for excluded terms because they are matched without the fuzzy
        /// steps that read it. HasPositiveTerms stays false when every term is excluded.
        /// </summary>
        public static CompiledSearchQuery Compile(string? query)
        {
            var terms = ParseTerms(query);
            if (terms.Count == 0)
            {
                return EmptyQuery;
            }

            var compiled = new CompiledSearchTerm[terms.Count];
            var hasPositive = false;
            for (var index = 0; index < terms.Count; index++)
            {
                var term = terms[index];
                hasPositive |= !term.IsExcluded;
                compiled[index] = new CompiledSearchTerm(
                    term.Text,
                    term.IsExcluded,
                    term.IsExact,
                    term.IsExcluded ? string.Empty : Compact(term.Text),
                    IsShortAsciiTerm(term.Text),
                    ContainsCjk(term.Text));
            }
            return new CompiledSearchQuery(compiled, hasPositive);
        }

        public static SearchMatch Score(SearchResultItem item, string? query)
        {
            ArgumentNullException.ThrowIfNull(item);
            return Compile(query).Score(item);
        }

        public static IReadOnlyList<SearchResultItem> FilterAndRank(
            IReadOnlyList<SearchResultItem> items,
            string? query,
            int maxResultCount = 0,
            CancellationToken cancellationToken = default)
        {
            ArgumentNullException.ThrowIfNull(items);
            return Compile(query).FilterAndRank(items, maxResultCount, cancellationToken);
        }

        /// <summary>
        /// Takes one of three paths: no terms, exclusions only, or full scoring and sorting.
        /// </summary>
        internal static IReadOnlyList<SearchResultItem> FilterAndRankCompiled(
            IReadOnlyList<SearchResultItem> items,
            CompiledSearchQuery query,
            int maxResultCount,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(items);
            cancellationToken.ThrowIfCancellationRequested();
            // With no terms, returns the first maxResultCount items in input order. A zero or
            // negative limit means all items.
            if (query.Terms.Length == 0)
            {
                var allItems = new SearchResultItem[maxResultCount > 0 ? Math.Min(items.Count, maxResultCount) : items.Count];
                for (var index = 0; index < allItems.Length; index++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    allItems[index] = items[index];
                }

                return allItems;
            }

            // With only exclusions every surviving item has the same score, so input order is kept
            // and the loop stops as soon as the limit is reached.
            if (!query.HasPositiveTerms)
            {
                var exclusionMatches = new List<SearchResultItem>(maxResultCount > 0 ? Math.Min(items.Count, maxResultCount) : items.Count);
                foreach (var item in items)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (ScoreCompiled(item, query).IsMatch)
                    {
                        exclusionMatches.Add(item);
                        if (maxResultCount > 0 && exclusionMatches.Count >= maxResultCount)
                        {
                            break;
                        }
                    }
                }

                return exclusionMatches;
            }

            var matches = new List<(SearchResultItem Item, SearchMatch Match, int OriginalIndex)>(maxResultCount > 0 ? Math.Min(items.Count, maxResultCount) : items.Count);
            for (var index = 0; index < items.Count; index++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var item = items[index];
                var match = ScoreCompiled(item, query);
                if (!match.IsMatch)
                {
                    continue;
                }

                matches.Add((item, match, index));
            }

            // Lower tier comes first, then higher score, then earlier start. The original index
            // gives a deterministic order for full ties, because List.Sort is not stable.
            matches.Sort((left, right) =>
            {
                var ordering = left.Match.Tier.CompareTo(right.Match.Tier);
                if (ordering != 0)
                {
                    return ordering;
                }

                ordering = right.Match.Score.CompareTo(left.Match.Score);
                if (ordering != 0)
                {
                    return ordering;
                }

                ordering = left.Match.Start.CompareTo(right.Match.Start);
                if (ordering != 0)
                {
                    return ordering;
                }

                return left.OriginalIndex.CompareTo(right.OriginalIndex);
            });

            cancellationToken.ThrowIfCancellationRequested();
            // The limit is applied after sorting, so the best matches are kept regardless of where
            // they sit in the input.
            var resultCount = maxResultCount > 0 ? Math.Min(matches.Count, maxResultCount) : matches.Count;
            var result = new SearchResultItem[resultCount];
            for (var index = 0; index < resultCount; index++)
            {
                result[index] = matches[index].Item;
            }
            return result;
        }

        /// <summary>
        /// Excluded terms are matched without fuzzy steps, so only an equal or substring hit
        /// rejects the item. The score is the weakest term's score × 100, plus the sum of term
        /// scores, plus the type boost. Example: scores 920 and 700 with boost 90 give 70000 + 1620
        /// + 90 = 71710. The tier is the worst tier among the terms.
        /// </summary>
        internal static SearchMatch ScoreCompiled(SearchResultItem item, CompiledSearchQuery query)
        {
            ArgumentNullException.ThrowIfNull(item);

            var positiveRequirements = 0;
            var bestScoreSum = 0;
            var weakestTermScore = int.MaxValue;
            var bestStart = int.MaxValue;
            var worstTier = 0;
            foreach (var term in query.Terms)
            {
                var match = BestFieldMatch(item, term, fuzzy: !term.IsExcluded);
                if (term.IsExcluded)
                {
                    if (match.IsMatch)
                    {
                        return SearchMatch.NoMatch;
                    }

                    continue;
                }

                if (!match.IsMatch)
                {
                    return SearchMatch.NoMatch;
                }

                positiveRequirements++;
                weakestTermScore = Math.Min(weakestTermScore, match.Score);
                bestScoreSum = checked(bestScoreSum + match.Score);
                bestStart = Math.Min(bestStart, match.Start);
                worstTier = Math.Max(worstTier, match.Tier);
            }

            // A query of only exclusions that the item survives yields a match with zero score,
            // start and tier.
            if (positiveRequirements == 0)
            {
                return new SearchMatch(true, 0, 0, 0);
            }

            var aggregateScore = weakestTermScore * 100 + bestScoreSum + GetTypeRankingBoost(item.DataType);
            return new SearchMatch(true, aggregateScore, bestStart, worstTier);
        }

        /// <summary>
        /// Adds a boost for the listed data-type labels and 0 for any other or null label. Tier
        /// sorts first, and the largest boost (240) is worth less than three points of the weakest
        /// term's score after its ×100 weighting.
        /// </summary>
        private static int GetTypeRankingBoost(string? dataType)
        {
            return dataType switch
            {
                "文本" or "常用" or "常用文本" or "剪贴历史" or "文本搜索" or "当前剪贴板" => 240,
                "IP地址" => 220,
                "IP查询" => 120,
                "计算" or "换算" => 180,
                "快捷动作" or "快捷启动" => 140,
                "文件" or "文件夹" => 90,
                "浏览器书签" => 70,
                "网址" => 35,
                "浏览历史" or "网址搜索" => 20,
                _ => 0
            };
        }

        /// <summary>
        /// Each field's offsets are applied before comparing fields. Example: a description prefix
        /// match scores 920 − 180 = 740 at tier 1 + 1 = 2. The score is clamped to at least 1. On a
        /// full tie the earlier field is kept.
        /// </summary>
        private static SearchMatch BestFieldMatch(SearchResultItem item, CompiledSearchTerm term, bool fuzzy)
        {
            var best = SearchMatch.NoMatch;

            foreach (var field in GetFields(item))
            {
                var match = MatchField(field.Text, term, fuzzy);
                if (!match.IsMatch)
                {
                    continue;
                }

                match = match with
                {
                    Score = Math.Max(1, match.Score + field.ScoreOffset),
                    Tier = Math.Min(FuzzyTier, match.Tier + field.TierOffset)
                };

                if (!best.IsMatch || match.Tier < best.Tier || (match.Tier == best.Tier && match.Score > best.Score) || (match.Tier == best.Tier && match.Score == best.Score && match.Start < best.Start))
                {
                    best = match;
                }
            }

            return best;
        }

        /// <summary>
        /// The field text is normalized the same way as the query, so comparisons are ordinal on
        /// folded, lowercased text.
        /// </summary>
        private static SearchMatch MatchField(string? text, CompiledSearchTerm queryTerm, bool fuzzy)
        {
            var term = queryTerm.Text;
            var isExactTerm = queryTerm.IsExact;
            if (string.IsNullOrWhiteSpace(text) || term.Length == 0)
            {
                return SearchMatch.NoMatch;
            }

            var normalized = Normalize(text);
            var containsIndex = normalized.IndexOf(term, StringComparison.Ordinal);

            // Quoted terms skip all fuzzy steps. They match only when the whole field is equal
            // (1000) or contains the term. Example: a hit at index 30 scores 850 − 30 = 820.
            if (isExactTerm)
            {
                if (normalized.Equals(term, StringComparison.Ordinal))
                {
                    return new SearchMatch(true, 1000, 0, ExactTier);
                }

                if (containsIndex < 0)
                {
                    return SearchMatch.NoMatch;
                }

                return new SearchMatch(true, 850 - Math.Min(containsIndex, 100), containsIndex, ContainsTier);
            }

            if (normalized.Equals(term, StringComparison.Ordinal))
            {
                return new SearchMatch(true, 1000, 0, ExactTier);
            }

            // Non-fuzzy path, used for excluded terms. Any substring hit is a match with a nominal
            // score of 1.
            if (!fuzzy)
            {
                return containsIndex < 0
                    ? SearchMatch.NoMatch
                    : new SearchMatch(true, 1, containsIndex, ContainsTier);
            }

            if (normalized.StartsWith(term, StringComparison.Ordinal))
            {
                return new SearchMatch(true, 920, 0, PrefixTier);
            }

            // A word start is a position after a character that is not a letter or digit, or a
            // camel-case boundary in the raw text. Example: "fi" in "open file" at index 5 scores
            // 840 − 5 = 835.
            if (HasWordPrefix(normalized, term, out var wordPrefixIndex) ||
                HasCamelWordPrefix(text, term, out wordPrefixIndex))
            {
                return new SearchMatch(true, 840 - Math.Min(wordPrefixIndex, 80), wordPrefixIndex, WordPrefixTier);
            }

            // Short ASCII terms match as a substring only at a word boundary, which keeps "ab"
            // from hitting the middle of "tab". Example: a hit at index 10 scores 700 − 40 = 660.
            if (containsIndex >= 0 && (!queryTerm.IsShortAscii || queryTerm.ContainsCjk || IsBoundary(normalized, containsIndex)))
            {
                return new SearchMatch(true, 700 - Math.Min(containsIndex * 4, 180), containsIndex, ContainsTier);
            }

            // Terms that are at least three characters after compacting match across separators.
            // "filename" against "file-name.txt" compacts to a prefix of "filenametxt" and scores
            // 780 at PrefixTier. The start is an index into the compacted text.
            var squashedTerm = queryTerm.CompactText;
            var squashed = Compact(normalized);
            if (squashedTerm.Length >= 3 && squashed.Length > 0)
            {
                var compactIndex = squashed.IndexOf(squashedTerm, StringComparison.Ordinal);
                if (compactIndex >= 0)
                {
                    var compactScore = squashed.StartsWith(squashedTerm, StringComparison.Ordinal) ? 780 : 620;
                    return new SearchMatch(true, compactScore, compactIndex, compactScore == 780 ? PrefixTier : ContainsTier);
                }
            }

            // Example: "smr" in "search matcher" is found at 0, 7 and 13. The longest run is 1 and
            // the span is 14, so the gap penalty is 11 × 12 = 132 and the score is 420 + 35 − 0 −
            // 132 = 323.
            if (TrySubsequence(normalized, term, out var subsequenceStart, out var consecutiveMatches, out var matchedSpan))
            {
                // A short ASCII subsequence must begin at the start of the text or at a word
                // boundary.
                if (queryTerm.IsShortAscii && subsequenceStart > 0 && !IsBoundary(normalized, subsequenceStart))
                {
                    return SearchMatch.NoMatch;
                }

                var gapPenalty = Math.Max(0, matchedSpan - term.Length) * 12;
                var score = 420 + Math.Min(consecutiveMatches * 35, 140) - Math.Min(subsequenceStart * 4, 120) - Math.Min(gapPenalty, 180);
                return new SearchMatch(true, Math.Max(80, score), subsequenceStart, FuzzyTier);
            }

            return SearchMatch.NoMatch;
        }

        /// <summary>
        /// Fields are yielded in order title, description, data type, hint, keywords. Each later
        /// field takes a larger score penalty and a higher tier offset, so weaker fields rank below
        /// title hits of the same kind.
        /// </summary>
        private static IEnumerable<(string Text, int ScoreOffset, int TierOffset)> GetFields(SearchResultItem item)
        {
            if (!string.IsNullOrEmpty(item.Title))
            {
                yield return (item.Title!, 0, 0);
            }

            if (!string.IsNullOrEmpty(item.Description))
            {
                yield return (item.Description!, -180, 1);
            }

            if (!string.IsNullOrEmpty(item.DataType))
            {
                yield return (item.DataType!, -240, 2);
            }

            if (!string.IsNullOrEmpty(item.Hint))
            {
                yield return (item.Hint!, -280, 2);
            }

            foreach (var keyword in item.Keywords)
            {
                if (!string.IsNullOrEmpty(keyword))
                {
                    yield return (keyword, -320, 3);
                }
            }
        }

        /// <summary>
        /// Tries each successive occurrence of the term and returns the first one at the start of
        /// the text or after a character that is not a letter or digit.
        /// </summary>
        private static bool HasWordPrefix(string text, string term, out int start)
        {
            var searchFrom = 0;
            while (searchFrom < text.Length)
            {
                var index = text.IndexOf(term, searchFrom, StringComparison.Ordinal);
                if (index < 0)
                {
                    break;
                }

                if (index == 0 || IsBoundary(text, index))
                {
                    start = index;
                    return true;
                }

                searchFrom = index + 1;
            }

            start = -1;
            return false;
        }

        /// <summary>
        /// Works on the raw text, because casing is lost after normalization. A boundary is an
        /// uppercase letter after a lowercase letter or a digit. The suffix from that boundary is
        /// normalized before comparing, and the returned index is in the raw text.
        /// </summary>
        private static bool HasCamelWordPrefix(string text, string term, out int start)
        {
            for (var index = 1; index < text.Length; index++)
            {
                bool isBoundary = char.IsUpper(text[index]) &&
                                  (char.IsLower(text[index - 1]) || char.IsDigit(text[index - 1]));
                if (!isBoundary) continue;
                var normalizedSuffix = Normalize(text.Substring(index));
                if (normalizedSuffix.StartsWith(term, StringComparison.Ordinal))
                {
                    start = index;
                    return true;
                }
            }

            start = -1;
            return false;
        }

        /// <summary>
        /// Index 0 always counts as a boundary.
        /// </summary>
        private static bool IsBoundary(string text, int index)
        {
            return index <= 0 || !char.IsLetterOrDigit(text[index - 1]);
        }

        /// <summary>
        /// Checks only the ranges U+3400–U+9FFF and U+F900–U+FAFF.
        /// </summary>
        private static bool ContainsCjk(string text)
        {
            foreach (var character in text)
            {
                if (character is >= '\u3400' and <= '\u9fff' or >= '\uf900' and <= '\ufaff')
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True for terms of one or two characters that are all ASCII letters or digits.
        /// </summary>
        private static bool IsShortAsciiTerm(string text)
        {
            if (text.Length is < 1 or > 2)
            {
                return false;
            }

            foreach (var character in text)
            {
                if (character > 127 || !char.IsLetterOrDigit(character))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Greedy: each term character takes its leftmost occurrence after the previous one.
        /// Example: "abc" in "xabyc" gives start 1, longest run 2 and span 4.
        /// </summary>
        private static bool TrySubsequence(string text, string term, out int start, out int consecutive, out int span)
        {
            start = -1;
            consecutive = 0;
            span = 0;

            var searchFrom = 0;
            var lastIndex = -2;
            var currentConsecutive = 0;
            foreach (var character in term)
            {
                var found = text.IndexOf(character, searchFrom);
                if (found < 0)
                {
                    start = -1;
                    consecutive = 0;
                    span = 0;
                    return false;
                }

                if (start < 0)
                {
                    start = found;
                }

                currentConsecutive = found == lastIndex + 1 ? currentConsecutive + 1 : 1;
                consecutive = Math.Max(consecutive, currentConsecutive);
                lastIndex = found;
                searchFrom = found + 1;
            }

            span = lastIndex - start + 1;
            // An empty term leaves start at −1 and returns false. MatchField never passes one.
            return start >= 0;
        }

        /// <summary>
        /// Removes whitespace and the separators - _ . / \ so that differently punctuated forms
        /// compare equal.
        /// </summary>
        private static string Compact(string value)
        {
            var builder = new StringBuilder(value.Length);
            foreach (var ch in value)
            {
                if (!char.IsWhiteSpace(ch) && ch is not ('-' or '_' or '.' or '/' or '\\'))
                {
                    builder.Append(ch);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// NFKC folds compatibility forms such as full-width letters. Strings that fail
        /// normalization with ArgumentException are only trimmed and lowercased.
        /// </summary>
        private static string Normalize(string value)
        {
            try
            {
                return value.Normalize(NormalizationForm.FormKC).Trim().ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                return value.Trim().ToLowerInvariant();
            }
        }
    }
}
