/*
 * Chooses an Encoding for bytes or a file from outside the program. Detect and DetectFile both try
 * DetectBom first, then decode with a strict UTF-8 decoder that throws on invalid bytes. If
 * decoding succeeds, they return UTF-8 without a BOM; if it throws DecoderFallbackException,
 * GetFallback picks the encoding. GetPreambleLength then takes the chosen encoding and gives the
 * number of leading bytes to skip.
 */
using System;
using System.IO;
using System.Text;

namespace ValroTra.Utilities;

public static class ExternalTextEncoding
{
    private static readonly Encoding StrictUtf8 = new UTF8Encoding(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    private static readonly Encoding Utf8WithoutBom = new UTF8Encoding(false);

    /// <summary>byte-order mark で判定できない場合は UTF-8 として厳密に検証し、不正な場合だけフォールバックする。</summary>
    public static Encoding Detect(
        ReadOnlySpan<byte> bytes,
        bool isComplete = true,
        Encoding? fallbackEncoding = null)
    {
        var bomEncoding = DetectBom(bytes);
        if (bomEncoding != null) return bomEncoding;

        try
        {
            // When isComplete is false, flush is false, so a multi-byte sequence cut off at the
            // end of a partial buffer is not treated as invalid.
            StrictUtf8.GetDecoder().GetCharCount(bytes, isComplete);
            return Utf8WithoutBom;
        }
        catch (DecoderFallbackException)
        {
            return GetFallback(fallbackEncoding);
        }
    }

    /// <summary>byte-order mark を優先し、外部プロセスのロックを避けて読み取り共有で検出する。</summary>
    public static Encoding DetectFile(string path, Encoding? fallbackEncoding = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        using var stream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite | FileShare.Delete);
        Span<byte> prefix = stackalloc byte[4];
        // Files shorter than four bytes give a shorter prefix instead of throwing.
        var bytesRead = stream.ReadAtLeast(prefix, prefix.Length, throwOnEndOfStream: false);
        var bomEncoding = DetectBom(prefix[..bytesRead]);
        if (bomEncoding != null) return bomEncoding;

        // The prefix read moved the stream, so it is rewound to validate the whole file.
        stream.Position = 0;
        var buffer = new byte[64 * 1024];
        // Sized for the worst case of one full buffer, because the decoded chars are thrown away.
        var chars = new char[StrictUtf8.GetMaxCharCount(buffer.Length)];
        var decoder = StrictUtf8.GetDecoder();

        try
        {
            int count;
            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
            {
                decoder.GetChars(buffer, 0, count, chars, 0, flush: false);
            }
            // The final flush throws if the file ends partway through a UTF-8 sequence.
            decoder.GetChars([], 0, 0, chars, 0, flush: true);
            return Utf8WithoutBom;
        }
        catch (DecoderFallbackException)
        {
            return GetFallback(fallbackEncoding);
        }
    }

    /// <summary>検出済みエンコーディングの preamble 長を返す。preamble は正しく読み解けたBOMのみ。</summary>
    public static int GetPreambleLength(ReadOnlySpan<byte> bytes, Encoding encoding)
    {
        ArgumentNullException.ThrowIfNull(encoding);
        var preamble = encoding.Preamble;
        // Encodings without a preamble, such as the BOM-less UTF-8 result, always give 0.
        return bytes.StartsWith(preamble) ? preamble.Length : 0;
    }

    private static Encoding? DetectBom(ReadOnlySpan<byte> prefix)
    {
        // UTF-32 is checked first because its little-endian mark begins with the UTF-16
        // little-endian mark FF FE.
        if (prefix.StartsWith(new byte[] { 0x00, 0x00, 0xFE, 0xFF })) return new UTF32Encoding(bigEndian: true, byteOrderMark: true);
        if (prefix.StartsWith(new byte[] { 0xFF, 0xFE, 0x00, 0x00 })) return new UTF32Encoding(bigEndian: false, byteOrderMark: true);
        if (prefix.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })) return new UTF8Encoding(true);
        if (prefix.StartsWith(new byte[] { 0xFE, 0xFF })) return Encoding.BigEndianUnicode;
        if (prefix.StartsWith(new byte[] { 0xFF, 0xFE })) return Encoding.Unicode;
        return null;
    }

    private static Encoding GetFallback(Encoding? fallbackEncoding)
    {
        if (fallbackEncoding != null) return fallbackEncoding;

        // The provider makes legacy ANSI code pages available to Encoding.GetEncoding.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var codePage = System.Globalization.CultureInfo.CurrentCulture.TextInfo.ANSICodePage;
        return Encoding.GetEncoding(codePage);
    }
}
