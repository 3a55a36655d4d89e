/*
 * Hosts an EditorView as an overlay input layer and turns its outcome into a Task. The task yields
 * the accepted image, null on cancel, close, Escape or detach, or the exception passed to
 * OnInputError. Every path sets _finished, so only the first outcome counts and later view events
 * do nothing. Continuations run asynchronously, so code awaiting Completion does not run inside
 * Complete before the overlay context is closed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ValroTra.Screenshot.Hosting;

namespace ValroTra.Screenshot.Editing;

/// <summary>将截图编辑界面托管到 OverlayWindow 的输入层。</summary>
internal sealed class ScreenshotEditorLayer : OverlayInputLayerBase {
    private readonly TaskCompletionSource<BitmapSource?> _completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly EditorView _view;
    private OverlayContext? _context;
    private bool _finished;

    public override UIElement View => _view;

    public Task<BitmapSource?> Completion => _completion.Task;

    internal Int32Rect SelectionPixelRect => _view.SelectionPixelRect;

    public ScreenshotEditorLayer(
        BitmapSource fullImage,
        Int32Rect canvasPixelBounds,
        Int32Rect initialSelectionPixelRect,
        EditorOptions options) {
        _view = new EditorView(fullImage, canvasPixelBounds, initialSelectionPixelRect, options);
        _view.Accepted += OnAccepted;
        _view.Canceled += OnCanceled;
        _view.CloseRequested += OnCanceled;
    }

    public override void OnAttach(OverlayContext context) {
        _context = context;
        // Focus is requested later at Input priority rather than right away, and skipped if the
        // layer has finished in the meantime.
        _view.Dispatcher.BeginInvoke(new Action(() => {
            if (!_finished) {
                Keyboard.Focus(_view);
            }
        }), System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Stops any long screenshot or recording still running and unhooks the view; TrySetResult
    /// leaves any earlier result or exception in place.
    /// </summary>
    public override void OnDetach() {
        _view.CancelLongScreenshotOperation();
        _view.CancelScreenRecordingOperation();
        _view.Accepted -= OnAccepted;
        _view.Canceled -= OnCanceled;
        _view.CloseRequested -= OnCanceled;
        _context = null;
        _finished = true;
        _completion.TrySetResult(null);
    }

    public override void OnPreviewKeyDown(KeyEventArgs e) {
        if (_view.IsScreenRecording) {
            _view.HandleScreenRecordingKey(e);
            return;
        }

        // Escape typed into a TextBox is left alone. During long-screenshot capture, Escape ends
        // the capture instead of closing the editor.
        if (e.Key == Key.Escape && Keyboard.FocusedElement is not TextBox) {
            if (_view.IsLongScreenshotRecording) {
                _view.RequestLongScreenshotStop();
            }
            else {
                Complete(null);
            }

            e.Handled = true;
        }
    }

    public override void OnInputError(Exception error) {
        _finished = true;
        _completion.TrySetException(error);
    }

    private void OnAccepted(object? sender, BitmapSource image) {
        Complete(image);
    }

    private void OnCanceled(object? sender, EventArgs e) {
        Complete(null);
    }

    private void Complete(BitmapSource? result) {
        if (_finished) {
            return;
        }

        _finished = true;
        _completion.TrySetResult(result);
        _context?.Close();
    }
}
