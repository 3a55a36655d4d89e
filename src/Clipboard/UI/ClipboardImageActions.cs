/*
 * Carries out the image and QR code menu actions: pinning an image in a viewer, showing text as a
 * QR code, text recognition on an image, and saving an image as PNG. Each action goes through Run,
 * which passes it to the interaction runner and turns any failure into one reported message that
 * starts with the action's failure label. Viewer display, the OCR owner choice, reporting and
 * save-path selection are delegates with defaults, so callers can replace any of them. Two static
 * helpers resolve a clipboard item to an existing image file: a strict one for image items only
 * and a wider one that also accepts text and single-file items.
 */
using System;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using ValroTra.Models;
using ValroTra.UI.Windows;
using ValroTra.Utilities;
using ValroTra.Utilities.Extensions;
using ValroTra.Utilities.Imaging;
using QRCoder;

namespace ValroTra.Clipboard.UI;

/// <summary>
/// 将剪贴板图片菜单的业务动作从 WPF 事件处理程序中分离出来。
/// </summary>
internal sealed class ClipboardImageActions
{
    private readonly Window _owner;
    private readonly Action<Action> _runInteraction;
    private readonly Func<bool> _useOcrOwner;
    private readonly Action<string, Func<ImageViewerWindow>> _showViewer;
    private readonly Action<string, bool> _report;
    private readonly Func<Window, string?> _chooseSavePath;

    internal ClipboardImageActions(
        Window owner,
        Action<Action>? runInteraction = null,
        Func<bool>? useOcrOwner = null,
        Action<string, Func<ImageViewerWindow>>? showViewer = null,
        Action<string, bool>? report = null,
        Func<Window, string?>? chooseSavePath = null)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        // By default the action runs at once on the calling thread.
        _runInteraction = runInteraction ?? (action => action());
        _useOcrOwner = useOcrOwner ?? (() => true);
        // The first argument is a key naming the viewer ("Image:" plus the path, or "QrCode"). The
        // default ignores it and shows every new window, and the factory builds the window only
        // when the callback invokes it.
        _showViewer = showViewer ?? ((_, create) => create().Show());
        _report = report ?? ((message, error) =>
        {
            if (error)
                AppHelper.ShowWarning(message);
            else
                AppHelper.ShowSuccess(message);
        });
        _chooseSavePath = chooseSavePath ?? ChooseSavePath;
    }

    internal void ShowImage(ClipboardItem item)
    {
        Run("贴图失败", () =>
        {
            // Image items only need their file to exist, while other items also go through the
            // image-extension check in GetViewableImagePath.
            var path = item is ImageClipboardItem image
                ? GetOcrImagePath(image)
                : GetViewableImagePath(item);
            if (path == null)
                throw new InvalidOperationException("图片文件不存在，无法贴图。");
            _showViewer($"Image:{path}", () => ConfigureViewer(ImageViewerWindow.FromFile(path)));
        });
    }

    internal void ShowQrCode(TextClipboardItem item)
    {
        Run("二维码生成失败", () =>
        {
            // Empty text fails through Run with a reported message and opens no viewer.
            if (string.IsNullOrEmpty(item.Text))
            {
                throw new InvalidOperationException("没有可转换为二维码的文本。");
            }
            _showViewer(
                "QrCode",
                () => ConfigureViewer(new ImageViewerWindow(QrCodeHelper.Encode(
                    item.Text,
                    8,
                    QRCodeGenerator.ECCLevel.Q,
                    true))));
        });
    }

    internal void RecognizeText(ImageClipboardItem item)
    {
        Run("图片文字识别失败", () =>
        {
            var path = GetOcrImagePath(item);
            if (path == null)
                throw new InvalidOperationException("图片文件不存在，无法识别文字。");
            ClipboardOcrActions.ShowFromFile(path, _owner, _useOcrOwner());
        });
    }

    internal void SaveImageAs(ImageClipboardItem item)
    {
        Run("图片另存为失败", () =>
        {
            var sourcePath = GetOcrImagePath(item);
            if (sourcePath == null)
                throw new InvalidOperationException("图片文件不存在，无法另存为。");
            var destinationPath = _chooseSavePath(_owner);
            // A cancelled dialog returns null and ends the action without a report.
            if (destinationPath == null)
                return;
            // Rejects any other extension the user typed, such as "a.jpg", because the file is
            // always written as PNG.
            if (!string.Equals(Path.GetExtension(destinationPath), ".png", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("请选择 .png 格式的文件名。");
            SaveImageAsPng(sourcePath, destinationPath);
            _report($"图片已另存为：{destinationPath}", false);
        });
    }

    private void Run(string failure, Action action)
    {
        try
        {
            _runInteraction(action);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            // For example, a missing file in ShowImage is reported as the failure label, then a
            // line break, then the exception's message, flagged as an error.
            _report($"{failure}：{Environment.NewLine}{exception.Message}", true);
        }
    }

    private static ImageViewerWindow ConfigureViewer(ImageViewerWindow viewer)
    {
        // Viewers opened from here can start text recognition from their own image.
        viewer.RecognizeImageTextAction = ClipboardOcrActions.ShowFromViewer;
        return viewer;
    }

    internal static string? GetViewableImagePath(ClipboardItem item)
    {
        // Text items count only when they carry a local path, and file items only when they hold
        // exactly one path; two selected files give null. The path must then exist and look like
        // an image.
        var path = item switch
        {
            TextClipboardItem { HasLocalPath: true } text => text.LocalPath,
            ImageClipboardItem image => image.ImagePath,
            FileClipboardItem { FilePaths: { Length: 1 } files } => files[0],
            _ => null
        };
        return path != null && File.Exists(path) && path.IsImagePath()
            ? path
            : null;
    }

    internal static string? GetOcrImagePath(ClipboardItem item)
    {
        return item is ImageClipboardItem { ImagePath: { } path } && File.Exists(path)
            ? path
            : null;
    }

    private static string? ChooseSavePath(Window owner)
    {
        var dialog = new SaveFileDialog
        {
            Title = "图片另存为",
            FileName = $"剪贴板图片{DateTime.Now:yyyyMMdd-HHmmss}.png",
            DefaultExt = ".png",
            Filter = "PNG 图片 (*.png)|*.png",
            AddExtension = true,
            OverwritePrompt = true
        };
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    internal static void SaveImageAsPng(string sourcePath, string destinationPath)
    {
        System.Windows.Media.Imaging.BitmapFrame frame;
        using (var source = File.OpenRead(sourcePath))
        {
            // OnLoad decodes the pixels before the source stream closes. Only the first frame is
            // kept, so a multi-frame image saves as a single frame.
            frame = System.Windows.Media.Imaging.BitmapDecoder.Create(
                source,
                System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat,
                System.Windows.Media.Imaging.BitmapCacheOption.OnLoad).Frames[0];
        }
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(frame);
        // The source is already read and closed before File.Create truncates the destination, so
        // the destination may be the same file as the source.
        using var stream = File.Create(destinationPath);
        encoder.Save(stream);
    }
}
