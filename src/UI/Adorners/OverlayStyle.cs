/*
 * Mutable appearance settings for the overlay, with default padding and item spacing of 4, a
 * border of thickness 1 and a corner radius of 6.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace ValroTra.UI.Adorners;

public sealed class OverlayStyle
{
    public Thickness Padding { get; set; } = new(4);

    public double ItemSpacing { get; set; } = 4;

    /// <summary>
    /// Each instance creates its own brushes, so changing one style's brush leaves other styles
    /// untouched.
    /// </summary>
    public Brush Background { get; set; } = new SolidColorBrush(
        Color.FromArgb(210, 32, 32, 32));

    public Brush BorderBrush { get; set; } = new SolidColorBrush(
        Color.FromArgb(100, 255, 255, 255));

    public Thickness BorderThickness { get; set; } = new(1);

    public CornerRadius CornerRadius { get; set; } = new(6);

    /// <summary>
    /// Opacity targets for the shown and hidden states, alongside a 120 ms fade; the setters do no
    /// range checks.
    /// </summary>
    public double VisibleOpacity { get; set; } = 1.0;

    public double HiddenOpacity { get; set; } = 0;

    public TimeSpan FadeDuration { get; set; } = TimeSpan.FromMilliseconds(120);
}
