// Stand-in for AvalonEdit's TextEditor: a text editing control over a TextDocument, with undo and
// redo, the clipboard, selection and caret, word wrap, line numbers and a highlighting definition
// (kept for the caller; the stand-in draws no syntax colours).
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

public class TextEditor : Control
{
    public static readonly DependencyProperty WordWrapProperty = DependencyProperty.Register(
        nameof(WordWrap), typeof(bool), typeof(TextEditor), new PropertyMetadata(false, OnViewPropertyChanged));

    public static readonly DependencyProperty ShowLineNumbersProperty = DependencyProperty.Register(
        nameof(ShowLineNumbers), typeof(bool), typeof(TextEditor), new PropertyMetadata(false, OnViewPropertyChanged));

    public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register(
        nameof(IsReadOnly), typeof(bool), typeof(TextEditor), new PropertyMetadata(false, OnViewPropertyChanged));

    public static readonly DependencyProperty SyntaxHighlightingProperty = DependencyProperty.Register(
        nameof(SyntaxHighlighting), typeof(IHighlightingDefinition), typeof(TextEditor), new PropertyMetadata(null));

    public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = ScrollViewer.HorizontalScrollBarVisibilityProperty.AddOwner(
        typeof(TextEditor), new FrameworkPropertyMetadata(ScrollBarVisibility.Auto, OnViewPropertyChanged));

    public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = ScrollViewer.VerticalScrollBarVisibilityProperty.AddOwner(
        typeof(TextEditor), new FrameworkPropertyMetadata(ScrollBarVisibility.Auto, OnViewPropertyChanged));

    static TextEditor()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(typeof(TextEditor)));
        FocusableProperty.OverrideMetadata(typeof(TextEditor), new FrameworkPropertyMetadata(true));
    }

    public TextEditor()
    {
        Document = new TextDocument();
        TextArea = new TextArea(Document);
        Document.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
        ApplyViewProperties();
    }

    /// <summary>
    /// Raised after every change of the text, typed or set.
    /// </summary>
    public event EventHandler? TextChanged;

    public TextDocument Document { get; }

    public TextArea TextArea { get; }

    /// <summary>
    /// Setting the text replaces the whole document and forgets the undo history; the editor then
    /// counts as modified until IsModified is set to false.
    /// </summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            Document.Text = value ?? string.Empty;
            Document.UndoStack.ClearAll();
            CaretOffset = 0;
        }
    }

    /// <summary>
    /// True while the text differs from the state last marked by setting this to false.
    /// </summary>
    public bool IsModified
    {
        get => !Document.UndoStack.IsOriginalFile;
        set
        {
            if (value)
            {
                Document.UndoStack.DiscardOriginalFileMarker();
            }
            else
            {
                Document.UndoStack.MarkAsOriginalFile();
            }
        }
    }

    public bool WordWrap
    {
        get => (bool)GetValue(WordWrapProperty);
        set => SetValue(WordWrapProperty, value);
    }

    public bool ShowLineNumbers
    {
        get => (bool)GetValue(ShowLineNumbersProperty);
        set => SetValue(ShowLineNumbersProperty, value);
    }

    public bool IsReadOnly
    {
        get => (bool)GetValue(IsReadOnlyProperty);
        set => SetValue(IsReadOnlyProperty, value);
    }

    public IHighlightingDefinition? SyntaxHighlighting
    {
        get => (IHighlightingDefinition?)GetValue(SyntaxHighlightingProperty);
        set => SetValue(SyntaxHighlightingProperty, value);
    }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty);
        set => SetValue(HorizontalScrollBarVisibilityProperty, value);
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty);
        set => SetValue(VerticalScrollBarVisibilityProperty, value);
    }

    /// <summary>
    /// The encoding that the caller reads and writes the file with; the editor only keeps it.
    /// </summary>
    public Encoding Encoding { get; set; } = Encoding.UTF8;

    public int CaretOffset
    {
        get => TextArea.Caret.Offset;
        set => TextArea.Caret.Offset = value;
    }

    public int SelectionStart => TextArea.TextBox.SelectionStart;

    public int SelectionLength => TextArea.TextBox.SelectionLength;

    public string SelectedText => TextArea.TextBox.SelectedText;

    public bool CanUndo => !IsReadOnly && Document.UndoStack.CanUndo;

    public bool CanRedo => !IsReadOnly && Document.UndoStack.CanRedo;

    public void Select(int start, int length)
    {
        start = Math.Clamp(start, 0, Document.TextLength);
        TextArea.TextBox.Select(start, Math.Clamp(length, 0, Document.TextLength - start));
    }

    public void SelectAll() => TextArea.TextBox.SelectAll();

    public void Undo()
    {
        if (CanUndo)
        {
            Document.UndoStack.Undo();
        }
    }

    public void Redo()
    {
        if (CanRedo)
        {
            Document.UndoStack.Redo();
        }
    }

    public void Cut()
    {
        if (!IsReadOnly)
        {
            TextArea.TextBox.Cut();
        }
    }

    public void Paste()
    {
        if (!IsReadOnly)
        {
            TextArea.TextBox.Paste();
        }
    }

    /// <summary>
    /// Focus given to the editor goes on to its text.
    /// </summary>
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e)
    {
        base.OnGotKeyboardFocus(e);
        if (ReferenceEquals(e.NewFocus, this))
        {
            TextArea.TextBox.Focus();
        }
    }

    /// <summary>
    /// The editor's context menu is also the text box's, which would otherwise open its own.
    /// </summary>
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == ContextMenuProperty)
        {
            TextArea.TextBox.ContextMenu = e.NewValue as ContextMenu;
        }
    }

    private static void OnViewPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((TextEditor)d).ApplyViewProperties();

    private void ApplyViewProperties()
    {
        var textBox = TextArea.TextBox;
        textBox.TextWrapping = WordWrap ? TextWrapping.Wrap : TextWrapping.NoWrap;
        textBox.IsReadOnly = IsReadOnly;
        textBox.HorizontalScrollBarVisibility = WordWrap ? ScrollBarVisibility.Disabled : HorizontalScrollBarVisibility;
        textBox.VerticalScrollBarVisibility = VerticalScrollBarVisibility;
        TextArea.ShowLineNumbers = ShowLineNumbers;
        TextArea.RefreshLayout();
    }
}
