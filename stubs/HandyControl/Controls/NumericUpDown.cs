// Stand-in for HandyControl's NumericUpDown: a number box with step buttons, kept between Minimum and Maximum.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using HandyControl.Interactivity;

namespace HandyControl.Controls;

/// <summary>
/// Edits a double in its template's PART_TextBox. Typed text is taken on Enter or when the box
/// loses focus; text that is no number is replaced by the current value. The template's buttons
/// send ControlCommands.Prev and Next, which step Value down or up by one.
/// </summary>
[TemplatePart(Name = TextBoxPartName, Type = typeof(System.Windows.Controls.TextBox))]
public class NumericUpDown : Control
{
    private const string TextBoxPartName = "PART_TextBox";
    private const double Increment = 1;

    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(NumericUpDown),
        new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnValueChanged, CoerceValue));

    public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
        nameof(Minimum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MinValue, OnRangeChanged));

    public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
        nameof(Maximum), typeof(double), typeof(NumericUpDown), new PropertyMetadata(double.MaxValue, OnRangeChanged));

    private System.Windows.Controls.TextBox? _textBox;

    static NumericUpDown()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(NumericUpDown), new FrameworkPropertyMetadata(typeof(NumericUpDown)));
    }

    public NumericUpDown()
    {
        CommandBindings.Add(new CommandBinding(ControlCommands.Prev, (_, e) => Step(-Increment, e)));
        CommandBindings.Add(new CommandBinding(ControlCommands.Next, (_, e) => Step(Increment, e)));
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum
    {
        get => (double)GetValue(MinimumProperty);
        set => SetValue(MinimumProperty, value);
    }

    public double Maximum
    {
        get => (double)GetValue(MaximumProperty);
        set => SetValue(MaximumProperty, value);
    }

    public override void OnApplyTemplate()
    {
        if (_textBox != null)
        {
            _textBox.LostKeyboardFocus -= TextBox_LostKeyboardFocus;
            _textBox.KeyDown -= TextBox_KeyDown;
        }

        base.OnApplyTemplate();
        _textBox = GetTemplateChild(TextBoxPartName) as System.Windows.Controls.TextBox;
        if (_textBox != null)
        {
            _textBox.LostKeyboardFocus += TextBox_LostKeyboardFocus;
            _textBox.KeyDown += TextBox_KeyDown;
            ShowValue();
        }
    }

    private void Step(double delta, ExecutedRoutedEventArgs e)
    {
        CommitText();
        SetCurrentValue(ValueProperty, Value + delta);
        e.Handled = true;
    }

    private void TextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitText();
        }
    }

    private void TextBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e) => CommitText();

    private void CommitText()
    {
        if (_textBox == null)
        {
            return;
        }

        if (double.TryParse(_textBox.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
        {
            SetCurrentValue(ValueProperty, value);
        }

        ShowValue();
    }

    private void ShowValue()
    {
        if (_textBox != null)
        {
            _textBox.Text = Value.ToString(CultureInfo.CurrentCulture);
        }
    }

    private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((NumericUpDown)d).ShowValue();

    private static void OnRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => d.CoerceValue(ValueProperty);

    private static object CoerceValue(DependencyObject d, object baseValue)
    {
        var control = (NumericUpDown)d;
        var value = (double)baseValue;
        if (double.IsNaN(value))
        {
            return control.Minimum > 0 ? control.Minimum : 0d;
        }

        return Math.Max(control.Minimum, Math.Min(control.Maximum, value));
    }
}
