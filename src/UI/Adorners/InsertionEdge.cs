/*
 * The edge of an element along which InsertionLineAdorner draws its bar.
 */
namespace ValroTra.UI.Adorners;

/// <summary>
/// 插入线所在的边。
/// </summary>
public enum InsertionEdge
{
    Top,
    Bottom,
    Left,
    Right,
}
