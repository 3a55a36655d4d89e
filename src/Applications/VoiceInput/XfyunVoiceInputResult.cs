namespace ValroTra.Applications.VoiceInput;

/// <summary>
/// 讯飞语音输入弹窗结果。
/// </summary>
public sealed record XfyunVoiceInputResult(bool IsConfirmed, string? Text, string? ErrorMessage);
