/*
 * Turns the current clipboard content into one clipboard item and writes items back. Reading runs
 * on the calling STA thread; the pixels of an image are hashed and saved as PNG on a worker thread.
 * The system's exclusion formats are honoured: content marked for no monitoring is skipped, content
 * marked for no history is captured only as text for sync, and content marked for no cloud upload
 * keeps that mark. A host hook may claim the content as a custom format before the standard
 * formats are tried: files, then text with its HTML, then an image.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValroTra.Clipboard.UI;
using ValroTra.Utilities;

namespace ValroTra.Clipboard.Services;

internal sealed class ClipboardCaptureService
{
    private const string ExcludeFromMonitorFormat = "ExcludeClipboardContentFromMonitorProcessing";
    private const string CanIncludeInHistoryFormat = "CanIncludeInClipboardHistory";

    private readonly Func<string> _createImagePath;
    private readonly Func<bool> _syncEnabled;
    private Func<ClipboardCaptureContext, CustomFormatClipboardItem?>? _tryCaptureCustomFormat;

    internal ClipboardCaptureService(
        Func<string> createImagePath,
        Func<ClipboardCaptureContext, CustomFormatClipboardItem?>? tryCaptureCustomFormat,
        Func<bool> syncEnabled)
    {
        _createImagePath = createImagePath ?? throw new ArgumentNullException(nameof(createImagePath));
        _tryCaptureCustomFormat = tryCaptureCustomFormat;
        _syncEnabled = syncEnabled ?? throw new ArgumentNullException(nameof(syncEnabled));
    }

    /// <summary>
    /// Raised when the host's custom-format hook throws; the standard formats are still captured.
    /// </summary>
    internal event Action<Exception>? CustomFormatCaptureFailed;

    internal void SetTryCaptureCustomFormat(Func<ClipboardCaptureContext, CustomFormatClipboardItem?>? callback)
    {
        _tryCaptureCustomFormat = callback;
    }

    /// <summary>
    /// Captured text carries no icon of its own: the displayed icon follows from its address, path
    /// or source program (ClipboardWebsiteIconPolicy).
    /// </summary>
    internal static string CreateTextIcon(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        return string.Empty;
    }

    /// <summary>
    /// Returns null when there is nothing to keep, or when expectedSequence is not zero and the
    /// clipboard has changed again since, since that newer change is captured on its own.
    /// </summary>
    internal async Task<ClipboardItem?> CaptureCurrentAsync(uint expectedSequence, string? sourcePath,
        DateTime capturedAtUtc, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (expectedSequence != 0 && ClipboardHelper.GetSequenceNumber() != expectedSequence) return null;
        var data = ReadDataObject();
        if (data is null) return null;
        var formats = data.GetFormats(false);
        if (formats.Contains(ExcludeFromMonitorFormat)) return null;
        var excludeFromHistory = IsZeroDword(data, formats, CanIncludeInHistoryFormat);
        var excludeFromCloud = IsZeroDword(data, formats, ClipboardTransferDataBuilder.CanUploadToCloudClipboardFormat);
        var item = excludeFromHistory ? null : TryCaptureCustomFormat(data, formats, sourcePath, capturedAtUtc)
            ?? TryCaptureFiles(data, formats);
        if (item is null && formats.Contains(DataFormats.UnicodeText) && data.GetData(DataFormats.UnicodeText) is string { Length: > 0 } text)
        {
            // Text kept out of history is only worth capturing when sync can send it on.
            if (excludeFromHistory && !_syncEnabled()) return null;
            item = new TextClipboardItem
            {
                Text = text,
                Icon = CreateTextIcon(text),
                HtmlText = formats.Contains(DataFormats.Html) ? data.GetData(DataFormats.Html) as string ?? string.Empty : string.Empty,
                ExcludeFromHistory = excludeFromHistory
            };
        }
        if (item is null && !excludeFromHistory && formats.Contains(DataFormats.Bitmap) &&
            data.GetData(DataFormats.Bitmap) is BitmapSource bitmap)
        {
            item = await SaveImageAsync(bitmap, cancellationToken);
        }
        if (item is null) return null;
        item.CapturedAtUtc = capturedAtUtc;
        item.SourceProcessPath = string.IsNullOrWhiteSpace(sourcePath) ? null : sourcePath.Trim();
        item.ExcludeFromCloudClipboard = excludeFromCloud;
        return item;
    }

    /// <summary>
    /// Writes one item in its own formats, or returns false when it has none or the write fails.
    /// </summary>
    internal bool ApplyToClipboard(ClipboardItem item, Func<bool>? canWrite = null)
    {
        return ClipboardTransferDataBuilder.TryCreate([item], out var data)
            && ClipboardHelper.SetDataObject(data, canWrite: canWrite);
    }

    /// <summary>
    /// Drops a capture nobody will keep: its freshly saved image file is deleted.
    /// </summary>
    internal static void Discard(ClipboardItem item)
    {
        if (item is not ImageClipboardItem { ImagePath.Length: > 0 } image) return;
        try { File.Delete(image.ImagePath); }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Reads size and hash from the item's image file; false when the file is missing or no image.
    /// </summary>
    internal static bool TryRefreshImageMetadata(ImageClipboardItem image)
    {
        if (string.IsNullOrWhiteSpace(image.ImagePath) || !File.Exists(image.ImagePath)) return false;
        try
        {
            using var stream = File.OpenRead(image.ImagePath);
            var frame = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
            var pixels = ReadPixels(frame);
            image.PixelWidth = frame.PixelWidth;
            image.PixelHeight = frame.PixelHeight;
            image.ImageHash = HashPixels(frame.PixelWidth, frame.PixelHeight, pixels);
            return true;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
                                              or NotSupportedException or FileFormatException or ArgumentException)
        {
            return false;
        }
    }

    private ClipboardItem? TryCaptureCustomFormat(IDataObject data, string[] formats, string? sourcePath, DateTime capturedAtUtc)
    {
        if (_tryCaptureCustomFormat is not { } capture) return null;
        try
        {
            return capture(new ClipboardCaptureContext
            {
                DataObject = data,
                Formats = formats,
                SourceProcessPath = sourcePath,
                CapturedAtUtc = capturedAtUtc
            });
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            CustomFormatCaptureFailed?.Invoke(exception);
            return null;
        }
    }

    private static FileClipboardItem? TryCaptureFiles(IDataObject data, string[] formats)
    {
        if (!formats.Contains(DataFormats.FileDrop) || data.GetData(DataFormats.FileDrop) is not string[] paths) return null;
        paths = paths.Where(path => !string.IsNullOrWhiteSpace(path)).Select(path => path.Trim()).ToArray();
        return paths.Length == 0 ? null : new FileClipboardItem { FilePaths = paths };
    }

    /// <summary>
    /// The hash covers size and Bgra32 pixels, so the same picture copied twice is one history item
    /// whatever format the source program offered it in.
    /// </summary>
    private async Task<ImageClipboardItem> SaveImageAsync(BitmapSource bitmap, CancellationToken cancellationToken)
    {
        // The pixels are copied into a frozen bitmap, which the worker thread can read.
        var frozen = new WriteableBitmap(new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0));
        frozen.Freeze();
        var path = _createImagePath();
        var hash = await Task.Run(() =>
        {
            cancellationToken.ThrowIfCancellationRequested();
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(frozen));
            using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read))
                encoder.Save(stream);
            return HashPixels(frozen.PixelWidth, frozen.PixelHeight, ReadPixels(frozen));
        }, cancellationToken);
        return new ImageClipboardItem
        {
            ImagePath = path,
            PixelWidth = frozen.PixelWidth,
            PixelHeight = frozen.PixelHeight,
            ImageHash = hash
        };
    }

    private static byte[] ReadPixels(BitmapSource source)
    {
        var bgra = source.Format == PixelFormats.Bgra32 ? source : new FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
        var stride = bgra.PixelWidth * 4;
        var pixels = new byte[stride * bgra.PixelHeight];
        bgra.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    private static string HashPixels(int width, int height, byte[] pixels)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(BitConverter.GetBytes(width));
        hash.AppendData(BitConverter.GetBytes(height));
        hash.AppendData(pixels);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// The clipboard may be held open by another program for a moment, so opening is tried a few
    /// times before the change is given up.
    /// </summary>
    private static IDataObject? ReadDataObject()
    {
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return System.Windows.Clipboard.GetDataObject();
            }
            catch (COMException) when (attempt < 4)
            {
                Thread.Sleep(20);
            }
            catch (COMException)
            {
                return null;
            }
        }
    }

    private static bool IsZeroDword(IDataObject data, string[] formats, string format)
    {
        if (!formats.Contains(format)) return false;
        try
        {
            return data.GetData(format) is MemoryStream { Length: >= 4 } stream
                && BitConverter.ToUInt32(stream.ToArray(), 0) == 0;
        }
        catch (Exception exception) when (exception is not OutOfMemoryException)
        {
            return false;
        }
    }
}
