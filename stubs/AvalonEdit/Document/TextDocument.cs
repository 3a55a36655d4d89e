// Stand-in for AvalonEdit's TextDocument: the editable text, its lines, its version and its undo
// history. No WPF, so search and replace can run on it without a desktop.
using System.Text;

namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// A text that changes through Replace. Every change gets a new Version and goes onto the
/// UndoStack; the changes between BeginUpdate and EndUpdate form one undo step and raise
/// TextChanged once, at the end.
/// </summary>
public sealed class TextDocument : ITextSource
{
    private readonly StringBuilder _text = new();
    private TextVersion _version = new();
    private int[]? _lineStarts;
    private int _updateDepth;
    private bool _changedDuringUpdate;

    public TextDocument()
    {
        UndoStack = new UndoStack(this);
    }

    /// <summary>
    /// Raised after each replacement, inside or outside an update.
    /// </summary>
    internal event EventHandler<DocumentChangeEventArgs>? Changed;

    /// <summary>
    /// Raised after a change outside an update, or once at the end of an update that changed
    /// the text.
    /// </summary>
    internal event EventHandler? TextChanged;

    public UndoStack UndoStack { get; }

    public string Text
    {
        get => _text.ToString();
        set => Replace(0, _text.Length, value ?? string.Empty);
    }

    public int TextLength => _text.Length;

    public ITextSourceVersion Version => _version;

    ITextSourceVersion? ITextSource.Version => _version;

    /// <summary>
    /// Lines are split at "\r\n", "\n" and "\r"; an empty text has one line.
    /// </summary>
    public int LineCount => LineStarts.Length;

    private int[] LineStarts => _lineStarts ??= FindLineStarts();

    public string GetText(int offset, int length)
    {
        CheckRange(offset, length);
        return _text.ToString(offset, length);
    }

    /// <summary>
    /// The 1-based line that holds the offset; an offset between "\r" and "\n" belongs to the
    /// line that the pair ends.
    /// </summary>
    internal int GetLineNumberByOffset(int offset)
    {
        CheckRange(offset, 0);
        var index = Array.BinarySearch(LineStarts, offset);
        return index >= 0 ? index + 1 : ~index;
    }

    /// <summary>
    /// The offset where the 1-based line starts.
    /// </summary>
    internal int GetLineStartOffset(int lineNumber)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(lineNumber, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(lineNumber, LineCount);
        return LineStarts[lineNumber - 1];
    }

    public void Replace(int offset, int length, string text)
    {
        CheckRange(offset, length);
        text ??= string.Empty;
        var removed = _text.ToString(offset, length);
        if (removed == text)
        {
            return;
        }

        _text.Remove(offset, length).Insert(offset, text);
        _lineStarts = null;
        _version = new TextVersion();
        var change = new DocumentChangeEventArgs(offset, removed, text);
        UndoStack.Push(change);
        Changed?.Invoke(this, change);
        if (_updateDepth > 0)
        {
            _changedDuringUpdate = true;
        }
        else
        {
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void BeginUpdate()
    {
        if (_updateDepth++ == 0)
        {
            _changedDuringUpdate = false;
            UndoStack.StartGroup();
        }
    }

    public void EndUpdate()
    {
        if (_updateDepth == 0)
        {
            throw new InvalidOperationException("EndUpdate without BeginUpdate.");
        }

        if (--_updateDepth == 0)
        {
            UndoStack.EndGroup();
            if (_changedDuringUpdate)
            {
                _changedDuringUpdate = false;
                TextChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private void CheckRange(int offset, int length)
    {
        if (offset < 0 || length < 0 || offset > _text.Length - length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), $"Range {offset}+{length} lies outside 0..{_text.Length}.");
        }
    }

    private int[] FindLineStarts()
    {
        var starts = new List<int> { 0 };
        for (var i = 0; i < _text.Length; i++)
        {
            var c = _text[i];
            if (c == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n')
            {
                i++;
            }

            if (c == '\r' || c == '\n')
            {
                starts.Add(i + 1);
            }
        }

        return [.. starts];
    }

    private sealed class TextVersion : ITextSourceVersion
    {
    }
}
