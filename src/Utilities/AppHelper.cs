/*
 * The program-wide conveniences every part calls: toasts (handed to NotificationService) and
 * showing a path in Explorer.
 */
using System.Diagnostics;
using System.IO;

namespace ValroTra.Utilities;

public static class AppHelper
{
    public static void ShowError(string message, Action? callback = null) => NotificationService.ShowError(message, callback);

    public static void ShowInformation(string message, Action? callback = null) => NotificationService.ShowInformation(message, callback);

    public static void ShowSuccess(string message, Action? callback = null) => NotificationService.ShowSuccess(message, callback);

    public static void ShowWarning(string message, Action? callback = null) => NotificationService.ShowWarning(message, callback);

    /// <summary>Opens a folder in Explorer; a file path opens its folder with the file selected.</summary>
    public static void OpenPathInExplorer(string path)
    {
        if (File.Exists(path))
        {
            SelectFileInExplorer(path);
            return;
        }
        using var _ = Process.Start(new ProcessStartInfo("explorer.exe") { ArgumentList = { path }, UseShellExecute = false });
    }

    /// <summary>Opens the file's folder in Explorer with the file selected.</summary>
    public static void SelectFileInExplorer(string path)
    {
        using var _ = Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + Path.GetFullPath(path) + "\"") { UseShellExecute = false });
    }
}
