/*
 * Holds three required credential strings, each trimmed, and rejects null, empty or whitespace
 * values with ArgumentException.
 */
namespace ValroTra.Applications.VoiceInput;

public sealed class XfyunSpeechCredentials
{
    public XfyunSpeechCredentials(string appId, string apiKey, string apiSecret)
    {
        AppId = RequireValue(appId, nameof(appId));
        ApiKey = RequireValue(apiKey, nameof(apiKey));
        ApiSecret = RequireValue(apiSecret, nameof(apiSecret));
    }

    public string AppId { get; }
    public string ApiKey { get; }
    public string ApiSecret { get; }

    // 显式屏蔽字段打印，避免诊断日志意外包含运行时凭据。
    public override string ToString() => "XfyunSpeechCredentials";

    /// <summary>
    /// For example, " abc " is stored as "abc".
    /// </summary>
    private static string RequireValue(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException("讯飞凭据不能为空。", parameterName);
        return value.Trim();
    }
}
