// Stand-in for HandyControl's WatermarkTextBox: a WPF TextBox whose template shows InfoElement.Placeholder while empty.
namespace HandyControl.Controls;

public class WatermarkTextBox : System.Windows.Controls.TextBox
{
    static WatermarkTextBox()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(WatermarkTextBox), new System.Windows.FrameworkPropertyMetadata(typeof(WatermarkTextBox)));
    }
}
