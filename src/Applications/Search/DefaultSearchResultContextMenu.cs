/*
 * Builds a WPF context menu for one search result, choosing menu entries by the runtime type of
 * the result's data. Typed targets get entries per result kind, clipboard entries get copy
 * entries, and anything else falls back to copying its string data or description. Every result
 * then gets an optional "fill search box" entry after a separator, and an optional "copy title"
 * entry. Each entry's click runs through one wrapper, so a thrown exception goes to the failure
 * callback, or to a warning dialog when there is no callback.
 */
using ValroTra.UI.Controls;
using ValroTra.UI.Windows;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

namespace ValroTra.Applications.Search;

internal static class DefaultSearchResultContextMenu
{
    /// <summary>
    /// A fill value longer than this still gets its entry, but the entry is disabled rather than
    /// hidden.
    /// </summary>
    private const int MaximumQueryFillLength = 8000;

    /// <summary>
    /// A null window or item throws at once, while query is only compared and may be null. Entry
    /// order is fixed: type-specific entries, then the separator and fill entry, then the title
    /// copy.
    /// </summary>
    internal static ContextMenu Create(SearchWindow window, SearchResultItem item, string query, Action<Exception>? interactionFailed)
    {
        ArgumentNullException.ThrowIfNull(window);
        ArgumentNullException.ThrowIfNull(item);
        var menu = new ContextMenu();
        // Checked in order, so ApplicationSearchTarget data wins and unmatched data types take the
        // generic path.
        if (item.Data is ApplicationSearchTarget target)
        {
            AddTargetItems(menu, window, item, target, interactionFailed);
        }
        else if (item.Data is ValroTra.Clipboard.ClipboardLibraryEntry)
        {
            AddClipboardItems(menu, window, item, interactionFailed);
        }
        else
        {
            AddGenericItems(menu, window, item, interactionFailed);
        }

        // Must follow the type-specific entries, because its separator is only added when earlier
        // entries exist.
        AddFillQueryItem(menu, window, item, query, interactionFailed);
        AddCopyTitleItem(menu, item, interactionFailed);
        return menu;
    }

    private static void AddTargetItems(
        ContextMenu menu,
        SearchWindow window,
        SearchResultItem item,
        ApplicationSearchTarget target,
        Action<Exception>? interactionFailed)
    {
        switch (target.Kind)
        {
            case ApplicationSearchResultKind.File:
            case ApplicationSearchResultKind.Folder:
                // Enabled state is computed once when the menu is built, so a path deleted before
                // the click still shows as enabled and the failure surfaces through RunAction.
                AddAction(menu, "打开", "Open", "fa:Solid_ExternalLinkAlt:#4E738E", IsExistingPath(target.Value), () => ApplicationSearchExecutor.Execute(item), interactionFailed);
                AddAction(menu, "在资源管理器中定位", "Locate", "fa:Solid_FolderOpen:#B78533", IsExistingPath(target.Value), () => AppHelper.SelectFileInExplorer(target.Value), interactionFailed);
                AddCopyItem(menu, "复制路径", "CopyPath", target.Value, interactionFailed);
                // Trailing separators are trimmed first, so "C:\Docs\" yields "Docs"; a bare root
                // such as "C:\" yields no name and no entry.
                if (TryGetFileName(target.Value, out string fileName))
                {
                    AddCopyItem(menu, "复制文件名", "CopyFileName", fileName, interactionFailed);
                }
                break;
            case ApplicationSearchResultKind.Url:
            case ApplicationSearchResultKind.WebSearch:
            case ApplicationSearchResultKind.IpLookup:
                // Only the header text depends on the kind. Open is enabled only for absolute http
                // or https values with a non-blank host.
                AddAction(menu, target.Kind == ApplicationSearchResultKind.WebSearch ? "打开搜索结果" : "打开网址", "Open", "fa:Solid_ExternalLinkAlt:#24779C", IsHttpUrl(target.Value), () => ApplicationSearchExecutor.Execute(item), interactionFailed);
                AddCopyItem(menu, "复制网址", "CopyUrl", target.Value, interactionFailed);
                // The extra copy entry uses Query, not Value, and is skipped when Query is blank.
                if (target.Kind == ApplicationSearchResultKind.WebSearch && !string.IsNullOrWhiteSpace(target.Query))
                {
                    AddCopyItem(menu, "复制搜索词", "CopySearchQuery", target.Query, interactionFailed);
                }
                else if (target.Kind == ApplicationSearchResultKind.IpLookup && !string.IsNullOrWhiteSpace(target.Query))
                {
                    AddCopyItem(menu, "复制 IP 地址", "CopyIpAddress", target.Query, interactionFailed);
                }
                break;
            case ApplicationSearchResultKind.Text:
            case ApplicationSearchResultKind.IpAddress:
            case ApplicationSearchResultKind.Calculation:
                // Calculations get a calculator icon and a "copy result" header; the entry is
                // disabled only for null or empty values.
                AddAction(menu, target.Kind == ApplicationSearchResultKind.Calculation ? "复制结果" : "复制内容", "CopyContent", target.Kind == ApplicationSearchResultKind.Calculation ? "fa:Solid_Calculator:#278478" : "fa:Solid_Copy:#5D7694", !string.IsNullOrEmpty(target.Value), () => CopyTextOrThrow(target.Value), interactionFailed);
                if (target.Kind == ApplicationSearchResultKind.Calculation && !string.IsNullOrWhiteSpace(target.Query))
                {
                    AddCopyItem(menu, "复制算式", "CopyExpression", target.Query, interactionFailed);
                }
                break;
            // QuickLaunch and unknown kinds share the generic path, which reads item.Data as a
            // string, so typed targets usually add nothing here.
            case ApplicationSearchResultKind.QuickLaunch:
                AddGenericItems(menu, window, item, interactionFailed);
                break;
            default:
                AddGenericItems(menu, window, item, interactionFailed);
                break;
        }
    }

    private static void AddClipboardItems(
        ContextMenu menu,
        SearchWindow window,
        SearchResultItem item,
        Action<Exception>? interactionFailed)
    {
        // Always enabled and delegates copying to the executor instead of ClipboardHelper.
        AddAction(menu, "复制到剪贴板", "CopyContent", "fa:Solid_Copy:#5D7694", true, () => ApplicationSearchExecutor.Execute(item), interactionFailed);
        // The property pattern both tests for non-null text and binds the entry in one step.
        if (item.Data is ValroTra.Clipboard.ClipboardLibraryEntry { TextContent: not null } entry)
        {
            AddCopyItem(menu, "复制纯文本", "CopyPlainText", entry.TextContent, interactionFailed);
        }
    }

    private static void AddGenericItems(
        ContextMenu menu,
        SearchWindow window,
        SearchResultItem item,
        Action<Exception>? interactionFailed)
    {
        // String data takes priority; the description is used only when the data is not a
        // non-empty string. If neither applies, nothing is added.
        if (item.Data is string text && text.Length > 0)
        {
            AddCopyItem(menu, "复制内容", "CopyContent", text, interactionFailed);
        }
        else if (!string.IsNullOrWhiteSpace(item.Description))
        {
            AddCopyItem(menu, "复制说明", "CopyDescription", item.Description, interactionFailed);
        }
    }

    private static void AddFillQueryItem(
        ContextMenu menu,
        SearchWindow window,
        SearchResultItem item,
        string query,
        Action<Exception>? interactionFailed)
    {
        string fillValue = GetQueryFillValue(item, query);
        // The ordinal comparison is case-sensitive: with query "calc" and fill value "Calc", the
        // entry is still offered.
        if (string.IsNullOrWhiteSpace(fillValue) || string.Equals(fillValue, query, StringComparison.Ordinal))
        {
            return;
        }

        AddSeparatorIfNeeded(menu);
        AddAction(menu, "填入搜索框", "FillQuery", "fa:Solid_Pen:#63727F", fillValue.Length <= MaximumQueryFillLength, () => window.SetQuery(fillValue), interactionFailed);
    }

    private static void AddCopyTitleItem(ContextMenu menu, SearchResultItem item, Action<Exception>? interactionFailed)
    {
        // Skips blank titles and titles that an existing copy entry already duplicates.
        if (string.IsNullOrWhiteSpace(item.Title) || IsTitleAlreadyRepresentedByValue(item))
        {
            return;
        }

        AddCopyItem(menu, "复制标题", "CopyTitle", item.Title, interactionFailed);
    }

    private static bool IsTitleAlreadyRepresentedByValue(SearchResultItem item)
    {
        // “复制路径/网址/内容”已经保留了标题中的同一内容；避免菜单里出现两种相同复制动作。
        if (item.Data is ApplicationSearchTarget target)
        {
            // An exact, case-sensitive match with Value means the path, URL or content copy
            // already yields the same text.
            if (string.Equals(item.Title, target.Value, StringComparison.Ordinal))
            {
                return true;
            }

            // For files and folders, a title equal to the last path segment duplicates the "copy
            // file name" entry.
            if (target.Kind is ApplicationSearchResultKind.File or ApplicationSearchResultKind.Folder
                && TryGetFileName(target.Value, out string fileName)
                && string.Equals(item.Title, fileName, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private static string GetQueryFillValue(SearchResultItem item, string query)
    {
        if (item.Data is ApplicationSearchTarget target)
        {
            // A non-blank Query is preferred; for a web search this fills the search terms rather
            // than the URL.
            return string.IsNullOrWhiteSpace(target.Query) ? target.Value : target.Query;
        }

        if (item.Data is ValroTra.Clipboard.ClipboardLibraryEntry entry)
        {
            // Clipboard text is preferred, with SearchText used for entries that have no text.
            return entry.TextContent ?? entry.SearchText;
        }

        // Non-string data falls back to the title.
        return item.Data as string ?? item.Title;
    }

    private static void AddCopyItem(ContextMenu menu, string header, string tag, string value, Action<Exception>? interactionFailed)
    {
        // Only null or empty disables the entry, so a whitespace-only value can still be copied.
        AddAction(menu, header, tag, "fa:Solid_Copy:#5D7694", !string.IsNullOrEmpty(value), () => CopyTextOrThrow(value), interactionFailed);
    }

    private static void AddAction(ContextMenu menu, string header, string tag, object icon, bool enabled, Action action, Action<Exception>? interactionFailed)
    {
        var menuItem = new MenuItem
        {
            Header = header,
            Tag = tag,
            IsEnabled = enabled,
            Icon = new IconControl { Icon = icon, Width = 16, Height = 16 }
        };
        // Every click goes through RunAction, so no exception from an entry's action reaches the
        // WPF event loop.
        menuItem.Click += (_, _) => RunAction(action, interactionFailed);
        menu.Items.Add(menuItem);
    }

    private static void AddSeparatorIfNeeded(ContextMenu menu)
    {
        // Prevents a leading separator on an empty menu and two separators in a row.
        if (menu.Items.Count > 0 && menu.Items[^1] is not Separator)
        {
            menu.Items.Add(new Separator());
        }
    }

    private static void RunAction(Action action, Action<Exception>? interactionFailed)
    {
        try
        {
            action();
        }
        catch (Exception exception)
        {
            try
            {
                // The callback itself may throw; that second exception is swallowed.
                interactionFailed?.Invoke(exception);
            }
            catch
            {
                // 失败通知器本身失败时不再抛出，避免异常泄漏到 WPF 事件循环。
            }

            // The warning appears only when no callback was supplied. A supplied callback that
            // throws produces no warning.
            if (interactionFailed is null)
            {
                AppHelper.ShowWarning("搜索操作失败：" + exception.Message);
            }
        }
    }

    private static void CopyTextOrThrow(string value)
    {
        // A false result is turned into an exception so that RunAction reports it like any other
        // failure.
        if (!ClipboardHelper.SetText(value))
        {
            throw new InvalidOperationException("无法写入剪贴板，请稍后重试。");
        }
    }

    private static bool IsExistingPath(string value)
    {
        // Blank values are rejected before the normalization call is made.
        return !string.IsNullOrWhiteSpace(value) && ProcessHelper.TryNormalizeExistingPath(value, out _);
    }

    private static bool IsHttpUrl(string value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            && !string.IsNullOrWhiteSpace(uri.Host);
    }

    private static bool TryGetFileName(string value, out string fileName)
    {
        fileName = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Both separator styles are trimmed so that a folder path ending in either '\' or '/'
        // still yields its last segment.
        string trimmed = value.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        fileName = Path.GetFileName(trimmed);
        return !string.IsNullOrWhiteSpace(fileName);
    }
}
