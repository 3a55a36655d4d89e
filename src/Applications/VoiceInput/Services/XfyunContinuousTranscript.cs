/*
 * Joins the dictation text of consecutive segments: the committed text of finished segments
 * followed by the live text of the segment still being recognised.
 */
namespace ValroTra.Applications.VoiceInput.Services;

/// <summary>
/// 连续分段听写的累计文本。
/// </summary>
internal sealed class XfyunContinuousTranscript
{
    private string _committedText = string.Empty;
    private string _currentText = string.Empty;

    /// <summary>
    /// 清空已提交和当前分段的文本。
    /// </summary>
    public void Reset()
    {
        _committedText = string.Empty;
        _currentText = string.Empty;
    }

    /// <summary>
    /// 用当前分段的全部文本替换上一次的实时文本，返回完整文本。
    /// </summary>
    public string UpdateCurrent(string segmentText)
    {
        _currentText = segmentText ?? string.Empty;
        return _committedText + _currentText;
    }

    /// <summary>
    /// 把当前分段的最终文本追加到已提交文本，清空实时文本，返回完整文本。
    /// </summary>
    public string Commit(string finalText)
    {
        _committedText += finalText ?? string.Empty;
        _currentText = string.Empty;
        return _committedText;
    }
}
