/*
 * Captures PCM from the default recording device through NAudio's WaveInEvent, which records on
 * its own thread. Each recorded buffer is copied out to FrameReady; a recording that stops with an
 * exception is reported through ErrorOccurred.
 */
using NAudio.Wave;

namespace ValroTra.Audio;

/// <summary>
/// 默认录音设备的 PCM 音频源。
/// </summary>
public sealed class MicrophoneAudioSource : IAudioFrameSource
{
    private readonly WaveInEvent _waveIn;
    private bool _disposed;

    public MicrophoneAudioSource(AudioCaptureOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _waveIn = new WaveInEvent
        {
            WaveFormat = new WaveFormat(options.SampleRate, options.BitsPerSample, options.Channels),
            BufferMilliseconds = options.BufferMilliseconds,
        };
        _waveIn.DataAvailable += WaveIn_DataAvailable;
        _waveIn.RecordingStopped += WaveIn_RecordingStopped;
    }

    public WaveFormat OutputFormat => _waveIn.WaveFormat;

    public event EventHandler<byte[]>? FrameReady;

    public event EventHandler<Exception>? ErrorOccurred;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _waveIn.StartRecording();
    }

    public void Stop()
    {
        if (_disposed) return;
        _waveIn.StopRecording();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _waveIn.DataAvailable -= WaveIn_DataAvailable;
        _waveIn.RecordingStopped -= WaveIn_RecordingStopped;
        _waveIn.Dispose();
    }

    private void WaveIn_DataAvailable(object? sender, WaveInEventArgs e)
    {
        if (e.BytesRecorded <= 0) return;
        // NAudio reuses its buffer for the next recording, so each frame is handed out as a copy.
        FrameReady?.Invoke(this, e.Buffer.AsSpan(0, e.BytesRecorded).ToArray());
    }

    private void WaveIn_RecordingStopped(object? sender, StoppedEventArgs e)
    {
        if (e.Exception is not null) ErrorOccurred?.Invoke(this, e.Exception);
    }
}
