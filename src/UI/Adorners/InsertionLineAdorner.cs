/*
 * Draws a solid bar along one edge of an element in its adorner layer, to mark where a dragged
 * item will be inserted. Attach checks the arguments, finds the element's adorner layer, builds
 * the adorner and adds it, and Detach removes it once. On each render the bar is worked out again
 * from the element's current render size, so it follows resizes without being attached again. The
 * adorner takes no hit tests, so drag input still reaches the elements beneath it.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace ValroTra.UI.Adorners;

public sealed class InsertionLineAdorner : Adorner
{
    /// <summary>
    /// Set by the constructor and cleared by Detach; null means the adorner is already detached, so
    /// further Detach calls do nothing.
    /// </summary>
    private AdornerLayer? _layer;

    private InsertionLineAdorner(
        UIElement adornedElement,
        AdornerLayer layer,
        InsertionEdge edge,
        Brush lineBrush,
        double lineThickness,
        double inset)
        : base(adornedElement)
    {
        _layer = layer;
        Edge = edge;
        LineBrush = lineBrush;
        LineThickness = lineThickness;
        Inset = inset;

        // Lets mouse and drag input pass through to the adorned element instead of stopping at the
        // bar.
        IsHitTestVisible = false;
        // Pixel snapping and layout rounding keep a bar a few pixels thick sharp instead of
        // blurred across device pixels.
        SnapsToDevicePixels = true;
        UseLayoutRounding = true;
    }

    public InsertionEdge Edge { get; }

    public Brush LineBrush { get; }

    public double LineThickness { get; }

    public double Inset { get; }

    public static InsertionLineAdorner Attach(
        UIElement adornedElement,
        InsertionEdge edge,
        Brush? lineBrush = null,
        double lineThickness = 3d,
        double inset = 4d)
    {
        ArgumentNullException.ThrowIfNull(adornedElement);

        // Written as a negation so that NaN is rejected too: NaN > 0 is false, so the check
        // throws.
        if (!(lineThickness > 0))
        {
            throw new ArgumentOutOfRangeException(nameof(lineThickness));
        }

        if (!(inset >= 0))
        {
            throw new ArgumentOutOfRangeException(nameof(inset));
        }

        // This is null when no AdornerDecorator lies above the element, for example before the
        // element is placed in a window's visual tree.
        var layer = AdornerLayer.GetAdornerLayer(adornedElement);
        if (layer is null)
        {
            throw new InvalidOperationException(
                "找不到 AdornerLayer。请确认 adornedElement 已在可视树中，并存在 AdornerDecorator。");
        }

        var adorner = new InsertionLineAdorner(
            adornedElement,
            layer,
            edge,
            lineBrush ?? SystemColors.HighlightBrush,
            lineThickness,
            inset);

        layer.Add(adorner);
        return adorner;
    }

    public void Detach()
    {
        var layer = _layer;

        if (layer is null)
        {
            return;
        }

        // Cleared before Remove, so a second call returns early instead of removing the adorner
        // again.
        _layer = null;
        layer.Remove(this);
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var size = AdornedElement.RenderSize;

        // An element that is collapsed or not yet measured has zero size and gets no bar.
        if (size.Width <= 0 || size.Height <= 0)
        {
            return;
        }

        var lineRect = GetLineRect(size);

        if (lineRect.IsEmpty || lineRect.Width <= 0 || lineRect.Height <= 0)
        {
            return;
        }

        drawingContext.DrawRectangle(LineBrush, pen: null, lineRect);
    }

    private Rect GetLineRect(Size size)
    {
        // The inset is taken off both ends of the bar and the result is clamped at zero. A
        // 100-wide element with inset 4 gives a 92-wide bar, while an element narrower than 8
        // gives a zero-length bar that OnRender skips.
        var contentWidth = Math.Max(0, size.Width - Inset * 2);
        var contentHeight = Math.Max(0, size.Height - Inset * 2);

        // The thickness is capped at the element's size across the bar, so with the default of 3
        // an element only 2 high gets a top or bottom bar 2 high that stays inside it.
        var horizontalThickness = Math.Min(LineThickness, size.Height);
        var verticalThickness = Math.Min(LineThickness, size.Width);

        // Bottom and Right place the bar flush with the far edge by subtracting its thickness.
        // With the defaults on a 100×30 element, Bottom gives Rect(4, 27, 92, 3), and any value
        // outside the four edges gives Rect.Empty, which is never drawn.
        return Edge switch
        {
            InsertionEdge.Top => new Rect(
                x: Inset,
                y: 0,
                width: contentWidth,
                height: horizontalThickness),

            InsertionEdge.Bottom => new Rect(
                x: Inset,
                y: size.Height - horizontalThickness,
                width: contentWidth,
                height: horizontalThickness),

            InsertionEdge.Left => new Rect(
                x: 0,
                y: Inset,
                width: verticalThickness,
                height: contentHeight),

            InsertionEdge.Right => new Rect(
                x: size.Width - verticalThickness,
                y: Inset,
                width: verticalThickness,
                height: contentHeight),

            _ => Rect.Empty
        };
    }
}
