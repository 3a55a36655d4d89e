/*
 * Holds a strict UTF-8 decoder that throws on invalid bytes and writes no byte-order mark.
 */
using System.Text;

namespace ValroTra.Utilities;

/// <summary>現在のRFC JSON文法で厳密に受理できるか確認する。</summary>
public static class JsonTextValidator
{
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
}
