/*
 * Draws text as a QR code with QRCoder and hands it back as a frozen WPF bitmap.
 */
using System.IO;
using System.Windows.Media.Imaging;
using QRCoder;

namespace ValroTra.Utilities.Imaging;

public static class QrCodeHelper
{
    public static BitmapSource Encode(string text, int pixelsPerModule, QRCodeGenerator.ECCLevel level, bool drawQuietZones)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(text ?? string.Empty, level);
        var png = new PngByteQRCode(data).GetGraphic(pixelsPerModule, drawQuietZones);
        using var stream = new MemoryStream(png);
        var frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        frame.Freeze();
        return frame;
    }
}
