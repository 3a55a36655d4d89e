// Stand-in for the SVGImage package's SVGRender: hands the SVG to the served Svg package, which
// rasterises it, and wraps the bitmap in a WPF Drawing of the document's own size.
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Svg;

namespace SVGImage.SVG;

/// <summary>
/// Turns an SVG document into a frozen WPF Drawing.
/// </summary>
public sealed class SVGRender
{
    /// <summary>
    /// The longer side of the bitmap the document is drawn into, so that the drawing stays sharp
    /// when an icon is shown larger than the document's own size.
    /// </summary>
    private const int RasterPixels = 512;

    /// <summary>
    /// Reads an SVG document from the stream. The drawing keeps the document's width and height
    /// (as units of 1/96 inch), whatever the raster size. Throws when the stream holds no
    /// drawable SVG.
    /// </summary>
    public Drawing LoadDrawing(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        var document = SvgDocument.Open<SvgDocument>(stream);
        var size = document.GetDimensions();
        if (size.Width <= 0 || size.Height <= 0)
        {
            throw new InvalidDataException("The SVG document has no size.");
        }

        var scale = RasterPixels / Math.Max(size.Width, size.Height);
        var width = Math.Max(1, (int)Math.Round(size.Width * scale));
        var height = Math.Max(1, (int)Math.Round(size.Height * scale));
        using var bitmap = document.Draw(width, height)
            ?? throw new InvalidDataException("The SVG document could not be drawn.");

        var data = bitmap.LockBits(
            new System.Drawing.Rectangle(0, 0, bitmap.Width, bitmap.Height),
            System.Drawing.Imaging.ImageLockMode.ReadOnly,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        BitmapSource source;
        try
        {
            source = BitmapSource.Create(
                data.Width, data.Height, 96, 96, PixelFormats.Pbgra32, null,
                data.Scan0, data.Stride * data.Height, data.Stride);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }

        source.Freeze();
        var drawing = new ImageDrawing(source, new Rect(0, 0, size.Width, size.Height));
        drawing.Freeze();
        return drawing;
    }
}
