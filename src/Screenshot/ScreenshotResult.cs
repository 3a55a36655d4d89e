/*
 * Carries a finished capture: the cropped or edited image, the full-screen image it came from, and
 * the selection both as a Rect and in screen pixels.
 */
using System;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ValroTra.Screenshot
{
    public sealed class ScreenshotResult
    {
        internal ScreenshotResult(
            BitmapSource image,
            BitmapSource fullScreen,
            Rect selectionRect,
            Int32Rect selectionPixelRect
        )
        {
            ArgumentNullException.ThrowIfNull(image);
            ArgumentNullException.ThrowIfNull(fullScreen);

            Image = image;
            FullScreen = fullScreen;
            SelectionRect = selectionRect;
            SelectionPixelRect = selectionPixelRect;
        }

        public BitmapSource Image
        {
            get;
        }

        public BitmapSource FullScreen
        {
            get;
        }

        public Rect SelectionRect
        {
            get;
        }

        /// <summary>
        /// Screen pixels: the selection's bitmap rect shifted by the captured screen's origin, or
        /// the rect the editor layer reports.
        /// </summary>
        public Int32Rect SelectionPixelRect
        {
            get;
        }
    }
}
