using System;

namespace ValroTra.Applications.Search
{
    /// <summary>
    /// ブラウザ履歴エントリー
    /// </summary>
    public sealed record BrowserHistoryEntry(
        string Title,
        string Url,
        DateTimeOffset LastVisitUtc,
        long VisitCount);
}
