/*
 * Draws one icon, given as Icon, centered and scaled to fit the control. A Font Awesome text
 * ("fa:Style_Name[:#color]" or a bare name, see FontAwesomeIcons) is drawn as the glyph's outline
 * from the shipped font, in the given color or else in Foreground; a glyph that the requested
 * style's font lacks falls back to the solid font. Any other text that IconImageLoader can
 * resolve (URL, image or SVG file, shell icon, pack resource) is loaded asynchronously at
 * PreferredIconPixels, or at the control's size in device pixels when that is 0, and drawn once it
 * arrives; a newer Icon cancels the older load. Without a size of its own the control measures 16
 * by 16. Icon takes any value and keeps its text: the property is a string, so a binding's
 * StringFormat (such as "icon:{0}") applies to it.
 */
using System.IO;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValroTra.UI.Controls;

/// <summary>
/// 图标控件：Font Awesome 字形、图片、文件或程序图标。
/// </summary>
public sealed class IconControl : FrameworkElement
{
    private const double GlyphEmSize = 100;
    private const string FontFolder = "pack://application:,,,/ValroTra;component/Fonts/";

    private static readonly Lazy<GlyphTypeface?> SolidFont = new(() => LoadFont("fa-solid-900.ttf"));
    private static readonly Lazy<GlyphTypeface?> RegularFont = new(() => LoadFont("fa-regular-400.ttf"));
    private static readonly Dictionary<(FontAwesomeStyle, char), Geometry?> GlyphCache = new();

    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(
        nameof(Icon),
        typeof(string),
        typeof(IconControl),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnIconChanged));

    public static readonly DependencyProperty PreferredIconPixelsProperty = DependencyProperty.Register(
        nameof(PreferredIconPixels),
        typeof(int),
        typeof(IconControl),
        new FrameworkPropertyMetadata(0, OnIconChanged));

    /// <summary>
    /// Inherited like a text foreground, so an icon takes its button's color.
    /// </summary>
    public static readonly DependencyProperty ForegroundProperty = TextElement.ForegroundProperty.AddOwner(
        typeof(IconControl),
        new FrameworkPropertyMetadata(
            SystemColors.ControlTextBrush,
            FrameworkPropertyMetadataOptions.Inherits | FrameworkPropertyMetadataOptions.AffectsRender));

    private Geometry? _glyph;
    private Brush? _glyphBrush;
    private ImageSource? _image;
    private string? _pendingImageText;
    private CancellationTokenSource? _loadCancellation;
    private bool _loadQueued;

    /// <summary>
    /// 图标：Font Awesome 文字、图片路径或网址、"icon:" 程序图标；其他值取其文字。
    /// </summary>
    public object? Icon
    {
        get => GetValue(IconProperty);
        set => SetValue(IconProperty, value as string ?? value?.ToString());
    }

    /// <summary>
    /// 加载图片时的解码像素；0 表示按控件大小。
    /// </summary>
    public int PreferredIconPixels
    {
        get => (int)GetValue(PreferredIconPixelsProperty);
        set => SetValue(PreferredIconPixelsProperty, value);
    }

    public Brush? Foreground
    {
        get => (Brush?)GetValue(ForegroundProperty);
        set => SetValue(ForegroundProperty, value);
    }

    protected override Size MeasureOverride(Size availableSize)
        => new(Math.Min(16, availableSize.Width), Math.Min(16, availableSize.Height));

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = RenderSize;
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        if (_glyph is { } glyph)
        {
            var bounds = glyph.Bounds;
            if (bounds.IsEmpty)
            {
                return;
            }

            // One em fills the smaller side; a glyph wider than an em is shrunk to fit.
            var scale = Math.Min(size.Width, size.Height) / Math.Max(GlyphEmSize, Math.Max(bounds.Width, bounds.Height));
            var x = (size.Width - bounds.Width * scale) / 2 - bounds.X * scale;
            var y = (size.Height - bounds.Height * scale) / 2 - bounds.Y * scale;
            drawingContext.PushTransform(new MatrixTransform(scale, 0, 0, scale, x, y));
            drawingContext.DrawGeometry(_glyphBrush ?? Foreground, null, glyph);
            drawingContext.Pop();
        }
        else if (_image is { Width: > 0, Height: > 0 } image)
        {
            var scale = Math.Min(size.Width / image.Width, size.Height / image.Height);
            var width = image.Width * scale;
            var height = image.Height * scale;
            drawingContext.DrawImage(image, new Rect((size.Width - width) / 2, (size.Height - height) / 2, width, height));
        }
    }

    private static void OnIconChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((IconControl)d).UpdateIcon();

    private void UpdateIcon()
    {
        _loadCancellation?.Cancel();
        _loadCancellation = null;
        _glyph = null;
        _glyphBrush = null;
        _image = null;
        _pendingImageText = null;

        switch (Icon)
        {
            case string text when FontAwesomeIcons.TryParse(text, out var style, out var glyph, out var color):
                _glyph = GetGlyph(style, glyph);
                _glyphBrush = CreateBrush(color);
                break;
            case string text when IconImageLoader.CanResolve(text):
                _pendingImageText = text;
                // Queued so that the size and PreferredIconPixels set after Icon in the same
                // initializer are known when the load starts.
                if (!_loadQueued)
                {
                    _loadQueued = true;
                    Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(LoadImage));
                }
                break;
        }

        InvalidateVisual();
    }

    private async void LoadImage()
    {
        _loadQueued = false;
        if (_pendingImageText is not { } text)
        {
            return;
        }

        var cancellation = new CancellationTokenSource();
        _loadCancellation = cancellation;
        try
        {
            var image = await IconImageLoader.ResolveAsync(text, GetDecodePixels(), cancellation.Token);
            if (!cancellation.IsCancellationRequested)
            {
                _image = image;
                InvalidateVisual();
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private int GetDecodePixels()
    {
        if (PreferredIconPixels > 0)
        {
            return PreferredIconPixels;
        }

        var dips = Math.Max(double.IsNaN(Width) ? ActualWidth : Width, double.IsNaN(Height) ? ActualHeight : Height);
        return dips > 0 ? (int)Math.Ceiling(dips * VisualTreeHelper.GetDpi(this).PixelsPerDip) : 32;
    }

    private static Brush? CreateBrush(string? color)
    {
        Color value;
        try
        {
            if (color is null || ColorConverter.ConvertFromString(color) is not Color parsed)
            {
                return null;
            }

            value = parsed;
        }
        catch (FormatException)
        {
            // A color that can't be read leaves the glyph in Foreground.
            return null;
        }

        var brush = new SolidColorBrush(value);
        brush.Freeze();
        return brush;
    }

    private static Geometry? GetGlyph(FontAwesomeStyle style, char codePoint)
    {
        lock (GlyphCache)
        {
            if (!GlyphCache.TryGetValue((style, codePoint), out var geometry))
            {
                geometry = CreateGlyph(style == FontAwesomeStyle.Regular ? RegularFont.Value : SolidFont.Value, codePoint)
                    ?? CreateGlyph(SolidFont.Value, codePoint);
                GlyphCache[(style, codePoint)] = geometry;
            }

            return geometry;
        }
    }

    private static Geometry? CreateGlyph(GlyphTypeface? font, char codePoint)
    {
        if (font is null || !font.CharacterToGlyphMap.TryGetValue(codePoint, out var index))
        {
            return null;
        }

        var geometry = font.GetGlyphOutline(index, GlyphEmSize, GlyphEmSize);
        geometry.Freeze();
        return geometry;
    }

    private static GlyphTypeface? LoadFont(string fileName)
    {
        try
        {
            return new GlyphTypeface(new Uri(FontFolder + fileName));
        }
        catch (Exception ex) when (ex is IOException or UriFormatException or NotSupportedException)
        {
            return null;
        }
    }
}
