/*
 * Tests the AI prompt window options and AiPromptClient. The options are built from trimmed OCR
 * settings and validated in a fixed order. The client appends the chat path only to a base URL and
 * posts the prompt and image to a local chat server. It turns error statuses into
 * HttpRequestException and reads reply text from string or multi-part content.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using OcrChatServer;
using ValroTra.Clipboard;
using ValroTra.UI.Windows;

namespace ValroTra.Tests.Windows;

public class AiPromptTests
{
    private static AiPromptWindowOptions Options(string url, string key = "key") => new() { ApiUrl = url, ApiKey = key, Model = "vision-model" };

    [Fact]
    public void ToWindowOptions_TrimsTheSettingsIntoValidOptions()
    {
        // Surrounding spaces are trimmed from each setting; a URL with a query string is rejected
        // with ArgumentException.
        var settings = new ClipboardOcrSettings { ApiUrl = " http://127.0.0.1:1/v1 ", ApiKey = " key ", Model = " vision-model " };

        var options = settings.ToWindowOptions();

        options.Validate();
        Assert.Equal(("http://127.0.0.1:1/v1", "key", "vision-model"), (options.ApiUrl, options.ApiKey, options.Model));
        Assert.Throws<ArgumentException>(() => new ClipboardOcrSettings { ApiUrl = "http://127.0.0.1:1/v1?x=1", ApiKey = "k", Model = "m" }.ToWindowOptions());
    }

    /// <summary>
    /// Each case may hold several bad values. The expected name is the first one Validate checks:
    /// ApiKey, then MaxInputCharacters, then UploadImageExtension, then UploadJpegQuality. In the
    /// last case " .JPG " passes, so the quality of 0 is reported.
    /// </summary>
    public static TheoryData<string, AiPromptWindowOptions> BadOptions => new()
    {
        { "ApiKey", new() { ApiUrl = "http://127.0.0.1:1/v1", ApiKey = " ", Model = "m", MaxInputCharacters = -1 } },
        { "MaxInputCharacters", new() { ApiUrl = "http://127.0.0.1:1/v1", ApiKey = "k", Model = "m", MaxInputCharacters = -1, UploadImageExtension = ".gif" } },
        { "UploadImageExtension", new() { ApiUrl = "http://127.0.0.1:1/v1", ApiKey = "k", Model = "m", UploadImageExtension = ".gif" } },
        { "UploadJpegQuality", new() { ApiUrl = "http://127.0.0.1:1/v1", ApiKey = "k", Model = "m", UploadImageExtension = " .JPG ", UploadJpegQuality = 0 } },
    };

    [Theory]
    [MemberData(nameof(BadOptions))]
    public void Validate_NamesTheFirstBadValue(string expected, AiPromptWindowOptions options)
    {
        // ThrowsAny also accepts derived types such as ArgumentOutOfRangeException.
        var exception = Assert.ThrowsAny<ArgumentException>(options.Validate);
        Assert.Equal(expected, exception.ParamName);
    }

    [Theory]
    [InlineData("http://127.0.0.1:1/v1/", "http://127.0.0.1:1/v1/chat/completions")]
    [InlineData("http://127.0.0.1:1/v1/chat/completions", "http://127.0.0.1:1/v1/chat/completions")]
    public void GetEndpoint_AppendsThePathToABaseAddressOnly(string apiUrl, string expected)
    {
        // A base address ending in "/" gets "chat/completions" appended. A URL already naming that
        // path is returned unchanged.
        Assert.Equal(expected, AiPromptClient.GetEndpoint(apiUrl).ToString());
    }

    [Fact]
    public async Task SendAsync_ReturnsTheReplyOfTheChatStandIn()
    {
        using var server = new ChatServer("key");
        using var client = new HttpClient();

        // The image is four bytes, so the expected reply is described with a length of 4.
        var text = await AiPromptClient.SendAsync(client, Options(server.BaseAddress), "read it", [1, 2, 3, 4], "image/png", CancellationToken.None);

        Assert.Equal(ChatServer.Describe("vision-model", "image/png", 4, "high"), text);
    }

    [Fact]
    public async Task SendAsync_ThrowsTheServicesMessageOnAnErrorStatus()
    {
        using var server = new ChatServer("key");
        using var client = new HttpClient();

        var exception = await Assert.ThrowsAsync<HttpRequestException>(() =>
            AiPromptClient.SendAsync(client, Options(server.BaseAddress, "wrong"), "read it", [1], "image/png", CancellationToken.None));

        // A wrong key yields 401, and the exception message carries the service's own error text.
        Assert.Equal(HttpStatusCode.Unauthorized, exception.StatusCode);
        Assert.Contains("Incorrect API key provided.", exception.Message);
    }

    [Theory]
    [InlineData("{\"choices\":[{\"message\":{\"content\":[{\"type\":\"text\",\"text\":\"a\"},{\"type\":\"text\",\"text\":\"b\"}]}}]}", "ab")]
    [InlineData("{\"choices\":[{\"message\":{\"content\":null}}]}", "")]
    public void ReadReplyText_ReadsPartsAndEmptyContent(string body, string expected)
    {
        Assert.Equal(expected, AiPromptClient.ReadReplyText(body));
    }

    [Fact]
    public void ReadReplyText_ThrowsWithoutAChoice()
    {
        // An empty choices array is treated as malformed data.
        Assert.Throws<InvalidDataException>(() => AiPromptClient.ReadReplyText("{\"choices\":[]}"));
    }
}
