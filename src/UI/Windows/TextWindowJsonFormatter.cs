/*
 * Checks and pretty-prints JSON text whose root is an object or an array. Both public entry points
 * first screen the text for a leading brace or bracket, encode it as strict UTF-8 and pass it to
 * one token walker. The walker parses with the System.Text.Json reader, which accepts comments and
 * trailing commas, and re-emits each token through an indenting Newtonsoft writer. CanFormat
 * passes no writer, so the same walk only validates. Failures of the expected parse, encode or
 * write kinds come back as false instead of escaping as exceptions.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using Newtonsoft.Json;

namespace ValroTra.UI.Windows;

internal static class TextWindowJsonFormatter
{
    /// <summary>
    /// Throwing on invalid input makes GetBytes fail on text such as an unpaired surrogate. The
    /// encoder exception is an ArgumentException, so IsInvalidContent turns it into a false result.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    public static bool CanFormat(string? text)
    {
        if (!HasStructuredRoot(text))
        {
            return false;
        }

        try
        {
            // A null writer makes every write below a no-op, so this call only tells whether the
            // full walk succeeds.
            return ProcessTokens(StrictUtf8.GetBytes(text!), writer: null);
        }
        catch (Exception exception) when (IsInvalidContent(exception))
        {
            return false;
        }
    }

    public static bool TryFormat(string? text, out string formatted)
    {
        formatted = string.Empty;
        if (!HasStructuredRoot(text))
        {
            return false;
        }

        try
        {
            using var output = new StringWriter(CultureInfo.InvariantCulture);
            using var writer = new JsonTextWriter(output);
            writer.Formatting = Formatting.Indented;
            // On a false result the partly written output is discarded, and formatted stays empty.
            if (!ProcessTokens(StrictUtf8.GetBytes(text!), writer))
            {
                return false;
            }

            writer.Flush();
            formatted = output.ToString();
            return true;
        }
        catch (Exception exception) when (IsInvalidContent(exception))
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the first token opens an object or array and nothing but comments
    /// follows the matching close at depth 0. For example, "[1,2,]" and "[1] // c" pass because
    /// trailing commas and comments are allowed, while "[1] 2" fails.
    /// </summary>
    private static bool ProcessTokens(ReadOnlySpan<byte> utf8, JsonTextWriter? writer)
    {
        var reader = new Utf8JsonReader(utf8, new JsonReaderOptions
        {
            AllowTrailingCommas = true,
            CommentHandling = JsonCommentHandling.Allow
        });

        if (!reader.Read() || (reader.TokenType != JsonTokenType.StartObject && reader.TokenType != JsonTokenType.StartArray))
        {
            return false;
        }

        var rootClosed = false;
        do
        {
            if (rootClosed && reader.TokenType != JsonTokenType.Comment)
            {
                return false;
            }

            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject:
                    writer?.WriteStartObject();
                    break;
                case JsonTokenType.EndObject:
                    writer?.WriteEndObject();
                    break;
                case JsonTokenType.StartArray:
                    writer?.WriteStartArray();
                    break;
                case JsonTokenType.EndArray:
                    writer?.WriteEndArray();
                    break;
                case JsonTokenType.PropertyName:
                    var propertyName = reader.GetString()!;
                    writer?.WritePropertyName(propertyName);
                    break;
                case JsonTokenType.String:
                    var value = reader.GetString()!;
                    writer?.WriteValue(value);
                    break;
                case JsonTokenType.Number:
                    // Write digits exactly; Newtonsoft normalizes literals such as 1e400 to Infinity
                    // and changes integral tokens larger than Int64 into floating-point values.
                    writer?.WriteRawValue(StrictUtf8.GetString(reader.ValueSpan));
                    break;
                case JsonTokenType.True:
                    writer?.WriteValue(true);
                    break;
                case JsonTokenType.False:
                    writer?.WriteValue(false);
                    break;
                case JsonTokenType.Null:
                    writer?.WriteNull();
                    break;
                case JsonTokenType.Comment:
                    var comment = reader.GetComment();
                    if (comment.Contains("*/", StringComparison.Ordinal))
                    {
                        return false;
                    }

                    writer?.WriteComment(comment);
                    break;
            }

            // Depth 0 on an end token means the root has just closed, and any further token read
            // after it, other than a comment, makes the result false.
            if (reader.CurrentDepth == 0 && (reader.TokenType == JsonTokenType.EndObject || reader.TokenType == JsonTokenType.EndArray))
            {
                rootClosed = true;
            }
        } while (reader.Read());

        // False only when the tokens run out before the root closes.
        return rootClosed;
    }

    private static bool IsInvalidContent(Exception exception)
    {
        // ArgumentException also covers the strict encoder's failure on invalid characters.
        return exception is System.Text.Json.JsonException or Newtonsoft.Json.JsonException or ArgumentException or InvalidOperationException;
    }

    private static bool HasStructuredRoot(string? text)
    {
        ReadOnlySpan<char> candidate = text.AsSpan().Trim();
        // A null string gives an empty span, so null, empty or whitespace-only text all return
        // false.
        return candidate.Length > 0 && candidate[0] is '{' or '[';
    }
}
