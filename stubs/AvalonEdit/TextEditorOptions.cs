// Stand-in for AvalonEdit's TextEditorOptions: the display options that the program sets.
namespace ICSharpCode.AvalonEdit;

public class TextEditorOptions
{
    private bool _highlightCurrentLine;

    /// <summary>
    /// Draws TextView.CurrentLineBackground and CurrentLineBorder behind the caret's line.
    /// </summary>
    public bool HighlightCurrentLine
    {
        get => _highlightCurrentLine;
        set
        {
            _highlightCurrentLine = value;
            Changed?.Invoke();
        }
    }

    internal event Action? Changed;
}
