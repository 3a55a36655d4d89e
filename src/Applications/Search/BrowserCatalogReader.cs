/*
 * Reads a browser's bookmark tree and recent history through a browser plugin connection and turns
 * them into launcher search results. BrowserCatalogReader first pins the target by asking for the
 * current tab's connection id and environment name. It then runs one background command per
 * enabled source and rejects any response whose connection id differs or whose concrete
 * environment name conflicts, which discards the whole read. Each source is parsed into bounded,
 * normalized http(s) entries with a truncation flag, and a failure in one source is kept as an
 * error message while the other source is still read. BrowserCatalogSearchProvider never queries
 * the browser; it serves result lists held in a BrowserCatalogCache snapshot, and its Project
 * methods build such lists from parsed entries.
 */
using ValroTra.UI.Windows;
using ValroTra.Utilities.Extensions;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using BrowserBridge;
using System.Globalization;
using System.Security.Cryptography;

namespace ValroTra.Applications.Search;

/// <summary>
/// Reads bookmarks and visit records from Quicker's already-running browser plugin.
/// </summary>
public static class BrowserCatalogReader
{
    /// <summary>
    /// Inclusive upper bounds for HistoryDays and for both item limits; ValidateRequest and
    /// ValidateItemLimit reject anything above them or below 1.
    /// </summary>
    internal const int MaxHistoryDays = 3650;
    internal const int MaxItemLimit = 100000;
    /// <summary>
    /// Milliseconds allowed for the current-tab lookup in ResolveIdentity, while CommandTimeoutMs
    /// is the wait passed for each background command in RunCommand.
    /// </summary>
    private const int TabTimeoutMs = 3000;
    private const int CommandTimeoutMs = 15000;

    /// <summary>
    /// Production entry point: passes the real Read method as the reader to the overload below.
    /// </summary>
    public static Task<BrowserCatalogReadResult> ReadAsync(
        BrowserCatalogReadRequest request,
        CancellationToken cancellationToken = default)
        => ReadAsync(request, static (req, token) => Read(req, token), cancellationToken);

    /// <summary>
    /// The reader parameter lets a caller substitute the work done on the background thread.
    /// Validation still runs first on the calling thread, so a null or out-of-range request throws
    /// synchronously instead of faulting the returned task.
    /// </summary>
    internal static Task<BrowserCatalogReadResult> ReadAsync(
        BrowserCatalogReadRequest request,
        Func<BrowserCatalogReadRequest, CancellationToken, BrowserCatalogReadResult> reader,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(reader);
        ValidateRequest(request);

        // Passing the token to Task.Run means a token that is already cancelled before the task
        // starts yields a cancelled task without the reader ever being called.
        return Task.Run(() => reader(request, cancellationToken), cancellationToken);
    }

    internal static void ValidateRequest(BrowserCatalogReadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // All three limits are checked even when IncludeBookmarks or IncludeHistory is false, so a
        // request with HistoryDays 0 is rejected even if it never reads history.
        if (request.HistoryDays is < 1 or > MaxHistoryDays)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                $"历史记录天数必须在 1 到 {MaxHistoryDays} 之间。");
        }

        if (request.MaxHistoryItems is < 1 or > MaxItemLimit)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                $"历史记录数量上限必须在 1 到 {MaxItemLimit} 之间。");
        }

        if (request.MaxBookmarkItems is < 1 or > MaxItemLimit)
        {
            throw new ArgumentOutOfRangeException(
                nameof(request),
                $"书签数量上限必须在 1 到 {MaxItemLimit} 之间。");
        }
    }

    /// <summary>
    /// Runs synchronously on the worker thread started by ReadAsync. The identity captured here is
    /// the reference that every later command response is compared with, so bookmarks and history
    /// both come from one connection or the whole result is abandoned.
    /// </summary>
    private static BrowserCatalogReadResult Read(
        BrowserCatalogReadRequest request,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // The browser name and process id returned here, not the raw request values, are what the
        // identity and every command use.
        var (browserName, processId) = BrowserPageCapture.ResolveTargetBrowser(
            request.BrowserName,
            mainProcessId: 0,
            request.PreferredWindow);
        var identity = ResolveIdentity(browserName, processId, cancellationToken);
        // Built from the resolved identity so commands address the same browser, process and
        // environment that the tab lookup reported.
        var target = new TargetBrowserInfo
        {
            Browser = identity.BrowserName,
            MainProcessId = identity.ProcessId,
            EnvName = identity.EnvironmentName,
        };

        // These defaults describe a source that was not requested (empty list, no error) or one
        // that failed (empty list, error message); truncation stays false in both cases.
        IReadOnlyList<BrowserBookmarkEntry> bookmarks = [];
        IReadOnlyList<BrowserHistoryEntry> history = [];
        string? bookmarkError = null;
        string? historyError = null;
        var (bookmarkTruncated, historyTruncated) = (false, false);

        if (request.IncludeBookmarks)
        {
            try
            {
                var data = RunCommand(
                    target,
                    identity,
                    "api_bookmarks_getTree",
                    new { },
                    "浏览器插件未能读取书签。",
                    cancellationToken);
                bookmarks = ParseBookmarks(
                    data,
                    request.MaxBookmarkItems,
                    out bookmarkTruncated,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Cancellation and a target switch must escape the general catch below; otherwise
                // they would be recorded as a bookmark error and history would still be read.
                throw;
            }
            catch (BrowserTargetChangedException)
            {
                throw;
            }
            // Partial source failures are reported, but never make another source look authoritative.
            catch (Exception exception)
            {
                bookmarkError = exception.Message;
            }
        }

        if (request.IncludeHistory)
        {
            try
            {
                // History starts HistoryDays before now, in Unix milliseconds; with HistoryDays 7
                // the plugin is asked for visits from the last seven days.
                var startTimeMs = DateTimeOffset.UtcNow.AddDays(-request.HistoryDays).ToUnixTimeMilliseconds();
                // One item beyond the limit is requested so ParseHistory can tell a full result
                // from a cut-off one: with MaxHistoryItems 100, receiving 101 visits sets
                // historyTruncated.
                var data = RunCommand(
                    target,
                    identity,
                    "api_history_search",
                    new { text = string.Empty, startTime = startTimeMs, maxResults = request.MaxHistoryItems + 1 },
                    "浏览器插件未能读取历史记录。",
                    cancellationToken);
                history = ParseHistory(
                    data,
                    request.MaxHistoryItems,
                    out historyTruncated,
                    cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Same propagation rule as for bookmarks: only ordinary failures become
                // historyError.
                throw;
            }
            catch (BrowserTargetChangedException)
            {
                throw;
            }
            catch (Exception exception)
            {
                historyError = exception.Message;
            }
        }

        // The result carries the resolved identity, so callers can see which connection and
        // environment the lists came from.
        return new BrowserCatalogReadResult(
            identity,
            bookmarks,
            history,
            bookmarkError,
            historyError,
            bookmarkTruncated,
            historyTruncated);
    }

    /// <summary>
    /// A missing or failed tab response, a missing tab payload, or an empty connection id is fatal,
    /// because EnsureSameTarget could not compare later responses without a connection id. A null
    /// environment name becomes an empty string, which EnsureSameTarget treats as non-concrete.
    /// </summary>
    private static BrowserCatalogTargetIdentity ResolveIdentity(
        string browser,
        int processId,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var tab = ChromeControl.GetTabInfo(
            maxWaitTime: TabTimeoutMs,
            targetBrowser: browser,
            mainProcessId: processId,
            token: cancellationToken);
        if (tab?.IsSuccess != true || tab.Data == null)
        {
            throw new InvalidOperationException(string.IsNullOrWhiteSpace(tab?.Message)
                ? "Quicker 浏览器插件没有返回当前标签页，无法确定浏览器配置。"
                : $"无法确定浏览器配置：{tab.Message}");
        }

        if (tab.ConnectionId == Guid.Empty)
        {
            throw new InvalidOperationException("Quicker 浏览器插件没有返回连接标识，已停止读取以避免混合不同浏览器配置。");
        }

        return new BrowserCatalogTargetIdentity(
            browser,
            processId,
            tab.EnvName ?? string.Empty,
            tab.ConnectionId);
    }

    /// <summary>
    /// Sends one background command and returns its data only if the response came from the pinned
    /// connection. Null responses, unsuccessful responses and JSON null data all become
    /// InvalidOperationException, carrying the plugin's message or fallbackError.
    /// </summary>
    private static JToken RunCommand(
        TargetBrowserInfo target,
        BrowserCatalogTargetIdentity identity,
        string command,
        object commandParameters,
        string fallbackError,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var response = ChromeControl.RunBackgroundCommand(
            target,
            command,
            commandParameters,
            isTest: true,
            waitTimeout: CommandTimeoutMs,
            token: cancellationToken);
        // Checked again after the wait, so a cancellation during the command takes precedence over
        // whatever the response holds.
        cancellationToken.ThrowIfCancellationRequested();
        if (response == null)
        {
            throw new InvalidOperationException(fallbackError);
        }

        if (!response.IsSuccess)
        {
            // A failed response that still names a connection is checked first. A switched target
            // then surfaces as BrowserTargetChangedException and aborts the read, rather than as
            // an ordinary per-source error that Read would only record.
            if (response.ConnectionId != Guid.Empty)
            {
                EnsureSameTarget(identity, response.ConnectionId, response.EnvName);
            }

            throw new InvalidOperationException(string.IsNullOrWhiteSpace(response.Message)
                ? fallbackError
                : response.Message);
        }

        // Successful responses must carry the pinned connection id; an empty id here also fails
        // the check.
        EnsureSameTarget(identity, response.ConnectionId, response.EnvName);
        // Absent data, or an explicit JSON null or undefined value, counts as no data, so the
        // parsers never receive a null token.
        if (response.Data is null or JValue { Type: JTokenType.Null or JTokenType.Undefined })
        {
            throw new InvalidOperationException(fallbackError);
        }

        return response.Data;
    }

    /// <summary>
    /// Throws BrowserTargetChangedException when either connection id is empty, when the ids
    /// differ, or when both environment names are concrete and differ by ordinal comparison. A
    /// blank or * environment on either side never conflicts: identity Work against response *
    /// passes if the ids match, while Work against Home fails.
    /// </summary>
    internal static void EnsureSameTarget(
        BrowserCatalogTargetIdentity identity,
        Guid connectionId,
        string? environmentName)
    {
        ArgumentNullException.ThrowIfNull(identity);
        var environmentsConflict = IsConcreteEnvironment(identity.EnvironmentName)
            && IsConcreteEnvironment(environmentName)
            && !string.Equals(
                identity.EnvironmentName,
                environmentName ?? string.Empty,
                StringComparison.Ordinal);

        if (identity.ConnectionId == Guid.Empty
            || connectionId == Guid.Empty
            || identity.ConnectionId != connectionId
            || environmentsConflict)
        {
            throw new BrowserTargetChangedException("浏览器连接在读取期间已切换，已丢弃本次书签和历史记录。");
        }
    }

    /// <summary>
    /// Walks the bookmark tree depth-first with an explicit stack, so deep nesting cannot overflow
    /// the call stack. Nodes with a non-blank url are bookmarks and all others are folders; only
    /// bookmarks with a valid http(s) URL become entries, each carrying the titles of the folders
    /// above it.
    /// </summary>
    internal static IReadOnlyList<BrowserBookmarkEntry> ParseBookmarks(
        JToken data,
        int maxItems,
        out bool truncated,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        ValidateItemLimit(maxItems);

        if (data is not JArray tree)
        {
            throw new InvalidOperationException("浏览器插件返回了无效的书签树。");
        }

        // Capacity is only a hint, sized from the top-level node count and never above maxItems.
        var entries = new List<BrowserBookmarkEntry>(Math.Min(maxItems, tree.Count));
        var pending = new Stack<(JObject Node, string[] ParentPath)>();
        // Roots and children are pushed in reverse order, so popping visits them in their original
        // order and the entries keep the tree's pre-order.
        for (var index = tree.Count - 1; index >= 0; index--)
        {
            if (tree[index] is JObject root)
            {
                pending.Push((root, Array.Empty<string>()));
            }
        }

        truncated = false;
        while (pending.Count > 0)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (node, parentPath) = pending.Pop();
            var title = ReadTitle(node["title"]);
            var url = ReadOptionalString(node["url"]);
            var isFolder = string.IsNullOrWhiteSpace(url);

            // A node whose url is not http(s) is skipped as a bookmark but is not treated as a
            // folder either, so any children it has keep the same parent path.
            if (!isFolder && TryNormalizeHttpUrl(url!, out var normalizedUrl))
            {
                // The limit is checked only when another valid bookmark is found, so truncated is
                // true only if at least one bookmark was actually dropped; with maxItems 2 and
                // exactly 2 bookmarks it stays false.
                if (entries.Count >= maxItems)
                {
                    truncated = true;
                    break;
                }

                // Each entry gets its own copy of the path array, because every sibling pushed
                // with that array shares it.
                entries.Add(new BrowserBookmarkEntry(
                    GetTitle(title, normalizedUrl),
                    normalizedUrl,
                    Array.AsReadOnly((string[])parentPath.Clone())));
            }

            // Only named folders add a path segment, so an untitled folder passes its parent path
            // through unchanged. Example: a bookmark in folder Work inside folder Bar gets the
            // path [Bar, Work].
            var childPath = isFolder && title.Length > 0 ? AppendPath(parentPath, title) : parentPath;
            if (node["children"] is JArray children)
            {
                for (var index = children.Count - 1; index >= 0; index--)
                {
                    if (children[index] is JObject child)
                    {
                        pending.Push((child, childPath));
                    }
                }
            }
        }

        return entries.AsReadOnly();
    }

    /// <summary>
    /// Collapses visits to one entry per normalized URL, keeping the most recent visit and, when
    /// times are equal, the higher visit count. Visits that are not objects, lack a valid http(s)
    /// URL or lack a numeric lastVisitTime are skipped.
    /// </summary>
    internal static IReadOnlyList<BrowserHistoryEntry> ParseHistory(
        JToken data,
        int maxItems,
        out bool truncated,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(data);
        ValidateItemLimit(maxItems);

        if (data is not JArray visits)
        {
            throw new InvalidOperationException("浏览器插件返回了无效的历史记录列表。");
        }

        var byUrl = new Dictionary<string, BrowserHistoryEntry>(StringComparer.Ordinal);
        foreach (var visit in visits)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (visit is not JObject item
                || !TryNormalizeHttpUrl(ReadOptionalString(item["url"]), out var normalizedUrl)
                || !TryReadUnixMilliseconds(item["lastVisitTime"], out var lastVisitUtc))
            {
                continue;
            }

            // A missing, non-integer, negative or overflowing visitCount becomes 0.
            var visitCount = TryReadNonNegativeInt64(item["visitCount"], out var count) ? count : 0;
            var entry = new BrowserHistoryEntry(
                GetTitle(ReadTitle(item["title"]), normalizedUrl),
                normalizedUrl,
                lastVisitUtc,
                visitCount);
            if (!byUrl.TryGetValue(normalizedUrl, out var existing)
                || entry.LastVisitUtc > existing.LastVisitUtc
                || (entry.LastVisitUtc == existing.LastVisitUtc && entry.VisitCount > existing.VisitCount))
            {
                byUrl[normalizedUrl] = entry;
            }
        }

        // Newest first; equal times are ordered by URL, so the output does not depend on
        // dictionary order.
        var entries = byUrl.Values
            .OrderByDescending(static entry => entry.LastVisitUtc)
            .ThenBy(static entry => entry.Url, StringComparer.Ordinal)
            .ToArray();
        cancellationToken.ThrowIfCancellationRequested();
        // Because the reader asks for one visit more than the limit, more raw visits than maxItems
        // means the browser had more to give, even when duplicates shrink the kept list below the
        // limit. Example: maxItems 2 with visits A, B, A gives two entries but truncated true.
        truncated = visits.Count > maxItems || entries.Length > maxItems;
        if (entries.Length > maxItems)
        {
            // Trimming after sorting keeps the newest maxItems entries.
            Array.Resize(ref entries, maxItems);
        }

        return Array.AsReadOnly(entries);
    }

    internal static bool TryNormalizeHttpUrl(string? value, out string normalized)
    {
        normalized = string.Empty;
        if (value is null
            || !HasValidUtf16(value)
            || !Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            return false;
        }

        normalized = uri.AbsoluteUri;
        return true;
    }

    /// <summary>
    /// A blank name or the * wildcard means the environment is unknown, so it cannot conflict with
    /// any other name.
    /// </summary>
    private static bool IsConcreteEnvironment(string? environmentName)
        => !string.IsNullOrWhiteSpace(environmentName)
            && !string.Equals(environmentName, "*", StringComparison.Ordinal);

    /// <summary>
    /// Non-string tokens, such as numbers or objects, read as null instead of being converted.
    /// </summary>
    private static string? ReadOptionalString(JToken? value)
        => value?.Type == JTokenType.String ? value.Value<string>() : null;

    /// <summary>
    /// Titles that are missing, non-string or contain broken surrogate pairs become empty, and
    /// GetTitle later replaces an empty title with the URL's host.
    /// </summary>
    private static string ReadTitle(JToken? value)
    {
        var text = ReadOptionalString(value);
        return text != null && HasValidUtf16(text) ? text.Trim() : string.Empty;
    }

    /// <summary>
    /// Returns false for a high surrogate not followed by a low one, or for a low surrogate with no
    /// high one before it; a lone high surrogate at the end fails, while a complete pair passes.
    /// </summary>
    private static bool HasValidUtf16(string value)
    {
        for (var index = 0; index < value.Length; index++)
        {
            var current = value[index];
            if (char.IsHighSurrogate(current))
            {
                if (++index >= value.Length || !char.IsLowSurrogate(value[index]))
                {
                    return false;
                }
            }
            else if (char.IsLowSurrogate(current))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The parsers are internal and can be called directly, so they enforce the same 1 to
    /// MaxItemLimit range themselves.
    /// </summary>
    private static void ValidateItemLimit(int maxItems)
    {
        if (maxItems is < 1 or > MaxItemLimit)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxItems),
                $"数量上限必须在 1 到 {MaxItemLimit} 之间。");
        }
    }

    /// <summary>
    /// Returns a new array instead of mutating the old one, which lets sibling nodes share one path
    /// array without one branch changing another branch's path.
    /// </summary>
    private static string[] AppendPath(string[] path, string title)
    {
        var result = new string[path.Length + 1];
        Array.Copy(path, result, path.Length);
        result[^1] = title;
        return result;
    }

    /// <summary>
    /// Only called with URLs that passed TryNormalizeHttpUrl, so the Uri constructor always gets an
    /// absolute http(s) URL with a host.
    /// </summary>
    private static string GetTitle(string title, string url)
        => title.Length > 0 ? title : new Uri(url).Host;

    /// <summary>
    /// Accepts integer or floating JSON numbers within DateTimeOffset's representable range, and
    /// the fraction is dropped, so 1234.9 reads as 1234 ms. NaN, infinities and strings fail.
    /// </summary>
    private static bool TryReadUnixMilliseconds(JToken? value, out DateTimeOffset timestamp)
    {
        timestamp = default;
        if (value?.Type is not (JTokenType.Integer or JTokenType.Float))
        {
            return false;
        }

        var milliseconds = value.Value<double>();
        if (!double.IsFinite(milliseconds)
            || milliseconds < DateTimeOffset.MinValue.ToUnixTimeMilliseconds()
            || milliseconds > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            return false;
        }

        timestamp = DateTimeOffset.FromUnixTimeMilliseconds((long)Math.Truncate(milliseconds));
        return true;
    }

    private static bool TryReadNonNegativeInt64(JToken? value, out long number)
    {
        number = 0;
        if (value?.Type != JTokenType.Integer)
        {
            return false;
        }

        try
        {
            number = value.Value<long>();
            return number >= 0;
        }
        catch (Exception exception) when (exception is FormatException or OverflowException)
        {
            return false;
        }
    }

    /// <summary>
    /// A separate type so the catch blocks in Read can let a target switch escape while other
    /// InvalidOperationExceptions become per-source errors; ReadAsync's callers still see it as an
    /// InvalidOperationException.
    /// </summary>
    private sealed class BrowserTargetChangedException : InvalidOperationException
    {
        public BrowserTargetChangedException(string message) : base(message)
        {
        }
    }
}

/// <summary>
/// Searches a snapshot produced by <see cref="BrowserCatalogReader"/>.
/// </summary>
public sealed class BrowserCatalogSearchProvider : ISearchProvider
{
    /// <summary>
    /// Normalized once, so each search compares it with the snapshot's request through
    /// MatchesConfiguration.
    /// </summary>
    private readonly BrowserCatalogReadRequest _request;
    private readonly bool _history;
    private readonly BrowserCatalogCache _cache;

    public BrowserCatalogSearchProvider(
        BrowserCatalogReadRequest request,
        bool history = false,
        BrowserCatalogCache? cache = null,
        int? priority = null)
    {
        _request = BrowserCatalogCache.NormalizeRequest(request);
        _history = history;
        _cache = cache ?? BrowserCatalogCache.Shared;
        // Unless a priority is supplied, bookmarks get 80 and history 65.
        Priority = priority ?? (history ? 65 : 80);
    }

    /// <summary>
    /// One class serves either source: the history flag picks the id, the default priority and
    /// which snapshot list SearchAsync returns.
    /// </summary>
    public string Id => _history ? "browser-history" : "browser-bookmarks";
    public int Priority { get; }

    /// <summary>
    /// Ignores the query text and returns a precomputed list from the current snapshot. It returns
    /// an empty list when the snapshot was built for a different configuration or when this
    /// provider's source is switched off.
    /// </summary>
    public Task<IReadOnlyList<SearchResultItem>> SearchAsync(
        SearchRequest request,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        // Read once into a local, so the configuration check and the returned list come from the
        // same snapshot object.
        var snapshot = _cache.Snapshot;
        if (!BrowserCatalogCache.MatchesConfiguration(snapshot.Request, _request)
            || (_history && !_request.IncludeHistory)
            || (!_history && !_request.IncludeBookmarks))
        {
            return Task.FromResult<IReadOnlyList<SearchResultItem>>([]);
        }

        return Task.FromResult(_history ? snapshot.HistorySearchItems : snapshot.BookmarkSearchItems);
    }

    /// <summary>
    /// Rebuilds display states that are independent from the active query. URLs that
    /// differ only after normalization share one result with a combined keyword set.
    /// </summary>
    internal static IReadOnlyList<SearchResultItem> ProjectBookmarks(
        IReadOnlyList<BrowserBookmarkEntry> entries)
    {
        // Entries whose normalized URLs are equal share one projection; the first entry seen
        // supplies the title, and later ones only add keywords and folders.
        var byUrl = new Dictionary<string, BookmarkProjection>(StringComparer.Ordinal);
        foreach (var entry in entries)
        {
            // Entries whose URL the extension rejects are dropped.
            if (!entry.Url.TryNormalizeUrl(out var url, preserveFragment: false))
            {
                continue;
            }

            if (!byUrl.TryGetValue(url, out var projection))
            {
                projection = new BookmarkProjection(
                    string.IsNullOrWhiteSpace(entry.Title) ? new Uri(url).Host : entry.Title);
                byUrl.Add(url, projection);
            }

            projection.AddKeyword(entry.Title);
            foreach (var folder in entry.FolderPath)
            {
                projection.AddKeyword(folder);
            }

            // Example: path [Bar, Work] adds the keywords Bar, Work and the joined Bar / Work, and
            // records Bar / Work as a folder for the description.
            var folderPath = string.Join(" / ", entry.FolderPath);
            if (folderPath.Length > 0)
            {
                projection.AddFolder(folderPath);
                projection.AddKeyword(folderPath);
            }
        }

        var results = new List<SearchResultItem>(byUrl.Count);
        foreach (var (url, projection) in byUrl)
        {
            // A URL bookmarked in several folders lists every distinct folder path before the URL;
            // with no folders, the description is just the URL.
            var folderDescription = string.Join("、", projection.Folders);
            results.Add(new SearchResultItem(
                projection.Title,
                new ApplicationSearchTarget(
                    ApplicationSearchResultKind.Url,
                    url,
                    Query: null))
            {
                Description = folderDescription.Length == 0 ? url : $"{folderDescription} · {url}",
                DataType = "浏览器书签",
                Hint = "打开",
                Icon = "fa:Regular_Bookmark:#4E9382",
                StableKey = GetUrlKey(url),
                Keywords =
                [
                    .. projection.Keywords,
                    url,
                    "浏览器 书签 收藏"
                ]
            });
        }

        return results.AsReadOnly();
    }

    /// <summary>
    /// Each entry becomes exactly one result, with no merging by URL here, unlike ProjectBookmarks.
    /// </summary>
    internal static IReadOnlyList<SearchResultItem> ProjectHistory(
        IReadOnlyList<BrowserHistoryEntry> entries)
    {
        var results = new List<SearchResultItem>(entries.Count);
        foreach (var entry in entries)
        {
            if (!entry.Url.TryNormalizeUrl(out var url, preserveFragment: false))
            {
                continue;
            }

            var title = string.IsNullOrWhiteSpace(entry.Title) ? new Uri(url).Host : entry.Title;
            // The visit time is shown in local time but formatted with the invariant culture, so
            // the text is the same under any UI culture; the same text is also added as a keyword.
            var visited = entry.LastVisitUtc.ToLocalTime();
            var visitedText = visited.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            results.Add(new SearchResultItem(
                title,
                new ApplicationSearchTarget(
                    ApplicationSearchResultKind.Url,
                    url,
                    Query: null))
            {
                Description = $"最近访问 {visitedText} · {url}",
                DataType = "浏览历史",
                Hint = "打开",
                Icon = "fa:Solid_History:#638BA8",
                StableKey = GetUrlKey(url),
                Keywords = [url, visitedText, "浏览器 历史 最近访问"]
            });
        }

        return results.AsReadOnly();
    }

    /// <summary>
    /// Builds the key from the SHA-256 of the URL's UTF-8 bytes, as uppercase hex behind a fixed
    /// prefix, so a bookmark and a history result for the same normalized URL get the same
    /// StableKey.
    /// </summary>
    private static string GetUrlKey(string url)
        => "browser-url:" + Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(url)));

    /// <summary>
    /// Collects one URL's title, keywords and folder paths; the hash sets drop ordinal duplicates
    /// while the lists keep first-seen order.
    /// </summary>
    private sealed class BookmarkProjection
    {
        private readonly HashSet<string> _seenKeywords = new(StringComparer.Ordinal);
        private readonly HashSet<string> _seenFolders = new(StringComparer.Ordinal);

        public BookmarkProjection(string title)
        {
            Title = title;
            Keywords = new List<string>();
            Folders = new List<string>();
        }

        public string Title { get; }
        public List<string> Keywords { get; }
        public List<string> Folders { get; }

        /// <summary>
        /// Null or blank keywords are ignored.
        /// </summary>
        public void AddKeyword(string? value)
        {
            if (!string.IsNullOrWhiteSpace(value) && _seenKeywords.Add(value))
            {
                Keywords.Add(value);
            }
        }

        public void AddFolder(string value)
        {
            if (_seenFolders.Add(value))
            {
                Folders.Add(value);
            }
        }
    }
}
