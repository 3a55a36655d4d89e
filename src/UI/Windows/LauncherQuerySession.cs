/*
 * Immutable records carry search progress: per-category counts and status flags, bundled with
 * results and a completion flag.
 */
namespace ValroTra.UI.Windows;

public sealed record SearchCategorySummary(
    string Key,
    int? Count,
    bool IsSearching = false,
    bool IsLimited = false,
    string? Message = null);

/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
public sealed record SearchUpdate(
    IReadOnlyList<SearchResultItem> Results,
    IReadOnlyList<SearchCategorySummary> Categories,
    bool IsComplete);
