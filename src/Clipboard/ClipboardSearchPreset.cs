/*
 * Stores a named saved search together with its identity and creation time. Normalize fixes up the
 * preset in place and reports whether it meets the length limits for storing, while Clone makes a
 * separate copy with the same identity.
 */
namespace ValroTra.Clipboard;

/// <summary>
/// A user-saved clipboard search combination.
/// </summary>
internal sealed class ClipboardSearchPreset
{
    /// <summary>
    /// Maximum number of characters of a preset title.
    /// </summary>
    internal const int MaximumTitleLength = 64;

    /// <summary>
    /// Maximum search expression length.
    /// </summary>
    internal const int MaximumQueryLength = 4096;

    /// <summary>
    /// Gets or sets the stable preset identity.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");

    /// <summary>
    /// Gets or sets the preset title.
    /// </summary>
    public string Title { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the search expression.
    /// </summary>
    public string Query { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the creation timestamp in UTC.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; } = DateTime.UtcNow;

    internal ClipboardSearchPreset Clone() => new()
    {
        Id = Id,
        Title = Title,
        Query = Query,
        CreatedAtUtc = CreatedAtUtc
    };

    /// <summary>
    /// Applies defaults and trims the preset values.
    /// </summary>
    /// <returns>True, when the preset can be stored; otherwise, false.</returns>
    internal bool Normalize()
    {
        // A null or blank Id gets a new GUID instead of causing validation to fail.
        string normalizedId = Id?.Trim() ?? string.Empty;
        if (normalizedId.Length == 0)
        {
            normalizedId = Guid.NewGuid().ToString("N");
        }

        string normalizedTitle = Title?.Trim() ?? string.Empty;
        string normalizedQuery = Query?.Trim() ?? string.Empty;
        // A default time is replaced with the current time; Local or Unspecified kinds are
        // converted with ToUniversalTime, which treats Unspecified as local time.
        CreatedAtUtc = CreatedAtUtc == default
            ? DateTime.UtcNow
            : CreatedAtUtc.Kind == DateTimeKind.Utc ? CreatedAtUtc : CreatedAtUtc.ToUniversalTime();

        // Fields are written back even when the check below fails, so a rejected preset is still
        // left trimmed.
        Id = normalizedId;
        Title = normalizedTitle;
        Query = normalizedQuery;
        // Lengths are checked after trimming, so a 65-character title or a query of only spaces
        // returns false.
        return Title.Length > 0 && Title.Length <= MaximumTitleLength
            && Query.Length > 0 && Query.Length <= MaximumQueryLength;
    }
}
