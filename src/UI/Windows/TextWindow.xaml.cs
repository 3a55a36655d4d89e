/*
 * Hosts an AvalonEdit editor in a HandyControl window that edits text either in memory or backed
 * by a file, and finishes by saving and closing or by typing the text into the window that was in
 * front when this one was created. Loading and saving go through LoadFile and SaveToPath, which
 * record the full path and a size-and-timestamp snapshot used later to warn before overwriting a
 * file changed elsewhere. Editor events feed the status bar, the title asterisk, the save-command
 * state and two debounced checks: whether the text or selection parses as JSON, and how many
 * matches the search panel pattern has. The search panel's template parts are looked up by name at
 * run time, so every replace and match-count control is optional and touched only when found.
 * Find, replace, save, zoom and close are routed from both menus and the window's preview key
 * handler.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Interop;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;
using ICSharpCode.AvalonEdit.Search;
using ValroTra.Utilities;
using ValroTra.Utilities.Input;
using ValroTra.Utilities.Win32;
using ValroTra.UI.Threading;

namespace ValroTra.UI.Windows;

/// <summary>
/// 文本编辑窗口
/// </summary>
public sealed partial class TextWindow : HandyControl.Controls.Window
{
    /// <summary>
    /// Zoom baseline and limits in points; the status bar shows the current font size as a
    /// percentage of DefaultFontSize, and ChangeFontSize clamps to the other two.
    /// </summary>
    private const double DefaultFontSize = 14;
    private const double MinimumFontSize = 8;
    private const double MaximumFontSize = 48;
    private const string OpenFileFilter = "文本和代码文件 (*.txt;*.md;*.json;*.xml;*.yaml;*.yml;*.csv;*.log;*.ini;*.config;*.cs;*.xaml;*.js;*.ts;*.css;*.sql;*.ps1;*.py;*.java;*.cpp;*.c;*.h;*.csproj;*.slnx)|*.txt;*.md;*.json;*.xml;*.yaml;*.yml;*.csv;*.log;*.ini;*.config;*.cs;*.xaml;*.js;*.ts;*.css;*.sql;*.ps1;*.py;*.java;*.cpp;*.c;*.h;*.csproj;*.slnx|所有文件 (*.*)|*.*";
    /// <summary>
    /// Delays passed to the two rate limiters, so JSON checks and match counts are not rerun on
    /// every keystroke or caret move.
    /// </summary>
    private static readonly TimeSpan JsonDetectionDelay = TimeSpan.FromMilliseconds(300);
    private static readonly TimeSpan SearchStateDelay = TimeSpan.FromMilliseconds(100);
    /// <summary>
    /// Fallbacks from a file extension to a built-in AvalonEdit highlighting name, consulted only
    /// when HighlightingManager has no definition registered for the extension itself; keys match
    /// case-insensitively.
    /// </summary>
    private static readonly Dictionary<string, string> HighlightingAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        [".config"] = "XML",
        [".csproj"] = "XML",
        [".fsproj"] = "XML",
        [".vbproj"] = "XML",
        [".props"] = "XML",
        [".targets"] = "XML",
        [".slnx"] = "XML",
        [".xshd"] = "XML",
        [".jsx"] = "JavaScript",
        [".ts"] = "JavaScript",
        [".tsx"] = "JavaScript",
        [".vue"] = "JavaScript",
        [".scss"] = "CSS",
        [".less"] = "CSS",
        [".gradle"] = "Java",
        [".kt"] = "Java",
    };
    /// <summary>
    /// The panel is taken from the search session, so replace and match counting reuse the same
    /// pattern and options the user types into.
    /// </summary>
    private readonly SearchPanel _searchPanel;
    private readonly EditorSearchSession _searchGuard;
    private readonly ActionRateLimiter _jsonStateLimiter;
    private readonly ActionRateLimiter _searchStateLimiter;
    /// <summary>
    /// Matches from the last full-document search; only read when _isSearchPatternValid is true,
    /// which RefreshSearchMatchCount sets only after filling it.
    /// </summary>
    private ISearchResult[] _searchResults;
    private bool _isSearchPatternValid;
    private string? _searchError;
    private string? _filePath;
    /// <summary>
    /// Title without the " *" modified marker; UpdateTitle appends the marker to it.
    /// </summary>
    private string _baseTitle;
    private bool _isLoaded;
    /// <summary>
    /// Native handle of this window, compared in Complete so text is never sent back to itself.
    /// </summary>
    private IntPtr _windowHandle;
    /// <summary>
    /// Existence, length and last write time of the file as of the last load or save; a later
    /// mismatch means another program changed or deleted it.
    /// </summary>
    private FileSnapshot? _fileSnapshot;
    /// <summary>
    /// Cache key for the JSON check: the document version object plus the checked range; if all
    /// three match, the stored result is reused without parsing again.
    /// </summary>
    private object? _jsonCheckVersion;
    private int _jsonCheckOffset;
    private int _jsonCheckLength;
    private bool _jsonCheckResult;

    /// <summary>
    /// 初始化文本窗口。
    /// </summary>
    public TextWindow()
    {
        InitializeComponent();
        // Both limiters run their work on this window's dispatcher at Background priority, below
        // input and rendering.
        _jsonStateLimiter = new ActionRateLimiter(
            JsonDetectionDelay,
            Dispatcher,
            System.Windows.Threading.DispatcherPriority.Background);
        _searchStateLimiter = new ActionRateLimiter(
            SearchStateDelay,
            Dispatcher,
            System.Windows.Threading.DispatcherPriority.Background);
        // Captured before this window is shown, so it is normally the window that was in front
        // when the editor was opened and becomes the target for sending.
        SendTargetHandle = NativeMethods.GetForegroundWindow();
        // Falls back to the executable's own icon when there is no application main window.
        Icon = Application.Current?.MainWindow?.Icon
            ?? ShellIconHelper.GetIcon(Environment.ProcessPath, 16, 16);
        Editor.Encoding = Encoding.UTF8;
        Editor.IsModified = false;

        // SetSearchError is handed to the session as its error callback, so session errors reach
        // the match-count label and disable replace.
        _searchGuard = new EditorSearchSession(
            Editor.TextArea,
            SetSearchError,
            ChineseSearchLocalization.Instance);
        _searchPanel = _searchGuard.Panel;
        // Changing case, whole-word or regex options can change which text matches, so replace
        // buttons and the match count are refreshed.
        _searchPanel.SearchOptionsChanged += (_, _) =>
        {
            UpdateReplaceControlsState();
            QueueSearchStateUpdate();
        };

        Editor.TextChanged += Editor_TextChanged;
        Editor.Document.UndoStack.PropertyChanged += UndoStack_PropertyChanged;
        Editor.TextArea.Caret.PositionChanged += Editor_PositionChanged;
        Editor.TextArea.SelectionChanged += Editor_SelectionChanged;
        // Event hooks come after the search session exists, since the handlers call into
        // _searchPanel and _searchGuard.
        ConfigureCurrentLineHighlight();
    }

    public string Text
    {
        get => Editor.Text ?? string.Empty;
        // Null is stored as an empty string, so the getter never returns null.
        set => Editor.Text = value ?? string.Empty;
    }

    /// <summary>
    /// 设置编辑器内容，必须传入完整文本（可为空字符串），并将内容视为已保存，
    /// 不会将 <c>IsModified</c> 置为 true。
    /// </summary>
    /// <param name="text">要显示的完整文本内容。</param>
    /// <param name="caretPosition">设置后光标的字符偏移位置，默认为 0。</param>
    /// <exception cref="ArgumentNullException"><paramref name="text"/> 为 <c>null</c>。</exception>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="caretPosition"/> 超出文本范围。</exception>
    public void SetText(string text, int caretPosition = 0)
    {
        // The caret is checked against the new text before anything changes, so an invalid call
        // leaves the editor untouched; for text "abc" the valid caret positions are 0 to 3.
        ArgumentNullException.ThrowIfNull(text);
        if (caretPosition < 0 || caretPosition > text.Length)
            throw new ArgumentOutOfRangeException(nameof(caretPosition));

        Editor.Text = text;
        Editor.CaretOffset = caretPosition;
        // Cleared after the text assignment, which counts as an edit, so the new content is
        // treated as unchanged.
        Editor.IsModified = false;
        // Before Loaded runs, _baseTitle is not yet set, so the title is left for Window_Loaded to
        // build.
        if (_isLoaded)
            UpdateTitle();
        UpdateStatus();
    }

    public bool IsReadOnly
    {
        get => Editor.IsReadOnly;
        set
        {
            // Replace controls and the JSON command both depend on whether editing is allowed, so
            // they are refreshed with it.
            Editor.IsReadOnly = value;
            UpdateReplaceControlsState();
            QueueJsonStateUpdate();
        }
    }
    public string? FilePath => _filePath;
    public int CaretPosition => Editor.CaretOffset;
    public bool IsModified => Editor.IsModified;

    public Encoding TextEncoding
    {
        get => Editor.Encoding;
        // Null is rejected because the status bar and saving both read the encoding directly.
        set => Editor.Encoding = value ?? throw new ArgumentNullException(nameof(value));
    }

    public WindowLocation Location { get; set; } = WindowLocation.Center;
    public string Position { get; set; } = "60%,60%";

    /// <summary>
    /// 关闭时是否询问并保存未写入文件的更改。
    /// </summary>
    public bool PromptToSaveOnClose { get; set; }

    public IntPtr SendTargetHandle { get; set; }
    public bool ShowSendButton
    {
        get => SendButton.Visibility == Visibility.Visible;
        set => SendButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Loads the specified file with encoding detection unless
    /// an encoding is explicitly provided.
    /// </summary>
    public static TextWindow FromFile(
        string filePath,
        Encoding? encoding = null)
    {
        // The path is made absolute before loading so later same-file comparisons in SaveToPath
        // work on full paths; read failures propagate to the caller.
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);

        var fullPath = Path.GetFullPath(filePath);
        var window = new TextWindow();
        window.LoadFile(fullPath, encoding);
        return window;
    }

    /// <summary>
    /// Gets built-in AvalonEdit syntax highlighting for a file extension.
    /// Extension match is case-insensitive; unsupported extensions return null.
    /// </summary>
    public static IHighlightingDefinition? GetSyntaxHighlightingByExtension(string? extension)
    {
        // Empty or whitespace input returns before indexing the first character, so the Trim
        // result is never empty; "json" and ".json" are treated alike.
        if (string.IsNullOrWhiteSpace(extension))
            return null;

        extension = extension.Trim();
        if (extension[0] != '.')
            extension = "." + extension;

        var highlightingManager = HighlightingManager.Instance;
        // Built-in definitions win; for example ".tsx" has none, so the alias table maps it to
        // "JavaScript".
        var definition = highlightingManager.GetDefinitionByExtension(extension);
        if (definition != null)
            return definition;

        return HighlightingAliases.TryGetValue(extension, out var alias)
            ? highlightingManager.GetDefinition(alias)
            : null;
    }

    public bool Save()
    {
        // A window with a file path saves in place; otherwise the user is asked for a path, and
        // false means the dialog was cancelled or the write failed.
        if (!string.IsNullOrEmpty(_filePath))
            return SaveToPath(_filePath);

        return SaveAs();
    }

    public bool SaveAs()
    {
        // Unsaved text gets a timestamped default name; an existing file keeps its name and opens
        // in its folder.
        var fileName = string.IsNullOrEmpty(_filePath)
            ? $"evvovel-{DateTime.Now:yyyyMMdd-HHmmss}.txt"
            : Path.GetFileName(_filePath);
        var extension = Path.GetExtension(fileName);
        if (string.IsNullOrEmpty(extension))
            extension = ".txt";

        var dialog = new Microsoft.Win32.SaveFileDialog
        {
            Title = "文本另存为",
            FileName = fileName,
            InitialDirectory = string.IsNullOrEmpty(_filePath)
                ? null
                : Path.GetDirectoryName(_filePath),
            DefaultExt = extension,
            Filter = "文本文件 (*.txt)|*.txt|所有文件 (*.*)|*.*",
            AddExtension = true,
            OverwritePrompt = true,
        };
        // Short-circuits, so nothing is written when the dialog is cancelled.
        return dialog.ShowDialog(this) == true
            && SaveToPath(dialog.FileName);
    }

    private void Window_SourceInitialized(object sender, EventArgs e)
    {
        // The handle exists only once the native window has been created, which is why it is read
        // here and not in the constructor.
        _windowHandle = new WindowInteropHelper(this).Handle;
        WindowHelper.SetLocation(this, Location, Position);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        // The title as set by the caller or by LoadFile becomes the base for the modified marker.
        _baseTitle = Title;
        _isLoaded = true;
        UpdateTitle();
        UpdateStatus();
        UpdateJsonFormatState();
        Editor.Focus();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops pending debounced work and releases the search session once the window is gone.
        _jsonStateLimiter.Dispose();
        _searchStateLimiter.Dispose();
        _searchGuard.Dispose();
        base.OnClosed(e);
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        // Canceling keeps the window open when the user picks Cancel or the save fails; Complete
        // relies on this by checking IsVisible after Close.
        if (PromptToSaveOnClose && !ConfirmSaveChanges())
            e.Cancel = true;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var hasCtrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        // Escape first closes an open search panel and only closes the window when the panel is
        // already closed. An open menu takes its own Escape.
        if (e.Key == Key.Escape && e.OriginalSource is not MenuItem)
        {
            if (!_searchPanel.IsClosed)
                _searchPanel.Close();
            else
                Close();
            e.Handled = true;
            return;
        }

        if (hasCtrl && e.Key == Key.F)
        {
            OpenSearch();
            e.Handled = true;
            return;
        }

        if (hasCtrl && e.Key == Key.H)
        {
            OpenSearch(showReplace: true);
            e.Handled = true;
            return;
        }

        // Enter inside the replace box is checked before Ctrl+Enter sending, so Ctrl+Enter there
        // replaces all instead of sending the text.
        if (e.Key == Key.Enter)
        {
            if (GetSearchTemplatePart<TextBox>("PART_replaceTextBox")?.IsKeyboardFocusWithin == true)
            {
                if (hasCtrl)
                    ReplaceAll();
                else
                    ReplaceCurrent();
                e.Handled = true;
                return;
            }
        }

        // Ctrl+Enter finishes only when the send button is shown; otherwise the key continues to
        // the editor.
        if (hasCtrl && e.Key == Key.Enter && ShowSendButton)
        {
            Complete();
            e.Handled = true;
            return;
        }

        if (hasCtrl && e.Key == Key.O)
        {
            OpenFile();
            e.Handled = true;
            return;
        }

        if (hasCtrl && e.Key == Key.S)
        {
            // Shift distinguishes Save As from Save on the same Ctrl+S key.
            if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
                SaveAs();
            else
                Save();
            e.Handled = true;
            return;
        }

        // Ctrl+0 resets zoom to 100% on both the main and numeric keypad digits.
        if (hasCtrl && (e.Key == Key.D0 || e.Key == Key.NumPad0))
        {
            Editor.FontSize = DefaultFontSize;
            UpdateStatus();
            e.Handled = true;
            return;
        }

        if (hasCtrl && (e.Key == Key.OemPlus || e.Key == Key.Add))
        {
            ChangeFontSize(1);
            e.Handled = true;
            return;
        }

        if (hasCtrl && (e.Key == Key.OemMinus || e.Key == Key.Subtract))
        {
            ChangeFontSize(-1);
            e.Handled = true;
        }
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // Only Ctrl plus wheel zooms, one point per notch in the wheel's direction; plain
        // scrolling is left to the editor.
        if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || e.Delta == 0)
            return;

        ChangeFontSize(e.Delta > 0 ? 1 : -1);
        e.Handled = true;
    }

    private void ContextMenu_Opened(object sender, RoutedEventArgs e)
    {
        // In read-only mode the editing entries are hidden, while copy stays available whenever
        // something is selected.
        var canEdit = !Editor.IsReadOnly;
        var hasSelection = !string.IsNullOrEmpty(Editor.SelectedText);
        var visibility = canEdit ? Visibility.Visible : Visibility.Collapsed;

        UndoMenuItem.Visibility = visibility;
        RedoMenuItem.Visibility = visibility;
        EditSeparator.Visibility = visibility;
        CutMenuItem.Visibility = visibility;
        PasteMenuItem.Visibility = visibility;
        UndoMenuItem.IsEnabled = Editor.CanUndo;
        RedoMenuItem.IsEnabled = Editor.CanRedo;
        CutMenuItem.IsEnabled = hasSelection;
        CopyMenuItem.IsEnabled = hasSelection;
        // Paste needs both an editable document and Unicode text on the clipboard.
        PasteMenuItem.IsEnabled = canEdit && ClipboardHelper.ContainsText(TextDataFormat.UnicodeText);
        WordWrapMenuItem.IsChecked = Editor.WordWrap;
        LineNumbersMenuItem.IsChecked = Editor.ShowLineNumbers;
        UpdateCommandState();
    }

    private void FormatJsonMenuItem_Click(object sender, RoutedEventArgs e)
    {
        FormatJson();
    }

    private void SendButton_Click(object sender, RoutedEventArgs e)
    {
        Complete();
    }

    private void Complete()
    {
        // With a file path, finishing means save then close; a failed or cancelled save keeps the
        // window open.
        if (!string.IsNullOrEmpty(_filePath))
        {
            if (Save())
                Close();
            return;
        }

        // Text and target are read before Close, since closing may dispose state used below.
        var text = Text;
        var targetHandle = SendTargetHandle;
        Close();
        // Still visible means the close was canceled by the save prompt, so nothing is sent.
        if (IsVisible)
            return;

        // No target, a target equal to this window, or a failed activation all fall back to the
        // clipboard, with a warning saying whether the copy worked.
        if (targetHandle == IntPtr.Zero
            || targetHandle == _windowHandle
            || !WindowHelper.RestoreAndSetForeground(targetHandle))
        {
            if (ClipboardHelper.SetText(text))
                AppHelper.ShowWarning("无法激活目标窗口，文本已复制到剪贴板。");
            else
                AppHelper.ShowWarning("无法激活目标窗口，也未能复制文本。");
            return;
        }

        // The target window has been brought to the front just before this, so the text goes to
        // it.
        InputHelper.SendTextToWindow(text);
    }

    private void ToolbarEditMenuItem_SubmenuOpened(object sender, RoutedEventArgs e)
    {
        // Unlike the context menu, which hides edit entries when read-only, the toolbar menu keeps
        // them visible and disables them.
        var canEdit = !Editor.IsReadOnly;
        var hasSelection = Editor.SelectionLength > 0;
        ToolbarUndoMenuItem.IsEnabled = canEdit && Editor.CanUndo;
        ToolbarRedoMenuItem.IsEnabled = canEdit && Editor.CanRedo;
        ToolbarCutMenuItem.IsEnabled = canEdit && hasSelection;
        ToolbarCopyMenuItem.IsEnabled = hasSelection;
        ToolbarPasteMenuItem.IsEnabled = canEdit && ClipboardHelper.ContainsText(TextDataFormat.UnicodeText);
    }

    private void FindMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenSearch();
    }

    private void ReplaceMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenSearch(showReplace: true);
    }

    private void ReplaceToggleButton_Click(object sender, RoutedEventArgs e)
    {
        // Focus is moved after the click finishes at Input priority, so the replace box takes
        // focus after the toggle button does and its old text is selected for overwriting.
        if (sender is ToggleButton { IsChecked: true })
            Dispatcher.BeginInvoke(() =>
            {
                var replaceTextBox = GetSearchTemplatePart<TextBox>("PART_replaceTextBox");
                replaceTextBox?.Focus();
                if (replaceTextBox is not null)
                    replaceTextBox.SelectAll();
            },
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void SearchTextBox_TextChanged(object sender, TextChangedEventArgs e)
        => QueueSearchStateUpdate();

    private void ReplaceButton_Click(object sender, RoutedEventArgs e)
    {
        ReplaceCurrent();
    }

    private void ReplaceAllButton_Click(object sender, RoutedEventArgs e)
    {
        ReplaceAll();
    }

    private void OpenFileMenuItem_Click(object sender, RoutedEventArgs e)
    {
        OpenFile();
    }

    private void UndoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Editor.Undo();
    }

    private void RedoMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Editor.Redo();
    }

    private void CutMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Editor.Cut();
    }

    private void CopyMenuItem_Click(object sender, RoutedEventArgs e)
    {
        if (!string.IsNullOrEmpty(Editor.SelectedText))
            ClipboardHelper.SetText(Editor.SelectedText);
    }

    private void PasteMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Editor.Paste();
    }

    private void SelectAllMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Editor.SelectAll();
        Editor.Focus();
    }

    private void WordWrapMenuItem_Click(object sender, RoutedEventArgs e)
        => Editor.WordWrap = WordWrapMenuItem.IsChecked;

    private void LineNumbersMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Editor.ShowLineNumbers = LineNumbersMenuItem.IsChecked;
        UpdateCommandState();
    }

    private void SaveMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Save();
    }

    private void SaveAsMenuItem_Click(object sender, RoutedEventArgs e)
    {
        SaveAs();
    }

    private void CloseMenuItem_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Throws on read errors; OpenFile catches them, while FromFile lets them reach its caller.
    /// </summary>
    private void LoadFile(string fullPath, Encoding? encoding)
    {
        var detectedEncoding = encoding ?? ExternalTextEncoding.DetectFile(fullPath);
        // Byte-order-mark detection is off, so the text is read with exactly the given or detected
        // encoding, which is also the one saving will use.
        using (var reader = new StreamReader(fullPath, detectedEncoding, false))
            Editor.Text = reader.ReadToEnd();

        Editor.Encoding = detectedEncoding;
        // Loading sets Text, which counts as an edit, so the flag is cleared afterwards.
        Editor.IsModified = false;
        Editor.CaretOffset = 0;
        _filePath = fullPath;
        // The snapshot is taken right after reading, to match the content now in the editor.
        _fileSnapshot = FileSnapshot.Capture(fullPath);
        _baseTitle = fullPath;
        Title = fullPath;
        // Any file-backed window asks about unsaved changes on close.
        PromptToSaveOnClose = true;
        ApplySyntaxHighlighting(fullPath);
        UpdateTitle();
        UpdateStatus();
    }

    private void OpenFile()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "打开文本文件",
            Filter = OpenFileFilter,
            CheckFileExists = true,
            Multiselect = false,
        };
        // The file is picked first and unsaved changes are handled after, so cancelling the dialog
        // never triggers a save prompt.
        if (dialog.ShowDialog(this) != true)
            return;
        if (!ConfirmSaveChanges())
            return;
        try
        {
            LoadFile(Path.GetFullPath(dialog.FileName), null);
            Editor.Focus();
        }
        catch (Exception ex)
        {
            AppHelper.ShowWarning("文本文件打开失败：" + Environment.NewLine + ex.Message);
        }
    }

    // 默认复用 AvalonEdit SearchPanel；选中文本可作为初始查找词。
    private void OpenSearch(bool showReplace = false)
    {
        var selection = Editor.SelectedText ?? string.Empty;
        // Only a single-line selection of 1 to 256 characters replaces the search pattern; a
        // multi-line or empty selection keeps the previous pattern.
        var hasLength = selection.Length is > 0 and <= 256;
        var hasLineBreak = selection.IndexOfAny(['\r', '\n']) >= 0;
        if (hasLength && !hasLineBreak)
            _searchPanel.SearchPattern = selection;

        _searchPanel.Open();
        _searchPanel.ApplyTemplate();
        SetReplaceExpanded(showReplace);

        // Repeated at Input priority once the panel is in the visual tree, in case the template
        // parts were not available on the first pass; Reactivate then puts focus back in the
        // search box.
        Dispatcher.BeginInvoke(() =>
        {
            _searchPanel.ApplyTemplate();
            SetReplaceExpanded(showReplace);
            _searchPanel.Reactivate();
            QueueSearchStateUpdate();
        },
        System.Windows.Threading.DispatcherPriority.Input);
    }

    private void SetReplaceExpanded(bool isExpanded)
    {
        var replaceToggle = GetSearchTemplatePart<ToggleButton>("PART_replaceToggle");
        if (replaceToggle is not null)
            replaceToggle.IsChecked = isExpanded;
        UpdateReplaceControlsState();
    }

    private void UpdateReplaceControlsState()
    {
        // Replacing needs an editable document, a non-empty pattern and no current search error;
        // the replace box itself depends only on editability.
        var canReplace = !Editor.IsReadOnly
            && !string.IsNullOrEmpty(_searchPanel.SearchPattern)
            && _searchError is null;
        var regexToggle = GetSearchTemplatePart<ToggleButton>("PART_useRegex");
        if (regexToggle is not null)
        {
            // Regex is disabled with an explanatory tooltip when the search session reports it
            // cannot use it.
            regexToggle.IsEnabled = _searchGuard.SupportsRegex;
            if (!_searchGuard.SupportsRegex)
                regexToggle.ToolTip = "当前编辑器版本不支持受限正则查找，已改用普通查找。";
        }

        var replaceTextBox = GetSearchTemplatePart<TextBox>("PART_replaceTextBox");
        if (replaceTextBox is not null)
            replaceTextBox.IsEnabled = !Editor.IsReadOnly;

        var replaceButton = GetSearchTemplatePart<Button>("PART_replaceButton");
        if (replaceButton is not null)
            replaceButton.IsEnabled = canReplace;

        var replaceAllButton = GetSearchTemplatePart<Button>("PART_replaceAllButton");
        if (replaceAllButton is not null)
            replaceAllButton.IsEnabled = canReplace;
    }

    private void ReplaceCurrent()
    {
        // Silently ignored in read-only mode or without a pattern, matching the disabled buttons.
        if (Editor.IsReadOnly || string.IsNullOrEmpty(_searchPanel.SearchPattern))
            return;

        // The selection start is read before replacing, because the replacement changes the
        // selection.
        var startOffset = Editor.SelectionStart;
        try
        {
            // Replaces only when the current selection is itself a match; replacementLength is the
            // inserted text's length, used to skip past it.
            if (TextWindowTextReplacer.ReplaceExact(
                Editor.Document, startOffset, Editor.SelectionLength,
                _searchPanel.SearchPattern, GetReplacementText(),
                _searchPanel.MatchCase, _searchPanel.WholeWords,
                _searchPanel.UseRegex, out var replacementLength))
            {
                // Searching resumes after the inserted text so it is not matched again; replacing
                // "a" with "aa" at offset 5 continues from offset 7.
                SelectNextMatch(startOffset + replacementLength);
            }
            else
            {
                // Nothing was replaced, so the selection just moves to the next match from the
                // caret, turning the first Replace press into a find.
                SelectNextMatch(Editor.CaretOffset);
            }
        }
        catch (SearchPatternException) { _searchPanel.Reactivate(); }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { SetSearchError("查找超时，请简化正则表达式或缩小文本范围。"); }
        catch (NotSupportedException) { SetSearchError("当前编辑器版本不支持受限正则查找，已改用普通查找。"); }
    }

    private void ReplaceAll()
    {
        if (Editor.IsReadOnly || string.IsNullOrEmpty(_searchPanel.SearchPattern))
            return;

        try
        {
            var replacementCount = TextWindowTextReplacer.ReplaceAll(
                Editor.Document, _searchPanel.SearchPattern, GetReplacementText(),
                _searchPanel.MatchCase, _searchPanel.WholeWords, _searchPanel.UseRegex);
            UpdateStatus();
            // The replacement count is prefixed to the refreshed line and text counts.
            StatusText.Text = $"已替换 {replacementCount} 处  |  {StatusText.Text}";
        }
        catch (SearchPatternException) { _searchPanel.Reactivate(); }
        catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { SetSearchError("查找超时，请简化正则表达式或缩小文本范围。"); }
        catch (NotSupportedException) { SetSearchError("当前编辑器版本不支持受限正则查找，已改用普通查找。"); }
    }

    private void SelectNextMatch(int startOffset)
    {
        var results = TextWindowTextReplacer.FindAll(
            Editor.Document, _searchPanel.SearchPattern, _searchPanel.MatchCase,
            _searchPanel.WholeWords, _searchPanel.UseRegex);
        // Picks the first match at or after the offset and wraps to the first match in the
        // document when none is later.
        var next = results.FirstOrDefault(x => x.Offset >= startOffset)
            ?? results.FirstOrDefault();
        if (next is null)
            return;

        Editor.CaretOffset = next.Offset;
        Editor.Select(next.Offset, next.Length);
        Editor.TextArea.Caret.BringCaretToView();
    }

    private string GetReplacementText()
        => GetSearchTemplatePart<TextBox>("PART_replaceTextBox")?.Text ?? string.Empty;

    /// <summary>
    /// Returns null when the template is not applied or has no part of that name or type, so
    /// callers must check.
    /// </summary>
    private T? GetSearchTemplatePart<T>(string name) where T : DependencyObject
        => _searchPanel.Template?.FindName(name, _searchPanel) as T;

    private void QueueSearchStateUpdate()
        => _searchStateLimiter.Debounce(RefreshSearchMatchCount);

    private void RefreshSearchMatchCount()
    {
        // Cleared first, so a closed panel, empty pattern or thrown exception always leaves an
        // empty, invalid result.
        _searchResults = [];
        _isSearchPatternValid = false;
        if (_searchPanel.IsClosed || string.IsNullOrEmpty(_searchPanel.SearchPattern))
        {
            UpdateSearchMatchCount();
            return;
        }

        try
        {
            // Searches the whole document, then records the session's error; the result counts as
            // valid only when there is no error.
            _searchResults = _searchGuard.FindAll(Editor.Document, 0, Editor.Document.TextLength).ToArray();
            SetSearchError(_searchGuard.ErrorMessage);
            _isSearchPatternValid = _searchGuard.ErrorMessage is null;
        }
        catch (SearchPatternException) { }

        UpdateSearchMatchCount();
    }

    private void SetSearchError(string? error)
    {
        _searchError = error;
        // An error discards stale results so the label cannot show a count that belongs to an
        // earlier pattern.
        if (error is not null)
        {
            _searchResults = [];
            _isSearchPatternValid = false;
        }
        UpdateReplaceControlsState();
        UpdateSearchMatchCount();
    }

    private void UpdateSearchMatchCount()
    {
        var matchCountText = GetSearchTemplatePart<TextBlock>("PART_matchCountText");
        if (matchCountText is null)
            return;

        // Errors take priority over counts: the exact timeout message shows as a timeout, every
        // other error as unavailable, with the full message as tooltip.
        if (_searchError is not null && !_searchPanel.IsClosed)
        {
            matchCountText.Visibility = Visibility.Visible;
            matchCountText.Text = _searchError == "查找超时，请简化正则表达式或缩小文本范围。" ? "超时" : "不可用";
            matchCountText.ToolTip = _searchError;
            return;
        }

        if (!_isSearchPatternValid || string.IsNullOrEmpty(_searchPanel.SearchPattern))
        {
            matchCountText.Visibility = Visibility.Collapsed;
            matchCountText.Text = string.Empty;
            return;
        }

        matchCountText.Visibility = Visibility.Visible;
        if (_searchResults.Length == 0)
        {
            matchCountText.Text = "0/0";
            matchCountText.ToolTip = matchCountText.Text;
            return;
        }

        // Position is the match exactly equal to the selection, otherwise the first match at or
        // after the caret, otherwise the first; with matches at 3, 10 and 20, a caret at 12 shows
        // "3/3" and a caret at 25 shows "1/3".
        var currentIndex = Array.FindIndex(
            _searchResults,
            result => result.Offset == Editor.SelectionStart && result.Length == Editor.SelectionLength);
        if (currentIndex < 0)
        {
            currentIndex = Array.FindIndex(_searchResults, result => result.Offset >= Editor.CaretOffset);
            if (currentIndex < 0)
                currentIndex = 0;
        }

        matchCountText.Text = $"{currentIndex + 1}/{_searchResults.Length}";
        matchCountText.ToolTip = matchCountText.Text;
    }

    private bool SaveToPath(string path)
    {
        try
        {
            var fullPath = Path.GetFullPath(path);
            // The external-change check applies only when saving over the file this window loaded
            // or last saved; Save As to another path skips it.
            if (IsCurrentFile(fullPath)
                && HasFileChangedExternally()
                && !ConfirmOverwriteExternallyChangedFile())
            {
                return false;
            }

            // After writing, this path becomes the current file and a fresh snapshot is taken, so
            // the just-written state is the new baseline.
            FileSystemHelper.WriteAllTextAtomic(fullPath, Text, Editor.Encoding);
            _filePath = fullPath;
            _fileSnapshot = FileSnapshot.Capture(fullPath);
            _baseTitle = fullPath;
            PromptToSaveOnClose = true;
            Editor.IsModified = false;
            // Highlighting follows the saved extension, so Save As to ".json" switches to JSON
            // coloring.
            ApplySyntaxHighlighting(fullPath);
            UpdateTitle();
            UpdateStatus();
            AppHelper.ShowSuccess("文本已保存：" + fullPath);
            return true;
        }
        catch (Exception ex)
        {
            AppHelper.ShowWarning("文本保存失败：" + Environment.NewLine + ex.Message);
            return false;
        }
    }

    private void ApplySyntaxHighlighting(string path)
    {
        Editor.SyntaxHighlighting = GetSyntaxHighlightingByExtension(Path.GetExtension(path));
        QueueJsonStateUpdate();
    }

    // AvalonEdit 当前逻辑行使用淡化的主题色背景，便于长文本定位光标。
    private void ConfigureCurrentLineHighlight()
    {
        TextView textView = Editor.TextArea.TextView;
        textView.Options.HighlightCurrentLine = true;
        // Cloned so the opacity change does not affect the shared system brush, then frozen since
        // it is no longer changed.
        Brush background = SystemColors.HighlightBrush.Clone();
        background.Opacity = 0.07;
        background.Freeze();
        textView.CurrentLineBackground = background;
        // A zero-width transparent pen keeps the highlight to a background without an outline.
        textView.CurrentLineBorder = new Pen(Brushes.Transparent, 0);
    }

    private bool ConfirmSaveChanges()
    {
        // Unmodified text needs no prompt and the caller may proceed.
        if (!Editor.IsModified)
            return true;

        var name = string.IsNullOrEmpty(_filePath)
            ? "当前文本"
            : Path.GetFileName(_filePath);
        var result = MessageBox.Show(
            this,
            $"是否保存对“{name}”的更改？",
            "未保存的更改",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning,
            MessageBoxResult.Yes);
        // Yes proceeds only if saving succeeds, No proceeds without saving, and Cancel or closing
        // the box stops the caller.
        return result switch
        {
            MessageBoxResult.Yes => Save(),
            MessageBoxResult.No => true,
            _ => false,
        };
    }

    /// <summary>
    /// Paths are compared case-insensitively and both are full paths from Path.GetFullPath.
    /// </summary>
    private bool IsCurrentFile(string path)
        => !string.IsNullOrEmpty(_filePath)
            && string.Equals(path, _filePath, StringComparison.OrdinalIgnoreCase);

    private bool HasFileChangedExternally()
    {
        // Without a path or snapshot there is nothing to compare, so the file counts as unchanged.
        if (string.IsNullOrEmpty(_filePath) || _fileSnapshot is not { } snapshot)
            return false;

        // Record equality compares all three fields, so deletion, a size change or a new write
        // time each count as a change.
        return FileSnapshot.Capture(_filePath) != snapshot;
    }

    private bool ConfirmOverwriteExternallyChangedFile()
    {
        var result = MessageBox.Show(
            this,
            "文件已被其他程序修改或删除。是否仍要用当前文本覆盖它？",
            "文件已发生变化",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        return result == MessageBoxResult.Yes;
    }

    private void ChangeFontSize(double delta)
    {
        // Zoom stays within 8 to 48 points; at 48, a further step up leaves 48.
        Editor.FontSize = Math.Clamp(Editor.FontSize + delta, MinimumFontSize, MaximumFontSize);
        UpdateStatus();
    }

    private void FormatJson()
    {
        var hasSelection = Editor.SelectionLength > 0;
        // Formats the selection if there is one, otherwise the whole document.
        var startOffset = hasSelection ? Editor.SelectionStart : 0;
        var length = hasSelection ? Editor.SelectionLength : Editor.Document.TextLength;
        var inputText = Editor.Document.GetText(startOffset, length);

        if (!TextWindowJsonFormatter.TryFormat(inputText, out var formattedText))
        {
            UpdateJsonFormatState();
            return;
        }

        // Untitled text formatted as a whole switches to JSON coloring; files keep the
        // highlighting chosen by their extension.
        if (!hasSelection && string.IsNullOrEmpty(_filePath))
            Editor.SyntaxHighlighting = GetSyntaxHighlightingByExtension(".json");

        // Replacing only on a real difference avoids an edit and undo entry when the text is
        // already formatted.
        if (!string.Equals(inputText, formattedText, StringComparison.Ordinal))
        {
            var caretOffset = Editor.CaretOffset;
            Editor.Document.Replace(startOffset, length, formattedText);
            // A formatted selection stays selected over its new length; otherwise the caret is
            // kept but clamped, so a caret at 500 in text formatted to 300 characters moves to
            // 300.
            if (hasSelection)
                Editor.Select(startOffset, formattedText.Length);
            else
                Editor.CaretOffset = Math.Min(caretOffset, formattedText.Length);
        }

        UpdateJsonFormatState();
        Editor.Focus();
    }

    private void QueueJsonStateUpdate()
        => _jsonStateLimiter.Debounce(UpdateJsonFormatState);

    private void UpdateJsonFormatState()
    {
        var jsonHighlightingName = GetSyntaxHighlightingByExtension(".json")?.Name;
        // Whether the content is meant to be JSON only changes the tooltip, not whether formatting
        // is allowed.
        var isJsonFile = string.Equals(Path.GetExtension(_filePath), ".json", StringComparison.OrdinalIgnoreCase)
            || (jsonHighlightingName is not null
                && string.Equals(
                    Editor.SyntaxHighlighting?.Name,
                    jsonHighlightingName,
                    StringComparison.OrdinalIgnoreCase));

        var document = Editor.Document;
        var hasSelection = Editor.SelectionLength > 0;
        var startOffset = hasSelection ? Editor.SelectionStart : 0;
        var length = hasSelection ? Editor.SelectionLength : document.TextLength;
        var documentVersion = document.Version;
        // Parsing runs only for editable text whose version or checked range differs from the
        // cache; read-only mode skips it and disables the command.
        if (!Editor.IsReadOnly
            && (!ReferenceEquals(documentVersion, _jsonCheckVersion)
                || startOffset != _jsonCheckOffset
                || length != _jsonCheckLength))
        {
            _jsonCheckResult = TextWindowJsonFormatter.CanFormat(document.GetText(startOffset, length));
            _jsonCheckVersion = documentVersion;
            _jsonCheckOffset = startOffset;
            _jsonCheckLength = length;
        }

        var canFormat = !Editor.IsReadOnly && _jsonCheckResult;
        FormatJsonMenuItem.IsEnabled = canFormat;
        FormatJsonMenuItem.ToolTip = canFormat
            ? Editor.SelectionLength > 0
                ? "格式化所选 JSON"
                : "格式化 JSON"
            : isJsonFile
                ? "当前内容不是有效的 JSON 对象或数组"
                : "当前文本不是 JSON";
    }

    private void Editor_TextChanged(object? sender, EventArgs e)
    {
        // A text change can alter the status, JSON validity and match count; the last two are
        // debounced.
        UpdateStatus();
        QueueJsonStateUpdate();
        QueueSearchStateUpdate();
    }

    private void UndoStack_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The asterisk tracks whether the undo stack is back at the saved state, so undoing to it
        // removes the marker.
        if (_isLoaded && e.PropertyName == nameof(UndoStack.IsOriginalFile))
            UpdateTitle();
    }

    private void Editor_PositionChanged(object? sender, EventArgs e)
    {
        UpdateStatus();
        UpdateSearchMatchCount();
    }

    private void Editor_SelectionChanged(object? sender, EventArgs e)
    {
        UpdateStatus();
        UpdateSearchMatchCount();
        QueueJsonStateUpdate();
    }

    private void UpdateTitle()
    {
        Title = _baseTitle + (Editor.IsModified ? " *" : string.Empty);
    }

    private void UpdateStatus()
    {
        // Returns when the named status elements are not yet set.
        if (StatusText == null || DocumentInfoText == null)
            return;

        var document = Editor.Document;
        var selectedLength = Editor.SelectionLength;
        var textLength = document?.TextLength ?? 0;
        var lineCount = document?.LineCount ?? 0;
        StatusText.Text = selectedLength > 0
            ? $"行 {Editor.TextArea.Caret.Line}/{lineCount}，列 {Editor.TextArea.Caret.Column}  |  已选 {selectedLength} / {textLength} 字符"
            : $"行 {Editor.TextArea.Caret.Line}/{lineCount}，列 {Editor.TextArea.Caret.Column}  |  {textLength} 字符";

        // Zoom is relative to 14 points; a font size of 21 shows 150%.
        var zoom = (int)Math.Round(Editor.FontSize / DefaultFontSize * 100);
        DocumentInfoText.Text = $"{Editor.Encoding.WebName.ToUpperInvariant()}  |  {zoom}%";
        UpdateCommandState();
    }

    private void UpdateCommandState()
    {
        if (ToolbarSaveMenuItem == null)
            return;

        // Saving stays enabled for untitled text even when unmodified, so it can always be written
        // to a new file.
        var canSave = string.IsNullOrEmpty(_filePath) || Editor.IsModified;
        ToolbarSaveMenuItem.IsEnabled = canSave;
        SaveMenuItem.IsEnabled = canSave;
        LineNumbersMenuItem.IsChecked = Editor.ShowLineNumbers;

        // 按钮语义随当前文本是否已有文件路径变化，避免有路径时误暗示“直接发送”。
        var completeTooltip = string.IsNullOrEmpty(_filePath)
            ? "发送到前台窗口 (Ctrl+Enter)"
            : "保存并关闭 (Ctrl+Enter)";
        SendButton.ToolTip = completeTooltip;
        // The automation name follows the tooltip so accessibility tools report the same action.
        AutomationProperties.SetName(SendButton, completeTooltip);
    }

    private readonly record struct FileSnapshot(bool Exists, long Length, DateTime LastWriteTimeUtc)
    {
        /// <summary>
        /// A missing file yields a snapshot with Exists false, zero length and a default time, so
        /// it differs from any snapshot of an existing file.
        /// </summary>
        public static FileSnapshot Capture(string path)
        {
            var fileInfo = new FileInfo(path);
            fileInfo.Refresh();
            if (!fileInfo.Exists)
                return new FileSnapshot(Exists: false, Length: 0, LastWriteTimeUtc: default);

            return new FileSnapshot(
                Exists: true,
                Length: fileInfo.Length,
                LastWriteTimeUtc: fileInfo.LastWriteTimeUtc);
        }
    }

    // AvalonEdit 内置搜索面板使用的中文本地化资源。
    private sealed class ChineseSearchLocalization : ICSharpCode.AvalonEdit.Search.Localization
    {
        /// <summary>
        /// A single shared instance, since the texts never change.
        /// </summary>
        internal static readonly ChineseSearchLocalization Instance = new();

        public override string MatchCaseText => "区分大小写";

        public override string MatchWholeWordsText => "全字匹配";

        public override string UseRegexText => "使用正则表达式";

        public override string FindNextText => "查找下一个（F3）";

        public override string FindPreviousText => "查找上一个（Shift+F3）";

        public override string ErrorText => "错误：";

        public override string NoMatchesFoundText => "未找到匹配项";
    }
}
