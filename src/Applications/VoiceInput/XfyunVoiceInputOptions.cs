/*
 * Holds the fixed settings for one dictation popup: credentials, language, accent,
 * trailing-silence length, owner window and an optional audio source factory. The silence length
 * is range-checked when it is set. Validate checks the other values, and the host calls it before
 * opening the window.
 */
using System;
using System.Windows;
using ValroTra.Audio;

namespace ValroTra.Applications.VoiceInput;

/// <summary>
/// 讯飞语音输入弹窗参数。
/// </summary>
public sealed class XfyunVoiceInputOptions
{
    /// <summary>
    /// 连续分段阈值。小于此值时，本地 VAD 会按 <see cref="VadEndSilenceMilliseconds"/> 连续分段听写。
    /// </summary>
    internal const int ContinuousSegmentationThresholdMilliseconds = 1000;

    /// <summary>
    /// 本地 VAD 支持的最大端点静音时间。
    /// </summary>
    internal const int MaximumServiceEndSilenceMilliseconds = 10000;

    /// <summary>
    /// The default of 2000 ms is at or above the 1000 ms threshold, so ContinuesAfterEndpoint is
    /// false unless a shorter value is given.
    /// </summary>
    private int _vadEndSilenceMilliseconds = 2000;

    /// <summary>
    /// 讯飞语音听写凭据。
    /// </summary>
    public required XfyunSpeechCredentials Credentials { get; init; }

    /// <summary>
    /// 识别语言，默认 zh_cn。
    /// </summary>
    public string Language { get; init; } = "zh_cn";

    /// <summary>
    /// 识别方言，中文普通话固定为 mandarin。
    /// </summary>
    public string Accent { get; init; } = "mandarin";

    /// <summary>
    /// 本地 VAD 技术尾静音时间。大于等于 1000 毫秒时，本地检测到录音末尾静音才结束听写；
    /// 小于 1000 毫秒时，本地检测到尾部静音会收集当前片段并立即开启下一段连续听写。
    /// </summary>
    public int VadEndSilenceMilliseconds
    {
        get => _vadEndSilenceMilliseconds;
        init
        {
            // Both bounds are inclusive: 0 and 10000 are accepted, while -1 and 10001 throw. A
            // value of 999 turns on continuous segmentation and 1000 does not.
            if (value is < 0 or > MaximumServiceEndSilenceMilliseconds)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    $"VAD 尾部静音时间必须位于 0 到 {MaximumServiceEndSilenceMilliseconds} 毫秒之间。");
            }

            _vadEndSilenceMilliseconds = value;
        }
    }

    /// <summary>
    /// 当前 VAD 静音配置是否进入连续分段模式。
    /// </summary>
    internal bool ContinuesAfterEndpoint =>
        VadEndSilenceMilliseconds < ContinuousSegmentationThresholdMilliseconds;

    /// <summary>
    /// 讯飞流式听写服务地址，默认为讯飞开放平台的听写接口。
    /// </summary>
    public Uri ServiceUri { get; init; } = new("wss://iat-api.xfyun.cn/v2/iat");

    /// <summary>
    /// 语音输入弹窗所有者窗口。
    /// </summary>
    public Window? Owner { get; init; }

    /// <summary>
    /// 音频 PCM 帧源工厂；为空时使用 NAudio 的真实录音设备，供无头入口和 UI 测试替身复用。
    /// </summary>
    public Func<IAudioFrameSource>? AudioSourceFactory { get; init; }

    internal void Validate()
    {
        // The required modifier only forces Credentials to be assigned, and the value assigned can
        // still be null, so it is checked again here.
        ArgumentNullException.ThrowIfNull(Credentials);
        ArgumentNullException.ThrowIfNull(ServiceUri);
        if (string.IsNullOrWhiteSpace(Language))
        {
            throw new ArgumentException("识别语言不能为空。", nameof(Language));
        }

        if (string.IsNullOrWhiteSpace(Accent))
        {
            throw new ArgumentException("识别方言不能为空。", nameof(Accent));
        }
    }
}
