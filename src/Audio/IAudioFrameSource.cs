/*
 * A source of raw PCM buffers in a fixed output format. FrameReady hands each captured buffer out
 * as a fresh copy on the capture thread; ErrorOccurred reports a failure that ended the capture.
 */
using NAudio.Wave;

namespace ValroTra.Audio;

/// <summary>
/// 按固定格式输出 PCM 音频帧的音频源。
/// </summary>
public interface IAudioFrameSource : IDisposable
{
    /// <summary>
    /// 输出的音频格式。
    /// </summary>
    WaveFormat OutputFormat { get; }

    /// <summary>
    /// 采集到一帧音频；每次都是新的数组副本，可在采集线程上触发。
    /// </summary>
    event EventHandler<byte[]> FrameReady;

    /// <summary>
    /// 采集因错误而停止。
    /// </summary>
    event EventHandler<Exception> ErrorOccurred;

    void Start();

    void Stop();
}
