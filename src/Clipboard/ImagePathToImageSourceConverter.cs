/*
 * A WPF binding converter that turns an image path into a loaded bitmap, or null when it cannot.
 * It accepts a single string, or a one-element string array whose entry is an image path. The file
 * must exist, and Mode then filters GIFs in or out. The image is loaded within the configured
 * maximum pixel size. ConvertBack does nothing.
 */
using System.Globalization;
using System.IO;
using System.Windows.Data;
using ValroTra.Utilities.Extensions;
using ValroTra.Utilities.Imaging;

namespace ValroTra.Clipboard;

internal sealed class ImagePathToImageSourceConverter : IValueConverter
{
    public int MaxPixelWidth { get; set; }
    public int MaxPixelHeight { get; set; }
    public ImageSourceMode Mode { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // An array with more than one entry, or with one entry that is not an image path, yields
        // null. For example, two selected files give no preview.
        var path = value switch
        {
            null => null,
            string single => single,
            string[] { Length: 1 } many when many[0].IsImagePath() => many[0],
            _ => null,
        };

        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            return null;

        var isGif = PathExtensions.IsGifPath(path);
        // Static mode rejects GIFs and AnimatedGif mode rejects everything else. Any other mode
        // accepts both.
        if (Mode == ImageSourceMode.Static && isGif || Mode == ImageSourceMode.AnimatedGif && !isGif)
            return null;

        try
        {
            return ImageHelper.LoadBitmapSource(path, MaxPixelWidth, MaxPixelHeight);
        }
        catch
        {
            // A load failure returns null, so the binding shows no image instead of throwing.
            return null;
        }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => Binding.DoNothing;
}
