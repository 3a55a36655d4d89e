/*
 * Stand-in for the OpenAI-compatible /chat/completions endpoint that the clipboard's OCR settings
 * point at. It listens on 127.0.0.1 only and checks the bearer key, the model and the image of a
 * request as the service would. It can't read images, so the text it answers is computed from the
 * request: the model, the image's media type and byte count, and the detail level.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;

namespace OcrChatServer;

/// <summary>
/// A small HTTP server answering POST {base}/chat/completions.
/// </summary>
public sealed class ChatServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _apiKey;

    /// <summary>
    /// Port 0 picks a free port. The base address, e.g. http://127.0.0.1:5123/v1, is what the OCR
    /// settings take as their API address.
    /// </summary>
    public ChatServer(string apiKey, int port = 0)
    {
        _apiKey = apiKey;
        if (port == 0)
        {
            using var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }

        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        BaseAddress = $"http://127.0.0.1:{port}/v1";
        _ = Task.Run(ServeAsync);
    }

    public string BaseAddress { get; }

    /// <summary>
    /// The answer for an image: what a real model would read from it can't be had here.
    /// </summary>
    public static string Describe(string model, string mediaType, int byteCount, string? detail)
        => $"{model}: {mediaType}, {byteCount} bytes, detail {detail ?? "auto"}";

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception exception) when (exception is HttpListenerException or ObjectDisposedException)
            {
                return;
            }

            using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
            var (status, body) = Answer(context.Request.HttpMethod, context.Request.Url?.AbsolutePath ?? "", context.Request.Headers["Authorization"], await reader.ReadToEndAsync());
            var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        }
    }

    private (int Status, JsonObject Body) Answer(string method, string path, string? authorization, string requestBody)
    {
        if (method != "POST" || !path.EndsWith("/chat/completions", StringComparison.Ordinal))
        {
            return Error(404, "invalid_request_error", $"Unknown request: {method} {path}");
        }

        if (authorization != "Bearer " + _apiKey)
        {
            return Error(401, "invalid_api_key", "Incorrect API key provided.");
        }

        JsonNode? request;
        try
        {
            request = JsonNode.Parse(requestBody);
        }
        catch (System.Text.Json.JsonException)
        {
            return Error(400, "invalid_request_error", "The body is not valid JSON.");
        }

        var model = request?["model"]?.GetValue<string>();
        if (string.IsNullOrWhiteSpace(model))
        {
            return Error(400, "invalid_request_error", "You must provide a model parameter.");
        }

        // The image is the first image_url part of a user message, sent as a base64 data URL.
        var image = (request?["messages"] as JsonArray ?? [])
            .Where(message => message?["role"]?.GetValue<string>() == "user")
            .SelectMany(message => message?["content"] as JsonArray ?? [])
            .Select(part => part?["image_url"])
            .FirstOrDefault(url => url is not null);
        var url = image?["url"]?.GetValue<string>() ?? "";
        var comma = url.IndexOf(";base64,", StringComparison.Ordinal);
        if (!url.StartsWith("data:", StringComparison.Ordinal) || comma < 0)
        {
            return Error(400, "invalid_request_error", "The request has no image as a base64 data URL.");
        }

        byte[] data;
        try
        {
            data = Convert.FromBase64String(url[(comma + 8)..]);
        }
        catch (FormatException)
        {
            return Error(400, "invalid_request_error", "The image data is not valid base64.");
        }

        var text = Describe(model, url[5..comma], data.Length, image?["detail"]?.GetValue<string>());
        var choice = new JsonObject
        {
            ["index"] = 0,
            ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
            ["finish_reason"] = "stop",
        };
        return (200, new JsonObject { ["object"] = "chat.completion", ["model"] = model, ["choices"] = new JsonArray(choice) });
    }

    private static (int, JsonObject) Error(int status, string type, string message)
        => (status, new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = type } });
}
