/*
 * Provides two independent WPF controls. The highlighting text block turns its source text into
 * runs. Any change to the text, query or brush rebuilds the inline list from a per-character mask.
 * The mask comes from normalizing the text with a map back to the original character ranges, then
 * marking, for each search term, a contiguous match, a separator-insensitive match or a scattered
 * subsequence, in that order of preference. The tool text box wraps an inner editor whose text is
 * bound two-way to its own Text property and shows tool buttons according to a flag set. It keeps
 * at most one expanded editing window and copies that window's text and caret back when it closes,
 * unless the control is read-only.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using ValroTra.UI.Windows;

namespace ValroTra.UI.Controls
{
    /// <summary>
    /// 表示支持搜索关键词高亮的文本块。
    /// </summary>
    public sealed class SearchHighlightTextBlock : TextBlock
    {
        /// <summary>
        /// 标识原文依赖属性。
        /// </summary>
        public static readonly DependencyProperty SourceTextProperty = DependencyProperty.Register(
            nameof(SourceText),
            typeof(string),
            typeof(SearchHighlightTextBlock),
            new FrameworkPropertyMetadata(string.Empty, FrameworkPropertyMetadataOptions.AffectsMeasure, OnHighlightPropertyChanged));

        /// <summary>
        /// 标识搜索关键词依赖属性。
        /// </summary>
        public static readonly DependencyProperty QueryProperty = DependencyProperty.Register(
            nameof(Query),
            typeof(string),
            typeof(SearchHighlightTextBlock),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.AffectsMeasure | FrameworkPropertyMetadataOptions.AffectsRender,
                OnHighlightPropertyChanged));

        /// <summary>
        /// 标识关键词高亮画刷依赖属性。
        /// </summary>
        public static readonly DependencyProperty HighlightBrushProperty = DependencyProperty.Register(
            nameof(HighlightBrush),
            typeof(Brush),
            typeof(SearchHighlightTextBlock),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender, OnHighlightPropertyChanged));

        /// <summary>
        /// Set while RebuildInlines runs, so a property change raised during the rebuild does not
        /// start a nested rebuild.
        /// </summary>
        private bool _isRebuilding;


        /// <summary>
        /// 获取或设置需要显示的原文。
        /// </summary>
        public string SourceText
        {
            // Reads back an empty string when the property holds null, so the rebuild never sees
            // null.
            get => (string?)GetValue(SourceTextProperty) ?? string.Empty;
            set => SetValue(SourceTextProperty, value);
        }

        /// <summary>
        /// 获取或设置当前搜索关键词。
        /// </summary>
        public string Query
        {
            get => (string?)GetValue(QueryProperty) ?? string.Empty;
            set => SetValue(QueryProperty, value);
        }

        /// <summary>
        /// 获取或设置关键词高亮画刷。
        /// </summary>
        public Brush? HighlightBrush
        {
            get => (Brush?)GetValue(HighlightBrushProperty);
            set => SetValue(HighlightBrushProperty, value);
        }

        /// <summary>
        /// 初始化一个带关键词高亮能力的文本块。
        /// </summary>
        public SearchHighlightTextBlock()
        {
            // Text is cleared so the displayed content comes only from the inlines built below.
            // Hit testing is off, so mouse input passes through to whatever lies underneath.
            Text = null;
            IsHitTestVisible = false;
            RebuildInlines();
        }

        /// <summary>
        /// Shared change callback for all three properties: any change rebuilds every run from
        /// scratch.
        /// </summary>
        private static void OnHighlightPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((SearchHighlightTextBlock)d).RebuildInlines();
        }

        private void RebuildInlines()
        {
            if (_isRebuilding)
            {
                return;
            }

            _isRebuilding = true;
            try
            {
                // Old runs are always removed first, so an empty source leaves the block empty.
                // The finally block still resets the guard on that early return.
                Inlines.Clear();

                var source = SourceText ?? string.Empty;
                if (source.Length == 0)
                {
                    return;
                }

                var marks = BuildHighlightMask(source, Query);
                // When no brush is set, highlighted runs fall back to the system highlight brush.
                var highlightBrush = HighlightBrush ?? SystemColors.HighlightBrush;
                var runStart = 0;
                var currentHighlighted = marks.Length > 0 && marks[0];

                // Runs up to and including index == source.Length so the final run is flushed. A
                // run ends wherever the mask flips. Example: "abcd" with mask F,T,T,F yields the
                // runs "a", "bc" (highlighted) and "d".
                for (var index = 1; index <= source.Length; index++)
                {
                    // The mask is as long as the source, so this check only matters on the final
                    // pass, where index equals the length.
                    var highlighted = index < marks.Length && marks[index];
                    if (index < source.Length && highlighted == currentHighlighted)
                    {
                        continue;
                    }

                    AddRun(source[runStart..index], currentHighlighted, highlightBrush);
                    runStart = index;
                    currentHighlighted = highlighted;
                }
            }
            finally
            {
                _isRebuilding = false;
            }
        }

        /// <summary>
        /// Skips empty text. Highlighted runs get the brush and semi-bold weight; the others
        /// inherit the block's own foreground.
        /// </summary>
        private void AddRun(string text, bool highlighted, Brush brush)
        {
            if (text.Length == 0)
            {
                return;
            }

            var run = new Run(text);
            if (highlighted)
            {
                run.Foreground = brush;
                run.FontWeight = FontWeights.SemiBold;
            }

            Inlines.Add(run);
        }

        /// <summary>
        /// Returns one flag per original character. Excluded and empty terms mark nothing, and each
        /// remaining term marks at most one match. A query that yields no terms gives an all-false
        /// mask.
        /// </summary>
        internal static bool[] BuildHighlightMask(string text, string query)
        {
            var marks = new bool[text.Length];
            var terms = SearchMatcher.ParseTerms(query);
            if (terms.Count == 0)
            {
                return marks;
            }

            // Both derived texts record, for each of their characters, the range of original
            // characters it came from, so matches found in them can be mapped back onto the mask.
            var (normalizedText, normalizedRanges) = NormalizeWithMap(text);
            var (compactText, compactRanges) = CompactWithMap(normalizedText, normalizedRanges);
            foreach (var term in terms)
            {
                if (term.IsExcluded || term.Text.Length == 0)
                {
                    continue;
                }

                // The term is normalized the same way as the text (compatibility form, lower
                // case), so the comparison can be ordinal.
                var normalizedTerm = Normalize(term.Text);
                // Preference order: a contiguous match in the normalized text; for non-exact
                // terms, then a match that ignores separators; finally a scattered subsequence. An
                // exact term with no contiguous match marks nothing.
                var contiguousStart = FindContiguousMatch(text, normalizedText, normalizedRanges, normalizedTerm, term.IsExact);
                if (contiguousStart >= 0)
                {
                    MarkRange(marks, normalizedRanges, contiguousStart, normalizedTerm.Length);
                }
                else if (!term.IsExact && !TryMarkCompact(marks, compactText, compactRanges, normalizedTerm))
                {
                    MarkSubsequence(marks, normalizedRanges, normalizedText, normalizedTerm);
                }
            }

            return marks;
        }

        /// <summary>
        /// Compares with separators (whitespace, '-', '_', '.', '/', '\') removed from both sides.
        /// Terms shorter than three characters after compaction are refused, so they fall through
        /// to subsequence matching. Example: "foo bar" fails to match "foo-bar" contiguously, but
        /// "foobar" is found in the compact text; the hyphen has no compact entry and stays
        /// unmarked.
        /// </summary>
        private static bool TryMarkCompact(bool[] marks, string compactText, OriginalRange[] compactRanges, string term)
        {
            var compactTerm = Compact(term);
            if (compactTerm.Length < 3 || compactText.Length == 0)
            {
                return false;
            }

            var index = compactText.IndexOf(compactTerm, StringComparison.Ordinal);
            if (index < 0)
            {
                return false;
            }

            MarkRange(marks, compactRanges, index, compactTerm.Length);
            return true;
        }

        /// <summary>
        /// Scans every occurrence of the term and picks the best one: the first valid occurrence at
        /// a separator boundary, else the first valid one at a camel-case boundary, else the first
        /// valid one. Exact terms take the first occurrence. Returns -1 when no occurrence is
        /// valid. Example: "read" in "thread myRead read" is found at 2 (inside a word), 9 (camel
        /// boundary) and 14 (after a space), and 14 is returned.
        /// </summary>
        private static int FindContiguousMatch(
            string originalText,
            string normalizedText,
            OriginalRange[] originalRanges,
            string term,
            bool exact)
        {
            if (term.Length == 0)
            {
                return -1;
            }

            var searchStart = 0;
            var firstValidStart = -1;
            var wordBoundaryStart = -1;
            var camelBoundaryStart = -1;
            // Stops once fewer characters remain than the term has.
            while (searchStart <= normalizedText.Length - term.Length)
            {
                var start = normalizedText.IndexOf(term, searchStart, StringComparison.Ordinal);
                if (start < 0)
                {
                    break;
                }

                if (IsValidOccurrence(originalText, normalizedText, originalRanges, start, term, exact))
                {
                    firstValidStart = firstValidStart < 0 ? start : firstValidStart;
                    if (exact)
                    {
                        break;
                    }

                    if (IsSeparatorBoundaryOccurrence(normalizedText, start))
                    {
                        wordBoundaryStart = start;
                        break;
                    }

                    if (camelBoundaryStart < 0 && IsCamelBoundaryOccurrence(originalText, originalRanges, start))
                    {
                        camelBoundaryStart = start;
                    }
                }

                // Advancing by one lets overlapping occurrences be considered too.
                searchStart = start + 1;
            }

            return wordBoundaryStart >= 0 ? wordBoundaryStart : camelBoundaryStart >= 0 ? camelBoundaryStart : firstValidStart;
        }

        /// <summary>
        /// Exact terms, and terms other than one or two ASCII letters or digits, are valid
        /// anywhere. A short ASCII term must start at a separator or camel-case boundary, so "ab"
        /// matches in "ab cd" or "myAb" but not in "tab".
        /// </summary>
        private static bool IsValidOccurrence(
            string originalText,
            string normalizedText,
            OriginalRange[] originalRanges,
            int start,
            string term,
            bool exact)
        {
            return exact || !IsShortAsciiTerm(term) || IsWordBoundaryOccurrence(originalText, normalizedText, originalRanges, start);
        }

        private static bool IsWordBoundaryOccurrence(string originalText, string normalizedText, OriginalRange[] originalRanges, int start)
        {
            return IsSeparatorBoundaryOccurrence(normalizedText, start)
                || IsCamelBoundaryOccurrence(originalText, originalRanges, start);
        }

        /// <summary>
        /// The start of the text counts as a boundary; otherwise the preceding normalized character
        /// must be neither a letter nor a digit.
        /// </summary>
        private static bool IsSeparatorBoundaryOccurrence(string normalizedText, int start)
        {
            if (start <= 0)
            {
                return true;
            }

            return !char.IsLetterOrDigit(normalizedText[start - 1]);
        }

        /// <summary>
        /// Looks at the original text, since normalization has lowered the case. The occurrence
        /// must begin at an uppercase character preceded by a lowercase letter or a digit, as with
        /// the "R" in "myRead" or "v2Read".
        /// </summary>
        private static bool IsCamelBoundaryOccurrence(string originalText, OriginalRange[] originalRanges, int start)
        {
            if (start >= originalRanges.Length)
            {
                return false;
            }

            var originalStart = originalRanges[start].Start;
            return originalStart > 0
                && char.IsUpper(originalText[originalStart])
                && (char.IsLower(originalText[originalStart - 1]) || char.IsDigit(originalText[originalStart - 1]));
        }

        /// <summary>
        /// Marks every original character behind each normalized index in [start, start + length),
        /// clamped to the map and to the mask. Because a range covers a whole grapheme, touching
        /// any character of it marks the full grapheme, including its combining marks.
        /// </summary>
        private static void MarkRange(bool[] marks, OriginalRange[] originalRanges, int start, int length)
        {
            var end = Math.Min(originalRanges.Length, start + length);
            for (var normalizedIndex = Math.Max(0, start); normalizedIndex < end; normalizedIndex++)
            {
                var range = originalRanges[normalizedIndex];
                var originalEnd = Math.Min(range.EndExclusive, marks.Length);
                for (var originalIndex = Math.Max(0, range.Start); originalIndex < originalEnd; originalIndex++)
                {
                    marks[originalIndex] = true;
                }
            }
        }

        /// <summary>
        /// Greedy left-to-right search: each term character is taken at its first occurrence after
        /// the previous one. If any character is missing, nothing is marked. Example: "fb" in "foo
        /// bar" marks the "f" at 0 and the "b" at 4.
        /// </summary>
        private static void MarkSubsequence(bool[] marks, OriginalRange[] originalRanges, string text, string term)
        {
            var position = 0;
            var matchedStarts = new List<int>(term.Length);
            foreach (var character in term)
            {
                var index = text.IndexOf(character, position);
                if (index < 0)
                {
                    return;
                }

                matchedStarts.Add(index);
                position = index + 1;
            }

            if (matchedStarts.Count == 0)
            {
                return;
            }

            // A short ASCII term's subsequence must start at a separator boundary; a camel-case
            // boundary is not enough here.
            if (IsShortAsciiTerm(term) && !IsSeparatorBoundaryOccurrence(text, matchedStarts[0]))
            {
                return;
            }

            foreach (var matchedStart in matchedStarts)
            {
                MarkRange(marks, originalRanges, matchedStart, 1);
            }
        }

        /// <summary>
        /// Splits the text into graphemes, normalizes each one separately and records the
        /// grapheme's original range for every output character. The normalized length can
        /// therefore differ from the original. Example: "Ab" gives "ab" with ranges (0,1) and
        /// (1,2).
        /// </summary>
        private static (string NormalizedText, OriginalRange[] Ranges) NormalizeWithMap(string value)
        {
            var builder = new System.Text.StringBuilder(value.Length);
            var ranges = new List<OriginalRange>(value.Length);
            int[] graphemeStarts;
            try
            {
                graphemeStarts = System.Globalization.StringInfo.ParseCombiningCharacters(value);
            }
            catch (ArgumentException)
            {
                // When grapheme parsing throws, each UTF-16 unit is treated as its own grapheme.
                graphemeStarts = new int[value.Length];
                for (var index = 0; index < graphemeStarts.Length; index++)
                {
                    graphemeStarts[index] = index;
                }
            }

            for (var graphemeIndex = 0; graphemeIndex < graphemeStarts.Length; graphemeIndex++)
            {
                var start = graphemeStarts[graphemeIndex];
                // The last grapheme runs to the end of the string.
                var end = graphemeIndex + 1 < graphemeStarts.Length ? graphemeStarts[graphemeIndex + 1] : value.Length;
                // A grapheme that normalizes to several characters gives each of them the same
                // original range.
                var grapheme = Normalize(value[start..end]);
                foreach (var character in grapheme)
                {
                    builder.Append(character);
                    ranges.Add(new OriginalRange(start, end));
                }
            }

            return (builder.ToString(), [.. ranges]);
        }

        /// <summary>
        /// Drops compact separators while carrying each kept character's original range along, so
        /// compact indices map straight back to the mask.
        /// </summary>
        private static (string CompactText, OriginalRange[] Ranges) CompactWithMap(string normalizedText, OriginalRange[] originalRanges)
        {
            var builder = new System.Text.StringBuilder(normalizedText.Length);
            var ranges = new List<OriginalRange>(originalRanges.Length);
            for (var index = 0; index < normalizedText.Length; index++)
            {
                if (IsCompactSeparator(normalizedText[index]))
                {
                    continue;
                }

                builder.Append(normalizedText[index]);
                ranges.Add(originalRanges[index]);
            }

            return (builder.ToString(), [.. ranges]);
        }

        private static string Compact(string value)
        {
            var builder = new System.Text.StringBuilder(value.Length);
            foreach (var character in value)
            {
                if (!IsCompactSeparator(character))
                {
                    builder.Append(character);
                }
            }

            return builder.ToString();
        }

        private static bool IsCompactSeparator(char character)
        {
            return char.IsWhiteSpace(character) || character is '-' or '_' or '.' or '/' or '\\';
        }

        /// <summary>
        /// True only for one or two characters that are all ASCII letters or digits, such as "a" or
        /// "x9".
        /// </summary>
        private static bool IsShortAsciiTerm(string text)
        {
            if (text.Length is < 1 or > 2)
            {
                return false;
            }

            foreach (var character in text)
            {
                if (character > 127 || !char.IsLetterOrDigit(character))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Applies compatibility normalization and then invariant lower case. When normalization
        /// throws on invalid Unicode input, only the case is changed.
        /// </summary>
        private static string Normalize(string value)
        {
            try
            {
                return value.Normalize(System.Text.NormalizationForm.FormKC).ToLowerInvariant();
            }
            catch (ArgumentException)
            {
                return value.ToLowerInvariant();
            }
        }

        /// <summary>
        /// 表示规范化字符在原文中对应的区间。
        /// </summary>
        private readonly record struct OriginalRange(int Start, int EndExclusive);
    }

    /// <summary>
    /// 表示带工具扩展的文本框控件。
    /// </summary>
    public sealed partial class TextBoxWithToolsControl : UserControl
    {
        /// <summary>
        /// 标识文本框内容依赖属性。
        /// </summary>
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
            nameof(Text),
            typeof(string),
            typeof(TextBoxWithToolsControl),
            new FrameworkPropertyMetadata(
                string.Empty,
                FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                OnTextChanged,
                CoerceText));

        /// <summary>
        /// 标识工具集合依赖属性。
        /// </summary>
        public static readonly DependencyProperty ToolsProperty = DependencyProperty.Register(
            nameof(Tools),
            typeof(TextBoxTools),
            typeof(TextBoxWithToolsControl),
            new PropertyMetadata(TextBoxTools.Clear | TextBoxTools.Expand, OnToolsChanged));

        /// <summary>
        /// 标识编辑框占位提示依赖属性。
        /// </summary>
        public static readonly DependencyProperty WatermarkProperty = DependencyProperty.Register(
            nameof(Watermark),
            typeof(string),
            typeof(TextBoxWithToolsControl),
            new FrameworkPropertyMetadata(
                string.Empty,
                null,
                CoerceText));

        /// <summary>
        /// 标识只读状态依赖属性。
        /// </summary>
        public static readonly DependencyProperty IsReadOnlyProperty = TextBoxBase.IsReadOnlyProperty.AddOwner(
            typeof(TextBoxWithToolsControl),
            new FrameworkPropertyMetadata(false, OnEditorStateChanged));

        /// <summary>
        /// 标识是否允许回车换行依赖属性。
        /// </summary>
        public static readonly DependencyProperty AcceptsReturnProperty = TextBoxBase.AcceptsReturnProperty.AddOwner(
            typeof(TextBoxWithToolsControl),
            new FrameworkPropertyMetadata(true));

        /// <summary>
        /// 标识自动换行依赖属性。
        /// </summary>
        public static readonly DependencyProperty TextWrappingProperty = TextBox.TextWrappingProperty.AddOwner(
            typeof(TextBoxWithToolsControl),
            new FrameworkPropertyMetadata(TextWrapping.Wrap));

        /// <summary>
        /// The expanded editing window while it is open, otherwise null; at most one exists per
        /// control.
        /// </summary>
        private TextWindow? _expandedWindow;
        /// <summary>
        /// Caret position requested by SetText before the control was loaded; it is applied and
        /// cleared on Loaded.
        /// </summary>
        private int? _pendingCaretPosition;
        /// <summary>
        /// Buttons added through AddToolButton. Only these can be removed, and their count widens
        /// the editor's right padding.
        /// </summary>
        private readonly List<Button> _customToolButtons = [];


        /// <summary>
        /// 初始化带工具的文本框控件。
        /// </summary>
        public TextBoxWithToolsControl()
        {
            // InitializeComponent must run first, because UpdateTools and UpdateEditorState use
            // the named parts and return early while those are null.
            InitializeComponent();
            Loaded += Control_Loaded;
            UpdateTools();
            UpdateEditorState();
        }

        /// <summary>
        /// 获取或设置文本内容。
        /// </summary>
        public string Text
        {
            // CoerceText turns null into an empty string, so this getter never returns null.
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// <summary>
        /// 获取或设置显示的工具。
        /// </summary>
        public TextBoxTools Tools
        {
            get => (TextBoxTools)GetValue(ToolsProperty);
            set => SetValue(ToolsProperty, value);
        }

        /// <summary>
        /// 获取或设置编辑框占位提示。
        /// </summary>
        public string Watermark
        {
            get => (string)GetValue(WatermarkProperty);
            set => SetValue(WatermarkProperty, value);
        }

        /// <summary>
        /// 获取或设置编辑框是否只读。
        /// </summary>
        public bool IsReadOnly
        {
            // Shared with TextBoxBase.IsReadOnlyProperty through AddOwner; a change re-evaluates
            // whether Clear is enabled.
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }

        /// <summary>
        /// 获取或设置编辑框是否允许回车换行。
        /// </summary>
        public bool AcceptsReturn
        {
            // Defaults to true here, unlike a plain TextBox, so the editor is multi-line unless
            // this is turned off.
            get => (bool)GetValue(AcceptsReturnProperty);
            set => SetValue(AcceptsReturnProperty, value);
        }

        /// <summary>
        /// 获取或设置编辑框是否允许自动换行。
        /// </summary>
        public TextWrapping TextWrapping
        {
            get => (TextWrapping)GetValue(TextWrappingProperty);
            set => SetValue(TextWrappingProperty, value);
        }

        /// <summary>
        /// 获取当前光标位置。
        /// </summary>
        public int CaretPosition => Editor.CaretIndex;

        /// <summary>
        /// 获取内部文本框，供窗口集成表单和布局事件使用。
        /// </summary>
        public TextBox TextBox => Editor;

        /// <summary>
        /// 获取编辑框当前选中文本。
        /// </summary>
        public string SelectedText => Editor.SelectedText;

        /// <summary>
        /// 文本内容被用户编辑或通过依赖属性更新时发生。
        /// </summary>
        public event EventHandler? TextChanged;

        /// <summary>
        /// 替换文本框内容，并将光标移动到指定位置。
        /// </summary>
        /// <param name="text">要显示的文本。</param>
        /// <param name="caretPosition">替换后的光标位置。</param>
        public void SetText(string text, int caretPosition = 0)
        {
            // Both arguments are checked before anything changes, so an invalid caret leaves the
            // text untouched. A caretPosition equal to text.Length puts the caret at the end.
            ArgumentNullException.ThrowIfNull(text);

            if (caretPosition < 0 || caretPosition > text.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(caretPosition));
            }

            // SetCurrentValue changes the value without replacing a binding on Text, so a
            // consumer's two-way binding keeps working.
            SetCurrentValue(TextProperty, text);
            _pendingCaretPosition = caretPosition;
            // Applies the caret now if the control is loaded; otherwise Control_Loaded applies it
            // later.
            ApplyPendingCaretPosition();
        }

        /// <summary>
        /// 让编辑框获得焦点。
        /// </summary>
        public void FocusEditor()
        {
            // Reads the caret before focusing and reselects it with zero length, so focusing
            // neither moves the caret nor leaves a selection.
            var caretPosition = Editor.CaretIndex;
            Editor.Focus();
            Editor.Select(caretPosition, 0);
        }

        /// <summary>
        /// 关闭由当前控件创建的扩展编辑窗口。
        /// </summary>
        public void CloseExpandedEditor()
        {
            // Closing runs ExpandedWindow_Closed, which copies the text back just as a user close
            // would. Does nothing when no window is open.
            _expandedWindow?.Close();
        }

        /// <summary>
        /// 添加一个自定义工具按钮。
        /// </summary>
        /// <param name="icon">FontAwesome5 图标枚举名。</param>
        /// <param name="toolTip">按钮提示和无障碍名称。</param>
        /// <param name="click">按钮点击处理器。</param>
        /// <returns>创建的按钮。</returns>
        public Button AddToolButton(string icon, string toolTip, RoutedEventHandler? click = null)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(icon);
            ArgumentException.ThrowIfNullOrWhiteSpace(toolTip);

            // Uses the same style as the built-in buttons, so the new button is 22 by 22 and not
            // focusable.
            var button = new Button
            {
                Style = (Style)FindResource("ToolButtonStyle"),
                ToolTip = toolTip,
                Content = new IconControl
                {
                    Width = 12,
                    Height = 12,
                    Icon = icon
                }
            };

            // The tooltip text doubles as the accessible name.
            AutomationProperties.SetName(button, toolTip);
            if (click is not null)
            {
                button.Click += click;
            }

            // Inserted just before the expand button so expand stays rightmost; if the expand
            // button is not in the panel, the new button is appended.
            var insertIndex = ToolsPanel.Children.IndexOf(ExpandButton);
            ToolsPanel.Children.Insert(insertIndex >= 0 ? insertIndex : ToolsPanel.Children.Count, button);
            _customToolButtons.Add(button);
            // Recomputes the strip visibility and the editor padding to account for the extra
            // button.
            UpdateTools();
            return button;
        }

        /// <summary>
        /// 移除由当前控件添加的工具按钮。
        /// </summary>
        /// <param name="button">要移除的按钮。</param>
        /// <returns>成功移除时返回 <see langword="true"/>。</returns>
        public bool RemoveToolButton(Button button)
        {
            ArgumentNullException.ThrowIfNull(button);
            // Only buttons created by AddToolButton are removed; for any other button this returns
            // false and leaves the panel as it is.
            if (!_customToolButtons.Remove(button))
            {
                return false;
            }

            ToolsPanel.Children.Remove(button);
            UpdateTools();
            return true;
        }

        /// <inheritdoc/>
        protected override void OnPreviewKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Handled in the preview phase, so F2 is caught before the inner editor sees it, and
            // only when the expand tool is enabled. Pressing F2 while the window is open brings
            // that window to the front.
            base.OnPreviewKeyDown(e);
            if (e.Key == System.Windows.Input.Key.F2 && Tools.HasFlag(TextBoxTools.Expand))
            {
                OpenExpandedEditor();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Turns null into an empty string for both Text and Watermark.
        /// </summary>
        private static object CoerceText(DependencyObject d, object value)
        {
            return value as string ?? string.Empty;
        }

        private void Control_Loaded(object sender, RoutedEventArgs e)
        {
            ApplyPendingCaretPosition();
        }

        /// <summary>
        /// Runs only when the control is loaded and a value is pending. UpdateTarget first pulls
        /// the current Text into the editor so the clamp below measures the new text. The pending
        /// value is then cleared, so it is applied only once.
        /// </summary>
        private void ApplyPendingCaretPosition()
        {
            if (!IsLoaded || _pendingCaretPosition is null)
            {
                return;
            }

            Editor.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
            Editor.CaretIndex = Math.Min(_pendingCaretPosition.Value, Editor.Text.Length);
            _pendingCaretPosition = null;
        }

        /// <summary>
        /// Fires for user edits, which reach Text through the binding on every keystroke, and for
        /// programmatic changes alike. The Clear button state is refreshed before listeners run.
        /// </summary>
        private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = (TextBoxWithToolsControl)d;
            control.UpdateEditorState();
            control.TextChanged?.Invoke(control, EventArgs.Empty);
        }

        private static void OnToolsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TextBoxWithToolsControl)d).UpdateTools();
        }

        private static void OnEditorStateChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((TextBoxWithToolsControl)d).UpdateEditorState();
        }

        /// <summary>
        /// Returns while the named parts do not exist yet.
        /// </summary>
        private void UpdateTools()
        {
            if (ToolsBorder is null)
            {
                return;
            }

            CopyButton.Visibility = GetToolVisibility(TextBoxTools.Copy);
            PasteButton.Visibility = GetToolVisibility(TextBoxTools.Paste);
            ClearButton.Visibility = GetToolVisibility(TextBoxTools.Clear);
            ExpandButton.Visibility = GetToolVisibility(TextBoxTools.Expand);
            // The whole tool strip collapses only when no built-in tool flag is set and no custom
            // button exists.
            const TextBoxTools visibilityTools = TextBoxTools.Copy | TextBoxTools.Paste | TextBoxTools.Clear | TextBoxTools.Expand;
            ToolsBorder.Visibility = (Tools & visibilityTools) == 0 && _customToolButtons.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            var buttonCount = 0;
            if (Tools.HasFlag(TextBoxTools.Copy))
            {
                buttonCount++;
            }

            if (Tools.HasFlag(TextBoxTools.Paste))
            {
                buttonCount++;
            }

            if (Tools.HasFlag(TextBoxTools.Clear))
            {
                buttonCount++;
            }

            if (Tools.HasFlag(TextBoxTools.Expand))
            {
                buttonCount++;
            }

            // Reserves 22 pixels per visible button, matching the tool button width, plus a base
            // of 7, so the text does not run under the buttons. Example: the default Clear and
            // Expand with no custom buttons give a right padding of 7 + 2 × 22 = 51.
            Editor.Padding = new Thickness(7, 6, 7 + (buttonCount + _customToolButtons.Count) * 22, 6);
        }

        private Visibility GetToolVisibility(TextBoxTools tool)
        {
            return Tools.HasFlag(tool) ? Visibility.Visible : Visibility.Collapsed;
        }

        private void UpdateEditorState()
        {
            if (ClearButton is null)
            {
                return;
            }

            // Clear is enabled only when the editor is writable and holds text.
            ClearButton.IsEnabled = !IsReadOnly && Text.Length > 0;
        }

        private void ClearButton_Click(object sender, RoutedEventArgs e)
        {
            // The emptied editor text flows back to Text through the binding, and OnTextChanged
            // then disables Clear. Focus returns to the editor because the tool buttons cannot
            // take it.
            Editor.Clear();
            Editor.Focus();
        }

        private void ExpandButton_Click(object sender, RoutedEventArgs e)
        {
            OpenExpandedEditor();
        }

        /// <summary>
        /// A second request only activates the window that is already open.
        /// </summary>
        private void OpenExpandedEditor()
        {
            if (_expandedWindow is not null)
            {
                _expandedWindow.Activate();
                return;
            }

            // The owner is null when the control is not inside a window; the title is then the
            // bare default and the window is not topmost.
            var owner = Window.GetWindow(this);
            var title = string.IsNullOrWhiteSpace(owner?.Title) ? "编辑文本" : $"{owner.Title} - 编辑文本";
            var window = new TextWindow
            {
                Title = title,
                Owner = owner,
                Topmost = owner?.Topmost ?? false,
                IsReadOnly = IsReadOnly,
                ShowSendButton = false
            };
            // The window starts with the current text, and with the caret clamped to the text
            // length.
            window.SetText(Text, Math.Min(CaretPosition, Text.Length));
            window.Closed += ExpandedWindow_Closed;

            // The expand button stays disabled while the window is open. The window is modeless,
            // so edits made in this control meanwhile are replaced by the window's text when it
            // closes, unless the control is read-only.
            _expandedWindow = window;
            ExpandButton.IsEnabled = false;
            window.Show();
        }

        /// <summary>
        /// Unsubscribes first, then copies the text and caret back only if the control is not
        /// read-only at closing time, clamping the caret to the returned text. It always clears the
        /// window reference, re-enables expand and refocuses the editor.
        /// </summary>
        private void ExpandedWindow_Closed(object? sender, EventArgs e)
        {
            if (sender is TextWindow window)
            {
                window.Closed -= ExpandedWindow_Closed;
                if (!IsReadOnly)
                {
                    SetText(window.Text, Math.Min(window.CaretPosition, window.Text.Length));
                }
            }

            _expandedWindow = null;
            ExpandButton.IsEnabled = true;
            FocusEditor();
        }
    }
}
