/*
 * The second half of BrowserCatalogCache: the shared instance's constructor, which reads through
 * BrowserCatalogReader, and the helpers that turn a read's history into the snapshot's frozen list.
 */
namespace ValroTra.Applications.Search;

public sealed partial class BrowserCatalogCache
{
    private BrowserCatalogCache()
        : this(BrowserCatalogReader.ReadAsync)
    {
    }

    /// <summary>去掉标题与网址两端的空白。</summary>
    private static BrowserHistoryEntry Trim(BrowserHistoryEntry entry)
        => entry with { Title = entry.Title?.Trim() ?? string.Empty, Url = entry.Url?.Trim() ?? string.Empty };

    /// <summary>复制为只读数组，使读取方之后的修改不会影响已发布的快照。</summary>
    private static IReadOnlyList<BrowserHistoryEntry> FreezeHistory(IReadOnlyList<BrowserHistoryEntry> entries)
        => Array.AsReadOnly(entries.ToArray());
}
