namespace ValroTra.Clipboard;

/// <summary>
/// 外部宿主向实时剪贴同步客户端提供的策略和动作。
/// </summary>
public sealed class ClipboardRealtimeSyncOptions
{
    /// <summary>
    /// 是否启用实时剪贴同步。
    /// </summary>
    public bool Enabled { get; set; }

    /// <summary>
    /// 本设备在同步组中显示的名称。
    /// </summary>
    public string SourceDevice { get; set; } = Environment.MachineName;

    /// <summary>
    /// 接收远程文本时是否自动写入 Windows 系统剪贴板。
    /// </summary>
    public bool UpdateSystemClipboard { get; set; } = true;

    /// <summary>
    /// 宿主的文本发送通道。
    /// </summary>
    public Func<ClipboardSyncText, CancellationToken, Task<ClipboardSyncSendResult>>? SendTextAsync { get; set; }

    /// <summary>
    /// 打开宿主连接设置界面的操作。
    /// </summary>
    public Action? OpenSettings { get; set; }

    /// <summary>
    /// 请求宿主用当前已保存设置重新测试连接。
    /// </summary>
    public Action? TestConnection { get; set; }

    /// <summary>
    /// 启用态和自动应用开关变化时的回调。参数为启用态和自动应用开关。
    /// </summary>
    public Action<bool, bool>? PreferencesChanged { get; set; }

    /// <summary>
    /// Copies the values so later changes to this instance do not affect a client holding the
    /// snapshot; the delegates are shared, not copied.
    /// </summary>
    internal ClipboardRealtimeSyncOptions CreateSnapshot() => new()
    {
        SourceDevice = SourceDevice,
        Enabled = Enabled,
        UpdateSystemClipboard = UpdateSystemClipboard,
        SendTextAsync = SendTextAsync,
        OpenSettings = OpenSettings,
        TestConnection = TestConnection,
        PreferencesChanged = PreferencesChanged
    };
}
