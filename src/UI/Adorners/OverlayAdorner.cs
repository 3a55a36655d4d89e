/*
 * Shows an OverlayPanel over a target element while the pointer is on the target or on the panel:
 * it fades in when the pointer enters and at least one item is visible for the target, and fades
 * out when the pointer has left both. The panel sits at the layout's anchor corner, moved by the
 * layout's offset (inwards from that corner), and follows the target's size.
 */
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ValroTra.UI.Adorners;

/// <summary>
/// 目标元素上的悬浮操作条装饰层。
/// </summary>
public sealed class OverlayAdorner : Adorner
{
    private readonly FrameworkElement _target;
    private readonly AdornerLayer _layer;
    private readonly OverlayActionContext _context;

    private OverlayAdorner(FrameworkElement target, AdornerLayer layer, OverlayPanel panel)
        : base(target)
    {
        _target = target;
        _layer = layer;
        Panel = panel;
        _context = new OverlayActionContext(target, panel, this);
        AddVisualChild(panel);
        Opacity = panel.OverlayStyle.HiddenOpacity;
        IsHitTestVisible = false;
        target.MouseEnter += OnPointerChanged;
        target.MouseLeave += OnPointerChanged;
        MouseLeave += OnPointerChanged;
    }

    public OverlayPanel Panel { get; }

    /// <summary>
    /// Puts the panel in the target's adorner layer; the target must lie under an AdornerDecorator.
    /// </summary>
    public static OverlayAdorner Attach(FrameworkElement target, OverlayPanel panel)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(panel);
        var layer = AdornerLayer.GetAdornerLayer(target)
            ?? throw new InvalidOperationException("找不到 AdornerLayer。请确认目标已在可视树中，并存在 AdornerDecorator。");
        var adorner = new OverlayAdorner(target, layer, panel);
        layer.Add(adorner);
        return adorner;
    }

    public void Detach()
    {
        _target.MouseEnter -= OnPointerChanged;
        _target.MouseLeave -= OnPointerChanged;
        MouseLeave -= OnPointerChanged;
        _layer.Remove(this);
    }

    protected override int VisualChildrenCount => 1;

    protected override Visual GetVisualChild(int index) => Panel;

    protected override Size MeasureOverride(Size constraint)
    {
        Panel.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return _target.RenderSize;
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var size = Panel.DesiredSize;
        var layout = Panel.Layout;
        var x = layout.Anchor is OverlayAnchor.TopLeft or OverlayAnchor.BottomLeft
            ? layout.Offset.X
            : finalSize.Width - size.Width - layout.Offset.X;
        var y = layout.Anchor is OverlayAnchor.TopLeft or OverlayAnchor.TopRight
            ? layout.Offset.Y
            : finalSize.Height - size.Height - layout.Offset.Y;
        Panel.Arrange(new Rect(new Point(x, y), size));
        return finalSize;
    }

    private void OnPointerChanged(object sender, MouseEventArgs e)
    {
        var show = (_target.IsMouseOver || IsMouseOver) && Panel.RefreshVisibility(_context);
        IsHitTestVisible = show;
        var style = Panel.OverlayStyle;
        BeginAnimation(OpacityProperty, new DoubleAnimation(show ? style.VisibleOpacity : style.HiddenOpacity, style.FadeDuration));
    }
}
