// Stand-in for AvalonEdit's UndoStack: the undo and redo history of a TextDocument, and whether
// the text is back at the state last marked as the file's. No WPF.
using System.ComponentModel;

namespace ICSharpCode.AvalonEdit.Document;

public sealed class UndoStack : INotifyPropertyChanged
{
    private readonly TextDocument _document;
    private readonly List<List<DocumentChangeEventArgs>> _undo = [];
    private readonly List<List<DocumentChangeEventArgs>> _redo = [];
    private List<DocumentChangeEventArgs>? _openGroup;
    private bool _isReplaying;

    /// <summary>
    /// The count of undo steps at which the text is the original file's, or -1 once that state
    /// can no longer be reached.
    /// </summary>
    private int _originalPosition;

    internal UndoStack(TextDocument document)
    {
        _document = document;
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public bool CanUndo => _undo.Count > 0;

    public bool CanRedo => _redo.Count > 0;

    public bool IsOriginalFile => _originalPosition == _undo.Count;

    public void Undo()
    {
        if (!CanUndo || _openGroup != null)
        {
            return;
        }

        var group = _undo[^1];
        _undo.RemoveAt(_undo.Count - 1);
        _redo.Add(group);
        Replay(group, undo: true);
    }

    public void Redo()
    {
        if (!CanRedo || _openGroup != null)
        {
            return;
        }

        var group = _redo[^1];
        _redo.RemoveAt(_redo.Count - 1);
        _undo.Add(group);
        Replay(group, undo: false);
    }

    /// <summary>
    /// The current text becomes the file's own; IsOriginalFile is true until the next change.
    /// </summary>
    public void MarkAsOriginalFile() => Notify(() => _originalPosition = _undo.Count);

    /// <summary>
    /// No state in the history counts as the file's own any more.
    /// </summary>
    public void DiscardOriginalFileMarker() => Notify(() => _originalPosition = -1);

    /// <summary>
    /// Forgets the history; the current text stays the original file's only if it was.
    /// </summary>
    public void ClearAll()
    {
        Notify(() =>
        {
            var wasOriginal = IsOriginalFile;
            _undo.Clear();
            _redo.Clear();
            _originalPosition = wasOriginal ? 0 : -1;
        });
    }

    internal void StartGroup() => _openGroup = [];

    internal void EndGroup()
    {
        var group = _openGroup;
        _openGroup = null;
        if (group is { Count: > 0 })
        {
            Notify(() => AddStep(group));
        }
    }

    internal void Push(DocumentChangeEventArgs change)
    {
        if (_isReplaying)
        {
            return;
        }

        if (_openGroup != null)
        {
            _openGroup.Add(change);
            return;
        }

        Notify(() => AddStep([change]));
    }

    private void AddStep(List<DocumentChangeEventArgs> group)
    {
        // A new change after undoing loses the redo steps; if the original state was among
        // them, it can't be reached again.
        if (_originalPosition > _undo.Count)
        {
            _originalPosition = -1;
        }

        _redo.Clear();
        _undo.Add(group);
    }

    private void Replay(List<DocumentChangeEventArgs> group, bool undo)
    {
        Notify(() =>
        {
            _isReplaying = true;
            _document.BeginUpdate();
            try
            {
                if (undo)
                {
                    for (var i = group.Count - 1; i >= 0; i--)
                    {
                        var change = group[i];
                        _document.Replace(change.Offset, change.InsertedText.Length, change.RemovedText);
                    }
                }
                else
                {
                    foreach (var change in group)
                    {
                        _document.Replace(change.Offset, change.RemovedText.Length, change.InsertedText);
                    }
                }
            }
            finally
            {
                _document.EndUpdate();
                _isReplaying = false;
            }
        });
    }

    /// <summary>
    /// Runs the change and raises PropertyChanged for each of the three states that it altered.
    /// </summary>
    private void Notify(Action change)
    {
        var before = (CanUndo, CanRedo, IsOriginalFile);
        change();
        if (before.CanUndo != CanUndo)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUndo)));
        }

        if (before.CanRedo != CanRedo)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRedo)));
        }

        if (before.IsOriginalFile != IsOriginalFile)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsOriginalFile)));
        }
    }
}
