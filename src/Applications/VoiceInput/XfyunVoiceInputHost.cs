/*
 * Validates the options, finds the process's WPF dispatcher and shows the voice input window
 * modally on its thread, returning the window's Result after it closes.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using ValroTra.Applications.VoiceInput.Views;

namespace ValroTra.Applications.VoiceInput;

/// <summary>
/// 讯飞语音输入弹出窗口的无头调用入口。
/// </summary>
public static class XfyunVoiceInputHost
{
    /// <summary>
    /// 在 WPF UI 线程上显示模态窗口并等待用户确定或取消。
    /// </summary>
    /// <param name="options">语音输入参数。</param>
    /// <returns>确定或取消的结果。</returns>
    public static XfyunVoiceInputResult ShowDialog(XfyunVoiceInputOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        options.Validate();

        // Application.Current is null when the process has no WPF application, leaving no thread
        // to host the window.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null)
        {
            throw new InvalidOperationException("当前进程没有可用的 WPF Dispatcher。");
        }

        if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            throw new InvalidOperationException("WPF Dispatcher 已停止。");
        }

        if (!dispatcher.CheckAccess())
        {
            // Invoke is synchronous, so a caller on another thread blocks until the dialog closes
            // and receives its result.
            return dispatcher.Invoke(() => ShowDialogCore(options));
        }

        return ShowDialogCore(options);
    }

    private static XfyunVoiceInputResult ShowDialogCore(XfyunVoiceInputOptions options)
    {
        var window = new XfyunVoiceInputWindow(options);
        window.ShowDialog();
        return window.Result;
    }
}
