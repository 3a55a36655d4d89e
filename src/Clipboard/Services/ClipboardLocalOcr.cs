/*
 * Runs a caller-supplied recognizer on an image. It copies and freezes the bitmap, writes it as a
 * PNG to a uniquely named temp file on a worker thread, and passes that path to recognize. It
 * always attempts to delete the file afterwards, and a null result becomes an empty string.
 */
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;

namespace ValroTra.Clipboard.Services;

internal static class ClipboardLocalOcr {
    internal static async Task<string> RecognizeAsync(
        BitmapSource image,
        Func<string, CancellationToken, Task<string>> recognize,
        CancellationToken cancellationToken) {
        ArgumentNullException.ThrowIfNull(image);
        ArgumentNullException.ThrowIfNull(recognize);
        cancellationToken.ThrowIfCancellationRequested();

        // The frozen copy can be read from the thread-pool thread, while the source bitmap may be
        // tied to the calling thread.
        WriteableBitmap snapshot = new(image);
        snapshot.Freeze();
        string tempPath = Path.Combine(
            Path.GetTempPath(),
            $"EvvovelClipboardOcr-{Guid.NewGuid():N}.png");

        try {
            // CreateNew throws rather than overwrite an existing file; the GUID in the name keeps
            // collisions unlikely.
            await Task.Run(() => {
                cancellationToken.ThrowIfCancellationRequested();
                PngBitmapEncoder encoder = new();
                encoder.Frames.Add(BitmapFrame.Create(snapshot));
                using FileStream stream = new(
                    tempPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.Read);
                encoder.Save(stream);
            }, cancellationToken).ConfigureAwait(true);

            // The write above resumes on the captured context, so recognize is invoked from the
            // calling context.
            cancellationToken.ThrowIfCancellationRequested();
            string text = await recognize(tempPath, cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            return text ?? string.Empty;
        } finally {
            try {
                File.Delete(tempPath);
            } catch (Exception exception) when (exception is IOException
                or UnauthorizedAccessException) {
                // The temporary input is non-critical;
                // cleanup failure must not mask the OCR result.
            }
        }
    }
}
