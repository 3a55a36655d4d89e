/*
 * Maps a preset tag to fixed query text for the parser: text items shorter than 512 characters,
 * text that is wholly one web address, or items captured in the last three days. Unknown tags give
 * null.
 */
namespace ValroTra.Clipboard
{
    internal static class ClipboardSearchPresets
    {
        /// <summary>
        /// The pattern is quoted so the tokenizer keeps it as one token, and Unquote keeps its
        /// backslash escapes for the regex engine.
        /// </summary>
        internal const string UrlQuery = """
            type:text text~"\A\s*(?:https?://(?:[\p{L}\p{N}](?:[\p{L}\p{N}.-]*[\p{L}\p{N}])?|\[[a-f0-9:.]+\])|(?:[\p{L}\p{N}](?:[\p{L}\p{N}-]*[\p{L}\p{N}])?\.)+(?:com|cn|net|org|io|ai|app|dev|edu|gov|mil|co|me|tv|cc|top|xyz|info|biz|site|online|store|shop|vip|pro|tech|wiki|cloud|ink|link|us|uk|jp|kr|de|fr|ru|au|ca|hk|tw|xn--[a-z0-9](?:[a-z0-9-]*[a-z0-9])?))(?::[0-9]{1,5})?(?:[/?#][^\s<>\x22\x5c]*)?\s*\z"
            """;

        internal static string? GetBuiltInQuery(string tag)
        {
            return tag switch
            {
                "preset:short" => "type:text length:<512",
                "preset:url" => UrlQuery,
                "preset:recent3" => "capturedAtUtc:>=now-3d",
                _ => null
            };
        }
    }
}
