/*
 * Animates a GIF inside a WPF Image by decoding its frames with GDI+ on a background task and
 * pushing each one to the control through its Dispatcher. SetSource shows the still image at once
 * and attaches one Player per Image, and the Player starts or cancels playback as the control's
 * Loaded, Unloaded and IsVisibleChanged events fire. Before decoding, GifPlaybackMetadata rewrites
 * the file bytes so that every image has a graphic control block and no zero delay. Any decoding
 * failure puts the still image back.
 */
using System.Buffers.Binary;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Drawing = System.Drawing;

namespace ValroTra.Utilities.Imaging;

[SupportedOSPlatform("windows6.1")]
public static class GifPlayback
{
    /// <summary>
    /// Holds the single Player attached to an Image, so a later SetSource call can find and detach
    /// it before attaching a new one.
    /// </summary>
    private static readonly DependencyProperty PlayerProperty = DependencyProperty.RegisterAttached(
        "Player",
        typeof(Player),
        typeof(GifPlayback));

    public static void SetSource(Image target, BitmapSource? source, string? filePath)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Must run on the control's UI thread, because it reads and writes dependency properties
        // and subscribes to events.
        target.Dispatcher.VerifyAccess();
        if (target.GetValue(PlayerProperty) is Player player)
        {
            player.Detach();
            target.ClearValue(PlayerProperty);
        }
        // The still image is shown at once, even when no playback follows.
        target.SetCurrentValue(Image.SourceProperty, source);

        // Without a file path there is nothing to decode, so the still image stays and no Player
        // is attached.
        if (source == null || string.IsNullOrWhiteSpace(filePath))
            return;

        player = new Player(target, source, filePath);
        target.SetValue(PlayerProperty, player);
        player.Attach();
    }

    /// <summary>
    /// Owns one playback session for one Image, and `poster` is the still frame shown before
    /// playback and after errors.
    /// </summary>
    private sealed class Player(Image target, BitmapSource poster, string path)
    {
        private Task _playback = Task.CompletedTask;
        /// <summary>
        /// Non-null exactly while a playback task is meant to be running, and it doubles as the
        /// guard against starting a second task.
        /// </summary>
        private CancellationTokenSource? _active;

        public void Attach()
        {
            target.Loaded += OnLoaded;
            target.Unloaded += OnUnloaded;
            target.IsVisibleChanged += OnVisibilityChanged;
            // Starts playback now if the control is already loaded and visible, since Loaded may
            // have fired before the handlers were added.
            UpdatePlayback();
        }

        public void Detach()
        {
            target.Loaded -= OnLoaded;
            target.Unloaded -= OnUnloaded;
            target.IsVisibleChanged -= OnVisibilityChanged;
            Stop();
        }

        private void OnLoaded(object sender, RoutedEventArgs args) => UpdatePlayback();

        private void OnUnloaded(object sender, RoutedEventArgs args) => Stop();

        private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs args) => UpdatePlayback();

        private void UpdatePlayback()
        {
            if (!target.IsLoaded || !target.IsVisible)
            {
                Stop();
                return;
            }

            // Repeated Loaded or visibility events leave a running task alone.
            if (_active != null)
                return;

            _active = new CancellationTokenSource();
            var token = _active.Token;
            // The poster's size and DPI are read here on the UI thread, so the background task
            // never touches the poster object.
            int width = poster.PixelWidth;
            int height = poster.PixelHeight;
            float dpiX = (float)poster.DpiX;
            float dpiY = (float)poster.DpiY;

            // Each restart begins from the still image rather than from whatever frame was showing
            // when playback stopped.
            target.SetCurrentValue(Image.SourceProperty, poster);
            _playback = Task.Run(() => PlayAsync(width, height, dpiX, dpiY, token));
        }

        private void Stop()
        {
            if (_active == null)
                return;

            // The source is cleared first, so a following UpdatePlayback can start afresh while
            // the old task is still winding down.
            var active = _active;
            _active = null;
            active.Cancel();
            // The token source is disposed only after the old task has finished, so that task
            // never uses a disposed token.
            _playback.ContinueWith(
                _ => active.Dispose(),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            _playback = Task.CompletedTask;
        }

        private async Task PlayAsync(int width, int height, float dpiX, float dpiY, CancellationToken token)
        {
            try
            {
                var bytes = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
                // Normalises the bytes before GDI+ decodes them, so every frame has a graphic
                // control block and a non-zero delay.
                bytes = GifPlaybackMetadata.PrepareForPlayback(bytes);
                using var stream = new MemoryStream(bytes, false);
                using var gif = Drawing.Image.FromStream(stream);
                if (gif.RawFormat.Guid != ImageFormat.Gif.Guid)
                    return;

                int count = gif.GetFrameCount(FrameDimension.Time);
                // A single-frame image needs no animation, and the poster set earlier stays.
                if (count < 2)
                    return;

                var properties = gif.PropertyIdList;
                // The 0x5100 property holds one little-endian Int32 per frame, and the 0x5101
                // property holds a UInt16. A value of 0 in the second one makes the outer loop run
                // until cancelled, and a missing value plays once.
                byte[]? delays = properties.Contains(0x5100) ? gif.GetPropertyItem(0x5100)?.Value : null;
                byte[]? loopProperty = properties.Contains(0x5101) ? gif.GetPropertyItem(0x5101)?.Value : null;
                int loops = loopProperty is { Length: >= 2 } ? BinaryPrimitives.ReadUInt16LittleEndian(loopProperty) : 1;
                long pixels = (long)width * height;
                // Frames are cached only when all of them fit in about 8 MiB. For example, a
                // 100×100 image takes 40,000 bytes per frame, and with 50 frames the limit is
                // 8,388,608 / 50 = 167,772, so it is cached.
                var cached = pixels * 4 <= 8 * 1024 * 1024L / count ? new BitmapSource[count] : null;
                using var canvas = new Drawing.Bitmap(width, height, PixelFormat.Format32bppPArgb);

                if (dpiX > 0 && dpiY > 0)
                    canvas.SetResolution(dpiX, dpiY);

                using var graphics = Drawing.Graphics.FromImage(canvas);
                // SourceCopy makes each drawn frame replace the canvas pixels instead of blending
                // over the previous frame.
                graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                var rect = new Drawing.Rectangle(0, 0, width, height);
                for (int pass = 0; loops == 0 || pass < loops; pass++)
                {
                    for (int index = 0; index < count; index++)
                    {
                        token.ThrowIfCancellationRequested();
                        var frame = cached?[index];
                        if (frame == null)
                        {
                            gif.SelectActiveFrame(FrameDimension.Time, index);
                            graphics.DrawImage(gif, rect, 0, 0, gif.Width, gif.Height, Drawing.GraphicsUnit.Pixel);
                            frame = canvas.ToBitmapSource();
                            if (cached != null)
                                cached[index] = frame;
                        }
                        // Waits until the UI thread has applied the frame, so frames are never
                        // queued faster than they are shown.
                        await target.Dispatcher.InvokeAsync(() =>
                        {
                            // Checked again on the UI thread, because cancellation can happen
                            // between queueing the frame and running it.
                            if (!token.IsCancellationRequested)
                                target.SetCurrentValue(Image.SourceProperty, frame);
                        }, System.Windows.Threading.DispatcherPriority.Background, token).Task.ConfigureAwait(false);

                        // Frames past the end of the delay list get 0, which falls back to the
                        // default below.
                        int delay = delays is { Length: >= 4 } value && value.Length / 4 > index
                            ? BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan(index * 4))
                            : 0;
                        // Delays count in tens of milliseconds, so a stored 10 waits 100 ms. A
                        // value of 0, a negative value or one above 65535 also waits 100 ms.
                        await Task.Delay(delay is > 0 and <= ushort.MaxValue ? delay * 10 : 100, token).ConfigureAwait(false);
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested || target.Dispatcher.HasShutdownStarted) { }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or
                                       ExternalException or InvalidOperationException or NotSupportedException or OutOfMemoryException)
            {
                // After an unexpected failure the still image is restored, unless playback was
                // cancelled or the app is shutting down.
                if (!token.IsCancellationRequested && !target.Dispatcher.HasShutdownStarted)
                {
                    _ = target.Dispatcher.InvokeAsync(() =>
                    {
                        if (!token.IsCancellationRequested)
                            target.SetCurrentValue(Image.SourceProperty, poster);
                    }, System.Windows.Threading.DispatcherPriority.Background, token);
                }
            }
        }
    }
}

/// <summary>
/// Walks the GIF block structure without decoding any pixel data. When a check fails, it returns
/// the input unchanged.
/// </summary>
internal static class GifPlaybackMetadata
{
    /// <summary>
    /// Zero delays are patched in place in the given array. A new array is built only when some
    /// image lacks a graphic control block.
    /// </summary>
    internal static byte[] PrepareForPlayback(byte[] bytes)
    {
        // Anything that is not a GIF87a or GIF89a file, or that is too short for a header, is
        // returned as it is.
        if (bytes.Length < 13 || !bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8) && !bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8))
            return bytes;

        // The header and logical screen descriptor take 13 bytes, and the global colour table size
        // comes from packed byte 10.
        int position = 13 + ColorTableBytes(bytes[10]);
        int images = 0;
        // True once a graphic control block has been seen and no image has used it yet.
        bool originalGraphicControlPending = false;
        List<int>? insertionPoints = null;

        while (position < bytes.Length)
        {
            int introducer = position;
            byte marker = bytes[position++];
            if (marker == 0x3B)
                break;
            if (marker == 0x21 && position < bytes.Length)
            {
                byte label = bytes[position++];
                // Only blocks with the expected size byte 4 are handled. Bytes position+2 and
                // position+3 hold the delay, and a zero delay is replaced with 10.
                if (label == 0xF9 && bytes.Length - position >= 6 && bytes[position] == 4)
                {
                    originalGraphicControlPending = true;
                    if (bytes[position + 2] == 0 && bytes[position + 3] == 0)
                        bytes[position + 2] = 10;
                }
                else if (label == 0x01)
                {
                    // A 0x01 extension clears the pending flag, so the image after it gets its own
                    // inserted block.
                    originalGraphicControlPending = false;
                }
            }
            else if (marker == 0x2C && bytes.Length - position >= 9)
            {
                images++;
                // Records the introducer's offset, so the inserted block lands directly before
                // this image.
                if (!originalGraphicControlPending)
                    (insertionPoints ??= []).Add(introducer);
                originalGraphicControlPending = false;
                // The 9-byte descriptor, then any local colour table, then one code-size byte,
                // with the sub-blocks skipped below.
                int length = 9 + ColorTableBytes(bytes[position + 8]) + 1;
                if (length > bytes.Length - position)
                    return bytes;
                position += length;
            }
            else
            {
                return bytes;
            }

            // Skips length-prefixed sub-blocks up to the zero terminator, and gives up on a length
            // that runs past the end.
            while (position < bytes.Length)
            {
                int length = bytes[position++];
                if (length == 0)
                    break;
                if (length > bytes.Length - position)
                    return bytes;
                position += length;
            }
        }

        // Single-image files, and files where every image already has a block, keep the array
        // patched above.
        if (images < 2 || insertionPoints == null)
            return bytes;

        ReadOnlySpan<byte> graphicControl = [0x21, 0xF9, 0x04, 0x00, 0x0A, 0x00, 0x00, 0x00];
        // The capacity is exactly the final length, so GetBuffer below returns an array holding
        // only the written bytes.
        using var result = new MemoryStream(bytes.Length + insertionPoints.Count * graphicControl.Length);
        int sourcePosition = 0;
        foreach (int insertionPoint in insertionPoints)
        {
            result.Write(bytes, sourcePosition, insertionPoint - sourcePosition);
            result.Write(graphicControl);
            sourcePosition = insertionPoint;
        }
        result.Write(bytes, sourcePosition, bytes.Length - sourcePosition);
        // The header is rewritten as GIF89a, because the inserted blocks are a GIF89a feature.
        var normalized = result.GetBuffer();
        "GIF89a"u8.CopyTo(normalized);
        return normalized;
    }

    /// <summary>
    /// Size of a colour table from a packed byte: none when the top bit is clear, otherwise 3 ×
    /// 2^(n+1). For example, n = 7 gives 3 × 256 = 768 bytes.
    /// </summary>
    private static int ColorTableBytes(byte packed) =>
        (packed & 0b1000_0000) == 0 ? 0 : 3 * (2 << (packed & 0b0000_0111));
}
