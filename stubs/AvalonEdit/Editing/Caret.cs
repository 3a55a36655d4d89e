// Stand-in for AvalonEdit's Caret: the caret's offset, line and column in the text area.
namespace ICSharpCode.AvalonEdit.Editing;

public sealed class Caret
{
    private readonly TextArea _textArea;

    internal Caret(TextArea textArea)
    {
        _textArea = textArea;
    }

    public event EventHandler? PositionChanged;

    public int Offset
    {
        get => Math.Min(_textArea.TextBox.CaretIndex, _textArea.Document.TextLength);
        set => _textArea.TextBox.CaretIndex = Math.Clamp(value, 0, _textArea.Document.TextLength);
    }

    /// <summary>
    /// 1-based.
    /// </summary>
    public int Line => _textArea.Document.GetLineNumberByOffset(Offset);

    /// <summary>
    /// 1-based, counted in characters from the line's start.
    /// </summary>
    public int Column => Offset - _textArea.Document.GetLineStartOffset(Line) + 1;

    /// <summary>
    /// Scrolls the text area so that the caret's line is visible.
    /// </summary>
    public void BringCaretToView()
    {
        var textBox = _textArea.TextBox;
        var line = textBox.GetLineIndexFromCharacterIndex(Offset);
        if (line >= 0)
        {
            textBox.ScrollToLine(line);
        }
    }

    internal void RaisePositionChanged() => PositionChanged?.Invoke(this, EventArgs.Empty);
}
