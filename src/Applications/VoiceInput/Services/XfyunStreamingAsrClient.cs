/*
 * Speaks the streaming dictation protocol of the cloud speech service for one segment over one
 * WebSocket. ConnectAsync opens the service address signed with the credentials: an HMAC-SHA256
 * signature over the host, the RFC 1123 date and the request line, carried in the query. Then
 * RecognizeAsync sends the audio channel's frames as JSON text frames (status 0 with the common
 * and business parameters, status 1 for the frames after it, and an empty status 2 when the
 * channel completes) while it reads the results at the same time. Results are sentences numbered
 * by sn; with dynamic correction (dwa=wpgs) a result marked rpl replaces the sentences in its rg
 * range. Every change of the joined text is raised through TranscriptChanged. A result with status
 * 2 ends the segment and its text is returned; when it arrives before the client has sent its own
 * last frame, the service has detected the end of speech and EndpointDetected is raised first.
 * A non-zero code, or a close before the final result, throws with the service's message.
 * Events are raised on the receiving thread.
 */
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Channels;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValroTra.Applications.VoiceInput.Services;

/// <summary>
/// 讯飞流式听写 WebSocket 客户端；每个实例对应一个听写分段（一个 SID）。
/// </summary>
internal sealed class XfyunStreamingAsrClient : IAsyncDisposable
{
    private const string AudioFormat = "audio/L16;rate=16000";
    private static readonly TimeSpan CloseTimeout = TimeSpan.FromSeconds(1);

    private readonly XfyunVoiceInputOptions _options;
    private readonly ClientWebSocket _socket = new();
    /// <summary>
    /// Sentences by their sn; the segment text is their values joined in sn order.
    /// </summary>
    private readonly SortedDictionary<int, string> _sentences = new();
    private string _text = string.Empty;
    private volatile bool _lastFrameSent;
    private int _disposed;

    public XfyunStreamingAsrClient(XfyunVoiceInputOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        _options = options;
    }

    /// <summary>
    /// 当前分段的完整识别文本发生变化。
    /// </summary>
    public event EventHandler<string>? TranscriptChanged;

    /// <summary>
    /// 服务端在客户端发送最后一帧之前检测到语音结束。
    /// </summary>
    public event EventHandler? EndpointDetected;

    /// <summary>
    /// 用凭据签名服务地址并建立 WebSocket 连接。
    /// </summary>
    public Task ConnectAsync(CancellationToken cancellationToken)
        => _socket.ConnectAsync(CreateSignedUri(_options.ServiceUri, _options.Credentials, DateTimeOffset.UtcNow), cancellationToken);

    /// <summary>
    /// 发送音频通道中的全部帧并返回本分段的最终文本。
    /// </summary>
    public async Task<string> RecognizeAsync(ChannelReader<byte[]> audio, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(audio);
        using var sendCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        var receiveTask = ReceiveResultsAsync(cancellationToken);
        var sendTask = SendAudioAsync(audio, sendCancellation.Token);
        try
        {
            // A faulted audio channel or a failed send ends the segment at once with that error.
            if (await Task.WhenAny(sendTask, receiveTask) == sendTask) await sendTask;
            return await receiveTask;
        }
        catch (Exception)
        {
            // The other loop is still waiting on the socket; aborting it ends that wait.
            _socket.Abort();
            // The caller's cancel aborts the socket, so either loop can fail with a
            // WebSocketException before its own token reads cancelled; the caller's token decides.
            if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);
            throw;
        }
        finally
        {
            // After an early final result the sender may still wait for audio that is no longer
            // needed.
            sendCancellation.Cancel();
            await Task.WhenAll(sendTask, receiveTask).ContinueWith(_ => { }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// 签名后的连接地址：authorization、date 和 host 作为查询参数。
    /// </summary>
    internal static Uri CreateSignedUri(Uri serviceUri, XfyunSpeechCredentials credentials, DateTimeOffset now)
    {
        var host = serviceUri.Authority;
        var date = now.UtcDateTime.ToString("r");
        var signatureText = $"host: {host}\ndate: {date}\nGET {serviceUri.AbsolutePath} HTTP/1.1";
        var signature = Convert.ToBase64String(
            HMACSHA256.HashData(Encoding.UTF8.GetBytes(credentials.ApiSecret), Encoding.UTF8.GetBytes(signatureText)));
        var authorization = Convert.ToBase64String(Encoding.UTF8.GetBytes(
            $"api_key=\"{credentials.ApiKey}\", algorithm=\"hmac-sha256\", headers=\"host date request-line\", signature=\"{signature}\""));
        var builder = new UriBuilder(serviceUri)
        {
            Query = $"authorization={Uri.EscapeDataString(authorization)}&date={Uri.EscapeDataString(date)}&host={Uri.EscapeDataString(host)}",
        };
        return builder.Uri;
    }

    private async Task SendAudioAsync(ChannelReader<byte[]> audio, CancellationToken cancellationToken)
    {
        var isFirstFrame = true;
        // WaitToReadAsync rethrows the error that the channel was completed with.
        while (await audio.WaitToReadAsync(cancellationToken))
        {
            while (audio.TryRead(out var frame))
            {
                await SendFrameAsync(isFirstFrame ? 0 : 1, frame, isFirstFrame, cancellationToken);
                isFirstFrame = false;
            }
        }

        _lastFrameSent = true;
        await SendFrameAsync(2, [], isFirstFrame, cancellationToken);
    }

    private Task SendFrameAsync(int status, byte[] audio, bool includeParameters, CancellationToken cancellationToken)
    {
        var frame = new JObject
        {
            ["data"] = new JObject
            {
                ["status"] = status,
                ["format"] = AudioFormat,
                ["encoding"] = "raw",
                ["audio"] = Convert.ToBase64String(audio),
            },
        };
        // Only the first frame of a session carries the application and recognition parameters.
        if (includeParameters)
        {
            frame["common"] = new JObject { ["app_id"] = _options.Credentials.AppId };
            frame["business"] = new JObject
            {
                ["language"] = _options.Language,
                ["domain"] = "iat",
                ["accent"] = _options.Accent,
                ["vad_eos"] = _options.VadEndSilenceMilliseconds,
                ["dwa"] = "wpgs",
            };
        }

        var bytes = Encoding.UTF8.GetBytes(frame.ToString(Formatting.None));
        return _socket.SendAsync(bytes, WebSocketMessageType.Text, true, cancellationToken);
    }

    private async Task<string> ReceiveResultsAsync(CancellationToken cancellationToken)
    {
        var buffer = new byte[8 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            message.SetLength(0);
            ValueWebSocketReceiveResult received;
            do
            {
                received = await _socket.ReceiveAsync(buffer.AsMemory(), cancellationToken);
                if (received.MessageType == WebSocketMessageType.Close)
                    throw new IOException("讯飞语音服务在返回最终结果前关闭了连接。");
                message.Write(buffer, 0, received.Count);
            }
            while (!received.EndOfMessage);

            var response = JObject.Parse(Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length));
            if (!ApplyResponse(response)) continue;
            if (!_lastFrameSent) EndpointDetected?.Invoke(this, EventArgs.Empty);
            return _text;
        }
    }

    /// <summary>
    /// Applies one service response and returns true when it is the segment's final result.
    /// </summary>
    private bool ApplyResponse(JObject response)
    {
        var code = (int?)response["code"] ?? 0;
        if (code != 0)
        {
            var sid = (string?)response["sid"];
            throw new InvalidOperationException(
                $"讯飞语音听写失败（错误码 {code}）：{(string?)response["message"]}{(string.IsNullOrEmpty(sid) ? string.Empty : $"（SID {sid}）")}");
        }

        var data = response["data"] as JObject;
        if (data?["result"] is JObject result)
        {
            var sn = (int?)result["sn"] ?? (_sentences.Count == 0 ? 1 : _sentences.Keys.Max() + 1);
            // With dynamic correction, rpl replaces the earlier sentences sn rg[0] to rg[1].
            if ((string?)result["pgs"] == "rpl" && result["rg"] is JArray { Count: 2 } range)
            {
                var first = (int)range[0];
                var last = (int)range[1];
                foreach (var replaced in _sentences.Keys.Where(key => key >= first && key <= last).ToList())
                    _sentences.Remove(replaced);
            }

            _sentences[sn] = string.Concat(
                (result["ws"] as JArray ?? []).Select(word => (string?)word["cw"]?.FirstOrDefault()?["w"] ?? string.Empty));
            var text = string.Concat(_sentences.Values);
            if (text != _text)
            {
                _text = text;
                TranscriptChanged?.Invoke(this, text);
            }
        }

        return (int?)data?["status"] == 2;
    }

    /// <summary>
    /// Closes the connection briefly and releases it; later calls do nothing.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        if (_socket.State == WebSocketState.Open)
        {
            using var timeout = new CancellationTokenSource(CloseTimeout);
            try
            {
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
            }
            catch (Exception)
            {
                // A connection that is already broken or slow to close is simply released.
            }
        }

        _socket.Dispose();
    }
}
