/*
 * Stitches a sequence of equal-width scrolling captures into one tall frozen bitmap. Compose
 * checks the inputs and drops frames that repeat the last kept one. For each remaining frame it
 * asks FindVerticalOverlap how many bottom rows of the last kept frame reappear at the top of the
 * new one, and records that count beside the kept frame. Stitch then lays the kept frames top to
 * bottom, each moved up by its overlap. All pixel data goes through CopyPixels as Pbgra32 with a
 * stride of width times four, and every byte comparison here relies on that layout.
 */
using System.Buffers;
using System.Windows.Media.Imaging;

namespace ValroTra.Screenshot.Editing;

internal static class LongScreenshotComposer {
    /// <summary>
    /// Throws ArgumentException when there are no frames or the widths differ,
    /// ArgumentOutOfRangeException for bad limits, and InvalidOperationException when a frame
    /// cannot be matched within the tolerance. A single frame is returned unchanged.
    /// </summary>
    public static BitmapSource Compose(
        IReadOnlyList<BitmapSource> frames,
        int maxOverlapPixels,
        int minAppendPixels,
        double overlapTolerance,
        CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(frames);
        if (frames.Count == 0) {
            throw new ArgumentException("至少需要一帧图像。", nameof(frames));
        }

        if (maxOverlapPixels < 1) {
            throw new ArgumentOutOfRangeException(nameof(maxOverlapPixels));
        }

        if (minAppendPixels < 1) {
            throw new ArgumentOutOfRangeException(nameof(minAppendPixels));
        }

        if (!double.IsFinite(overlapTolerance) || overlapTolerance < 0) {
            throw new ArgumentOutOfRangeException(nameof(overlapTolerance));
        }

        cancellationToken.ThrowIfCancellationRequested();
        int width = frames[0].PixelWidth;
        foreach (var frame in frames) {
            if (frame.PixelWidth != width) {
                throw new ArgumentException("长截图帧宽度必须一致。", nameof(frames));
            }
        }

        if (frames.Count == 1) {
            return frames[0];
        }

        // overlaps[i] belongs to retainedFrames[i], and the first frame gets 0 because nothing
        // sits above it. previousPixels always holds the last retained frame, not the last frame
        // seen. The stride from frame 0 serves every frame because all widths were checked equal.
        var retainedFrames = new List<BitmapSource> { frames[0] };
        var overlaps = new List<int> { 0 };
        var previousPixels = CopyPixels(frames[0], out var stride);
        for (var i = 1; i < frames.Count; i++) {
            cancellationToken.ThrowIfCancellationRequested();
            var lastRetained = retainedFrames[^1];
            var nextFrame = frames[i];
            // A repeated frame, meaning the same object or identical bytes at the same height,
            // shows the view did not scroll, so it is skipped before any overlap search.
            if (ReferenceEquals(lastRetained, nextFrame)) {
                continue;
            }

            var nextPixels = CopyPixels(nextFrame, out _);
            if (lastRetained.PixelHeight == nextFrame.PixelHeight
                && previousPixels.AsSpan().SequenceEqual(nextPixels)) {
                continue;
            }

            var overlap = FindVerticalOverlap(
                previousPixels,
                nextPixels,
                stride,
                width,
                lastRetained.PixelHeight,
                nextFrame.PixelHeight,
                maxOverlapPixels,
                cancellationToken,
                out var score);
            // No candidate at all (overlap 0), or a best mean difference above overlapTolerance,
            // stops the whole composition rather than guessing a seam; the message numbers frames
            // from one.
            if (overlap == 0 || score > overlapTolerance) {
                throw new InvalidOperationException(
                    $"无法可靠匹配长截图第 {i + 1} 帧。请缩小滚动距离或扩大最大重叠范围后重试。");
            }

            // The rows a frame would add are its height minus the overlap, e.g. 1000 - 990 = 10.
            // Below minAppendPixels the frame is dropped and previousPixels keeps the older frame,
            // so the next frame is matched against that one instead.
            if (nextFrame.PixelHeight - overlap < minAppendPixels) {
                continue;
            }

            retainedFrames.Add(nextFrame);
            overlaps.Add(overlap);
            previousPixels = nextPixels;
        }

        return Stitch(retainedFrames, overlaps, cancellationToken);
    }

    public static bool AreFramesUnchanged(BitmapSource previous, BitmapSource next) {
        if (ReferenceEquals(previous, next)) {
            return true;
        }

        if (previous.PixelWidth != next.PixelWidth || previous.PixelHeight != next.PixelHeight) {
            return false;
        }

        var previousPixels = CopyPixels(previous, out var _);
        var nextPixels = CopyPixels(next, out _);
        return previousPixels.AsSpan().SequenceEqual(nextPixels);
    }

    /// <summary>
    /// Tries overlap heights from largest down in two passes. The first pass looks for an exact
    /// match: row hashes reject candidates cheaply, a full byte comparison confirms, and the first
    /// hit returns with score 0. If nothing matches exactly, a sampled mean difference picks the
    /// lowest-scoring height; on ties the larger height wins, because only a strictly lower score
    /// replaces the best.
    /// </summary>
    private static int FindVerticalOverlap(
        byte[] previousPixels,
        byte[] nextPixels,
        int stride,
        int width,
        int previousHeight,
        int nextHeight,
        int maxOverlapPixels,
        CancellationToken cancellationToken,
        out double bestScore) {
        // The cap is one row below the shorter frame, so at least one new row can remain, and then
        // maxOverlapPixels; frames of 1000 and 800 rows with a limit of int.MaxValue give 799.
        var maxOverlap = Math.Min(Math.Min(previousHeight, nextHeight) - 1, maxOverlapPixels);
        // Heights under 8 are tried only when the cap itself is under 8. With a one-row frame the
        // cap is 0, neither loop runs, and the caller receives 0 with bestScore still
        // double.MaxValue.
        var quickMinimum = Math.Min(maxOverlap, 8);
        var bestOverlap = 0;
        bestScore = double.MaxValue;
        var previousRowHashes = HashRows(previousPixels, stride, previousHeight);
        var nextRowHashes = HashRows(nextPixels, stride, nextHeight);
        for (var candidate = maxOverlap; candidate >= Math.Max(1, quickMinimum); candidate--) {
            cancellationToken.ThrowIfCancellationRequested();
            var previousOffset = previousHeight - candidate;
            // Equal hashes can still collide, so a hash match only lets the candidate through to
            // the byte comparison below.
            if (!previousRowHashes.AsSpan(previousOffset, candidate)
                .SequenceEqual(nextRowHashes.AsSpan(0, candidate))) {
                continue;
            }

            var previousSlice = previousPixels.AsSpan(previousOffset * stride, candidate * stride);
            var nextSlice = nextPixels.AsSpan(0, candidate * stride);
            if (previousSlice.SequenceEqual(nextSlice)) {
                bestScore = 0;
                return candidate;
            }
        }

        for (var candidate = maxOverlap; candidate >= Math.Max(1, quickMinimum); candidate--) {
            cancellationToken.ThrowIfCancellationRequested();
            var score = Compare(
                previousPixels,
                nextPixels,
                stride,
                width,
                candidate,
                previousHeight - candidate,
                24,
                32);
            if (score < bestScore) {
                bestScore = score;
                bestOverlap = candidate;
                if (score == 0) {
                    break;
                }
            }
        }

        return bestOverlap;
    }

    private static int[] HashRows(byte[] pixels, int stride, int height) {
        var result = new int[height];
        for (var y = 0; y < height; y++) {
            var hash = new HashCode();
            hash.AddBytes(pixels.AsSpan(y * stride, stride));
            result[y] = hash.ToHashCode();
        }

        return result;
    }

    /// <summary>
    /// Converts to Pbgra32 when needed and returns a packed copy; checked arithmetic throws
    /// OverflowException for images whose buffer size would not fit in an int.
    /// </summary>
    private static byte[] CopyPixels(BitmapSource source, out int stride) {
        var converted = source.Format == System.Windows.Media.PixelFormats.Pbgra32
            ? source
            : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
        stride = checked(converted.PixelWidth * 4);
        var pixels = new byte[checked(stride * converted.PixelHeight)];
        converted.CopyPixels(pixels, stride, 0);
        return pixels;
    }

    /// <summary>
    /// Mean absolute difference of the B, G and R bytes, ignoring alpha, over a grid whose steps
    /// are height / rowSamples and width / columnSamples, clamped to at least 1. Example: a 480-row
    /// candidate on 1920-pixel frames steps every 20 rows and 60 columns, giving 24 × 32 points and
    /// 2304 channel samples. Results range from 0 to 255, the scale of overlapTolerance.
    /// </summary>
    private static double Compare(
        byte[] previous,
        byte[] next,
        int stride,
        int width,
        int height,
        int previousTop,
        int rowSamples,
        int columnSamples) {
        var rowStep = Math.Max(1, height / rowSamples);
        var columnStep = Math.Max(1, width / columnSamples);
        long total = 0;
        long samples = 0;
        for (var y = 0; y < height; y += rowStep) {
            var previousRow = (previousTop + y) * stride;
            var nextRow = y * stride;
            for (var x = 0; x < width; x += columnStep) {
                var previousIndex = previousRow + x * 4;
                var nextIndex = nextRow + x * 4;
                for (var channel = 0; channel < 3; channel++) {
                    total += Math.Abs(previous[previousIndex + channel] - next[nextIndex + channel]);
                }

                samples += 3;
            }
        }

        return samples == 0 ? double.MaxValue : total / (double)samples;
    }

    private static BitmapSource Stitch(
        IReadOnlyList<BitmapSource> frames,
        IReadOnlyList<int> overlaps,
        CancellationToken cancellationToken) {
        if (frames.Count == 1) {
            return frames[0];
        }

        // Total height is the first frame plus each later frame minus its overlap: three 1000-row
        // frames with overlaps 0, 700 and 700 give 1000 + 300 + 300 = 1600. Overflow here is
        // rethrown as InvalidOperationException.
        var width = frames[0].PixelWidth;
        int height;
        int stride;
        byte[] pixels;
        try {
            height = frames[0].PixelHeight;
            for (var i = 1; i < frames.Count; i++) {
                height = checked(height + frames[i].PixelHeight - overlaps[i]);
            }

            stride = checked(width * 4);
            pixels = new byte[checked(stride * height)];
        }
        catch (OverflowException exception) {
            throw new InvalidOperationException("长截图尺寸超出可处理范围。", exception);
        }

        var destinationTop = 0;
        for (var i = 0; i < frames.Count; i++) {
            cancellationToken.ThrowIfCancellationRequested();
            var source = frames[i];
            var converted = source.Format == System.Windows.Media.PixelFormats.Pbgra32
                ? source
                : new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Pbgra32, null, 0);
            // Each frame starts its overlap above where the previous one ended and overwrites the
            // shared rows with its own copy. In the example above, frame two lands at row 300 and
            // ends at 1300, and frame three spans 600 to 1600.
            var destinationRow = destinationTop - overlaps[i];
            converted.CopyPixels(
                new System.Windows.Int32Rect(0, 0, width, converted.PixelHeight),
                pixels,
                stride,
                checked(destinationRow * stride));
            destinationTop = destinationRow + converted.PixelHeight;
        }

        cancellationToken.ThrowIfCancellationRequested();
        var result = BitmapSource.Create(
            width,
            height,
            frames[0].DpiX,
            frames[0].DpiY,
            System.Windows.Media.PixelFormats.Pbgra32,
            null,
            pixels,
            stride);
        result.Freeze();
        return result;
    }
}
