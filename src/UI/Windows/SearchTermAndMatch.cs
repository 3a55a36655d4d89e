/*
 * Immutable value records for one search term and one match result; NoMatch sets start and tier to
 * int.MaxValue.
 */
using System.Windows.Controls;

namespace ValroTra.UI.Windows;

public readonly record struct SearchQueryTerm(
    string Text,
    bool IsExcluded = false,
    bool IsExact = false);

public readonly record struct SearchMatch(
    bool IsMatch,
    int Score,
    int Start,
    int Tier)
{
    public static SearchMatch NoMatch =>
        new(false, 0, int.MaxValue, int.MaxValue);
}
