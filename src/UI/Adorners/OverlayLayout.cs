/*
 * Mutable placement settings for the overlay: orientation, an anchor that defaults to the top
 * right, and an offset that defaults to zero.
 */
using System.Windows;

namespace ValroTra.UI.Adorners;

public sealed class OverlayLayout
{
    public OverlayOrientation Orientation { get; set; }

    public OverlayAnchor Anchor { get; set; } = OverlayAnchor.TopRight;

    public Point Offset { get; set; } = new(0.0, 0.0);
}
