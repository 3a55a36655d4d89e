// Stand-in for HandyControl's Window: a WPF window whose template puts NonClientAreaContent in a bar
// above the content, and shows the title there when ShowTitle is set and the system caption is off.
using System.Windows;

namespace HandyControl.Controls;

public class Window : System.Windows.Window
{
    public static readonly DependencyProperty ShowTitleProperty = DependencyProperty.Register(
        nameof(ShowTitle), typeof(bool), typeof(Window), new PropertyMetadata(true));

    public static readonly DependencyProperty NonClientAreaContentProperty = DependencyProperty.Register(
        nameof(NonClientAreaContent), typeof(object), typeof(Window), new PropertyMetadata(null));

    static Window()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Window), new FrameworkPropertyMetadata(typeof(Window)));
    }

    public bool ShowTitle
    {
        get => (bool)GetValue(ShowTitleProperty);
        set => SetValue(ShowTitleProperty, value);
    }

    public object? NonClientAreaContent
    {
        get => GetValue(NonClientAreaContentProperty);
        set => SetValue(NonClientAreaContentProperty, value);
    }
}
