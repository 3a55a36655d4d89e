/*
 * Loads the pet animation from a grid image of 8 columns by 9 rows. Each row is one animation
 * state, taken from the state's integer value, and each cell is one frame. The file is opened
 * once, hashed with SHA-256 into ContentHash, then decoded from the same stream; ReadContentHash
 * computes the same value without decoding. Every cell is cropped and its alpha channel copied
 * into a mask, and fully transparent cells are skipped. States with no visible frame fall back to
 * the idle row, which must have one, and the masks later answer per-pixel hit tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ValroTra.Clipboard.Pet;

internal sealed class ClipboardPetSpriteSheet
{
    internal const int ColumnCount = 8;
    internal const int RowCount = 9;
    private const int MaximumImageDimension = 8192;
    /// <summary>
    /// This limit is 16,777,216 pixels. For example, 4096 × 4096 fits exactly, while 8192 × 4096 is
    /// rejected even though each side is within 8192.
    /// </summary>
    private const long MaximumPixelCount = 16L * 1024 * 1024;

    /// <summary>
    /// Only states with at least one visible frame appear here.
    /// </summary>
    private readonly IReadOnlyDictionary<ClipboardPetAnimationState, IReadOnlyList<BitmapSource>> _frames;
    /// <summary>
    /// Keyed by the frame objects that GetFrames hands out, so IsVisiblePixel only answers for
    /// those instances.
    /// </summary>
    private readonly IReadOnlyDictionary<BitmapSource, byte[]> _alphaMasks;

    private ClipboardPetSpriteSheet(
        int frameWidth,
        int frameHeight,
        IReadOnlyDictionary<ClipboardPetAnimationState, IReadOnlyList<BitmapSource>> frames,
        IReadOnlyDictionary<BitmapSource, byte[]> alphaMasks,
        string contentHash)
    {
        FrameWidth = frameWidth;
        FrameHeight = frameHeight;
        _frames = frames;
        _alphaMasks = alphaMasks;
        ContentHash = contentHash;
    }

    internal int FrameWidth { get; }

    internal int FrameHeight { get; }

    internal string ContentHash { get; }

    internal static string ReadContentHash(string imagePath)
    {
        using var stream = OpenSnapshot(imagePath);
        return Convert.ToHexString(SHA256.HashData(stream));
    }

    /// <summary>
    /// Sharing allows other readers and delete or rename while the file is open, but blocks
    /// writers, so the hash and the decode see the same bytes.
    /// </summary>
    private static FileStream OpenSnapshot(string imagePath)
    {
        return File.Open(
            imagePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read | FileShare.Delete);
    }

    internal static ClipboardPetSpriteSheet Load(string imagePath)
    {
        // This check sits outside the try, so a blank path throws ArgumentException unwrapped.
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);

        // Decoder failures become InvalidDataException. I/O errors such as a missing file, and
        // InvalidDataException thrown inside, pass through unchanged.
        try
        {
            return LoadCore(imagePath);
        }
        catch (Exception ex) when (
            ex is FileFormatException ||
            ex is NotSupportedException ||
            ex is ArgumentException ||
            ex is COMException ||
            ex is OutOfMemoryException)
        {
            throw new InvalidDataException("宠物精灵图无法解码。", ex);
        }
    }

    private static ClipboardPetSpriteSheet LoadCore(string imagePath)
    {
        BitmapSource full;
        string contentHash;
        using (var stream = OpenSnapshot(imagePath))
        {
            contentHash = Convert.ToHexString(SHA256.HashData(stream));
            // Hashing read the stream to its end, so it must be rewound before decoding.
            stream.Position = 0;
            // OnLoad caches the pixels so the image stays usable after the stream is disposed.
            var decoder = BitmapDecoder.Create(
                stream,
                BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
            {
                throw new InvalidDataException("宠物精灵图中没有可读取的图像帧。");
            }

            var source = decoder.Frames[0];
            ValidateDimensions(source.PixelWidth, source.PixelHeight);
            // Bgra32 is kept as is, and other formats become Pbgra32. Either way CopyPixels yields
            // 4 bytes per pixel with alpha at offset 3, which CreateAlphaMask relies on.
            full = source.Format == PixelFormats.Bgra32 ||
                source.Format == PixelFormats.Pbgra32
                    ? source
                    : new FormatConvertedBitmap(source, PixelFormats.Pbgra32, null, 0);
            full.Freeze();
        }

        // ValidateDimensions guarantees exact division; for example, 1024 × 1152 gives 128 × 128
        // frames.
        var frameWidth = full.PixelWidth / ColumnCount;
        var frameHeight = full.PixelHeight / RowCount;
        var frames = new Dictionary<ClipboardPetAnimationState, IReadOnlyList<BitmapSource>>();
        var alphaMasks = new Dictionary<BitmapSource, byte[]>();
        foreach (ClipboardPetAnimationState state in Enum.GetValues<ClipboardPetAnimationState>())
        {
            var stateFrames = new List<BitmapSource>(ColumnCount);
            for (var column = 0; column < ColumnCount; column++)
            {
                var frame = new CroppedBitmap(
                    full,
                    new Int32Rect(
                        column * frameWidth,
                        (int)state * frameHeight,
                        frameWidth,
                        frameHeight));
                frame.Freeze();
                var alphaMask = CreateAlphaMask(frame);
                // Transparent cells are left out, so a row may hold fewer than 8 frames, still in
                // column order.
                if (HasVisiblePixel(alphaMask))
                {
                    stateFrames.Add(frame);
                    alphaMasks[frame] = alphaMask;
                }
            }

            if (stateFrames.Count > 0)
            {
                frames[state] = stateFrames;
            }
        }

        // Idle is required because GetFrames falls back to it for every other state.
        if (!frames.ContainsKey(ClipboardPetAnimationState.Idle))
        {
            throw new InvalidDataException("宠物精灵图的待机行没有可见帧。");
        }

        return new ClipboardPetSpriteSheet(
            frameWidth,
            frameHeight,
            frames,
            alphaMasks,
            contentHash);
    }

    internal IReadOnlyList<BitmapSource> GetFrames(ClipboardPetAnimationState state)
    {
        // An unsupported state gets the idle frames; Supports tells callers which case applies.
        return _frames.TryGetValue(state, out var frames) ? frames : _frames[ClipboardPetAnimationState.Idle];
    }

    internal bool Supports(ClipboardPetAnimationState state)
    {
        return _frames.ContainsKey(state);
    }

    /// <summary>
    /// Coordinates out of range, or a frame without a mask, give false. A pixel counts as visible
    /// only at alpha 8 or more, which is stricter than the nonzero test used to keep frames. In a
    /// 128-wide frame, point (5, 2) reads mask index 261.
    /// </summary>
    internal bool IsVisiblePixel(BitmapSource frame, int x, int y)
    {
        return x >= 0 &&
            x < frame.PixelWidth &&
            y >= 0 &&
            y < frame.PixelHeight &&
            _alphaMasks.TryGetValue(frame, out var alphaMask) &&
            alphaMask[y * frame.PixelWidth + x] >= 8;
    }

    internal static void ValidateDimensions(int width, int height)
    {
        // Multiplying in long avoids int overflow; 8192 × 8192 gives 67,108,864, which is over the
        // limit.
        var pixelCount = (long)width * height;
        if (width <= 0 ||
            height <= 0 ||
            width > MaximumImageDimension ||
            height > MaximumImageDimension ||
            pixelCount > MaximumPixelCount)
        {
            throw new InvalidDataException($"宠物精灵图尺寸超出限制：{width} × {height}。");
        }

        // For example, width 1001 fails the column check and height 1000 fails the row check (1000
        // % 9 = 1).
        if (width % ColumnCount != 0 || height % RowCount != 0)
        {
            throw new InvalidDataException(
                $"宠物精灵图必须能均分为 {ColumnCount} 列 × {RowCount} 行；" +
                $"当前尺寸为 {width} × {height}。");
        }
    }

    private static byte[] CreateAlphaMask(BitmapSource frame)
    {
        // Checked arithmetic throws OverflowException instead of wrapping to a wrong buffer size.
        var stride = checked(frame.PixelWidth * 4);
        var pixels = new byte[checked(stride * frame.PixelHeight)];
        frame.CopyPixels(pixels, stride, 0);

        var mask = new byte[checked(frame.PixelWidth * frame.PixelHeight)];
        // Starting at byte 3 and stepping by 4 takes the alpha byte of each BGRA pixel in row
        // order.
        for (int source = 3, target = 0; source < pixels.Length; source += 4, target++)
        {
            mask[target] = pixels[source];
        }

        return mask;
    }

    private static bool HasVisiblePixel(byte[] alphaMask)
    {
        return Array.Exists(alphaMask, alpha => alpha != 0);
    }
}
