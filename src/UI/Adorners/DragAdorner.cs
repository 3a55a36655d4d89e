/*
 * Shows what is being dragged: a translucent picture of the source element with a label under it,
 * drawn in the adorner layer of a root element and moved with the pointer. The picture keeps the
 * point where the pointer grabbed the source under the pointer. The adorner takes no hit tests, so
 * drag-over and drop still reach the elements beneath it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValroTra.UI.Adorners;

/// <summary>
/// 拖动预览装饰层。
/// </summary>
public sealed class DragAdorner : Adorner
{
    private readonly AdornerLayer _layer;
    private readonly Point _offset;
    private readonly StackPanel _visual;
    private Point _position;

    private DragAdorner(UIElement root, AdornerLayer layer, UIElement source, Point offset, double opacity, string label)
        : base(root)
    {
        _layer = layer;
        _offset = offset;
        IsHitTestVisible = false;
        var size = source.RenderSize;
        _visual = new StackPanel { Opacity = opacity };
        _visual.Children.Add(new Border
        {
            Width = size.Width,
            Height = size.Height,
            Background = new VisualBrush(source) { Stretch = Stretch.None, AlignmentX = AlignmentX.Left, AlignmentY = AlignmentY.Top },
        });
        if (!string.IsNullOrEmpty(label))
        {
            _visual.Children.Add(new Border
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(6, 2, 6, 2),
                CornerRadius = new CornerRadius(3),
                Background = SystemColors.HighlightBrush,
                Child = new TextBlock { Text = label, Foreground = SystemColors.HighlightTextBrush },
            });
        }

        AddVisualChild(_visual);
    }

    /// <summary>
    /// offset is the grab point inside source; the root must lie under an AdornerDecorator.
    /// </summary>
    public static DragAdorner Attach(UIElement root, UIElement source, Point offset, double opacity, string label)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(source);
        var layer = AdornerLayer.GetAdornerLayer(root)
            ?? throw new InvalidOperationException("找不到 AdornerLayer。请确认 root 已在可视树中，并存在 AdornerDecorator。");
        var adorner = new DragAdorner(root, layer, source, offset, opacity, label);
        layer.Add(adorner);
        return adorner;
    }

    /// <summary>
    /// Removes the adorner; null does nothing.
    /// </summary>
    public static void Detach(DragAdorner? adorner)
        => adorner?._layer.Remove(adorner);

    /// <summary>
    /// Moves the picture to the pointer position, in the root's coordinates.
    /// </summary>
    public void UpdatePosition(Point position)
    {
        _position = position;
        _layer.Update(AdornedElement);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => _visual;

    protected override Size MeasureOverride(Size constraint)
    {
        _visual.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return AdornedElement.RenderSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        _visual.Arrange(new Rect(_visual.DesiredSize));
        return finalSize;
    }

    public override GeneralTransform GetDesiredTransform(GeneralTransform transform)
    {
        var result = new GeneralTransformGroup();
        result.Children.Add(base.GetDesiredTransform(transform));
        result.Children.Add(new TranslateTransform(_position.X - _offset.X, _position.Y - _offset.Y));
        return result;
    }
}
