/*
 * Holds a local search preset and the built-in search queries. Normalize trims and fills a preset
 * in place, and its return value says whether the title and query fit the limits. Clone copies
 * every field, including the Id and timestamp. GetBuiltInQuery maps an exact, case-sensitive tag
 * to a fixed query string and returns null for any other tag.
 */
namespace ValroTra.Clipboard;

/// <summary>
/// 剪贴历史搜索条件的本机预设。
/// </summary>
internal sealed class ClipboardSearchPreset
{
    internal const int MaximumTitleLength = 64;
    internal const int MaximumQueryLength = 4096;

    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public string Query { get; set; } = string.Empty;
    public System.DateTime CreatedAtUtc { get; set; } = System.DateTime.UtcNow;

    internal ClipboardSearchPreset Clone() => new()
    {
        Id = Id,
        Title = Title,
        Query = Query,
        CreatedAtUtc = CreatedAtUtc
    };

    /// <summary>
    /// 规范化预设的值；返回预设的标题和查询是否有效。
    /// </summary>
    internal bool Normalize()
    {
        var id = Id?.Trim() ?? string.Empty;
        // An Id that is null, empty or whitespace gets a new GUID in "N" format, which is 32 hex
        // digits with no hyphens.
        if (id.Length == 0) id = System.Guid.NewGuid().ToString("N");

        var title = Title?.Trim() ?? string.Empty;
        var query = Query?.Trim() ?? string.Empty;
        // A default timestamp becomes the current time. A Local or Unspecified kind is converted
        // with ToUniversalTime, which treats Unspecified as local time.
        if (CreatedAtUtc == default) CreatedAtUtc = System.DateTime.UtcNow;
        else if (CreatedAtUtc.Kind != System.DateTimeKind.Utc) CreatedAtUtc = CreatedAtUtc.ToUniversalTime();

        Id = id;
        Title = title;
        Query = query;

        // Lengths are checked after trimming, so a 64-character title padded with spaces still
        // passes. The fields are rewritten even when the result is false.
        return title.Length > 0
            && title.Length <= MaximumTitleLength
            && query.Length > 0
            && query.Length <= MaximumQueryLength;
    }
}

/// <summary>
/// 内置的搜索预设。
/// </summary>
internal static class ClipboardSearchPresets
{
    internal const string UrlQuery = "type:text text~\"\\A\\s*(?:https?://(?:[\\p{L}\\p{N}](?:[\\p{L}\\p{N}.-]*[\\p{L}\\p{N}])?|\\[[a-f0-9:.]+\\])|(?:[\\p{L}\\p{N}](?:[\\p{L}\\p{N}-]*[\\p{L}\\p{N}])?\\.)+(?:com|cn|net|org|io|ai|app|dev|edu|gov|mil|co|me|tv|cc|top|xyz|info|biz|site|online|store|shop|vip|pro|tech|wiki|cloud|ink|link|us|uk|jp|kr|de|fr|ru|au|ca|hk|tw|xn--[a-z0-9](?:[a-z0-9-]*[a-z0-9])?))(?::[0-9]{1,5})?(?:[/?#][^\\s<>\\x22\\x5c]*)?\\s*\\z\"";
    internal static string? GetBuiltInQuery(string tag) => tag switch
    {
        "preset:short" => "type:text length:<512",
        "preset:url" => UrlQuery,
        "preset:recent3" => "capturedAtUtc:>=now-3d",
        _ => null
    };
}
