/*
 * Reads the abstract ClipboardItem by the "ItemType" property that every written item carries:
 * Text, Image, File or CustomFormat pick the concrete class, which is then filled as usual. A
 * missing or unknown type throws JsonSerializationException, so the history reader skips that one
 * element. Writing is left to the default serializer of the concrete class.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValroTra.Clipboard;

/// <summary>
/// 按 ItemType 选择剪贴板条目类型的 JSON 转换器。
/// </summary>
internal sealed class ClipboardItemConverter : JsonConverter
{
    public override bool CanWrite => false;

    /// <summary>
    /// Only the abstract base is handled; concrete classes deserialize without this converter.
    /// </summary>
    public override bool CanConvert(Type objectType) => objectType == typeof(ClipboardItem);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null) return null;
        if (JToken.ReadFrom(reader) is not JObject value)
            throw new JsonSerializationException("剪贴板条目必须是 JSON 对象。");
        var itemType = value.GetValue(nameof(ClipboardItem.ItemType), StringComparison.OrdinalIgnoreCase);
        ClipboardItem item = (itemType?.Type == JTokenType.String ? itemType.Value<string>() : null) switch
        {
            "Text" => new TextClipboardItem(),
            "Image" => new ImageClipboardItem(),
            "File" => new FileClipboardItem(),
            "CustomFormat" => new CustomFormatClipboardItem(),
            _ => throw new JsonSerializationException("未知的剪贴板条目类型。")
        };
        using var itemReader = value.CreateReader();
        serializer.Populate(itemReader, item);
        return item;
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer) =>
        throw new NotSupportedException();
}
