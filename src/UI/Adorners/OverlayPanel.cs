/*
 * The strip of action elements that an OverlayAdorner shows over its target: a rounded border
 * drawn from an OverlayStyle around the items, lined up as the OverlayLayout says. Each item may
 * carry a rule that hides it for a given target; RefreshVisibility applies every rule and tells
 * whether anything is left to show.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValroTra.UI.Adorners;

/// <summary>
/// 悬浮操作条。
/// </summary>
public sealed class OverlayPanel : Border
{
    private readonly StackPanel _items;
    private readonly List<OverlayItem> _overlayItems = [];

    public OverlayPanel(OverlayLayout? layout = null, OverlayStyle? style = null)
    {
        Layout = layout ?? new OverlayLayout();
        OverlayStyle = style ?? new OverlayStyle();
        _items = new StackPanel
        {
            Orientation = Layout.Orientation == OverlayOrientation.Vertical ? Orientation.Vertical : Orientation.Horizontal,
        };
        Padding = OverlayStyle.Padding;
        Background = OverlayStyle.Background;
        BorderBrush = OverlayStyle.BorderBrush;
        BorderThickness = OverlayStyle.BorderThickness;
        CornerRadius = OverlayStyle.CornerRadius;
        Child = _items;
    }

    public OverlayLayout Layout { get; }

    public OverlayStyle OverlayStyle { get; }

    /// <summary>
    /// Adds an element; visibleWhen, when given, decides per target whether it shows.
    /// </summary>
    public void Add(UIElement element, Func<OverlayActionContext, bool>? visibleWhen = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        if (_items.Children.Count > 0 && element is FrameworkElement framework)
        {
            framework.Margin = Layout.Orientation == OverlayOrientation.Vertical
                ? new Thickness(0, OverlayStyle.ItemSpacing, 0, 0)
                : new Thickness(OverlayStyle.ItemSpacing, 0, 0, 0);
        }

        _items.Children.Add(element);
        _overlayItems.Add(new OverlayItem(element, visibleWhen));
    }

    /// <summary>
    /// Applies every item's rule; true when at least one item is visible.
    /// </summary>
    public bool RefreshVisibility(OverlayActionContext context)
    {
        var anyVisible = false;
        foreach (var item in _overlayItems)
        {
            anyVisible |= item.RefreshVisibility(context);
        }

        return anyVisible;
    }
}
