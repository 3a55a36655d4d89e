// Stand-in for AvalonEdit's SearchPanel: the find box over a text area. It builds a search
// strategy from its pattern and options, lets SearchOptionsChanged handlers swap that strategy,
// and selects the next or previous result.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.Search;

public class SearchPanel : Control
{
    public static readonly DependencyProperty SearchPatternProperty = DependencyProperty.Register(
        nameof(SearchPattern), typeof(string), typeof(SearchPanel),
        new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSearchOptionChanged));

    public static readonly DependencyProperty MatchCaseProperty = DependencyProperty.Register(
        nameof(MatchCase), typeof(bool), typeof(SearchPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSearchOptionChanged));

    public static readonly DependencyProperty WholeWordsProperty = DependencyProperty.Register(
        nameof(WholeWords), typeof(bool), typeof(SearchPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSearchOptionChanged));

    public static readonly DependencyProperty UseRegexProperty = DependencyProperty.Register(
        nameof(UseRegex), typeof(bool), typeof(SearchPanel),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSearchOptionChanged));

    public static readonly DependencyProperty LocalizationProperty = DependencyProperty.Register(
        nameof(Localization), typeof(Localization), typeof(SearchPanel), new PropertyMetadata(new Localization()));

    private readonly CommandBinding[] _textAreaCommands;
    private TextArea? _textArea;

    // Rebuilt from the options on every change, before SearchOptionsChanged is raised, so that a
    // handler may put a strategy of its own here.
    private ISearchStrategy? strategy;

    static SearchPanel()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SearchPanel), new FrameworkPropertyMetadata(typeof(SearchPanel)));
    }

    private SearchPanel()
    {
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Top;
        Margin = new Thickness(0, 2, SystemParameters.VerticalScrollBarWidth + 2, 0);
        Visibility = Visibility.Collapsed;
        Focusable = false;
        _textAreaCommands =
        [
            new CommandBinding(SearchCommands.FindNext, (_, e) => Execute(FindNext, e), CanExecuteWhenOpen),
            new CommandBinding(SearchCommands.FindPrevious, (_, e) => Execute(FindPrevious, e), CanExecuteWhenOpen),
            new CommandBinding(SearchCommands.CloseSearchPanel, (_, e) => Execute(Close, e), CanExecuteWhenOpen),
            new CommandBinding(ApplicationCommands.Find, (_, e) => Execute(Open, e)),
        ];
        CommandBindings.AddRange(_textAreaCommands);
        // In the search box, Enter goes to the next result and Shift+Enter to the previous one.
        InputBindings.Add(new KeyBinding(SearchCommands.FindNext, Key.Enter, ModifierKeys.None));
        InputBindings.Add(new KeyBinding(SearchCommands.FindPrevious, Key.Enter, ModifierKeys.Shift));
    }

    public event EventHandler<SearchOptionsChangedEventArgs>? SearchOptionsChanged;

    public string SearchPattern
    {
        get => (string)GetValue(SearchPatternProperty);
        set => SetValue(SearchPatternProperty, value);
    }

    public bool MatchCase
    {
        get => (bool)GetValue(MatchCaseProperty);
        set => SetValue(MatchCaseProperty, value);
    }

    public bool WholeWords
    {
        get => (bool)GetValue(WholeWordsProperty);
        set => SetValue(WholeWordsProperty, value);
    }

    public bool UseRegex
    {
        get => (bool)GetValue(UseRegexProperty);
        set => SetValue(UseRegexProperty, value);
    }

    public Localization Localization
    {
        get => (Localization)GetValue(LocalizationProperty);
        set => SetValue(LocalizationProperty, value);
    }

    public bool IsClosed { get; private set; } = true;

    /// <summary>
    /// Puts a closed panel on the text area and hooks F3, Shift+F3, Esc and Ctrl+F there.
    /// </summary>
    public static SearchPanel Install(TextArea textArea)
    {
        ArgumentNullException.ThrowIfNull(textArea);
        var panel = new SearchPanel { _textArea = textArea };
        textArea.AddOverlay(panel);
        textArea.CommandBindings.AddRange(panel._textAreaCommands);
        panel.UpdateSearch();
        return panel;
    }

    public void Uninstall()
    {
        if (_textArea == null)
        {
            return;
        }

        Close();
        foreach (var binding in _textAreaCommands)
        {
            _textArea.CommandBindings.Remove(binding);
        }

        _textArea.RemoveOverlay(this);
        _textArea = null;
    }

    public void Open()
    {
        if (_textArea == null)
        {
            return;
        }

        IsClosed = false;
        Visibility = Visibility.Visible;
        Reactivate();
        DoSearch(changeSelection: false);
    }

    public void Close()
    {
        if (IsClosed)
        {
            return;
        }

        IsClosed = true;
        Visibility = Visibility.Collapsed;
        ShowMessage(null);
        _textArea?.TextBox.Focus();
    }

    /// <summary>
    /// Puts the focus in the search box, with its text selected.
    /// </summary>
    public void Reactivate()
    {
        ApplyTemplate();
        if (GetTemplateChild("PART_searchTextBox") is TextBox searchBox)
        {
            searchBox.Focus();
            searchBox.SelectAll();
        }
    }

    /// <summary>
    /// Selects the first result after the selection, or the first in the text.
    /// </summary>
    private void FindNext()
    {
        var textBox = _textArea?.TextBox;
        var results = FindAllResults();
        if (textBox == null || results is not { Length: > 0 })
        {
            return;
        }

        var after = textBox.SelectionStart + textBox.SelectionLength;
        SelectResult(results.FirstOrDefault(r => r.Offset >= after) ?? results[0]);
    }

    /// <summary>
    /// Selects the last result before the selection, or the last in the text.
    /// </summary>
    private void FindPrevious()
    {
        var textBox = _textArea?.TextBox;
        var results = FindAllResults();
        if (textBox == null || results is not { Length: > 0 })
        {
            return;
        }

        SelectResult(results.LastOrDefault(r => r.Offset + r.Length <= textBox.SelectionStart) ?? results[^1]);
    }

    private static void OnSearchOptionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => ((SearchPanel)d).UpdateSearch();

    /// <summary>
    /// Listeners hear of every change, also to a malformed pattern; an error from building the
    /// search, here or in a listener, shows as the panel's message.
    /// </summary>
    private void UpdateSearch()
    {
        SearchPatternException? error = null;
        strategy = null;
        try
        {
            if (!string.IsNullOrEmpty(SearchPattern))
            {
                strategy = SearchStrategyFactory.Create(SearchPattern, !MatchCase, WholeWords, UseRegex ? SearchMode.RegexSearch : SearchMode.Normal);
            }
        }
        catch (SearchPatternException exception)
        {
            error = exception;
        }

        try
        {
            SearchOptionsChanged?.Invoke(this, new SearchOptionsChangedEventArgs(SearchPattern, MatchCase, UseRegex, WholeWords));
        }
        catch (SearchPatternException exception)
        {
            error ??= exception;
        }

        if (error != null)
        {
            strategy = null;
            ShowMessage(Localization.ErrorText + error.Message);
        }
        else if (!IsClosed)
        {
            DoSearch(changeSelection: true);
        }
    }

    /// <summary>
    /// Says when there are no results, and while typing selects the first result at or after
    /// the selection's start.
    /// </summary>
    private void DoSearch(bool changeSelection)
    {
        if (_textArea == null || string.IsNullOrEmpty(SearchPattern))
        {
            ShowMessage(null);
            return;
        }

        var results = FindAllResults();
        if (results == null)
        {
            return;
        }

        ShowMessage(results.Length == 0 ? Localization.NoMatchesFoundText : null);
        if (changeSelection && results.Length > 0)
        {
            var start = _textArea.TextBox.SelectionStart;
            SelectResult(results.FirstOrDefault(r => r.Offset >= start) ?? results[0]);
        }
    }

    /// <summary>
    /// Null when the pattern can't be searched for; the error is then shown.
    /// </summary>
    private ISearchResult[]? FindAllResults()
    {
        var document = _textArea?.Document;
        if (document == null || strategy == null || string.IsNullOrEmpty(SearchPattern))
        {
            return [];
        }

        try
        {
            return strategy.FindAll(document, 0, document.TextLength).ToArray();
        }
        catch (SearchPatternException exception)
        {
            ShowMessage(Localization.ErrorText + exception.Message);
            return null;
        }
    }

    private void SelectResult(ISearchResult result)
    {
        if (_textArea == null)
        {
            return;
        }

        _textArea.TextBox.Select(result.Offset, result.Length);
        _textArea.Caret.BringCaretToView();
    }

    /// <summary>
    /// The message (no matches, or the pattern's error) shows as the search box's tool tip.
    /// </summary>
    private void ShowMessage(string? message)
    {
        if (GetTemplateChild("PART_searchTextBox") is TextBox searchBox)
        {
            searchBox.ToolTip = message;
        }
    }

    private void CanExecuteWhenOpen(object sender, CanExecuteRoutedEventArgs e)
    {
        e.CanExecute = !IsClosed;
        e.Handled = true;
    }

    private static void Execute(Action action, ExecutedRoutedEventArgs e)
    {
        action();
        e.Handled = true;
    }
}
