/*
 * Holds the target element together with the OverlayPanel and OverlayAdorner it was created with,
 * and gives typed access to the target. Both Dispatch overloads run the delegate only when it is
 * non-null and the target is of the requested type.
 */
using System;
using System.Windows;

namespace ValroTra.UI.Adorners;

public sealed class OverlayActionContext
{
    internal OverlayActionContext(
        FrameworkElement target,
        OverlayPanel panel,
        OverlayAdorner adorner)
    {
        Target = target;
        Panel = panel;
        Adorner = adorner;
    }

    public FrameworkElement Target { get; }

    public OverlayPanel Panel { get; }

    public OverlayAdorner Adorner { get; }

    public T? As<T>()
        where T : class
    {
        return Target as T;
    }

    /// <summary>
    /// defaultValue is returned both for a null func and for a type mismatch, so the result cannot
    /// tell these two cases apart.
    /// </summary>
    public TResult? Dispatch<TTarget, TResult>(
        Func<TTarget, TResult>? func,
        TResult? defaultValue = default)
        where TTarget : class
    {
        if (func is null)
        {
            return defaultValue;
        }

        if (Target is not TTarget target)
        {
            return defaultValue;
        }

        return func(target);
    }

    public void Dispatch<TTarget>(Action<TTarget>? action)
        where TTarget : class
    {
        if (action is null)
        {
            return;
        }

        if (Target is TTarget target)
        {
            action(target);
        }
    }
}
