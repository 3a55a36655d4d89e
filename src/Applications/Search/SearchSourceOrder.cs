/*
 * Defines the known search sources and their default order, and turns a user-saved order into
 * provider priorities. Normalize passes each saved entry through NormalizeId, drops blank, unknown
 * and repeated entries, then appends any missing default IDs. GetPriority ranks a provider by its
 * position in that normalized list. CreatePriorityOverrides applies GetPriority to every
 * recognized provider. The definition array, the ID array and the case-insensitive dictionary are
 * all built from one table, so every lookup ignores case.
 */
namespace ValroTra.Applications.Search;

/// <summary>
/// 搜索来源的标识、默认顺序与优先级换算。
/// <para>
/// 用户保存的顺序会被规范化：别名映射到标准标识，未知与重复的标识被丢弃，缺少的来源按默认顺序补在末尾。
/// 排在越前的来源获得越高的优先级；无法识别的来源使用调用方给出的回退值。
/// </para>
/// </summary>
public static class SearchSourceOrder
{
    public const string Text = "text";
    public const string Calculator = "calculator";
    public const string ClipboardCurrent = "clipboard-current";
    public const string ClipboardCommon = "clipboard-common";
    public const string ClipboardHistory = "clipboard-history";
    public const string Files = "files";
    public const string BrowserBookmarks = "browser-bookmarks";
    public const string BrowserHistory = "browser-history";
    public const string Url = "url";
    public const string Ip = "ip";

    /// <summary>
    /// The order of this array is the default order, because DefaultIds and DefaultOrder are built
    /// from it. Reordering entries changes the defaults and the order in which Normalize appends
    /// missing sources.
    /// </summary>
    private static readonly SearchSourceDefinition[] Definitions =
    [
        new(Text, "常用文本", "回复、签名和常用片段", "fa:Regular_FileAlt:#957FA3"),
        new(Calculator, "计算与单位换算", "普通数字、千分位和单位换算", "fa:Solid_Calculator:#498A77"),
        new(ClipboardCurrent, "当前剪贴板", "此刻复制在剪贴板中的文本", "fa:Regular_Clipboard:#729A8E"),
        new(ClipboardCommon, "剪贴板常用", "收藏过的剪贴板分组", "fa:Regular_Star:#B58B48"),
        new(ClipboardHistory, "剪贴板历史", "以前复制过的内容", "fa:Solid_History:#7290A3"),
        new(Files, "文件和文件夹", "在选定目录中查找文件", "fa:Regular_FolderOpen:#B58B48"),
        new(BrowserBookmarks, "浏览器书签", "浏览器中已有的收藏", "fa:Regular_Bookmark:#508996"),
        new(BrowserHistory, "浏览历史", "最近访问过的网页", "fa:Solid_History:#7B91AE"),
        new(Url, "网址与搜索站点", "收藏网页，也可直接搜索网站", "fa:Regular_Globe:#508996"),
        new(Ip, "IP 地址", "识别 IP 并打开查询站点", "fa:Solid_Globe:#4C86A8")
    ];
    private static readonly string[] DefaultIds = [.. Definitions.Select(static definition => definition.Id)];
    /// <summary>
    /// ToDictionary throws on duplicate keys, so every Id in the table must be distinct even when
    /// case is ignored.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, SearchSourceDefinition> DefinitionMap =
        Definitions.ToDictionary(definition => definition.Id, StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<string> DefaultOrder { get; } = DefaultIds;
    public static IReadOnlyList<SearchSourceDefinition> AllDefinitions { get; } = Definitions;

    /// <summary>
    /// The result always holds every known ID exactly once, so its count always equals
    /// DefaultIds.Length. A null order gives the default order. Example: ["web", "files", "URL"]
    /// becomes url, files, then text, calculator and the remaining defaults; "URL" also maps to url
    /// and is dropped as a repeat.
    /// </summary>
    public static IReadOnlyList<string> Normalize(IEnumerable<string>? order)
    {
        var normalizedOrder = new List<string>(DefaultIds.Length);
        var seenOrder = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var providerId in order ?? [])
        {
            var normalized = NormalizeId(providerId);
            // An empty result means the entry was blank or not recognized, so it is skipped rather
            // than kept as a placeholder.
            if (normalized.Length > 0 && seenOrder.Add(normalized))
            {
                normalizedOrder.Add(normalized);
            }
        }

        foreach (var defaultId in DefaultIds)
        {
            if (seenOrder.Add(defaultId))
            {
                normalizedOrder.Add(defaultId);
            }
        }

        return normalizedOrder;
    }

    /// <summary>
    /// Returns a lowercase standard ID, or empty for blank or unknown input. Aliases are checked
    /// before the table. Example: " Bookmarks " trims and lowercases to "bookmarks", which maps to
    /// "browser-bookmarks"; "foo" returns empty.
    /// </summary>
    public static string NormalizeId(string? id)
    {
        if (string.IsNullOrWhiteSpace(id))
        {
            return string.Empty;
        }

        var trimmed = id.Trim().ToLowerInvariant();
        return trimmed switch
        {
            "url-catalog" or "web" => Url,
            "bookmark" or "bookmarks" => BrowserBookmarks,
            "history" => BrowserHistory,
            "clipboard" => ClipboardCurrent,
            _ => DefinitionMap.ContainsKey(trimmed) ? trimmed : string.Empty
        };
    }

    public static string GetSourceId(string? providerId) => NormalizeId(providerId);

    /// <summary>
    /// Aliases also resolve here, so Find("web") returns the Url definition; blank or unknown IDs
    /// give null.
    /// </summary>
    public static SearchSourceDefinition? Find(string? id)
    {
        var normalizedId = NormalizeId(id);
        return normalizedId.Length > 0 && DefinitionMap.TryGetValue(normalizedId, out var definition)
            ? definition
            : null;
    }

    /// <summary>
    /// The order is normalized again on every call, so a single lookup costs a full Normalize pass.
    /// </summary>
    public static int GetPriority(string? providerId, IEnumerable<string>? order, int fallback)
    {
        var sourceId = GetSourceId(providerId);
        if (sourceId.Length == 0)
        {
            return fallback;
        }

        var normalizedOrder = Normalize(order);
        var index = normalizedOrder
            .Select((id, position) => (id, position))
            .Where(item => string.Equals(item.id, sourceId, StringComparison.OrdinalIgnoreCase))
            .Select(item => item.position)
            .DefaultIfEmpty(-1)
            .First();

        // A recognized source always finds a position, because Normalize always contains every
        // known ID. With 10 entries, the first position gives (10 - 0) * 1000 + 500 = 10500 and
        // the last gives 1500, so earlier sources rank higher.
        return index < 0 ? fallback : (normalizedOrder.Count - index) * 1000 + 500;
    }

    /// <summary>
    /// Providers whose Id is not recognized are left out of the result, so they keep their own
    /// priority. Keys are the raw provider Ids, compared without case, and a later provider with
    /// the same Id overwrites an earlier one.
    /// </summary>
    internal static IReadOnlyDictionary<string, int> CreatePriorityOverrides(
        IEnumerable<ISearchProvider> providers,
        IEnumerable<string>? order)
    {
        ArgumentNullException.ThrowIfNull(providers);
        var result = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var provider in providers)
        {
            if (GetSourceId(provider.Id).Length == 0)
            {
                continue;
            }

            result[provider.Id] = GetPriority(provider.Id, order, provider.Priority);
        }

        return result;
    }

    public sealed record SearchSourceDefinition(string Id, string Title, string Description, string Icon);
}
