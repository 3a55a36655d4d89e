/*
 * Opens the AI text-recognition window for an image file or for the image an image viewer shows,
 * with the clipboard's OCR settings. The settings are shared by the OCR tab and these actions and
 * live in ocr.json beside the clipboard's other state files; an unreadable or missing file gives
 * empty settings. Without a complete configuration the OCR tab is opened instead.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using ValroTra.Clipboard;
using ValroTra.UI.Windows;
using ValroTra.Utilities;
using ValroTra.Utilities.Imaging;

namespace ValroTra.Models;

internal static class ClipboardOcrActions
{
    private const string SettingsFileName = "ocr.json";
    private static ClipboardOcrSettings? _settings;

    internal static ClipboardOcrSettings Settings => _settings ??= LoadSettings();

    /// <summary>
    /// With useOwner the recognition window belongs to the owner and stays above it.
    /// </summary>
    internal static void ShowFromFile(string path, Window? owner, bool useOwner)
    {
        var options = GetWindowOptions();
        Show(ImageHelper.LoadBitmapSource(path), options, useOwner ? owner : null);
    }

    /// <summary>
    /// The viewer's recognise-text hook; failures are reported, not thrown into the viewer.
    /// </summary>
    internal static void ShowFromViewer(ImageViewerWindow viewer)
    {
        try
        {
            Show(viewer.GetCurrentFrameSource(), GetWindowOptions(), viewer);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            AppHelper.ShowWarning("图片文字识别失败：" + Environment.NewLine + exception.Message);
        }
    }

    internal static void SaveSettings()
    {
        if (GetSettingsPath() is not { } path) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(Settings.Normalize(), Formatting.Indented));
            File.Move(temporaryPath, path, overwrite: true);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            AppHelper.ShowWarning("保存 OCR 设置失败：" + exception.Message);
        }
    }

    private static AiPromptWindowOptions GetWindowOptions()
    {
        if (!Settings.IsConfigured)
        {
            ClipboardWindowHost.ShowOcrSettings();
            throw new InvalidOperationException("请先在剪贴板管理面板的 OCR 页填写接口地址、密钥和模型。");
        }
        return Settings.ToWindowOptions();
    }

    private static void Show(BitmapSource image, AiPromptWindowOptions options, Window? owner)
    {
        var window = new AiPromptWindow(options, image);
        if (owner is { IsVisible: true }) window.Owner = owner;
        window.Show();
    }

    private static ClipboardOcrSettings LoadSettings()
    {
        try
        {
            return GetSettingsPath() is { } path && File.Exists(path)
                ? JsonConvert.DeserializeObject<ClipboardOcrSettings>(File.ReadAllText(path))?.Normalize() ?? new()
                : new();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or JsonException)
        {
            return new();
        }
    }

    private static string? GetSettingsPath() =>
        ClipboardWindowHost.CurrentSession?.DataDirectory is { Length: > 0 } directory
            ? Path.Combine(directory, SettingsFileName)
            : null;
}
