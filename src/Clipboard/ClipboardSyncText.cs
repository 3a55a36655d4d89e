/*
 * Carries plain clipboard text between devices and checks it before use. Validate first rejects
 * bad identifiers, device names, process names and text that is too long, using cheap character
 * checks. It then encodes with a strict UTF-8 encoder to catch invalid characters and to measure
 * the real byte size. ToString leaves the text out.
 */
using System.Text;

namespace ValroTra.Clipboard;

/// <summary>
/// 在设备之间同步的剪贴纯文本消息。
/// </summary>
/// <param name="EventId">事件标识，仅允许 ASCII 字母、数字、'-' 和 '_'。</param>
/// <param name="SourceDevice">发送方设备名称。</param>
/// <param name="Text">同步的纯文本。</param>
/// <param name="CapturedAtUtc">发送方的 UTC 捕获时间。</param>
/// <param name="SourceProcessName">可选的来源进程名称。</param>
public sealed record ClipboardSyncText(
    string EventId,
    string SourceDevice,
    string Text,
    DateTimeOffset CapturedAtUtc,
    string? SourceProcessName)
{
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    // 单条同步文本允许的最大 UTF-8 字节数（1 MiB）。
    internal const int MaxTextBytes = 1024 * 1024;

    internal void Validate()
    {
        // Text.Length counts UTF-16 units, and each unit needs at least one UTF-8 byte, so a
        // length over 1 MiB can be rejected before the costlier byte count.
        if (string.IsNullOrEmpty(EventId) ||
            EventId.Length > 64 ||
            EventId.Any(character => !char.IsAsciiLetterOrDigit(character) && character != '-' && character != '_') ||
            string.IsNullOrWhiteSpace(SourceDevice) ||
            SourceDevice.Length > 160 ||
            SourceDevice.Any(char.IsControl) ||
            Text is null ||
            Text.Length > MaxTextBytes ||
            SourceProcessName?.Length > 128 ||
            SourceProcessName?.IndexOfAny(['/', '\\', '\0']) >= 0 ||
            SourceProcessName?.Any(char.IsControl) == true)
            throw new ArgumentException("收到的剪贴同步文本或来源信息无效。");

        // Unpaired surrogates make the strict encoder throw EncoderFallbackException, which is
        // rethrown as ArgumentException. For example, 400,000 Chinese characters pass the Length
        // check but take 1,200,000 bytes, which is over 1,048,576, so they fail here.
        try
        {
            _ = StrictUtf8.GetByteCount(SourceDevice);
            _ = SourceProcessName is null ? 0 : StrictUtf8.GetByteCount(SourceProcessName);
            if (StrictUtf8.GetByteCount(Text) > MaxTextBytes)
                throw new ArgumentException("收到的剪贴同步文本超过 1 MiB 大小限制。");
        }
        catch (EncoderFallbackException)
        {
            throw new ArgumentException("收到的剪贴同步文本包含无效字符。");
        }
    }

    public override string ToString()
        => $"ClipboardSyncText {{ EventId = {EventId}, Text = [已隐藏] }}";
}
