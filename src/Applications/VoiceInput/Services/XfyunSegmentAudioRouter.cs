/*
 * Hands capture-thread frames to the channel writer of the current recognition segment. A session
 * starts with StartSession and ends with StopSession, which completes the attached writer and
 * refuses every later frame. In continuous mode, frames that arrive while no segment is attached,
 * between one segment's end and the next one's start, are held and passed to the next writer, so
 * no speech is lost while the next connection opens. All members are thread-safe.
 */
using System.Threading.Channels;

namespace ValroTra.Applications.VoiceInput.Services;

/// <summary>
/// 把采集线程的音频帧路由到当前听写分段的音频通道。
/// </summary>
internal sealed class XfyunSegmentAudioRouter
{
    private readonly object _gate = new();
    private readonly Queue<byte[]> _pendingFrames = new();
    private ChannelWriter<byte[]>? _writer;
    private bool _continuesAfterEndpoint;
    private bool _stopped = true;

    /// <summary>
    /// 开始一次听写会话；之前的挂起帧和分段都被丢弃。
    /// </summary>
    public void StartSession(bool continuesAfterEndpoint)
    {
        lock (_gate)
        {
            _continuesAfterEndpoint = continuesAfterEndpoint;
            _stopped = false;
            _writer = null;
            _pendingFrames.Clear();
        }
    }

    /// <summary>
    /// 挂接新分段的通道，并先写入分段间隙挂起的帧。会话已停止时立即完成该通道。
    /// </summary>
    public void Attach(ChannelWriter<byte[]> writer)
    {
        ArgumentNullException.ThrowIfNull(writer);
        lock (_gate)
        {
            if (_stopped)
            {
                writer.TryComplete();
                return;
            }

            _writer?.TryComplete();
            _writer = writer;
            while (_pendingFrames.TryDequeue(out var frame)) writer.TryWrite(frame);
        }
    }

    /// <summary>
    /// 结束指定分段的音频；只有它仍是当前挂接的通道时才完成它。
    /// </summary>
    public void CompleteSegment(ChannelWriter<byte[]>? writer)
    {
        if (writer is null) return;
        lock (_gate)
        {
            if (!ReferenceEquals(_writer, writer)) return;
            _writer = null;
            writer.TryComplete();
        }
    }

    /// <summary>
    /// 非阻塞写入一帧；会话已停止或帧被丢弃时返回 false。
    /// </summary>
    public bool TryWrite(byte[] frame)
    {
        lock (_gate)
        {
            if (_stopped) return false;
            if (_writer is not null) return _writer.TryWrite(frame);
            if (!_continuesAfterEndpoint) return false;
            _pendingFrames.Enqueue(frame);
            return true;
        }
    }

    /// <summary>
    /// 停止会话：完成当前通道（有错误时带上错误）并拒绝之后的帧。重复调用无效果。
    /// </summary>
    public void StopSession(Exception? error)
    {
        lock (_gate)
        {
            if (_stopped) return;
            _stopped = true;
            _writer?.TryComplete(error);
            _writer = null;
            _pendingFrames.Clear();
        }
    }
}
