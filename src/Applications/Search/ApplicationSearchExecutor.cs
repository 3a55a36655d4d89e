/*
 * Dispatches a chosen search result based on the type of its Data payload. Application targets are
 * routed by Kind to a path opener, an HTTP(S) opener or a clipboard write, while clipboard library
 * entries copy themselves. Both openers validate their input and throw InvalidOperationException
 * before any process starts. They then pass the normalized path or absolute URI to an optional
 * shellStart delegate, which defaults to ProcessHelper.StartWithShell.
 */
using System.Diagnostics;
using System.IO;
using ValroTra.Clipboard;
using ValroTra.UI.Models;
using ValroTra.UI.Windows;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;

namespace ValroTra.Applications.Search;

public static class ApplicationSearchExecutor
{
    /// <summary>
    /// Does all the work synchronously and then returns a completed task.
    /// </summary>
    public static Task ExecuteAsync(SearchResultItem item)
    {
        Execute(item);
        return Task.CompletedTask;
    }

    public static void Execute(SearchResultItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        if (item.Data is ApplicationSearchTarget target)
        {
            ExecuteTarget(target);
            return;
        }

        // Data of any other type, including null, is ignored, and a clipboard entry throws only
        // when Copy returns false.
        if (item.Data is ClipboardLibraryEntry clipboardEntry && !clipboardEntry.Copy())
        {
            throw new InvalidOperationException("无法复制此剪贴板项目，原始文件可能已被移除或剪贴板正被占用。");
        }
    }

    /// <summary>
    /// When shellStart is given, it replaces the shell launcher and receives the final validated
    /// string.
    /// </summary>
    internal static void ExecuteTarget(
        ApplicationSearchTarget target,
        Func<string, Process>? shellStart = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target.Value);
        switch (target.Kind)
        {
            case ApplicationSearchResultKind.File:
                OpenPath(target.LaunchPath ?? target.Value, expectDirectory: false, shellStart);
                break;
            case ApplicationSearchResultKind.Folder:
                // A folder with a LaunchPath is checked as a file, because only the fallback to
                // Value must be an existing directory.
                OpenPath(target.LaunchPath ?? target.Value, expectDirectory: target.LaunchPath is null, shellStart);
                break;
            case ApplicationSearchResultKind.Url:
            case ApplicationSearchResultKind.WebSearch:
            case ApplicationSearchResultKind.IpLookup:
                OpenHttpUrl(target.Value, shellStart);
                break;
            case ApplicationSearchResultKind.Text:
            case ApplicationSearchResultKind.IpAddress:
            case ApplicationSearchResultKind.Calculation:
                if (!ClipboardHelper.SetText(target.Value))
                    throw new InvalidOperationException("无法将内容写入剪贴板。");
                break;
            case ApplicationSearchResultKind.QuickLaunch:
                // QuickLaunch targets do nothing here and raise no error.
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(target.Kind));
        }
    }

    private static void OpenPath(
        string value,
        bool expectDirectory,
        Func<string, Process>? shellStart)
    {
        if (!ProcessHelper.TryNormalizeExistingPath(value, out var normalized)
            || (expectDirectory ? !Directory.Exists(normalized) : !File.Exists(normalized)))
        {
            throw new InvalidOperationException($"路径不存在或类型不匹配：{value}");
        }

        shellStart ??= target => ProcessHelper.StartWithShell(target);
        // The returned Process is disposed at once, which does not end the launched program.
        using var process = shellStart(normalized);
    }

    private static void OpenHttpUrl(string value, Func<string, Process>? shellStart)
    {
        // Spaces are trimmed before parsing, but the error message shows the original input.
        if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out var uri)
            || uri.Scheme is not ("http" or "https")
            || string.IsNullOrWhiteSpace(uri.Host))
        {
            throw new InvalidOperationException($"不是有效的 HTTP(S) 地址：{value}");
        }

        shellStart ??= target => ProcessHelper.StartWithShell(target);
        using var process = shellStart(uri.AbsoluteUri);
    }
}
