/*
 * Holds the endpoint, key and model for an online image text-recognition service and checks them
 * at different levels of strictness. IsConfigured answers with a bool and never throws, while
 * ValidateForSave and ValidateForRequest throw ArgumentException on the first missing or invalid
 * field. Clone and Normalize return new instances and leave the current one unchanged.
 * ToWindowOptions validates before passing trimmed values on to AiPromptWindowOptions.
 */
using ValroTra.UI.Windows;

namespace ValroTra.Clipboard;

/// <summary>
/// Persists and validates image OCR connection settings.
/// </summary>
internal sealed class ClipboardOcrSettings
{
    /// <summary>
    /// Gets or sets a value indicating whether an online model is used for OCR.
    /// </summary>
    public bool UseOnlineOcr { get; set; }

    /// <summary>
    /// Gets or sets the API endpoint.
    /// </summary>
    public string ApiUrl { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the API key.
    /// </summary>
    public string ApiKey { get; set; } = string.Empty;

    /// <summary>
    /// Gets or sets the image-capable model.
    /// </summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>
    /// Gets whether enough data exists to start OCR.
    /// </summary>
    public bool IsConfigured => IsValidApiUrl(ApiUrl) && !string.IsNullOrWhiteSpace(ApiKey) && !string.IsNullOrWhiteSpace(Model);

    /// <summary>
    /// Copies each field as is, with no trimming or validation.
    /// </summary>
    public ClipboardOcrSettings Clone() => new()
    {
        UseOnlineOcr = UseOnlineOcr,
        ApiUrl = ApiUrl,
        ApiKey = ApiKey,
        Model = Model
    };

    /// <summary>
    /// Null fields become empty and the others are trimmed.
    /// </summary>
    public ClipboardOcrSettings Normalize() => new()
    {
        UseOnlineOcr = UseOnlineOcr,
        ApiUrl = ApiUrl?.Trim() ?? string.Empty,
        ApiKey = ApiKey?.Trim() ?? string.Empty,
        Model = Model?.Trim() ?? string.Empty
    };

    public void ValidateForSave()
    {
        // With online OCR turned off nothing is checked, so incomplete or invalid values can still
        // be saved.
        if (!UseOnlineOcr)
        {
            return;
        }

        ValidateForRequest(requireModel: true);
    }

    public void ValidateForRequest(bool requireModel)
    {
        // Checks run in a fixed order, URL present, URL format, key, then model, and the first
        // failure throws.
        if (string.IsNullOrWhiteSpace(ApiUrl))
        {
            throw new ArgumentException("请填写 API 地址。");
        }

        ValidateApiUrl(ApiUrl);
        if (string.IsNullOrWhiteSpace(ApiKey))
        {
            throw new ArgumentException("请填写 API Key。");
        }

        // Passing false skips only the model check; the URL and key are always required.
        if (requireModel && string.IsNullOrWhiteSpace(Model))
        {
            throw new ArgumentException("请填写或选择支持图片输入的模型。");
        }
    }

    public AiPromptWindowOptions ToWindowOptions()
    {
        // Validation already rejects whitespace-only values, so none of the trimmed values below
        // can be empty.
        ValidateForRequest(requireModel: true);
        return new AiPromptWindowOptions
        {
            ApiUrl = ApiUrl.Trim(),
            ApiKey = ApiKey.Trim(),
            Model = Model.Trim()
        };
    }

    private static void ValidateApiUrl(string value)
    {
        if (!IsValidApiUrl(value))
        {
            throw new ArgumentException("API 地址须为 http:// 或 https:// 地址，可填写基础地址或完整的 /chat/completions 地址；不要包含用户名、查询参数或 # 片段。");
        }
    }

    /// <summary>
    /// Trims before parsing, so surrounding spaces are accepted. It allows only absolute http or
    /// https addresses that have a host and no user info, query string or fragment; any path is
    /// allowed.
    /// </summary>
    private static bool IsValidApiUrl(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && Uri.TryCreate(value.Trim(), UriKind.Absolute, out Uri? uri)
            && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp)
            && !string.IsNullOrWhiteSpace(uri.Host)
            && string.IsNullOrEmpty(uri.UserInfo)
            && string.IsNullOrEmpty(uri.Query)
            && string.IsNullOrEmpty(uri.Fragment);
    }
}
