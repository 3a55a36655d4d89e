/*
 * Checks GifPlaybackMetadata.PrepareForPlayback on files joined from the byte pieces below: a
 * multi-image file is rewritten, while a single image, a truncated file and non-GIF data pass
 * through.
 */
using ValroTra.Utilities.Imaging;

namespace ValroTra.Tests.Infrastructure;

public class GifPlaybackMetadataTests
{
    private static readonly byte[] Header = [.. "GIF87a"u8, 1, 0, 1, 0, 0, 0, 0];
    private static readonly byte[] Image = [0x2C, 0, 0, 0, 0, 1, 0, 1, 0, 0, 2, 2, 0x4C, 0x01, 0];
    private static readonly byte[] ZeroDelayControl = [0x21, 0xF9, 4, 0, 0, 0, 0, 0];

    [Fact]
    public void PrepareForPlayback_InsertsMissingControlBlocksAndFixesZeroDelays()
    {
        // Two images, only the first preceded by ZeroDelayControl.
        byte[] gif = [.. Header, .. ZeroDelayControl, .. Image, .. Image, 0x3B];
        var prepared = GifPlaybackMetadata.PrepareForPlayback(gif);

        // The expected file has the GIF89a signature with the rest of the header kept, and one
        // identical eight-byte block before each image, so the first block is rewritten and the
        // second one inserted.
        byte[] expected = [.. "GIF89a"u8, .. Header[6..], 0x21, 0xF9, 4, 0, 10, 0, 0, 0, .. Image,
            0x21, 0xF9, 4, 0, 10, 0, 0, 0, .. Image, 0x3B];
        Assert.Equal(expected, prepared);
    }

    [Fact]
    public void PrepareForPlayback_LeavesSingleImagesAndBrokenFilesAlone()
    {
        byte[] single = [.. Header, .. Image, 0x3B];
        // With nothing to change the very same array is returned.
        Assert.Same(single, GifPlaybackMetadata.PrepareForPlayback(single));

        byte[] truncated = [.. Header, .. Image[..5]];
        // A truncated file comes back with equal content.
        Assert.Equal([.. Header, .. Image[..5]], GifPlaybackMetadata.PrepareForPlayback(truncated));

        byte[] png = [0x89, .. "PNG"u8, 0, 0, 0, 0, 0, 0, 0, 0, 0];
        Assert.Same(png, GifPlaybackMetadata.PrepareForPlayback(png));
    }
}
