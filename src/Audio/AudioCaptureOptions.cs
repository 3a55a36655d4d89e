/*
 * The PCM format and buffer length that a capture device is opened with.
 */
namespace ValroTra.Audio;

/// <summary>
/// 录音设备的采集参数。
/// </summary>
public sealed class AudioCaptureOptions
{
    /// <summary>
    /// 采样率（Hz）。
    /// </summary>
    public int SampleRate { get; init; } = 16000;

    /// <summary>
    /// 每个采样的位数。
    /// </summary>
    public int BitsPerSample { get; init; } = 16;

    /// <summary>
    /// 声道数。
    /// </summary>
    public int Channels { get; init; } = 1;

    /// <summary>
    /// 每个采集缓冲的时长（毫秒），也就是每帧的时长。
    /// </summary>
    public int BufferMilliseconds { get; init; } = 40;
}
