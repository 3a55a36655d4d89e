/*
 * Takes one snapshot of the whole virtual screen: the pixels as a frozen Bgra32 bitmap, plus the
 * bounds of top-level windows that selection can snap to. Both use physical virtual-screen
 * coordinates, whose origin is negative when monitors sit left of or above the primary. Capture
 * grabs the image first and enumerates windows afterwards. Because the constructor is private,
 * Capture is the only way to build a frame.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Media.Imaging;
using ValroTra.Utilities.Imaging;
using ValroTra.Utilities.Win32;
using WinFormsSystemInformation = System.Windows.Forms.SystemInformation;

namespace ValroTra.Screenshot.Capture;

/// <summary>一次截图获得的冻结背景帧。坐标保持 Windows 虚拟屏幕物理像素坐标。</summary>
internal sealed class ScreenshotFrame {
    private ScreenshotFrame(BitmapSource bitmap, Rectangle virtualScreenBounds, IReadOnlyList<RECT> windowRects) {
        Bitmap = bitmap;
        VirtualScreenBounds = virtualScreenBounds;
        WindowRects = windowRects;
    }

    /// <summary>冻结背景图。</summary>
    public BitmapSource Bitmap { get; }

    /// <summary>虚拟屏幕边界（屏幕坐标）。</summary>
    public Rectangle VirtualScreenBounds { get; }

    /// <summary>屏幕像素边界（同虚拟屏幕边界）。</summary>
    public Int32Rect ScreenPixelBounds =>
        new(VirtualScreenBounds.Left, VirtualScreenBounds.Top, VirtualScreenBounds.Width, VirtualScreenBounds.Height);

    /// <summary>屏幕窗口矩形（用于窗口吸附）。</summary>
    public IReadOnlyList<RECT> WindowRects { get; }

    /// <summary>执行实际屏幕截图。</summary>
    public static ScreenshotFrame Capture() {
        var virtualScreen = WinFormsSystemInformation.VirtualScreen;
        BitmapSource bitmap;
        // The raw capture is disposed once the converted bitmap has been frozen.
        using (var rawBitmap = ScreenCapture.CaptureScreenBounds(virtualScreen)) {
            bitmap = EnsureBgra32(rawBitmap.ToBitmapSource());
            bitmap.Freeze();
        }

        var windowRects = CaptureWindowRects();
        return new ScreenshotFrame(bitmap, virtualScreen, windowRects);
    }

    private static IReadOnlyList<RECT> CaptureWindowRects() {
        var snapshot = new List<RECT>();
        // EnumWindows visits top-level windows in Z order from the top, so the list keeps that
        // order. The callback always returns true, so enumeration runs to the end and filtered
        // windows are skipped rather than ending the walk.
        NativeMethods.EnumWindows((hWnd, _) => {
            if (!NativeMethods.IsWindowVisible(hWnd) || NativeMethods.IsIconic(hWnd)) {
                return true;
            }

            // 排除被 DWM 隐藏（Cloaked）的窗口。
            if (NativeMethods.DwmGetWindowAttribute(
                    hWnd,
                    NativeMethods.DWMWA_CLOAKED,
                    out var cloaked,
                    sizeof(int)) == 0 && cloaked != 0) {
                return true;
            }

            // 忽略不可激活的工具窗口（WS_EX_TOOLWINDOW + WS_EX_NOACTIVATE），如悬浮工具条。
            var exStyle = NativeMethods.GetWindowLongPtr(hWnd, NativeMethods.GWL_EXSTYLE);
            const long toolWindowNoActivate = WindowHelper.WS_EX_TOOLWINDOW | WindowHelper.WS_EX_NOACTIVATE;
            if ((exStyle.ToInt64() & toolWindowNoActivate) == toolWindowNoActivate) {
                return true;
            }

            // Windows whose bounds cannot be read are left out.
            if (WindowHelper.TryGetWindowBounds(hWnd, out var rect)) {
                snapshot.Add(rect);
            }

            return true;
        }, IntPtr.Zero);
        return snapshot.AsReadOnly();
    }

    /// <summary>
    /// Returns a Bgra32 source as is and otherwise wraps it in a converter to Bgra32.
    /// </summary>
    private static BitmapSource EnsureBgra32(BitmapSource source) {
        ArgumentNullException.ThrowIfNull(source);
        if (source.Format == System.Windows.Media.PixelFormats.Bgra32) {
            return source;
        }

        return new FormatConvertedBitmap(source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
    }
}
