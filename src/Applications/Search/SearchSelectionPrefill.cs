/*
 * Waits for the selected-text task and writes it as the query once, but only if the window is
 * still visible and unchanged. Typing, a key press, a mouse press, input composition,
 * deactivation, hiding or closing each dispose the instance first, which removes every handler and
 * cancels the wait, so user action always wins. Dispose is the single exit path: the handlers call
 * it, and ApplyAsync calls it before writing and again in its finally. The instance must be built
 * on the window's dispatcher thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ValroTra.UI.Windows;
using TextBox = System.Windows.Controls.TextBox;

namespace ValroTra.Applications.Search;

/// <summary>
/// 以严格的首次显示异步填充和所有权模型安全预填搜索窗口。它只做最终查询预填，绝不模拟复制或触发搜索。
/// </summary>
internal sealed class SearchSelectionPrefill : IDisposable
{
    private readonly SearchWindow _window;
    /// <summary>
    /// Owned by this instance: Dispose cancels and disposes it, so the caller must not reuse it.
    /// </summary>
    private readonly CancellationTokenSource _cancellation;
    /// <summary>
    /// Snapshots taken at construction; if either differs when the text arrives, something changed
    /// the window and the prefill is dropped.
    /// </summary>
    private readonly string _initialQuery;
    private readonly string _initialTitle;
    private bool _disposed;

    /// <summary>
    /// 附加生命周期事件，并启动完成任务供应用层等待/观察行为。
    /// </summary>
    public SearchSelectionPrefill(
        SearchWindow window,
        Task<string> selection,
        CancellationTokenSource cancellation)
    {
        window.Dispatcher.VerifyAccess();
        _window = window;
        _cancellation = cancellation;
        _initialQuery = window.Query;
        _initialTitle = window.SearchTitle;
        window.AddHandler(TextBox.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(OnTextChanged));
        // Registered with handledEventsToo, so key and mouse presses that controls already handled
        // still cancel the prefill.
        window.AddHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnKeyDown), true);
        window.AddHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(OnMouseDown), true);
        window.IsVisibleChanged += OnVisibilityChanged;
        window.Deactivated += OnDeactivated;
        window.Closed += OnClosed;
        TextCompositionManager.AddPreviewTextInputStartHandler(window, OnCompositionStarted);
        // Started last, after every handler is attached, so no user action can slip in unseen.
        Completion = ApplyAsync(selection, cancellation.Token);
    }

    /// <summary>测试和诊断用完成信号。预填异常不应传到宿主同步调用链。</summary>
    internal Task Completion { get; }

    /// <summary>
    /// 仅在可见、无中途用户修改且已获取文本时写入最终查询。取消和释放始终终止订阅。
    /// </summary>
    private async Task ApplyAsync(Task<string> selection, CancellationToken token)
    {
        try
        {
            // When Dispose cancels the token, this throws OperationCanceledException and stops
            // waiting for the selection.
            string text = await selection.WaitAsync(token);
            if (_disposed || !_window.IsVisible || _window.Query != _initialQuery || _window.SearchTitle != _initialTitle)
            {
                return;
            }
            // Disposed before SetQuery, so any TextChanged that writing the query raises finds no
            // handler attached and is not taken as a user edit.
            Dispose();
            if (!string.IsNullOrWhiteSpace(text))
            {
                _window.SetQuery(text);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
            // 预填属于尽力而为；任何异常都不应关闭或模拟用户操作。
        }
        finally
        {
            // Reached on every path, including the early return; repeat calls stop at the
            // _disposed check.
            Dispose();
        }
    }

    private void OnTextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e) => Dispose();
    private void OnKeyDown(object sender, KeyEventArgs e) => Dispose();
    private void OnMouseDown(object sender, MouseButtonEventArgs e) => Dispose();
    private void OnCompositionStarted(object? sender, TextCompositionEventArgs e) => Dispose();
    private void OnDeactivated(object? sender, EventArgs e) => Dispose();
    private void OnClosed(object? sender, EventArgs e) => Dispose();
    private void OnVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to hidden disposes; becoming visible keeps the wait going.
        if (!_window.IsVisible)
        {
            Dispose();
        }
    }

    /// <summary>
    /// 释放所有订阅并请求取消。该方法可幂等调用。
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _window.RemoveHandler(TextBox.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(OnTextChanged));
        _window.RemoveHandler(Keyboard.PreviewKeyDownEvent, new KeyEventHandler(OnKeyDown));
        _window.RemoveHandler(UIElement.PreviewMouseDownEvent, new MouseButtonEventHandler(OnMouseDown));
        _window.IsVisibleChanged -= OnVisibilityChanged;
        _window.Deactivated -= OnDeactivated;
        _window.Closed -= OnClosed;
        TextCompositionManager.RemovePreviewTextInputStartHandler(_window, OnCompositionStarted);
        // The source is cancelled before it is disposed.
        _cancellation.Cancel();
        _cancellation.Dispose();
    }
}
