using System.Windows;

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
    }
}
