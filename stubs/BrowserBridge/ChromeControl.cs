/*
 * Stand-in for another product's bridge to a browser extension (not available). Instead of talking
 * to an extension, it answers the two commands the launcher sends from the browser profile's own
 * files: "api_bookmarks_getTree" from the Bookmarks JSON file and "api_history_search" from the
 * History SQLite database, in the shapes the extension API gives (a bookmark tree of title, url and
 * children; visits with url, title, lastVisitTime in Unix milliseconds and visitCount).
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json.Linq;

namespace BrowserBridge;

/// <summary>The browser a command is addressed to.</summary>
public sealed class TargetBrowserInfo
{
    public string Browser { get; set; } = string.Empty;
    public int MainProcessId { get; set; }
    public string? EnvName { get; set; }
}

/// <summary>The answer to a tab lookup or a background command.</summary>
public sealed class BrowserCommandResponse
{
    public bool IsSuccess { get; init; }
    public string? Message { get; init; }
    /// <summary>Identifies the profile the answer came from; the same profile always gives the same id.</summary>
    public Guid ConnectionId { get; init; }
    /// <summary>The profile folder's name, such as "Default".</summary>
    public string? EnvName { get; init; }
    public JToken? Data { get; init; }
}

/// <summary>Answers the launcher's browser commands from a profile folder.</summary>
public static class ChromeControl
{
    /// <summary>
    /// The profile folder to read. When null, the "Default" profile of the named browser is looked up
    /// under the local application data folder.
    /// </summary>
    public static string? ProfileDirectory { get; set; }

    internal static readonly (string Name, string UserData)[] KnownBrowsers =
    [
        ("chrome", Path.Combine("Google", "Chrome", "User Data")),
        ("msedge", Path.Combine("Microsoft", "Edge", "User Data")),
        ("brave", Path.Combine("BraveSoftware", "Brave-Browser", "User Data")),
        ("vivaldi", Path.Combine("Vivaldi", "User Data")),
        ("chromium", Path.Combine("Chromium", "User Data")),
    ];

    /// <summary>Finds the profile of the target browser and reports it as the current tab's connection.</summary>
    public static BrowserCommandResponse GetTabInfo(int maxWaitTime, string targetBrowser, int mainProcessId, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        var profile = FindProfile(targetBrowser);
        if (profile is null)
        {
            return new BrowserCommandResponse { Message = $"找不到浏览器“{targetBrowser}”的配置文件夹。" };
        }

        return Respond(profile, new JObject { ["browser"] = targetBrowser, ["profile"] = profile });
    }

    /// <summary>Runs one command against the target's profile.</summary>
    public static BrowserCommandResponse RunBackgroundCommand(
        TargetBrowserInfo target,
        string command,
        object commandParameters,
        bool isTest,
        int waitTimeout,
        CancellationToken token)
    {
        ArgumentNullException.ThrowIfNull(target);
        token.ThrowIfCancellationRequested();
        var profile = FindProfile(target.Browser);
        if (profile is null)
        {
            return new BrowserCommandResponse { Message = $"找不到浏览器“{target.Browser}”的配置文件夹。" };
        }

        try
        {
            return command switch
            {
                "api_bookmarks_getTree" => Respond(profile, ReadBookmarkTree(profile)),
                "api_history_search" => Respond(profile, SearchHistory(profile, JObject.FromObject(commandParameters), token)),
                _ => new BrowserCommandResponse { Message = $"不支持的命令：{command}" },
            };
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or SqliteException or Newtonsoft.Json.JsonException)
        {
            return new BrowserCommandResponse { Message = exception.Message, ConnectionId = GetConnectionId(profile), EnvName = Path.GetFileName(profile) };
        }
    }

    internal static string? FindProfile(string? browser)
    {
        if (!string.IsNullOrWhiteSpace(ProfileDirectory))
        {
            return Directory.Exists(ProfileDirectory) ? Path.GetFullPath(ProfileDirectory) : null;
        }

        var localData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        return KnownBrowsers
            .Where(known => string.IsNullOrWhiteSpace(browser) || string.Equals(known.Name, browser, StringComparison.OrdinalIgnoreCase))
            .Select(known => Path.Combine(localData, known.UserData, "Default"))
            .FirstOrDefault(Directory.Exists);
    }

    private static BrowserCommandResponse Respond(string profile, JToken data) => new()
    {
        IsSuccess = true,
        ConnectionId = GetConnectionId(profile),
        EnvName = Path.GetFileName(profile),
        Data = data,
    };

    private static Guid GetConnectionId(string profile)
        => new(MD5.HashData(Encoding.UTF8.GetBytes(profile.ToUpperInvariant())));

    /// <summary>
    /// The Bookmarks file keeps its folders under "roots" as nodes of name, type, url and children;
    /// the tree is given back as one root node whose children are those folders.
    /// </summary>
    private static JArray ReadBookmarkTree(string profile)
    {
        var file = Path.Combine(profile, "Bookmarks");
        var root = new JObject { ["id"] = "0", ["title"] = string.Empty, ["children"] = new JArray() };
        if (File.Exists(file) && JObject.Parse(File.ReadAllText(file))["roots"] is JObject roots)
        {
            foreach (var folder in roots.Properties().Select(static property => property.Value).OfType<JObject>())
            {
                ((JArray)root["children"]!).Add(ConvertNode(folder));
            }
        }

        return [root];
    }

    private static JObject ConvertNode(JObject node)
    {
        var result = new JObject { ["title"] = node["name"]?.ToString() ?? string.Empty };
        if (string.Equals(node["type"]?.ToString(), "url", StringComparison.Ordinal))
        {
            result["url"] = node["url"]?.ToString() ?? string.Empty;
        }

        if (node["children"] is JArray children)
        {
            result["children"] = new JArray(children.OfType<JObject>().Select(ConvertNode));
        }

        return result;
    }

    /// <summary>
    /// Reads a copy of the History database, because the browser keeps the file locked while it runs.
    /// Its times are microseconds since 1601-01-01 UTC.
    /// </summary>
    private static JArray SearchHistory(string profile, JObject parameters, CancellationToken token)
    {
        var file = Path.Combine(profile, "History");
        var visits = new JArray();
        if (!File.Exists(file))
        {
            return visits;
        }

        const long epochOffsetMilliseconds = 11_644_473_600_000;
        var copy = Path.Combine(Path.GetTempPath(), "BrowserBridge-" + Guid.NewGuid().ToString("N") + ".db");
        using (var source = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var target = File.Create(copy))
        {
            source.CopyTo(target);
        }

        try
        {
            using var connection = new SqliteConnection(new SqliteConnectionStringBuilder
            {
                DataSource = copy,
                Mode = SqliteOpenMode.ReadOnly,
                Pooling = false,
            }.ToString());
            connection.Open();
            using var query = connection.CreateCommand();
            query.CommandText = """
                SELECT url, title, last_visit_time, visit_count FROM urls
                WHERE hidden = 0 AND last_visit_time >= $start
                  AND ($text = '' OR url LIKE '%' || $text || '%' OR title LIKE '%' || $text || '%')
                ORDER BY last_visit_time DESC
                LIMIT $max
                """;
            query.Parameters.AddWithValue("$start", ((long?)parameters["startTime"] ?? 0) * 1000 + epochOffsetMilliseconds * 1000);
            query.Parameters.AddWithValue("$text", (string?)parameters["text"] ?? string.Empty);
            query.Parameters.AddWithValue("$max", (int?)parameters["maxResults"] ?? 100);
            using var reader = query.ExecuteReader();
            while (reader.Read())
            {
                token.ThrowIfCancellationRequested();
                visits.Add(new JObject
                {
                    ["url"] = reader.GetString(0),
                    ["title"] = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                    ["lastVisitTime"] = reader.GetInt64(2) / 1000.0 - epochOffsetMilliseconds,
                    ["visitCount"] = reader.GetInt64(3),
                });
            }
        }
        finally
        {
            File.Delete(copy);
        }

        return visits;
    }
}

/// <summary>Chooses the browser the launcher reads from.</summary>
public static class BrowserPageCapture
{
    /// <summary>
    /// A named browser is kept as it is; a blank name picks the first known browser that has a profile.
    /// The process id is that of a running browser process, or 0 when none runs.
    /// </summary>
    public static (string Browser, int ProcessId) ResolveTargetBrowser(string? browser, int mainProcessId, nint preferredWindow)
    {
        var name = string.IsNullOrWhiteSpace(browser)
            ? ChromeControl.KnownBrowsers.Select(static known => known.Name).FirstOrDefault(static known => ChromeControl.FindProfile(known) is not null) ?? "chrome"
            : browser.Trim();
        if (mainProcessId != 0)
        {
            return (name, mainProcessId);
        }

        var processes = System.Diagnostics.Process.GetProcessesByName(name);
        var processId = processes.Length == 0 ? 0 : processes[0].Id;
        foreach (var process in processes)
        {
            process.Dispose();
        }

        return (name, processId);
    }
}
