/*
 * The tool strip a window shows in its title bar: a pin button that keeps the window on top. The
 * button is bound two-way to the Topmost of the window that hosts the strip, so a window that
 * changes Topmost itself shows it too.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;

namespace ValroTra.UI.Controls;

/// <summary>
/// 标题栏工具条：窗口置顶。
/// </summary>
public sealed class WindowToolsControl : StackPanel
{
    private readonly ToggleButton _topmostButton;

    public WindowToolsControl()
    {
        Orientation = Orientation.Horizontal;
        VerticalAlignment = VerticalAlignment.Center;
        _topmostButton = new ToggleButton
        {
            Width = 28,
            Height = 24,
            Margin = new Thickness(0, 0, 4, 0),
            Background = System.Windows.Media.Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
            ToolTip = "置顶",
            Content = new IconControl { Width = 12, Height = 12, Icon = "fa:Solid_Thumbtack" },
        };
        Children.Add(_topmostButton);
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (Window.GetWindow(this) is { } window)
        {
            _topmostButton.SetBinding(ToggleButton.IsCheckedProperty, new Binding(nameof(Window.Topmost))
            {
                Source = window,
                Mode = BindingMode.TwoWay,
            });
        }
    }
}
