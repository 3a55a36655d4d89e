/*
 * Shows the order ExternalTextEncoding.Detect follows: a byte order mark first, then bytes that
 * are strict UTF-8, then the caller's fallback.
 */
using System.Text;
using ValroTra.Utilities;

namespace ValroTra.Tests;

public class TextEncodingTests
{
    [Fact]
    public void Detect_PrefersBomThenStrictUtf8ThenFallback()
    {
        var bom = new byte[] { 0xEF, 0xBB, 0xBF, (byte)'a' };
        var utf8Encoding = ExternalTextEncoding.Detect(bom);
        Assert.Equal(Encoding.UTF8.WebName, utf8Encoding.WebName);
        // GetPreambleLength gives the three BOM bytes so that callers can skip them before
        // decoding.
        Assert.Equal(3, ExternalTextEncoding.GetPreambleLength(bom, utf8Encoding));

        var plain = Encoding.UTF8.GetBytes("中文");
        Assert.Equal("utf-8", ExternalTextEncoding.Detect(plain).WebName);
        // A multi-byte sequence cut off at the end of a partial buffer is not invalid yet.
        Assert.Equal("utf-8", ExternalTextEncoding.Detect(plain.AsSpan(0, 4), isComplete: false).WebName);

        var latin1 = Encoding.Latin1;
        // 0xC4 starts a two-byte UTF-8 sequence, but 0x41 is no continuation byte, so the given
        // Latin-1 instance itself is returned.
        Assert.Same(latin1, ExternalTextEncoding.Detect(new byte[] { 0xC4, 0x41 }, fallbackEncoding: latin1));
    }
}
