// Stand-in for HandyControl's InfoElement: the placeholder text that its text boxes show while empty.
using System.Windows;

namespace HandyControl.Controls;

/// <summary>
/// Attached properties read by the templates of TextBox and WatermarkTextBox.
/// </summary>
public static class InfoElement
{
    public static readonly DependencyProperty PlaceholderProperty = DependencyProperty.RegisterAttached(
        "Placeholder",
        typeof(string),
        typeof(InfoElement),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.Inherits));

    public static string GetPlaceholder(DependencyObject element) => (string)element.GetValue(PlaceholderProperty);

    public static void SetPlaceholder(DependencyObject element, string value) => element.SetValue(PlaceholderProperty, value);
}
