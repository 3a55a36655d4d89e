/*
 * Runs an interactive screenshot session on a WPF dispatcher: the entry points validate the
 * options, pick the Application dispatcher or the calling STA thread's own, and marshal the core
 * onto it. The core waits out the delay, captures a ScreenshotFrame, then drives one OverlayEngine
 * through a selection layer and, if asked, an editor layer stacked above it. A token cancel
 * surfaces as OperationCanceledException and a user cancel as null, and the layers and the overlay
 * are released in reverse order on every exit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ValroTra.Screenshot.Capture;
using ValroTra.Screenshot.Editing;
using ValroTra.Screenshot.Hosting;
using ValroTra.Screenshot.Selection;

namespace ValroTra.Screenshot
{
    public static class ScreenshotService
    {
        /// <summary>
        /// 対話型のスクリーンショットで cropped ビットマップだけを返す互換 API。
        /// </summary>
        public static Task<BitmapSource?> CaptureRegionAsync(
            TimeSpan? delayBeforeCapture = null
        )
        {
            // Forwards CancellationToken.None, so no token can cancel this session.
            return CaptureRegionAsync(delayBeforeCapture, CancellationToken.None);
        }

        public static async Task<BitmapSource?> CaptureRegionAsync(
            TimeSpan? delayBeforeCapture,
            CancellationToken cancellationToken
        )
        {
            // A null delay means capture right away; a negative one throws here, before any
            // dispatcher work.
            var delay = delayBeforeCapture ?? TimeSpan.Zero;
            ValidateDelay(delay, nameof(delayBeforeCapture));

            var options = new ScreenshotCaptureOptions
            {
                DelayBeforeCapture = delay,
                OpenEditor = false,
                CancellationToken = cancellationToken,
            };

            var result = await CaptureAsync(options);
            return result?.Image;
        }

        /// <summary>
        /// 範囲選択と編集を各 ScreenshotFrame に結び付け、全体画像と選択範囲を揃えて返す。
        /// options は別途 Clone しないため、同じインスタンスを同時に渡さない。
        /// </summary>
        public static Task<ScreenshotResult?> CaptureAsync(
            ScreenshotCaptureOptions? options = null
        )
        {
            // The method is not async, so validation and dispatcher errors throw synchronously,
            // before any task exists.
            var captureOptions = options ?? new ScreenshotCaptureOptions();
            ValidateDelay(captureOptions.DelayBeforeCapture, "options.DelayBeforeCapture");

            var dispatcher = GetCaptureDispatcher();
            if (dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
            {
                throw new InvalidOperationException(
                    "The WPF dispatcher is shutting down and cannot start a screenshot session."
                );
            }

            // Already on the dispatcher thread, so the core starts directly instead of being
            // queued behind the caller.
            if (dispatcher.CheckAccess())
            {
                return CaptureCoreAsync(captureOptions, dispatcher);
            }

            // The token only stops the queued start; once the core runs, it checks the token
            // itself. Unwrap yields the session's own task.
            return dispatcher
                .InvokeAsync(
                    () => CaptureCoreAsync(captureOptions, dispatcher),
                    DispatcherPriority.Normal,
                    captureOptions.CancellationToken
                )
                .Task.Unwrap();
        }

        private static async Task<ScreenshotResult?> CaptureCoreAsync(
            ScreenshotCaptureOptions options,
            Dispatcher dispatcher
        )
        {
            ArgumentNullException.ThrowIfNull(options);
            var cancellationToken = options.CancellationToken;
            // Each check sits between slow or side-effecting steps, so a cancel during the delay
            // or the capture stops before any overlay is built.
            cancellationToken.ThrowIfCancellationRequested();

            if (options.DelayBeforeCapture > TimeSpan.Zero)
            {
                await Task.Delay(options.DelayBeforeCapture, cancellationToken);
            }

            cancellationToken.ThrowIfCancellationRequested();

            var frame = ScreenshotFrame.Capture();
            cancellationToken.ThrowIfCancellationRequested();

            // Declared outside the try, so the overlay is disposed after the finally has released
            // the selection layer.
            using var overlay = new OverlayEngine(dispatcher);

            IDisposable? selectionHandle = null;
            try
            {
                var selectionLayer = new ScreenshotSelectionLayer(frame);

                // 範囲選択は overlay 停止後も完了処理を行えるように、開始前に終了源を結ぶ。
                selectionHandle = overlay.Push(selectionLayer);
                // The task is created before Show but awaited only after the render wait, so a
                // selection that finishes in the meantime is not missed.
                var selectionTask = selectionLayer.SelectAsync();
                overlay.Show();
                await WaitForRenderAsync(dispatcher, cancellationToken);

                // A cancelled token raises OperationCanceledException here; a null selection is
                // the user's cancel and returns null.
                var selection = await selectionTask.WaitAsync(cancellationToken);
                if (selection is null)
                {
                    return null;
                }

                // Converts bitmap coordinates to screen pixels: with bounds at (-1920, 0), a
                // bitmap rect (100, 50, 300, 200) becomes (-1820, 50, 300, 200).
                var selectionPixelRect = ToScreenRect(
                    selection.BitmapPixelRect,
                    frame.ScreenPixelBounds
                );

                if (!options.OpenEditor)
                {
                    return new ScreenshotResult(
                        selection.Cropped,
                        selection.FullScreen,
                        selection.SelectionRect,
                        selectionPixelRect
                    );
                }

                BitmapSource? editorBackdrop = options.UseLiveDesktopInEditor
                    ? null
                    : selection.FullScreen;

                var editorLayer = new ScreenshotEditorLayer(
                    editorBackdrop,
                    frame.ScreenPixelBounds,
                    selectionPixelRect,
                    options.EditorOptions ?? new EditorOptions()
                );

                // Selection 層を残したまま Editor 層を重ね、最後に Editor 層のみ退場させる。
                using var editorHandle = overlay.Push(editorLayer);
                overlay.Show();
                await WaitForRenderAsync(dispatcher, cancellationToken);

                var editedImage = await editorLayer.Completion.WaitAsync(cancellationToken);
                // A null edit result is treated like a cancel; editorHandle is disposed on return,
                // before the finally runs.
                if (editedImage is null)
                {
                    return null;
                }

                // The position comes from the editor layer, which was given selectionPixelRect,
                // rather than from the value computed above.
                return new ScreenshotResult(
                    editedImage,
                    selection.FullScreen,
                    selection.SelectionRect,
                    editorLayer.SelectionPixelRect
                );
            }
            finally
            {
                // Runs after the scope of editorHandle's using ends, so the editor layer leaves
                // first and the selection layer second.
                selectionHandle?.Dispose();
            }
        }

        private static void ValidateDelay(TimeSpan delay, string parameterName)
        {
            if (delay < TimeSpan.Zero)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    delay,
                    "DelayBeforeCapture cannot be negative."
                );
            }
        }

        /// <summary>
        /// Prefers the Application dispatcher. Without an Application, the calling thread must be
        /// STA and already own a dispatcher, because Dispatcher.FromThread returns null rather than
        /// creating one.
        /// </summary>
        private static Dispatcher GetCaptureDispatcher()
        {
            var applicationDispatcher = Application.Current?.Dispatcher;
            if (applicationDispatcher is not null)
            {
                return applicationDispatcher;
            }

            if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
            {
                throw new InvalidOperationException(
                    "ScreenshotService requires a WPF Application dispatcher. "
                        + "Without Application.Current, it must be called from an STA thread that already owns a WPF dispatcher."
                );
            }

            var currentThreadDispatcher = Dispatcher.FromThread(Thread.CurrentThread);
            if (currentThreadDispatcher is null)
            {
                throw new InvalidOperationException(
                    "ScreenshotService cannot create a dispatcher for an application-less host. "
                        + "Call it from an STA thread that already owns and pumps a WPF dispatcher."
                );
            }

            return currentThreadDispatcher;
        }

        /// <summary>
        /// Only the origin shifts, by the frame's screen offset; width and height pass through
        /// unchanged.
        /// </summary>
        private static Int32Rect ToScreenRect(Int32Rect bitmapRect, Int32Rect screenBounds)
        {
            return new Int32Rect(
                screenBounds.X + bitmapRect.X,
                screenBounds.Y + bitmapRect.Y,
                bitmapRect.Width,
                bitmapRect.Height
            );
        }

        /// <summary>
        /// Queues an empty action at Render priority, so awaiting it yields until the dispatcher
        /// has worked through earlier work at that priority or above.
        /// </summary>
        private static Task WaitForRenderAsync(
            Dispatcher dispatcher,
            CancellationToken cancellationToken
        )
        {
            cancellationToken.ThrowIfCancellationRequested();
            return dispatcher
                .InvokeAsync(
                    static () => { },
                    DispatcherPriority.Render,
                    cancellationToken
                )
                .Task;
        }
    }
}
