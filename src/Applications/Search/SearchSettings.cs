/*
 * Holds the search tool's settings: switches for each result source, catalogs of folders, links
 * and text snippets, browser history limits and a web search template. Load reads a JSON file from
 * the user's documents and normalizes it. A missing file or folder yields defaults, while any
 * other failure yields defaults tagged with LoadError, which Save then refuses to overwrite. Save
 * works on a clone: it checks every string for encodable UTF-16, normalizes, serializes and writes
 * atomically. ToDefaultSearchOptions turns the settings into search options with prebuilt catalog
 * result items. SearchSourceListItem pairs a source definition with an enabled flag that raises
 * change notifications.
 */
using System.IO;
using ValroTra.Utilities.Extensions;

namespace ValroTra.Applications.Search;

/// <summary>
/// Plain mutable object that System.Text.Json serializes directly, so the initializers below are
/// the values used when a JSON property is absent.
/// </summary>
public sealed class SearchSettings
{
    /// <summary>
    /// Internal, so System.Text.Json neither writes nor reads it, and it never reaches the file or
    /// the snapshot key; Clone copies it, which keeps Save's refusal in force on copies.
    /// </summary>
    internal Exception? LoadError { get; set; }

    public int SelectedTextMaxLength { get; set; } = SelectedTextQuery.DefaultMaxLength;

    public bool SelectedTextEnabled { get; set; }

    public bool CalculatorEnabled { get; set; } = true;

    public bool CalculatorThousandsEnabled { get; set; } = true;

    public bool CalculatorChineseUppercaseEnabled { get; set; } = true;

    public bool UnitConversionEnabled { get; set; } = true;

    public bool FileSearchEnabled { get; set; } = true;

    public bool UrlSearchEnabled { get; set; } = true;

    public bool TextSearchEnabled { get; set; } = true;

    public bool CurrentClipboardEnabled { get; set; } = true;

    public bool ClipboardHistoryEnabled { get; set; } = true;

    public bool ClipboardCommonEnabled { get; set; } = true;

    public bool BrowserBookmarksEnabled { get; set; } = true;

    public bool BrowserHistoryEnabled { get; set; } = true;

    public bool IpSearchEnabled { get; set; } = true;

    public string BrowserName { get; set; } = string.Empty;

    /// <summary>
    /// Normalize clamps this to 1..3650 days.
    /// </summary>
    public int BrowserHistoryDays { get; set; } = 90;

    /// <summary>
    /// Normalize clamps this to 100..50,000, so a stored 50 becomes 100.
    /// </summary>
    public int BrowserHistoryLimit { get; set; } = 10_000;

    /// <summary>
    /// The same address is the fallback Normalize uses when the template is blank or fails
    /// validation.
    /// </summary>
    public string WebSearchUrlTemplate { get; set; } = "https://www.bing.com/search?q={searchText}";

    public List<SearchFolderEntry> Folders { get; set; } = [];

    public List<SearchUrlEntry> Urls { get; set; } = [];

    public List<SearchTextEntry> Texts { get; set; } = [];

    /// <summary>
    /// Each instance gets its own copy of the default order, so editing one settings object's list
    /// never changes another's.
    /// </summary>
    public List<string> SourceOrder { get; set; } =
        SearchSourceOrder.DefaultOrder.ToList();

    /// <summary>
    /// Only Folders differs from the property defaults: every default root is added enabled and
    /// recursive; the result is not normalized here.
    /// </summary>
    public static SearchSettings CreateDefault()
    {
        return new SearchSettings
        {
            Folders = FileSystemSearchProvider.GetDefaultRoots()
                .Select(path => new SearchFolderEntry
                {
                    Path = path,
                    IsEnabled = true,
                    IncludeSubdirectories = true
                })
                .ToList()
        };
    }

    /// <summary>
    /// Deep copy that drops null list entries and turns null lists into empty ones, so Save can
    /// normalize without changing the caller's object; strings are shared because they are
    /// immutable.
    /// </summary>
    internal SearchSettings Clone()
    {
        return new SearchSettings
        {
            LoadError = LoadError,
            SelectedTextEnabled = SelectedTextEnabled,
            SelectedTextMaxLength = SelectedTextMaxLength,
            CalculatorEnabled = CalculatorEnabled,
            CalculatorThousandsEnabled = CalculatorThousandsEnabled,
            CalculatorChineseUppercaseEnabled = CalculatorChineseUppercaseEnabled,
            UnitConversionEnabled = UnitConversionEnabled,
            FileSearchEnabled = FileSearchEnabled,
            UrlSearchEnabled = UrlSearchEnabled,
            TextSearchEnabled = TextSearchEnabled,
            CurrentClipboardEnabled = CurrentClipboardEnabled,
            ClipboardHistoryEnabled = ClipboardHistoryEnabled,
            ClipboardCommonEnabled = ClipboardCommonEnabled,
            BrowserBookmarksEnabled = BrowserBookmarksEnabled,
            BrowserHistoryEnabled = BrowserHistoryEnabled,
            IpSearchEnabled = IpSearchEnabled,
            BrowserName = BrowserName,
            BrowserHistoryDays = BrowserHistoryDays,
            BrowserHistoryLimit = BrowserHistoryLimit,
            WebSearchUrlTemplate = WebSearchUrlTemplate,
            Folders = (Folders ?? [])
                .Where(folder => folder is not null)
                .Select(folder => folder.Clone())
                .ToList(),
            Urls = (Urls ?? [])
                .Where(url => url is not null)
                .Select(url => url.Clone())
                .ToList(),
            Texts = (Texts ?? [])
                .Where(text => text is not null)
                .Select(text => text.Clone())
                .ToList(),
            SourceOrder = (SourceOrder ?? [])
                .Where(source => source is not null)
                .ToList()
        };
    }

    /// <summary>
    /// Rebuilds every list rather than editing entries in place, so after this call each entry is a
    /// fresh object with trimmed fields and no duplicates.
    /// </summary>
    internal void Normalize()
    {
        // For example, 0 becomes 1 and 10,000 becomes 4,096.
        SelectedTextMaxLength = Math.Clamp(SelectedTextMaxLength, SelectedTextQuery.MinLength, SelectedTextQuery.MaxLength);
        BrowserName = (BrowserName ?? string.Empty).Trim().ToLowerInvariant();
        SourceOrder = SearchSourceOrder.Normalize(SourceOrder).ToList();
        BrowserHistoryDays = Math.Clamp(BrowserHistoryDays, 1, BrowserCatalogReader.MaxHistoryDays);
        BrowserHistoryLimit = Math.Clamp(BrowserHistoryLimit, 100, 50_000);
        // A blank template falls back to the default; any other value is trimmed and must still
        // pass IsValidWebSearchTemplate below, or it is replaced as well.
        WebSearchUrlTemplate = string.IsNullOrWhiteSpace(WebSearchUrlTemplate)
            ? "https://www.bing.com/search?q={searchText}"
            : WebSearchUrlTemplate.Trim();
        if (!IsValidWebSearchTemplate(WebSearchUrlTemplate))
            WebSearchUrlTemplate = "https://www.bing.com/search?q={searchText}";

        // Folders are keyed by their normalized full path, compared ignoring case, and the first
        // occurrence wins with its own flags: "C:\Docs\" and "c:\docs" end up as one entry.
        var folders = new List<SearchFolderEntry>();
        var folderKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var folder in Folders ?? [])
        {
            if (folder is null || string.IsNullOrWhiteSpace(folder.Path)) continue;
            if (!TryNormalizeFolderPath(folder.Path, out var path)) continue;
            if (!folderKeys.Add(path)) continue;

            folders.Add(new SearchFolderEntry
            {
                Path = path,
                IsEnabled = folder.IsEnabled,
                IncludeSubdirectories = folder.IncludeSubdirectories
            });
        }

        var urls = new List<SearchUrlEntry>();
        // Links are deduplicated by their normalized form with case-sensitive comparison; the
        // first entry wins and later ones are dropped with their titles and notes.
        var urlKeys = new HashSet<string>(StringComparer.Ordinal);
        foreach (var url in Urls ?? [])
        {
            if (url is null || !TryNormalizeCatalogUrl(url.Url, out var normalized))
                continue;
            if (!urlKeys.Add(normalized))
                continue;

            urls.Add(new SearchUrlEntry
            {
                Title = string.IsNullOrWhiteSpace(url.Title)
                    ? GetUrlTitle(normalized)
                    : url.Title.Trim(),
                Url = normalized,
                Keywords = url.Keywords?.Trim() ?? string.Empty,
                Notes = url.Notes ?? string.Empty,
                HomeUrl = !string.IsNullOrWhiteSpace(url.HomeUrl) &&
                    !UrlSearchTemplate.ContainsPlaceholder(url.HomeUrl) &&
                    !UrlSearchTemplate.ContainsUnsupportedPlaceholder(url.HomeUrl) &&
                    url.HomeUrl.TryNormalizeUrl(out var home) ? home : string.Empty,
                IsEnabled = url.IsEnabled
            });
        }

        Folders = folders;
        Urls = urls;
        // Snippets are deduplicated by exact content, which is never trimmed, so "a" and "a " both
        // survive. The Add call sits last in the condition so only non-null, non-blank contents
        // are recorded.
        var textKeys = new HashSet<string>(StringComparer.Ordinal);
        Texts = (Texts ?? [])
            .Where(text => text is not null &&
                !string.IsNullOrWhiteSpace(text.Content) &&
                textKeys.Add(text.Content))
            .Select(text => new SearchTextEntry
            {
                Title = string.IsNullOrWhiteSpace(text.Title)
                    ? SearchTextEntry.CreateTitle(text.Content)
                    : text.Title.Trim(),
                Content = text.Content,
                Group = text.Group?.Trim() ?? string.Empty,
                Keywords = text.Keywords?.Trim() ?? string.Empty,
                IsEnabled = text.IsEnabled
            }).ToList();
    }

    /// <summary>
    /// Does not normalize first. Each link is rechecked here, so settings that have not been
    /// normalized still yield only valid link items, and disabled entries are skipped.
    /// </summary>
    internal DefaultSearchOptions ToDefaultSearchOptions()
    {
        var enabledFolders = (Folders ?? [])
            .Where(folder => folder is { IsEnabled: true })
            .ToArray();
        var enabledUrls = (Urls ?? [])
            .Where(url => url is { IsEnabled: true })
            .ToArray();
        var urlItems = new List<ValroTra.UI.Windows.SearchResultItem>(enabledUrls.Length);
        foreach (var url in enabledUrls)
        {
            // Links that fail normalization are dropped silently instead of producing a broken
            // item.
            if (!TryNormalizeCatalogUrl(url.Url, out var normalizedUrl))
                continue;

            var title = string.IsNullOrWhiteSpace(url.Title)
                ? GetUrlTitle(normalizedUrl)
                : url.Title.Trim();
            // Keywords are split on spaces, tabs, line breaks and ASCII or full-width commas and
            // semicolons. The normalized URL and the whole notes string are then appended and
            // duplicates removed ignoring case: "docs, api" gives ["docs", "api", url, notes].
            var keywords = (url.Keywords ?? string.Empty)
                .Split([' ', '\t', '\r', '\n', ',', '，', ';', '；'],
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Append(normalizedUrl)
                .Append(url.Notes ?? string.Empty)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToArray();
            // A link containing a placeholder becomes a template target that also carries HomeUrl;
            // any other link opens directly as a plain URL target.
            urlItems.Add(new ValroTra.UI.Windows.SearchResultItem(
                title,
                UrlSearchTemplate.ContainsPlaceholder(normalizedUrl)
                    ? new UrlSearchTemplateTarget(normalizedUrl, url.HomeUrl)
                    : new ApplicationSearchTarget(
                        ApplicationSearchResultKind.Url,
                        normalizedUrl)
            )
            {
                Description = string.IsNullOrWhiteSpace(url.Notes)
                    ? normalizedUrl
                    : $"{normalizedUrl} · {SearchTextEntry.CreateTitle(url.Notes)}",
                DataType = "网址",
                Hint = "打开",
                Icon = "fa:Regular_Bookmark:#24779C",
                StableKey = $"catalog-url:{normalizedUrl}",
                Keywords = keywords
            });
        }
        return new DefaultSearchOptions
        {
            IncludeCalculator = CalculatorEnabled,
            IncludeThousandsFormat = CalculatorThousandsEnabled,
            IncludeChineseUppercase = CalculatorChineseUppercaseEnabled,
            IncludeUnitConversion = UnitConversionEnabled,
            IncludeFileSearch = FileSearchEnabled,
            IncludeUrlSearch = UrlSearchEnabled,
            IncludeTextSearch = TextSearchEnabled,
            IncludeCurrentClipboard = CurrentClipboardEnabled,
            IncludeClipboardHistory = ClipboardHistoryEnabled,
            IncludeClipboardCommon = ClipboardCommonEnabled,
            IncludeBrowserBookmarks = BrowserBookmarksEnabled,
            IncludeBrowserHistory = BrowserHistoryEnabled,
            IncludeIpSearch = IpSearchEnabled,
            BrowserName = BrowserName,
            BrowserHistoryDays = BrowserHistoryDays,
            MaxBrowserHistoryItems = BrowserHistoryLimit,
            FileRoots = enabledFolders.Select(folder => folder.Path).ToArray(),
            FileRootOptions = enabledFolders
                .Select(folder => new FileSystemSearchRoot(
                    folder.Path,
                    folder.IncludeSubdirectories))
                .ToArray(),
            UrlItems = urlItems,
            TextItems = (Texts ?? [])
                .Where(text => text is { IsEnabled: true } &&
                    !string.IsNullOrWhiteSpace(text.Content))
                .Select(text => new ValroTra.UI.Windows.SearchResultItem(
                    string.IsNullOrWhiteSpace(text.Title)
                        ? SearchTextEntry.CreateTitle(text.Content)
                        : text.Title,
                    new ApplicationSearchTarget(
                        ApplicationSearchResultKind.Text,
                        text.Content))
                {
                    Description = text.Content,
                    DataType = string.IsNullOrWhiteSpace(text.Group)
                        ? "常用文本"
                        : text.Group,
                    Hint = "复制",
                    Icon = "fa:Regular_FileAlt:#815C9A",
                    StableKey = $"text-catalog:{Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(text.Content)))}",
                    Keywords = [text.Content, text.Group, text.Keywords, "常用文本"]
                })
                .ToArray(),
            SourceOrder = SourceOrder,
            WebSearchUrlTemplate = WebSearchUrlTemplate
        };
    }

    private static string GetUrlTitle(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            string.IsNullOrWhiteSpace(uri.Host))
        {
            return url;
        }

        return uri.Host;
    }

    /// <summary>
    /// Trims whitespace and then quotes, expands environment variables, resolves the path to an
    /// absolute one against the current directory, and strips trailing separators. A bare root such
    /// as "C:\" keeps its separator because it equals its own path root.
    /// </summary>
    internal static bool TryNormalizeFolderPath(string value, out string normalizedPath)
    {
        normalizedPath = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        try
        {
            var expanded = Environment.ExpandEnvironmentVariables(
                value.Trim().Trim('"'));
            // A value of only quotes, such as "\"\"", is empty at this point and is rejected.
            if (expanded.Length == 0)
                return false;

            normalizedPath = Path.GetFullPath(expanded);
            var root = Path.GetPathRoot(normalizedPath);
            if (!string.Equals(normalizedPath, root, StringComparison.OrdinalIgnoreCase))
            {
                normalizedPath = normalizedPath.TrimEnd(
                    Path.DirectorySeparatorChar,
                    Path.AltDirectorySeparatorChar);
            }

            return normalizedPath.Length > 0;
        }
        catch
        {
            normalizedPath = string.Empty;
            return false;
        }
    }

    /// <summary>
    /// A template is accepted only when it has a supported placeholder and also normalizes, so an
    /// address with no placeholder is never a valid web search template.
    /// </summary>
    internal static bool IsValidWebSearchTemplate(string template) =>
        UrlSearchTemplate.ContainsPlaceholder(template) &&
        UrlSearchTemplate.TryNormalize(template, out _);

    /// <summary>
    /// Rejects blank input and any unsupported placeholder; a value with a supported placeholder is
    /// normalized as a template, and anything else as a plain address.
    /// </summary>
    internal static bool TryNormalizeCatalogUrl(
        string value,
        out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value) ||
            UrlSearchTemplate.ContainsUnsupportedPlaceholder(value))
        {
            return false;
        }

        return UrlSearchTemplate.ContainsPlaceholder(value)
            ? UrlSearchTemplate.TryNormalize(value, out normalized)
            : value.TryNormalizeUrl(out normalized);
    }
}

/// <summary>
/// One folder to search; Normalize replaces Path with its full, separator-trimmed form.
/// </summary>
public sealed class SearchFolderEntry
{
    public string Path { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;
    public bool IncludeSubdirectories { get; set; } = true;

    internal SearchFolderEntry Clone() => new()
    {
        Path = Path,
        IsEnabled = IsEnabled,
        IncludeSubdirectories = IncludeSubdirectories
    };
}

/// <summary>
/// One bookmarked link; Url may contain a search placeholder, in which case HomeUrl holds a plain
/// address.
/// </summary>
public sealed class SearchUrlEntry
{
    public string Title { get; set; } = string.Empty;
    public string Url { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public string Notes { get; set; } = string.Empty;
    public string HomeUrl { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;

    internal SearchUrlEntry Clone() => new()
    {
        Title = Title,
        Url = Url,
        Keywords = Keywords,
        Notes = Notes,
        HomeUrl = HomeUrl,
        IsEnabled = IsEnabled
    };
}

/// <summary>
/// One saved text snippet; Content is the identity used for deduplication and for the result key.
/// </summary>
public sealed class SearchTextEntry
{
    public string Title { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public string Group { get; set; } = string.Empty;
    public string Keywords { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;

    internal SearchTextEntry Clone() => new()
    {
        Title = Title,
        Content = Content,
        Group = Group,
        Keywords = Keywords,
        IsEnabled = IsEnabled
    };

    /// <summary>
    /// Takes the first non-blank line, trimmed, and cuts it to 64 characters plus "…". A
    /// 100-character line gives 64 characters and the ellipsis, and an all-blank text gives an
    /// empty string.
    /// </summary>
    internal static string CreateTitle(string text)
    {
        var firstLine = text.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries)
            .FirstOrDefault(line => !string.IsNullOrWhiteSpace(line))
            ?.Trim() ?? string.Empty;
        if (firstLine.Length <= 64)
            return firstLine;

        // When the 64th character is a high surrogate, the cut moves back one so a surrogate pair
        // is not split.
        var cutLength = char.IsHighSurrogate(firstLine[63]) ? 63 : 64;
        return firstLine[..cutLength] + "…";
    }
}

public static class SearchSettingsStore
{
    /// <summary>
    /// Reading tolerates trailing commas and any property-name casing, and writing is indented; the
    /// same options serve reading, saving and the snapshot key.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        AllowTrailingCommas = true,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// No byte order mark, and invalid UTF-16 such as an unpaired surrogate throws instead of being
    /// replaced.
    /// </summary>
    private static readonly System.Text.UTF8Encoding StrictUtf8 = new(false, true);

    private const string SettingsFileName = "search.json";

    /// <summary>
    /// Recomputed on every access from the current user's documents folder.
    /// </summary>
    public static string SettingsDirectoryPath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Quicker", "Evvovel", "灵搜");

    public static string SettingsFilePath => Path.Combine(SettingsDirectoryPath, SettingsFileName);

    public static SearchSettings Load() => Load(SettingsFilePath);

    /// <summary>
    /// A missing file or directory is a normal first run and gives defaults with no error. Any
    /// other failure, including bad JSON or an unreadable file, gives defaults carrying LoadError
    /// so a later Save cannot overwrite the unread file.
    /// </summary>
    internal static SearchSettings Load(string filePath)
    {
        try
        {
            return Read(filePath);
        }
        catch (FileNotFoundException)
        {
            return SearchSettings.CreateDefault();
        }
        catch (DirectoryNotFoundException)
        {
            return SearchSettings.CreateDefault();
        }
        catch (Exception ex)
        {
            var settings = SearchSettings.CreateDefault();
            settings.LoadError = ex;
            return settings;
        }
    }

    /// <summary>
    /// Returns the settings as JSON with the file's options, without normalizing; two objects give
    /// equal text only when their serialized public properties match.
    /// </summary>
    internal static string CreateSnapshotKey(SearchSettings settings) =>
        System.Text.Json.JsonSerializer.Serialize(settings, JsonOptions);

    public static void Save(SearchSettings settings) => Save(settings, SettingsFilePath);

    /// <summary>
    /// A file containing the JSON literal null deserializes to null and is turned into a
    /// JsonException. Every exception here propagates to Load, which decides between defaults and
    /// LoadError.
    /// </summary>
    internal static SearchSettings Read(string filePath)
    {
        var settings = System.Text.Json.JsonSerializer.Deserialize<SearchSettings>(
            ValroTra.Utilities.FileSystemHelper.DecodeUtf8(File.ReadAllBytes(filePath)),
            JsonOptions)
            ?? throw new System.Text.Json.JsonException("搜索配置不能为空。");
        settings.Normalize();
        return settings;
    }

    internal static void Save(SearchSettings settings, string filePath)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Blocks writing defaults over a file that exists but could not be read; the original
        // failure is kept as the inner exception.
        if (settings.LoadError is not null)
        {
            throw new InvalidOperationException(
                "原配置未能读取，不能用临时默认设置覆盖。",
                settings.LoadError);
        }

        // The order matters: the clone protects the caller's object, encoding is checked before
        // Normalize trims or drops anything, and only the normalized copy is written.
        var normalized = settings.Clone();
        ValidateTextEncoding(normalized);
        normalized.Normalize();
        ValroTra.Utilities.FileSystemHelper.WriteAllTextAtomic(
            filePath,
            System.Text.Json.JsonSerializer.Serialize(normalized, JsonOptions));
    }

    /// <summary>
    /// GetByteCount is called only for its side effect: the strict encoder throws on invalid
    /// UTF-16, which aborts Save before any file is written.
    /// </summary>
    private static void ValidateTextEncoding(SearchSettings settings)
    {
        StrictUtf8.GetByteCount(settings.WebSearchUrlTemplate);
        StrictUtf8.GetByteCount(settings.BrowserName);
        foreach (var folder in settings.Folders ?? [])
            StrictUtf8.GetByteCount(folder.Path);

        foreach (var url in settings.Urls ?? [])
        {
            StrictUtf8.GetByteCount(url.Title);
            StrictUtf8.GetByteCount(url.Url);
            StrictUtf8.GetByteCount(url.Keywords);
            StrictUtf8.GetByteCount(url.Notes);
            StrictUtf8.GetByteCount(url.HomeUrl);
        }

        foreach (var text in settings.Texts ?? [])
        {
            StrictUtf8.GetByteCount(text.Title);
            StrictUtf8.GetByteCount(text.Content);
            StrictUtf8.GetByteCount(text.Group);
            StrictUtf8.GetByteCount(text.Keywords);
        }

        foreach (var sourceId in settings.SourceOrder ?? [])
            StrictUtf8.GetByteCount(sourceId);
    }
}

/// <summary>
/// The constructor parameter isEnabled is captured and serves as the mutable backing field of
/// IsEnabled.
/// </summary>
internal sealed class SearchSourceListItem(
    SearchSourceOrder.SearchSourceDefinition definition,
    bool isEnabled)
    : System.ComponentModel.INotifyPropertyChanged
{
    public string Id => definition.Id;
    public string Title => definition.Title;
    public string Description => definition.Description;
    public string Icon => definition.Icon;
    public bool IsEnabled
    {
        get => isEnabled;
        set
        {
            // Returning early when nothing changes keeps PropertyChanged from firing on
            // assignments that do not change the value.
            if (isEnabled == value) return;
            isEnabled = value;
            PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(nameof(IsEnabled)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
