namespace ValroTra.Clipboard;

/// <summary>
/// 一次剪贴文本发送尝试的结果，供 UI 更新发送者活动状态。
/// </summary>
/// <param name="Success">发送是否成功。</param>
/// <param name="DeliveredDevices">已送达的设备数。</param>
/// <param name="Message">适合向用户显示的结果说明。</param>
public sealed record ClipboardSyncSendResult(
    bool Success,
    int DeliveredDevices,
    string Message);
