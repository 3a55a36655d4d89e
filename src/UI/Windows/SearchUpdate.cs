using System.Collections.Generic;

namespace ValroTra.UI.Windows
{
    /// <summary>
    /// 搜索分类结果汇总。
    /// </summary>
    public sealed record SearchCategorySummary(
        string Key,
        int? Count,
        bool IsSearching = false,
        bool IsLimited = false,
        string? Message = null);

    /// <summary>
    /// 搜索窗口增量更新。
    /// </summary>
    public sealed record SearchUpdate(
        IReadOnlyList<SearchResultItem> Results,
        IReadOnlyList<SearchCategorySummary> Categories,
        bool IsComplete);
}
