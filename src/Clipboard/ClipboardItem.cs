/*
 * Base type for every stored clipboard entry, holding the identity, capture time, source details
 * and pin state shared by all content kinds. Only IsPinned and SourceDevice raise PropertyChanged,
 * and only when their value actually changes; the other members are plain auto-properties that
 * notify nothing. Json.NET attributes keep a false cloud-exclusion flag and a missing device label
 * out of the serialized form.
 */
using Newtonsoft.Json;
using System.ComponentModel;

namespace ValroTra.Clipboard;

/// <summary>
/// Represents one persisted clipboard item.
/// </summary>
public abstract class ClipboardItem : INotifyPropertyChanged
{
    private bool _isPinned;
    private string? _sourceDevice;

    /// <summary>
    /// Raised after a persisted item property changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Gets clipboard content kind.
    /// </summary>
    public abstract string ItemType { get; }

    /// <summary>
    /// Gets or sets unique identifier.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets or sets capture time in UTC.
    /// </summary>
    public DateTime CapturedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>
    /// Gets or sets the captured source process executable path.
    /// </summary>
    public string? SourceProcessPath { get; set; }

    /// <summary>
    /// Gets or sets a value indicating whether the item is excluded from the cloud clipboard.
    /// </summary>
    [JsonProperty(DefaultValueHandling = DefaultValueHandling.Ignore)]
    public bool ExcludeFromCloudClipboard { get; set; }

    /// <summary>
    /// Gets or sets the normalized source device label.
    /// </summary>
    [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
    public string? SourceDevice
    {
        get => _sourceDevice;
        set
        {
            // Blank input is stored as null and other input is trimmed, so "  Desk  " becomes
            // "Desk" and "   " becomes null, which serialization then omits.
            string? normalized = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
            // Comparing after normalization means that assigning "Desk " over "Desk" raises no
            // event.
            if (_sourceDevice == normalized)
            {
                return;
            }

            _sourceDevice = normalized;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Gets or sets source HTML for rich text replay.
    /// </summary>
    public string HtmlText { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets a value indicating whether the item is pinned.
    /// </summary>
    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            // An unchanged value returns early, so bound views are not told about a change that
            // did not happen.
            if (_isPinned == value)
            {
                return;
            }

            _isPinned = value;
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// Raises the property-change event on the captured item.
    /// </summary>
    /// <param name="propertyName">Changed property name.</param>
    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // Subclasses also call this with explicit names for derived members, as TextClipboardItem
        // does for DisplayIcon.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
