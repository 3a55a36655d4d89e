/*
 * Stand-in for the cloud speech-dictation service (streaming dictation over WebSocket). It listens
 * on 127.0.0.1, checks the signed query of the upgrade request against the credentials it was given
 * and then speaks the service's JSON frames. It can't recognise speech: the text is computed from
 * the 16-bit PCM it gets. Each run of frames whose peak is loud enough counts as one sentence,
 * "<N ms>", with N its length; while a run grows, each frame sends the longer sentence as a
 * dynamic correction (pgs rpl) of the previous one. Silence after speech that reaches the
 * session's vad_eos ends the session early with the final result; otherwise the client's status 2
 * frame does. A first frame whose app_id is not the server's gets an error code.
 */
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace XfyunAsrServer;

/// <summary>
/// One frame as the server received it.
/// </summary>
public sealed record ReceivedFrame(int Status, int AudioBytes, string? AppId, JsonObject? Business);

/// <summary>
/// A local stand-in for the streaming dictation service at ws://127.0.0.1:{port}/v2/iat.
/// </summary>
public sealed class XfyunDictationServer : IAsyncDisposable
{
    public const int AppIdMismatchCode = 10313;
    private const string RequestPath = "/v2/iat";
    private const int VoiceThreshold = 1000;
    private readonly string _appId;
    private readonly string _apiKey;
    private readonly string _apiSecret;
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly CancellationTokenSource _stopping = new();
    private readonly List<ReceivedFrame> _frames = [];
    private readonly Task _acceptLoop;
    private int _sessionCount;

    public XfyunDictationServer(string appId, string apiKey, string apiSecret)
    {
        _appId = appId;
        _apiKey = apiKey;
        _apiSecret = apiSecret;
        _listener.Start();
        ServiceUri = new Uri($"ws://127.0.0.1:{((IPEndPoint)_listener.LocalEndpoint).Port}{RequestPath}");
        _acceptLoop = AcceptLoopAsync();
    }

    public Uri ServiceUri { get; }

    /// <summary>
    /// Connections that passed the signature check.
    /// </summary>
    public int SessionCount => Volatile.Read(ref _sessionCount);

    public IReadOnlyList<ReceivedFrame> Frames
    {
        get { lock (_frames) return [.. _frames]; }
    }

    private async Task AcceptLoopAsync()
    {
        while (!_stopping.IsCancellationRequested)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(_stopping.Token); }
            catch (Exception) { return; }
            _ = Task.Run(() => ServeAsync(client));
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using (client)
        {
            try
            {
                var stream = client.GetStream();
                using var socket = await AcceptWebSocketAsync(stream);
                if (socket is null) return;
                Interlocked.Increment(ref _sessionCount);
                await RunSessionAsync(socket);
            }
            catch (Exception)
            {
                // A client that drops its connection ends only its own session.
            }
        }
    }

    /// <summary>
    /// Reads the upgrade request, answers 404 or 401 when it is not a signed request for the
    /// dictation path, and otherwise completes the WebSocket handshake.
    /// </summary>
    private async Task<WebSocket?> AcceptWebSocketAsync(NetworkStream stream)
    {
        var header = new StringBuilder();
        var buffer = new byte[1];
        while (!header.ToString().EndsWith("\r\n\r\n", StringComparison.Ordinal))
        {
            if (await stream.ReadAsync(buffer, _stopping.Token) == 0) return null;
            header.Append((char)buffer[0]);
        }

        var lines = header.ToString().Split("\r\n");
        var requestLine = lines[0].Split(' ');
        var headers = lines.Skip(1).Where(line => line.Contains(':'))
            .ToDictionary(line => line[..line.IndexOf(':')].Trim(), line => line[(line.IndexOf(':') + 1)..].Trim(), StringComparer.OrdinalIgnoreCase);
        var target = new Uri(new Uri("ws://127.0.0.1"), requestLine[1]);
        if (target.AbsolutePath != RequestPath)
        {
            await WriteAsync(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\n\r\n");
            return null;
        }

        if (!IsSigned(target, headers.GetValueOrDefault("Host")))
        {
            await WriteAsync(stream, "HTTP/1.1 401 Unauthorized\r\nContent-Length: 0\r\n\r\n");
            return null;
        }

        var accept = Convert.ToBase64String(SHA1.HashData(
            Encoding.ASCII.GetBytes(headers["Sec-WebSocket-Key"] + "258EAFA5-E914-47DA-95CA-C5AB0DC85B11")));
        await WriteAsync(stream, $"HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: {accept}\r\n\r\n");
        return WebSocket.CreateFromStream(stream, new WebSocketCreationOptions { IsServer = true, KeepAliveInterval = Timeout.InfiniteTimeSpan });
    }

    /// <summary>
    /// The authorization names this server's API key and signs host, date and request line with
    /// its secret; the date must lie within five minutes of now.
    /// </summary>
    private bool IsSigned(Uri target, string? host)
    {
        var query = target.Query.TrimStart('?').Split('&', StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split('=', 2))
            .ToDictionary(pair => pair[0], pair => pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : string.Empty);
        if (!query.TryGetValue("authorization", out var authorization) || !query.TryGetValue("date", out var date)
            || !query.TryGetValue("host", out var signedHost) || signedHost != host)
            return false;
        if (!DateTimeOffset.TryParse(date, out var signedAt) || Math.Abs((DateTimeOffset.UtcNow - signedAt).TotalMinutes) > 5)
            return false;
        string fields;
        try { fields = Encoding.UTF8.GetString(Convert.FromBase64String(authorization)); }
        catch (FormatException) { return false; }
        var expected = Convert.ToBase64String(HMACSHA256.HashData(
            Encoding.UTF8.GetBytes(_apiSecret),
            Encoding.UTF8.GetBytes($"host: {host}\ndate: {date}\nGET {RequestPath} HTTP/1.1")));
        return fields.Contains($"api_key=\"{_apiKey}\"", StringComparison.Ordinal)
            && fields.Contains($"signature=\"{expected}\"", StringComparison.Ordinal);
    }

    private async Task RunSessionAsync(WebSocket socket)
    {
        var sid = $"iat{Guid.NewGuid():N}"[..24];
        var sn = 0;
        int? runSentence = null;
        var runMilliseconds = 0;
        var silenceMilliseconds = 0;
        var heardSpeech = false;
        var vadEos = 2000;
        var bytesPerMillisecond = 32;
        while (true)
        {
            var message = await ReceiveTextAsync(socket);
            if (message is null) return;
            var frame = JsonNode.Parse(message)!.AsObject();
            var data = frame["data"]!.AsObject();
            var status = data["status"]!.GetValue<int>();
            var audio = Convert.FromBase64String(data["audio"]?.GetValue<string>() ?? string.Empty);
            var appId = frame["common"]?["app_id"]?.GetValue<string>();
            var business = frame["business"]?.AsObject();
            lock (_frames) _frames.Add(new ReceivedFrame(status, audio.Length, appId, business?.DeepClone().AsObject()));

            if (status == 0)
            {
                if (appId != _appId)
                {
                    await SendAsync(socket, new JsonObject { ["code"] = AppIdMismatchCode, ["message"] = "invalid app_id", ["sid"] = sid });
                    await CloseAsync(socket);
                    return;
                }

                vadEos = business?["vad_eos"]?.GetValue<int>() ?? vadEos;
                // "audio/L16;rate=16000": 16-bit mono, so rate * 2 bytes a second.
                var rate = data["format"]?.GetValue<string>()?.Split("rate=").ElementAtOrDefault(1);
                if (int.TryParse(rate, out var sampleRate)) bytesPerMillisecond = sampleRate * 2 / 1000;
            }

            if (audio.Length > 0)
            {
                var milliseconds = audio.Length / bytesPerMillisecond;
                if (Peak(audio) >= VoiceThreshold)
                {
                    heardSpeech = true;
                    silenceMilliseconds = 0;
                    runMilliseconds += milliseconds;
                    var replaced = runSentence;
                    runSentence = ++sn;
                    await SendAsync(socket, Result(sid, 1, sn, $"<{runMilliseconds} ms>", replaced));
                }
                else
                {
                    runSentence = null;
                    runMilliseconds = 0;
                    silenceMilliseconds += milliseconds;
                }
            }

            if (status == 2 || (heardSpeech && silenceMilliseconds >= vadEos))
            {
                await SendAsync(socket, Result(sid, 2, ++sn, string.Empty, null));
                await CloseAsync(socket);
                return;
            }
        }
    }

    private static JsonObject Result(string sid, int status, int sn, string text, int? replaced)
    {
        var result = new JsonObject
        {
            ["sn"] = sn,
            ["ls"] = status == 2,
            ["pgs"] = replaced is null ? "apd" : "rpl",
            ["ws"] = new JsonArray(new JsonObject { ["cw"] = new JsonArray(new JsonObject { ["w"] = text }) }),
        };
        if (replaced is int sentence) result["rg"] = new JsonArray(sentence, sentence);
        return new JsonObject
        {
            ["code"] = 0,
            ["message"] = "success",
            ["sid"] = sid,
            ["data"] = new JsonObject { ["status"] = status, ["result"] = result },
        };
    }

    private static int Peak(byte[] pcm)
    {
        var peak = 0;
        for (var index = 0; index + 1 < pcm.Length; index += 2)
            peak = Math.Max(peak, Math.Abs((int)BitConverter.ToInt16(pcm, index)));
        return peak;
    }

    private async Task<string?> ReceiveTextAsync(WebSocket socket)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer, _stopping.Token);
            if (received.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, received.Count);
        }
        while (!received.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    private Task SendAsync(WebSocket socket, JsonObject response)
        => socket.SendAsync(Encoding.UTF8.GetBytes(response.ToJsonString()), WebSocketMessageType.Text, true, _stopping.Token);

    /// <summary>
    /// Sends the close and waits briefly for the client's own close, ignoring frames still in flight.
    /// </summary>
    private async Task CloseAsync(WebSocket socket)
    {
        await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, _stopping.Token);
        using var wait = CancellationTokenSource.CreateLinkedTokenSource(_stopping.Token);
        wait.CancelAfter(TimeSpan.FromSeconds(5));
        var buffer = new byte[16 * 1024];
        while ((await socket.ReceiveAsync(buffer, wait.Token)).MessageType != WebSocketMessageType.Close)
        {
        }
    }

    private static async Task WriteAsync(NetworkStream stream, string text)
        => await stream.WriteAsync(Encoding.ASCII.GetBytes(text));

    public async ValueTask DisposeAsync()
    {
        _stopping.Cancel();
        _listener.Stop();
        await _acceptLoop;
        _stopping.Dispose();
    }
}
