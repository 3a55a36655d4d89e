/*
 * Builds toolbar icons as path drawings on a 24-unit canvas, scaled into an 18-pixel Viewbox.
 * Strokes and fills bind to the Foreground of the nearest enclosing button, so an icon follows its
 * button's colors, and they fall back to white when there is no button. The Viewbox fades to 0.38
 * opacity when disabled and ignores hit testing, so clicks reach the button underneath. Each call
 * builds new elements and a new Style, so one returned icon cannot be placed under two parents.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using PathShape = System.Windows.Shapes.Path;

namespace ValroTra.Screenshot.Editing;

/// <summary>截图编辑工具栏的紧凑线框图标工厂，自动跟随控件前景色。</summary>
public static class ScreenshotToolbarIcons {
    /// <summary>按类型创建工具栏图标。</summary>
    public static FrameworkElement Create(ScreenshotToolbarIcon icon) {
        var canvas = new Canvas {
            Width = 24,
            Height = 24
        };
        // Mosaic is drawn from two filled layers, the second at 40% opacity, instead of from
        // stroked outlines.
        if (icon == ScreenshotToolbarIcon.Mosaic) {
            canvas.Children.Add(CreatePath("M3 3 H8 V8 H3 Z M15 3 H20 V8 H15 Z M9 9 H14 V14 H9 Z M3 15 H8 V20 H3 Z M15 15 H20 V20 H15 Z", filled: true));
            canvas.Children.Add(CreatePath("M9 3 H14 V8 H9 Z M3 9 H8 V14 H3 Z M15 9 H20 V14 H15 Z M9 15 H14 V20 H9 Z", filled: true, opacity: 0.4));
        }
        else if (icon == ScreenshotToolbarIcon.Record) {
            canvas.Children.Add(CreatePath("M21 12 A9 9 0 1 0 3 12 A9 9 0 1 0 21 12 Z"));
            // The inner dot of the record icon has a fixed IndianRed fill and does not follow the
            // button's foreground.
            var recordDot = new PathShape {
                Data = Geometry.Parse("M16 12 A4 4 0 1 0 8 12 A4 4 0 1 0 16 12 Z"),
                Fill = Brushes.IndianRed
            };
            canvas.Children.Add(recordDot);
        }
        else {
            // Every other icon is a single stroked path; an enum value without a case throws
            // ArgumentOutOfRangeException.
            var data = icon switch {
                ScreenshotToolbarIcon.Pen => "M4 20 L5 15 L16.5 3.5 A2.12 2.12 0 0 1 19.5 6.5 L8 18 Z M14.5 5.5 L17.5 8.5 M5 15 L8 18",
                ScreenshotToolbarIcon.Rectangle => "M5 4 H19 A1 1 0 0 1 20 5 V19 A1 1 0 0 1 19 20 H5 A1 1 0 0 1 4 19 V5 A1 1 0 0 1 5 4 Z",
                ScreenshotToolbarIcon.Ellipse => "M21 12 A9 7 0 1 0 3 12 A9 7 0 1 0 21 12 Z",
                ScreenshotToolbarIcon.Arrow => "M4 20 L20 4 M10 4 H20 V14",
                ScreenshotToolbarIcon.Text => "M4 7 V5 H20 V7 M12 5 V20 M8 20 H16",
                ScreenshotToolbarIcon.Number => "M21 12 A9 9 0 1 0 3 12 A9 9 0 1 0 21 12 Z M10 9 L12 7 V17 M10 17 H14",
                ScreenshotToolbarIcon.Undo => "M8 4 L4 8 L8 12 M4 8 H14 A6 6 0 0 1 14 20 H11",
                ScreenshotToolbarIcon.Redo => "M16 4 L20 8 L16 12 M20 8 H10 A6 6 0 0 0 10 20 H13",
                ScreenshotToolbarIcon.Clear => "M4 7 H20 M9 7 V4 H15 V7 M6 7 L7 21 H17 L18 7 M10 11 V17 M14 11 V17",
                ScreenshotToolbarIcon.Extension => "M4 4 H10 V10 H4 Z M14 4 H20 V10 H14 Z M4 14 H10 V20 H4 Z M17 14 V20 M14 17 H20",
                ScreenshotToolbarIcon.Close => "M6 6 L18 18 M18 6 L6 18",
                ScreenshotToolbarIcon.LongScreenshot => "M8 21 H5 V3 H19 V21 H16 M12 8 V21 M9 18 L12 21 L15 18",
                ScreenshotToolbarIcon.Save => "M3 3 H17 L21 7 V21 H3 Z M7 3 V9 H16 V3 M7 21 V14 H17 V21",
                ScreenshotToolbarIcon.Copy => "M8 5 V3 H21 V16 H19 M3 7 H17 V21 H3 Z",
                ScreenshotToolbarIcon.Confirm => "M4 12 L9 17 L20 6",
                ScreenshotToolbarIcon.Stop => "M21 12 A9 9 0 1 0 3 12 A9 9 0 1 0 21 12 Z M9 9 H15 V15 H9 Z",
                ScreenshotToolbarIcon.Pin => "M8 3 H16 M9 3 V9 L6 13 H18 L15 9 V3 M12 13 V21",
                ScreenshotToolbarIcon.Ocr => "M8 3 H3 V8 M16 3 H21 V8 M3 16 V21 H8 M21 16 V21 H16 M8 9 H16 M12 9 V17",
                _ => throw new ArgumentOutOfRangeException(nameof(icon), icon, null)
            };
            canvas.Children.Add(CreatePath(data));
        }

        var viewbox = new Viewbox {
            Width = 18,
            Height = 18,
            Child = canvas,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            IsHitTestVisible = false,
            Style = new Style(typeof(Viewbox)) {
                Triggers = {
                    new Trigger {
                        // This trigger fires when the button is disabled, because the Viewbox
                        // inherits the disabled state from its button.
                        Property = UIElement.IsEnabledProperty,
                        Value = false,
                        Setters = { new Setter(UIElement.OpacityProperty, 0.38) }
                    }
                }
            }
        };
        return viewbox;
    }

    /// <summary>
    /// Stroke styling is set even on filled paths, but those get no Stroke binding, so only the
    /// bound Fill shows.
    /// </summary>
    private static PathShape CreatePath(string data, bool filled = false, double opacity = 1) {
        var path = new PathShape {
            Data = Geometry.Parse(data),
            StrokeThickness = 2.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            StrokeLineJoin = PenLineJoin.Round,
            Opacity = opacity
        };
        // Ancestor level 1 selects the closest ButtonBase above the path; FallbackValue applies
        // when the binding cannot find one.
        path.SetBinding(
            filled ? Shape.FillProperty : Shape.StrokeProperty,
            new Binding("Foreground") {
                RelativeSource = new RelativeSource(
                    RelativeSourceMode.FindAncestor,
                    typeof(System.Windows.Controls.Primitives.ButtonBase),
                    1),
                FallbackValue = Brushes.White
            });
        return path;
    }
}
