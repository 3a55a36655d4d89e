/*
 * The direction in which an OverlayPanel lines up its items.
 */
namespace ValroTra.UI.Adorners;

/// <summary>
/// 悬浮操作条的排列方向。
/// </summary>
public enum OverlayOrientation
{
    Horizontal,
    Vertical,
}
