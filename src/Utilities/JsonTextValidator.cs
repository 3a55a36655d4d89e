/*
 * Holds a strict UTF-8 decoder that throws on invalid bytes and writes no byte-order mark.
 */
using System.Text;
using Newtonsoft.Json;

namespace ValroTra.Utilities;

/// <summary>現在のRFC JSON文法で厳密に受理できるか確認する。</summary>
public static class JsonTextValidator
{
    private static readonly UTF8Encoding StrictUtf8 = new(
        encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);

    /// <summary>
    /// null、孤立したサロゲート、コメント・末尾カンマ・複数のルート値など RFC 8259 にない書き方を
    /// <see cref="JsonReaderException"/> で拒否する。
    /// </summary>
    public static void Validate(string? json)
    {
        if (json is null) throw new JsonReaderException("JSON text is null.");
        byte[] utf8;
        try
        {
            utf8 = StrictUtf8.GetBytes(json);
        }
        catch (EncoderFallbackException ex)
        {
            throw new JsonReaderException("JSON text holds an invalid UTF-16 sequence.", ex);
        }

        try
        {
            var reader = new System.Text.Json.Utf8JsonReader(utf8, new System.Text.Json.JsonReaderOptions { MaxDepth = 256 });
            while (reader.Read())
            {
            }
        }
        catch (System.Text.Json.JsonException ex)
        {
            throw new JsonReaderException(ex.Message, ex);
        }
    }
}
