// Stand-in for HandyControl's TextBox: a WPF TextBox whose template shows InfoElement.Placeholder while empty.
namespace HandyControl.Controls;

public class TextBox : System.Windows.Controls.TextBox
{
    static TextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextBox), new System.Windows.FrameworkPropertyMetadata(typeof(TextBox)));
    }
}
