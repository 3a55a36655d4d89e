/*
 * Shows one bitmap in a borderless window whose size is the image size times a zoom factor, so
 * zooming resizes and repositions the window itself rather than scaling inside it. The image is
 * frozen once, and rotation builds a new display source from that original, while an animated GIF
 * also carries its file path so frames can be played and the source file copied on save. Sizing
 * waits until the window is loaded, then fits the image to the screen's work area and reads the
 * zoom back from the laid-out size. From then on, keys, the mouse wheel and the context menu all
 * go through ApplyZoom, RotateImage or ResetView, and ShowStatus briefly overlays the new value.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ValroTra.Utilities;
using ValroTra.Utilities.Extensions;
using ValroTra.Utilities.Imaging;
using ValroTra.Utilities.Win32;

namespace ValroTra.UI.Windows
{
    public partial class ImageViewerWindow : Window
    {
        /// <summary>
        /// Zoom is the ratio of the window's DIP size to the image's DPI-adjusted base size, so 1
        /// shows one image pixel per device pixel.
        /// </summary>
        private const double MinimumZoom = 0.01;
        private const double MaximumZoom = 8;
        private const double ZoomStep = 1.1;
        /// <summary>
        /// Extents are in DIPs: the minimum bounds the longer side, the maximum bounds each side
        /// separately.
        /// </summary>
        private const double MinimumWindowExtent = 16;
        private const double MaximumWindowExtent = 6000;
        private const double InitialWorkingAreaUsage = 0.65;

        /// <summary>
        /// Frozen and never rotated; every rotated source is built from this one, so rotations
        /// never stack transforms.
        /// </summary>
        private readonly BitmapSource _originalImageSource;
        private readonly DispatcherTimer _statusTimer;
        private readonly bool _isAnimatedGif;
        private readonly string? _sourceFilePath;
        /// <summary>
        /// What the window shows: the original, or a rotated copy of it.
        /// </summary>
        private BitmapSource _displayImageSource;
        private bool _isLoaded;
        private bool _showBorder;
        /// <summary>
        /// Kept in 0–359 by RotateImage; the menu steps make it a multiple of 90.
        /// </summary>
        private int _rotation;
        private double _zoom = 1;

        /// <summary>
        /// A still image with no source file, so it is never treated as an animated GIF.
        /// </summary>
        public ImageViewerWindow(BitmapSource imageSource)
            : this(imageSource, false, null)
        {
        }

        private ImageViewerWindow(BitmapSource imageSource, bool isAnimatedGif, string? sourceFilePath)
        {
            ArgumentNullException.ThrowIfNull(imageSource);

            _originalImageSource = PrepareImageSource(imageSource);
            _displayImageSource = _originalImageSource;
            _isAnimatedGif = isAnimatedGif;
            _sourceFilePath = sourceFilePath;
            _statusTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(850),
            };
            _statusTimer.Tick += StatusTimer_Tick;

            // The initial size set here is provisional; the fitted size is applied in
            // Window_Loaded once the screen and DPI are known.
            InitializeComponent();
            Topmost = true;
            // Animated GIFs cannot be rotated, which matches the early return in RotateImage.
            RotationMenuItem.IsEnabled = !_isAnimatedGif;
            CopyMenuItem.Header = _isAnimatedGif ? "复制当前帧" : "复制图片";
            ApplyDisplayImageSource();
        }

        public BitmapSource ImageSource => _displayImageSource;

        public string Position { get; set; } = string.Empty;

        public Action<ImageViewerWindow>? RecognizeImageTextAction { get; set; }

        public double Zoom => _zoom;

        public int Rotation => _rotation;

        public WindowLocation Location { get; set; }

        public static ImageViewerWindow FromFile(string imagePath)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);

            // A full path lets SaveImage compare it with the chosen target path and skip copying a
            // GIF onto itself.
            var fullPath = Path.GetFullPath(imagePath);
            var isGif = fullPath.IsGifPath();
            return new ImageViewerWindow(ImageHelper.LoadBitmapSource(fullPath), isGif, fullPath);
        }

        /// <summary>
        /// A frozen bitmap is immutable and can be shared. A source that cannot be frozen is
        /// returned unchanged, and an unfrozen one is cloned so the caller's object is left
        /// untouched.
        /// </summary>
        private static BitmapSource PrepareImageSource(BitmapSource source)
        {
            if (source.IsFrozen || !source.CanFreeze)
            {
                return source;
            }

            var cloned = source.CloneCurrentValue();
            cloned.Freeze();
            return cloned;
        }

        /// <summary>
        /// Runs once the native window handle exists and before it is shown, so the stored location
        /// is applied without a visible jump.
        /// </summary>
        private void Window_SourceInitialized(object? sender, EventArgs e)
        {
            global::ValroTra.Utilities.Win32.WindowHelper.SetLocation(this, Location, Position);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Deferred to Loaded priority so layout and DPI are settled; IsLoaded is checked again
            // because the window may have closed before the callback runs.
            Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                new Action(() =>
                {
                    if (!IsLoaded)
                    {
                        return;
                    }

                    _isLoaded = true;
                    FitToCurrentScreen(InitialWorkingAreaUsage, showStatus: false);
                    // At ContextIdle, after the fitted size has gone through layout, the zoom is
                    // read back from the actual size.
                    Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, new Action(SynchronizeZoomFromWindowSize));
                }));
        }

        private void Window_Closed(object? sender, EventArgs e)
        {
            _statusTimer.Stop();
            _statusTimer.Tick -= StatusTimer_Tick;
            // Clearing the playback source lets GIF playback for this image stop once the window
            // is gone.
            GifPlayback.SetSource(ViewerImage, null, null);
        }

        /// <summary>
        /// The base size depends on DPI, so the same zoom is reapplied to recompute the window size
        /// for the new monitor scale, anchored at the window centre.
        /// </summary>
        private void Window_DpiChanged(object sender, DpiChangedEventArgs e)
        {
            if (!_isLoaded)
            {
                return;
            }

            Dispatcher.BeginInvoke(
                DispatcherPriority.Loaded,
                new Action(() => ApplyZoom(_zoom, anchor: null, showStatus: false)));
        }

        /// <summary>
        /// Preview handling catches keys before any child element can consume them.
        /// </summary>
        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            var controlPressed = (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control;

            switch (e.Key)
            {
                case Key.Escape:
                    Close();
                    e.Handled = true;
                    break;
                case Key.C when controlPressed:
                    CopyImage();
                    e.Handled = true;
                    break;
                case Key.S when controlPressed:
                    SaveImage();
                    e.Handled = true;
                    break;
                case Key.OemPlus:
                case Key.Add:
                    ZoomFromCenter(ZoomStep);
                    e.Handled = true;
                    break;
                case Key.OemMinus:
                case Key.Subtract:
                    ZoomFromCenter(1 / ZoomStep);
                    e.Handled = true;
                    break;
                // 0 fits to the screen and 1 jumps to 100%, both centred on the window.
                case Key.D0:
                case Key.NumPad0:
                    FitToCurrentScreen(InitialWorkingAreaUsage, showStatus: true);
                    e.Handled = true;
                    break;
                case Key.D1:
                case Key.NumPad1:
                    ApplyZoom(1, GetWindowCenter(), showStatus: true);
                    e.Handled = true;
                    break;
                case Key.Left:
                    MoveWindow(-GetMoveStep(), 0);
                    e.Handled = true;
                    break;
                case Key.Right:
                    MoveWindow(GetMoveStep(), 0);
                    e.Handled = true;
                    break;
                case Key.Up:
                    MoveWindow(0, -GetMoveStep());
                    e.Handled = true;
                    break;
                case Key.Down:
                    MoveWindow(0, GetMoveStep());
                    e.Handled = true;
                    break;
                case Key.R:
                    ResetView();
                    e.Handled = true;
                    break;
            }
        }

        private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta == 0)
            {
                return;
            }

            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                // Each notch changes opacity by 10 points, held between 10% and 100% so the window
                // never becomes invisible.
                var opacity = Math.Clamp(Opacity + (e.Delta > 0 ? 0.1 : -0.1), 0.1, 1.0);
                Opacity = opacity;
                ShowStatus("透明度 " + opacity.ToString("P0", CultureInfo.CurrentCulture));
            }
            else
            {
                // Delta 120 is one notch: a factor of 1.1. Delta 240 gives 1.21 and −120 gives
                // about 0.909, so smooth-scroll deltas scale proportionally.
                var zoomFactor = Math.Pow(ZoomStep, e.Delta / 120.0);
                // The mouse position is the anchor, so the image point under the cursor stays
                // under it after resizing.
                ApplyZoom(_zoom * zoomFactor, e.GetPosition(this), showStatus: true);
            }

            e.Handled = true;
        }

        private void Window_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ClickCount == 2)
            {
                Close();
                e.Handled = true;
                return;
            }

            if (e.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            try
            {
                DragMove();
            }
            catch (InvalidOperationException)
            {
                // The button may have been released before the drag operation begins.
            }

            e.Handled = true;
        }

        /// <summary>
        /// Only the middle button resets the view; the left button is handled by the drag handler.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton != MouseButton.Middle)
            {
                return;
            }

            ResetView();
            e.Handled = true;
        }

        /// <summary>
        /// Headers and check marks are rebuilt on every open because zoom, rotation, opacity and
        /// topmost state can change between openings.
        /// </summary>
        private void ContextMenu_Opened(object? sender, RoutedEventArgs e)
        {
            // The text recognition entry appears only when a handler has been assigned.
            OcrMenuItem.Visibility = RecognizeImageTextAction is null ? Visibility.Collapsed : Visibility.Visible;
            TopmostMenuItem.IsChecked = Topmost;
            BorderMenuItem.IsChecked = _showBorder;
            ZoomMenuItem.Header = "缩放比例（" + _zoom.ToString("P0", CultureInfo.CurrentCulture) + "）";
            RotationMenuItem.Header = _rotation == 0
                ? "旋转"
                : "旋转（" + _rotation.ToString(CultureInfo.CurrentCulture) + "°）";
            OpacityMenuItem.Header = "窗口透明度（" + Opacity.ToString("P0", CultureInfo.CurrentCulture) + "）";
            UpdatePresetChecks(ZoomMenuItem, _zoom);
            UpdatePresetChecks(OpacityMenuItem, Opacity);
        }

        private void AutoSizeMenuItem_Click(object sender, RoutedEventArgs e)
        {
            FitToCurrentScreen(InitialWorkingAreaUsage, showStatus: true);
        }

        private void ZoomPresetMenuItem_Click(object sender, RoutedEventArgs e)
        {
            // Preset tags are parsed with the invariant culture so "0.25" reads the same under any
            // locale.
            if (sender is not MenuItem
                || sender is not FrameworkElement { Tag: string tag }
                || !double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var zoom))
            {
                return;
            }

            ApplyZoom(zoom, GetWindowCenter(), showStatus: true);
        }

        private void RotateMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: string tag }
                || !int.TryParse(tag, NumberStyles.Integer, CultureInfo.InvariantCulture, out var degrees))
            {
                return;
            }

            RotateImage(degrees);
        }

        private void OpacityMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem { Tag: string tag }
                || !double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
            {
                return;
            }

            Opacity = Math.Clamp(opacity, 0.1, 1.0);
            ShowStatus("透明度 " + Opacity.ToString("P0", CultureInfo.CurrentCulture));
        }

        private void TopmostMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Topmost = TopmostMenuItem.IsChecked;
        }

        private void BorderMenuItem_Click(object sender, RoutedEventArgs e)
        {
            _showBorder = BorderMenuItem.IsChecked;
            OutlineBorder.BorderThickness = _showBorder ? new Thickness(1) : new Thickness(0);
        }

        private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
        {
            CopyImage();
        }

        private void OcrMenuItem_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Any exception from the handler becomes a warning instead of leaving the event
                // handler.
                RecognizeImageTextAction?.Invoke(this);
            }
            catch (Exception ex)
            {
                AppHelper.ShowWarning(
                    "图片文字识别窗口打开失败：" + Environment.NewLine + ex.Message,
                    null);
            }
        }

        private void SaveMenuItem_Click(object sender, RoutedEventArgs e)
        {
            SaveImage();
        }

        private void CloseMenuItem_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Ticks the preset whose tagged value is within 0.005 of the current one. A zoom of 0.749
        /// ticks 75%, and 0.62 ticks none. Items without a numeric tag, such as the auto-size
        /// entry, are skipped.
        /// </summary>
        private static void UpdatePresetChecks(MenuItem parent, double currentValue)
        {
            foreach (var item in parent.Items)
            {
                if (item is not MenuItem menuItem
                    || menuItem.Tag is not string tag
                    || !double.TryParse(tag, NumberStyles.Float, CultureInfo.InvariantCulture, out var presetValue))
                {
                    continue;
                }

                menuItem.IsChecked = Math.Abs(currentValue - presetValue) < 0.005;
            }
        }

        /// <summary>
        /// With a work area of 1920×1040 DIP and usage 0.65, the space is 1248×676. A 2000×1000
        /// base image gives min(0.624, 0.676) = 0.624. The outer Min with 1.0 means fitting only
        /// shrinks and never enlarges a small image.
        /// </summary>
        private void FitToCurrentScreen(double workingAreaUsage, bool showStatus)
        {
            var workArea = DpiHelper.GetScreenWorkAreaDip(this);
            var baseSize = GetBaseImageSize(GetWindowDpi());
            var availableWidth = workArea.Width * workingAreaUsage;
            var availableHeight = workArea.Height * workingAreaUsage;
            var nextZoom = Math.Min(
                1.0,
                Math.Min(availableWidth / baseSize.Width, availableHeight / baseSize.Height));

            ApplyZoom(nextZoom, GetWindowCenter(), showStatus);
        }

        /// <summary>
        /// Restores opacity and rotation and refits the image; topmost and border settings are
        /// kept.
        /// </summary>
        private void ResetView()
        {
            Opacity = 1.0;
            if (_rotation != 0)
            {
                _rotation = 0;
                _displayImageSource = _originalImageSource;
                ApplyDisplayImageSource();
            }

            FitToCurrentScreen(InitialWorkingAreaUsage, showStatus: true);
        }

        private void RotateImage(int degrees)
        {
            if (_isAnimatedGif)
            {
                return;
            }

            // Adds the step and wraps into 0–359: 0 + (−90) gives −90, then 270. 270 + 180 = 450
            // gives 90.
            var normalized = ((_rotation + degrees) % 360 + 360) % 360;
            if (normalized == _rotation)
            {
                return;
            }

            // The centre is taken before the source changes. For 90 or 270 degrees the base size
            // swaps width and height, so reapplying the same zoom resizes the window around the
            // old centre, for example 800×600 to 600×800.
            var center = GetWindowCenter();
            _rotation = normalized;
            _displayImageSource = CreateRotatedImageSource(normalized);
            ApplyDisplayImageSource();

            ApplyZoom(_zoom, center, showStatus: false);
            ShowStatus("旋转 " + normalized.ToString(CultureInfo.CurrentCulture) + "°");
        }

        private BitmapSource CreateRotatedImageSource(int rotation)
        {
            if (rotation == 0)
            {
                return _originalImageSource;
            }

            var transformed = new TransformedBitmap(
                _originalImageSource,
                new RotateTransform(rotation));
            transformed.Freeze();
            return transformed;
        }

        private void ApplyDisplayImageSource()
        {
            // The file path is passed only for animated GIFs; otherwise the display source alone
            // is given.
            GifPlayback.SetSource(ViewerImage, _displayImageSource, _isAnimatedGif ? _sourceFilePath : null);
        }

        private void ZoomFromCenter(double factor)
        {
            ApplyZoom(_zoom * factor, GetWindowCenter(), showStatus: true);
        }

        /// <summary>
        /// Before the first layout the actual size is 0, so the centre is the window's top-left
        /// corner.
        /// </summary>
        private Point GetWindowCenter()
        {
            return new Point(
                Math.Max(0, ActualWidth) / 2,
                Math.Max(0, ActualHeight) / 2);
        }

        /// <summary>
        /// Clamps the zoom, resizes the window to base size × zoom and moves it so the anchor
        /// (window-relative DIPs, default centre) keeps its screen position. Non-finite zooms such
        /// as NaN from a zero-sized division are ignored.
        /// </summary>
        private void ApplyZoom(double requestedZoom, Point? anchor, bool showStatus)
        {
            if (!double.IsFinite(requestedZoom))
            {
                return;
            }

            var dpi = GetWindowDpi();
            var baseSize = GetBaseImageSize(dpi);
            // For an 800×600 base, the upper limit is min(8, 6000/800 = 7.5, 6000/600 = 10) = 7.5.
            // The lower limit is max(0.01, 16/800 = 0.02) = 0.02. It is capped by the upper limit
            // so the clamp range is never inverted for huge images.
            var maximumAllowedByExtent = Math.Min(
                MaximumZoom,
                Math.Min(MaximumWindowExtent / baseSize.Width, MaximumWindowExtent / baseSize.Height));
            var minimumAllowed = Math.Min(
                maximumAllowedByExtent,
                Math.Max(MinimumZoom, MinimumWindowExtent / Math.Max(baseSize.Width, baseSize.Height)));
            var nextZoom = Math.Clamp(requestedZoom, minimumAllowed, maximumAllowedByExtent);

            // Before layout the actual size is 0, so the requested Width and Height are used; the
            // floor of 1 avoids dividing by zero.
            var currentWidth = Math.Max(1, ActualWidth > 0 ? ActualWidth : Width);
            var currentHeight = Math.Max(1, ActualHeight > 0 ? ActualHeight : Height);
            var point = anchor ?? new Point(currentWidth / 2, currentHeight / 2);
            var relativeX = Math.Clamp(point.X / currentWidth, 0, 1);
            var relativeY = Math.Clamp(point.Y / currentHeight, 0, 1);
            // Example: a 400×300 window at (100, 50) with the anchor at (100, 75) has relative
            // position 0.25, 0.25 and screen point (200, 125). At a new size of 1600×1200, Left =
            // 200 − 400 = −200 and Top = 125 − 300 = −175, so the anchor stays put.
            var anchorScreenX = Left + point.X;
            var anchorScreenY = Top + point.Y;

            _zoom = nextZoom;
            Width = Math.Max(1, baseSize.Width * nextZoom);
            Height = Math.Max(1, baseSize.Height * nextZoom);
            Left = anchorScreenX - (Width * relativeX);
            Top = anchorScreenY - (Height * relativeY);

            UpdateBitmapScalingMode();

            if (showStatus)
            {
                ShowStatus("缩放 " + nextZoom.ToString("P0", CultureInfo.CurrentCulture));
            }
        }

        /// <summary>
        /// Converts pixels to DIPs: 1920 pixels at scale 1.5 is 1280 DIP. A zero or negative scale
        /// counts as 1, and each side is at least 1 so divisions by it stay finite.
        /// </summary>
        private Size GetBaseImageSize(DpiScale dpi)
        {
            var dpiX = dpi.DpiScaleX > 0 ? dpi.DpiScaleX : 1;
            var dpiY = dpi.DpiScaleY > 0 ? dpi.DpiScaleY : 1;

            return new Size(
                Math.Max(1, _displayImageSource.PixelWidth / dpiX),
                Math.Max(1, _displayImageSource.PixelHeight / dpiY));
        }

        private DpiScale GetWindowDpi()
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            if (dpi.DpiScaleX <= 0 || dpi.DpiScaleY <= 0)
            {
                return new DpiScale(1, 1);
            }

            return dpi;
        }

        /// <summary>
        /// Sets _zoom from the size the window actually received after layout, using the smaller of
        /// the two axis ratios, so later steps start from what is on screen.
        /// </summary>
        private void SynchronizeZoomFromWindowSize()
        {
            if (!IsLoaded || ActualWidth <= 0 || ActualHeight <= 0)
            {
                return;
            }

            var baseSize = GetBaseImageSize(GetWindowDpi());
            var ratio = Math.Min(ActualWidth / baseSize.Width, ActualHeight / baseSize.Height);
            if (double.IsFinite(ratio) && ratio > 0)
            {
                _zoom = ratio;
                UpdateBitmapScalingMode();
            }
        }

        /// <summary>
        /// At exactly 100% nearest-neighbour keeps pixels sharp; at any other zoom high-quality
        /// resampling is used.
        /// </summary>
        private void UpdateBitmapScalingMode()
        {
            var mode = Math.Abs(_zoom - 1.0) < 0.0001
                ? BitmapScalingMode.NearestNeighbor
                : BitmapScalingMode.HighQuality;
            RenderOptions.SetBitmapScalingMode(ViewerImage, mode);
        }

        private static double GetMoveStep()
        {
            // Shift makes arrow keys move 10 DIP instead of 1.
            return (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift ? 10 : 1;
        }

        private void MoveWindow(double horizontal, double vertical)
        {
            Left += horizontal;
            Top += vertical;
        }

        /// <summary>
        /// Restarting the timer gives each new message the full 850 ms, so rapid changes keep the
        /// overlay visible until the last one expires.
        /// </summary>
        private void ShowStatus(string text)
        {
            StatusText.Text = text;
            StatusOverlay.Visibility = Visibility.Visible;
            _statusTimer.Stop();
            _statusTimer.Start();
        }

        private void StatusTimer_Tick(object? sender, EventArgs e)
        {
            _statusTimer.Stop();
            StatusOverlay.Visibility = Visibility.Collapsed;
        }

        private void CopyImage()
        {
            if (ClipboardHelper.SetImage(GetCurrentFrameSource()))
            {
                AppHelper.ShowSuccess("图片已复制。", null);
            }
            else
            {
                AppHelper.ShowWarning("图片复制失败。", null);
            }
        }

        private void SaveImage()
        {
            var dialog = new Microsoft.Win32.SaveFileDialog
            {
                Title = "图片另存为",
                FileName = "evvovel-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png",
                DefaultExt = ".png",
                Filter = "PNG 图片 (*.png)|*.png|JPEG 图片 (*.jpg;*.jpeg)|*.jpg;*.jpeg|BMP 图片 (*.bmp)|*.bmp|GIF 图片 (*.gif)|*.gif|TIFF 图片 (*.tif;*.tiff)|*.tif;*.tiff",
                FilterIndex = 1,
                AddExtension = true,
                OverwritePrompt = true,
            };

            if (dialog.ShowDialog(this) != true)
            {
                return;
            }

            try
            {
                var filePath = Path.GetFullPath(dialog.FileName);
                var extension = Path.GetExtension(filePath).ToLowerInvariant();
                // The check uses the final file name, so a typed extension outside the filter is
                // rejected with a warning.
                if (extension is not ".png" and not ".jpg" and not ".bmp" and not ".gif" and not ".tif" and not ".jpeg" and not ".tiff")
                {
                    throw new NotSupportedException("仅支持 PNG、JPEG、BMP、GIF 和 TIFF 图片格式。");
                }

                // Saving an animated GIF as a GIF copies the source file so every frame is kept;
                // saving it to its own path does nothing. All other cases encode a single frame,
                // which includes any rotation.
                if (_isAnimatedGif && filePath.IsGifPath() && !string.IsNullOrWhiteSpace(_sourceFilePath))
                {
                    if (!string.Equals(_sourceFilePath, filePath, StringComparison.OrdinalIgnoreCase))
                    {
                        File.Copy(_sourceFilePath!, filePath, overwrite: true);
                    }
                }
                else
                {
                    ImageHelper.SaveToFile(GetCurrentFrameSource(), filePath, 90);
                }

                AppHelper.ShowSuccess("图片已保存：" + dialog.FileName, null);
            }
            catch (Exception ex)
            {
                AppHelper.ShowWarning("图片保存失败：" + Environment.NewLine + ex.Message, null);
            }
        }

        /// <summary>
        /// For an animated GIF the image element's current source is returned, which is the frame
        /// on screen; otherwise the display source, rotated if a rotation is applied.
        /// </summary>
        public BitmapSource GetCurrentFrameSource()
        {
            if (_isAnimatedGif && ViewerImage.Source is BitmapSource currentFrame)
            {
                return currentFrame;
            }
            return _displayImageSource;
        }
    }
}
