/*
 * Describes one program the pet should hide over, identified by full path, executable name or
 * process name; the window title is kept only for display. FromWindow captures a rule from a
 * foreground window. Normalize trims the fields, fills in missing names and rejects rules with
 * nothing to identify them. Identity supplies the key used to drop duplicates, and Matches
 * compares against a window using the most specific field both sides have.
 */
using System;
using System.IO;
using ValroTra.Utilities.Win32;
using Newtonsoft.Json;

namespace ValroTra.Clipboard.Pet;

internal sealed class ClipboardPetHideRule
{
    public string ProcessName { get; set; } = string.Empty;

    public string ExeName { get; set; } = string.Empty;

    public string ExePath { get; set; } = string.Empty;

    public string CapturedTitle { get; set; } = string.Empty;

    /// <summary>
    /// These computed members are not saved. DisplayName prefers the exe name, then the process
    /// name, then the path.
    /// </summary>
    [JsonIgnore]
    public string DisplayName =>
        string.IsNullOrWhiteSpace(ExeName)
            ? string.IsNullOrWhiteSpace(ProcessName) ? ExePath : ProcessName
            : ExeName;

    [JsonIgnore]
    public string Description =>
        string.IsNullOrWhiteSpace(ExePath) ? CapturedTitle : ExePath;

    /// <summary>
    /// The most specific field decides. For example, a rule with path C:\Tools\a.exe gives
    /// "path:C:\Tools\a.exe". The prefix stops a process name from colliding with an exe name of
    /// the same text.
    /// </summary>
    internal string Identity =>
        string.IsNullOrWhiteSpace(ExePath)
            ? string.IsNullOrWhiteSpace(ExeName)
                ? "process:" + ProcessName
                : "exe:" + ExeName
            : "path:" + ExePath;

    internal static ClipboardPetHideRule FromWindow(ForegroundWindowInfo window)
    {
        if (window == null || window.IsEmpty)
        {
            return null;
        }

        var rule = new ClipboardPetHideRule
        {
            ProcessName = window.ProcessName,
            ExeName = window.ExeName,
            ExePath = window.ExePath,
            CapturedTitle = window.Title
        };
        // Normalize may fill in names; a window with no identifying field yields null.
        return rule.Normalize() ? rule : null;
    }

    internal ClipboardPetHideRule Clone()
    {
        return new ClipboardPetHideRule
        {
            ProcessName = ProcessName,
            ExeName = ExeName,
            ExePath = ExePath,
            CapturedTitle = CapturedTitle
        };
    }

    /// <summary>
    /// The window must not be null; ShouldHide checks this before calling.
    /// </summary>
    internal bool Matches(ForegroundWindowInfo window)
    {
        return Matches(window.ProcessName, window.ExeName, window.ExePath);
    }

    /// <summary>
    /// Once both sides have a path, the path alone decides. Rule path C:\A\x.exe against window
    /// path D:\x.exe is false even though the names agree; without a window path, the exe name is
    /// compared instead.
    /// </summary>
    internal bool Matches(string processName, string exeName, string exePath)
    {
        if (!string.IsNullOrWhiteSpace(ExePath) && !string.IsNullOrWhiteSpace(exePath))
        {
            return string.Equals(ExePath, exePath, StringComparison.OrdinalIgnoreCase);
        }

        if (!string.IsNullOrWhiteSpace(ExeName) && !string.IsNullOrWhiteSpace(exeName))
        {
            return string.Equals(ExeName, exeName, StringComparison.OrdinalIgnoreCase);
        }

        return !string.IsNullOrWhiteSpace(ProcessName) &&
            string.Equals(ProcessName, processName, StringComparison.OrdinalIgnoreCase);
    }

    internal bool Normalize()
    {
        ProcessName = ProcessName?.Trim() ?? string.Empty;
        ExeName = ExeName?.Trim() ?? string.Empty;
        ExePath = ExePath?.Trim() ?? string.Empty;
        CapturedTitle = CapturedTitle?.Trim() ?? string.Empty;

        // For example, path "C:\Tools\Foo.exe" gives ExeName "Foo.exe" and then ProcessName "Foo".
        if (ExeName.Length == 0 && ExePath.Length > 0)
        {
            ExeName = Path.GetFileName(ExePath);
        }

        if (ProcessName.Length == 0 && ExeName.Length > 0)
        {
            ProcessName = Path.GetFileNameWithoutExtension(ExeName);
        }

        // A captured title alone does not make a valid rule.
        return ExePath.Length > 0 || ExeName.Length > 0 || ProcessName.Length > 0;
    }
}
