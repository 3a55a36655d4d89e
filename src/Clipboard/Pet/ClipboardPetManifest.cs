/*
 * Holds the fields read from a package's pet.json, each empty when its key is absent.
 */
using System.Text.Json.Serialization;

namespace ValroTra.Clipboard.Pet;

internal sealed class ClipboardPetManifest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("displayName")]
    public string DisplayName { get; set; } = string.Empty;

    [JsonPropertyName("spritesheetPath")]
    public string SpritesheetPath { get; set; } = string.Empty;
}
