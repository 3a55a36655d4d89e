/*
 * The corner of the target element at which an OverlayAdorner places its panel.
 */
namespace ValroTra.UI.Adorners;

/// <summary>
/// 悬浮操作条停靠的角。
/// </summary>
public enum OverlayAnchor
{
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight,
}
