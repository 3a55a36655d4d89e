/*
 * Holds the settings that one capture session reads: the delay, the cancellation token, whether
 * the editor opens, and the editor's backdrop and options.
 */
using System;
using System.Threading;
using ValroTra.Screenshot.Editing;

namespace ValroTra.Screenshot
{
    public sealed class ScreenshotCaptureOptions
    {
        public TimeSpan DelayBeforeCapture
        {
            get;
            set;
        }

        public CancellationToken CancellationToken
        {
            get;
            set;
        }

        /// <summary>
        /// OpenEditor defaults to true, and the region-only API turns it off.
        /// </summary>
        public bool OpenEditor
        {
            get;
            set;
        } = true;

        public bool UseLiveDesktopInEditor
        {
            get;
            set;
        }

        public EditorOptions EditorOptions
        {
            get;
            set;
        } = new();
    }
}
