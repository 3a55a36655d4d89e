/*
 * Pairs an overlay element with an optional rule that decides, for a given context, whether the
 * element shows; RefreshVisibility applies that rule to the element and returns the outcome.
 */
using System;
using System.Windows;

namespace ValroTra.UI.Adorners;

internal sealed class OverlayItem
{
    private readonly UIElement _element;
    private readonly Func<OverlayActionContext, bool>? _visibleWhen;

    internal OverlayItem(
        UIElement element,
        Func<OverlayActionContext, bool>? visibleWhen = null)
    {
        ArgumentNullException.ThrowIfNull(element);

        _element = element;
        _visibleWhen = visibleWhen;
    }

    public bool RefreshVisibility(OverlayActionContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // With no rule the item is always visible, and a hidden item is Collapsed, so it takes no
        // layout space.
        var actionAllowed = _visibleWhen?.Invoke(context) ?? true;

        _element.Visibility = actionAllowed
            ? Visibility.Visible
            : Visibility.Collapsed;

        return actionAllowed;
    }
}
