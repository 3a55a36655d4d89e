/*
 * Each LoadAsync waits for a semaphore slot, runs the decode on the thread pool, and releases the
 * slot in finally, even when decoding throws or is cancelled. Shared uses the default limit.
 */
using ValroTra.Utilities.Imaging;
using System.IO;
using System.Threading;
using System.Windows.Media.Imaging;

namespace ValroTra.Clipboard.Services;

/// <summary>
/// Decodes managed PNG files at a bounded size away from the WPF UI thread,
/// with at most two decodes in flight to keep peak memory bounded.
/// </summary>
internal sealed class ClipboardImageLoader {
    private readonly SemaphoreSlim _gate;
    private readonly Func<string, int, int, BitmapSource?> _decode;

    internal ClipboardImageLoader(
        int maximumConcurrency = 2,
        Func<string, int, int, BitmapSource?>? decode = null) {
        if (maximumConcurrency <= 0) {
            throw new ArgumentOutOfRangeException(nameof(maximumConcurrency));
        }
        _gate = new SemaphoreSlim(maximumConcurrency, maximumConcurrency);
        // The default decoder returns null for a missing file instead of throwing.
        _decode = decode ?? ((path, width, height) =>
            File.Exists(path) ? ImageHelper.LoadBitmapSource(path, width, height) : null);
    }

    internal async Task<BitmapSource?> LoadAsync(
        string path,
        int width,
        int height,
        CancellationToken cancellationToken) {
        // Cancellation while waiting throws before a slot is taken, which is why this await sits
        // outside the try that releases.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try {
            BitmapSource? image = await Task.Run(
                () => _decode(path, width, height),
                cancellationToken).ConfigureAwait(false);
            // A decode that finishes after cancellation is discarded, not returned.
            cancellationToken.ThrowIfCancellationRequested();
            return image;
        } finally {
            _gate.Release();
        }
    }

    internal static ClipboardImageLoader Shared { get; } = new();
}
