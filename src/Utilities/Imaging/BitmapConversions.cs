/*
 * Turns a GDI+ bitmap into a WPF bitmap. The pixels are copied, and the result is frozen, so it
 * stays valid after the GDI+ bitmap changes or is disposed and can cross threads.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;
using DrawingImaging = System.Drawing.Imaging;

namespace ValroTra.Utilities.Imaging;

public static class BitmapConversions
{
    /// <summary>An independent, frozen copy of <paramref name="bitmap"/>.</summary>
    public static BitmapSource ToBitmapSource(this Drawing.Bitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(bitmap);
        var (gdiFormat, wpfFormat) = bitmap.PixelFormat switch
        {
            DrawingImaging.PixelFormat.Format32bppPArgb => (DrawingImaging.PixelFormat.Format32bppPArgb, PixelFormats.Pbgra32),
            DrawingImaging.PixelFormat.Format32bppRgb => (DrawingImaging.PixelFormat.Format32bppRgb, PixelFormats.Bgr32),
            DrawingImaging.PixelFormat.Format24bppRgb => (DrawingImaging.PixelFormat.Format24bppRgb, PixelFormats.Bgr24),
            _ => (DrawingImaging.PixelFormat.Format32bppArgb, PixelFormats.Bgra32),
        };
        var data = bitmap.LockBits(new Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height), DrawingImaging.ImageLockMode.ReadOnly, gdiFormat);
        try
        {
            var source = BitmapSource.Create(data.Width, data.Height,
                bitmap.HorizontalResolution > 0 ? bitmap.HorizontalResolution : 96,
                bitmap.VerticalResolution > 0 ? bitmap.VerticalResolution : 96,
                wpfFormat, null, data.Scan0, Math.Abs(data.Stride) * data.Height, Math.Abs(data.Stride));
            source.Freeze();
            return source;
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }
}
