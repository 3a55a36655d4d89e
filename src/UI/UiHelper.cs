/*
 * Tree walks the windows share: ancestors of an element (through the visual tree, and the logical
 * tree for content elements such as a Run, which have no visual parent), the DataContext of the
 * nearest ancestor that carries a given type, all visual descendants of a type, an item's
 * container, and a focus call that also moves keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace ValroTra.UI;

/// <summary>
/// 可视树与焦点辅助方法。
/// </summary>
public static class UiHelper
{
    /// <summary>
    /// 从元素自身开始向上查找第一个 T。
    /// </summary>
    public static T? FindAncestor<T>(DependencyObject? element) where T : DependencyObject
    {
        for (var current = element; current is not null; current = GetParent(current))
        {
            if (current is T match)
            {
                return match;
            }
        }

        return null;
    }

    /// <summary>
    /// 在路由事件的原始来源上查找 T；includeSelf 为 false 时跳过原始来源本身。
    /// </summary>
    public static T? FindOriginalSourceAncestor<T>(RoutedEventArgs e, bool includeSelf = true) where T : DependencyObject
    {
        ArgumentNullException.ThrowIfNull(e);
        if (e.OriginalSource is not DependencyObject source)
        {
            return null;
        }

        return FindAncestor<T>(includeSelf ? source : GetParent(source));
    }

    /// <summary>
    /// 从元素自身向上查找第一个 DataContext 为 T 的元素，返回该 DataContext。
    /// </summary>
    public static T? FindAncestorDataContext<T>(DependencyObject? element) where T : class
    {
        for (var current = element; current is not null; current = GetParent(current))
        {
            if (current is FrameworkElement { DataContext: T elementDataContext })
            {
                return elementDataContext;
            }

            if (current is FrameworkContentElement { DataContext: T contentDataContext })
            {
                return contentDataContext;
            }
        }

        return null;
    }

    /// <summary>
    /// 按可视树深度优先顺序返回所有 T 类型的后代（不含自身）。
    /// </summary>
    public static IEnumerable<T> FindAllChildren<T>(DependencyObject? parent) where T : DependencyObject
    {
        if (parent is not (Visual or Visual3D))
        {
            yield break;
        }

        var count = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T match)
            {
                yield return match;
            }

            foreach (var descendant in FindAllChildren<T>(child))
            {
                yield return descendant;
            }
        }
    }

    /// <summary>
    /// node 是否位于 ancestor 之下；includeSelf 为 true 时 node 与 ancestor 相同也算。
    /// </summary>
    public static bool IsDescendantOf(DependencyObject? node, DependencyObject ancestor, bool includeSelf = true)
    {
        ArgumentNullException.ThrowIfNull(ancestor);
        for (var current = includeSelf ? node : node is null ? null : GetParent(node);
             current is not null;
             current = GetParent(current))
        {
            if (ReferenceEquals(current, ancestor))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// 取得条目的容器；尚未生成容器时返回 null。
    /// </summary>
    public static T? GetItemContainer<T>(ItemsControl itemsControl, object? item) where T : DependencyObject
    {
        ArgumentNullException.ThrowIfNull(itemsControl);
        return item is null ? null : itemsControl.ItemContainerGenerator.ContainerFromItem(item) as T;
    }

    /// <summary>
    /// 让元素获得逻辑焦点和键盘焦点；null 时不做任何事。
    /// </summary>
    public static void SetFocus(IInputElement? element)
    {
        if (element is null)
        {
            return;
        }

        element.Focus();
        Keyboard.Focus(element);
    }

    private static DependencyObject? GetParent(DependencyObject element)
    {
        if (element is Visual or Visual3D)
        {
            return VisualTreeHelper.GetParent(element) ?? LogicalTreeHelper.GetParent(element);
        }

        return element is FrameworkContentElement content
            ? content.Parent
            : LogicalTreeHelper.GetParent(element);
    }
}
