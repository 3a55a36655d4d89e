using System.Windows;
using ValroTra.Clipboard;
using ValroTra.FilePreview.Views;

namespace ValroTra;

/// <summary>
/// 程序入口：不带主窗口运行，在启动时创建并启动各部分。
/// </summary>
public partial class App : Application
{
    /// <inheritdoc />
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        RegisterFilePreview();
    }

    /// <summary>
    /// 把文件预览窗口注册为剪贴板的文件预览动作。
    /// </summary>
    private void RegisterFilePreview()
    {
        ClipboardWindowHost.ConfigureFilePreviewAction(path => Dispatcher.Invoke(() => FilePreviewWindow.ShowPreview(path)));
    }
}
