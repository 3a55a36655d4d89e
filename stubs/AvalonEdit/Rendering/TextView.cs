// Stand-in for AvalonEdit's TextView: the look of the text area that the program sets (current
// line highlight). The stand-in draws the text with a WPF TextBox, see TextArea.
using System.Windows.Media;

namespace ICSharpCode.AvalonEdit.Rendering;

public sealed class TextView
{
    private Brush? _currentLineBackground;
    private Pen? _currentLineBorder;

    internal TextView()
    {
        Options.Changed += () => Changed?.Invoke();
    }

    public TextEditorOptions Options { get; } = new();

    public Brush? CurrentLineBackground
    {
        get => _currentLineBackground;
        set
        {
            _currentLineBackground = value;
            Changed?.Invoke();
        }
    }

    public Pen? CurrentLineBorder
    {
        get => _currentLineBorder;
        set
        {
            _currentLineBorder = value;
            Changed?.Invoke();
        }
    }

    internal event Action? Changed;
}
