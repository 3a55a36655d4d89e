/*
 * Installs AvalonEdit's SearchPanel on a text area and acts as the panel's search strategy. It
 * reapplies the panel's options whenever they change and before every search. Results are cached
 * by document, text version and range, so repeated queries on unchanged text return the last
 * array. A timeout empties the results and sets ErrorMessage. A wrapping Localization shows that
 * message in place of the panel's no-matches text, and the optional callback receives it. Dispose
 * detaches the handler and uninstalls the panel, and FindAll throws after that.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Search;

namespace ValroTra.UI.Windows;

/// <summary>
/// Owns AvalonEdit's public SearchPanel lifecycle and mediates its private strategy installation.
/// </summary>
public sealed partial class EditorSearchSession : ISearchStrategy, IDisposable
{
    /// <summary>
    /// The field is looked up by name and is null when it is absent. In that case SupportsRegex
    /// ends up false.
    /// </summary>
    private static readonly FieldInfo? HostStrategyField = typeof(SearchPanel).GetField("strategy", BindingFlags.Instance | BindingFlags.NonPublic);

    internal const string TimeoutMessage = "查找超时，请简化正则表达式或缩小文本范围。";
    internal const string UnsupportedMessage = "当前编辑器版本不支持受限正则查找，已改用普通查找。";

    private readonly SearchPanel _panel;
    private readonly Action<string?>? _reportError;
    private readonly FieldInfo? _strategyField;
    private TextWindowSearchStrategy? _strategy;
    private (string Pattern, bool MatchCase, bool WholeWords, bool Regex)? _options;
    private ITextSource? _cachedDocument;
    private ITextSourceVersion? _cachedVersion;
    private (int Offset, int Length) _cachedRange;
    private ISearchResult[] _cachedResults = [];
    private bool _disposed;

    public EditorSearchSession(TextArea textArea, Action<string?>? reportError = null, Localization? localization = null)
        : this(SearchPanel.Install(textArea), reportError, HostStrategyField, localization)
    {
    }

    internal EditorSearchSession(SearchPanel panel, Action<string?>? reportError, FieldInfo? strategyField, Localization? localization = null)
    {
        _panel = panel;
        _reportError = reportError;
        _strategyField = strategyField;
        // Regex support needs both a field of exactly type ISearchStrategy and the internal regex
        // strategy.
        SupportsRegex = strategyField?.FieldType == typeof(ISearchStrategy) && TextWindowSearchStrategy.SupportsRegex;
        // The lambda reads ErrorMessage on every call, so the panel's no-matches text tracks the
        // current error without rebuilding the localization.
        _panel.Localization = new SearchFeedbackLocalization(localization ?? _panel.Localization, () => ErrorMessage);
        _panel.SearchOptionsChanged += OnSearchOptionsChanged;

        try
        {
            // If the first application of the options throws, Dispose removes the event handler
            // and uninstalls the panel before the exception is rethrown.
            ApplyOptions();
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public SearchPanel Panel => _panel;

    public bool SupportsRegex { get; private set; }

    public string? ErrorMessage { get; private set; }

    private void OnSearchOptionsChanged(object? sender, SearchOptionsChangedEventArgs e)
    {
        ApplyOptions();
    }

    public IEnumerable<ISearchResult> FindAll(ITextSource document, int offset, int length)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ApplyOptions();
        var version = document.Version;
        // A null version can't prove the text is unchanged, so such documents are searched again
        // on every call. A match needs the same document instance, the same version and the same
        // offset and length.
        if (version != null && _cachedDocument == document && _cachedVersion == version && _cachedRange == (offset, length))
        {
            return _cachedResults;
        }

        try
        {
            // An empty pattern gives no results without touching the inner strategy.
            _cachedResults = string.IsNullOrEmpty(_panel.SearchPattern)
                ? []
                : _strategy!.FindAll(document, offset, length).ToArray();
            SetError(null);
        }
        catch (RegexMatchTimeoutException)
        {
            _cachedResults = [];
            SetError(TimeoutMessage);
        }

        // The cache is stored even after a timeout, so the same query on unchanged text returns
        // the empty array without searching again.
        _cachedDocument = document;
        _cachedVersion = version;
        _cachedRange = (offset, length);
        return _cachedResults;
    }

    public ISearchResult? FindNext(ITextSource document, int offset, int length)
    {
        return FindAll(document, offset, length).FirstOrDefault();
    }

    public bool Equals(ISearchStrategy? other) => ReferenceEquals(this, other);

    private sealed class SearchFeedbackLocalization(Localization inner, Func<string?> error) : Localization
    {
        public override string MatchCaseText => inner.MatchCaseText;
        public override string MatchWholeWordsText => inner.MatchWholeWordsText;
        public override string UseRegexText => inner.UseRegexText;
        public override string FindNextText => inner.FindNextText;
        public override string FindPreviousText => inner.FindPreviousText;
        public override string ErrorText => inner.ErrorText;
        public override string NoMatchesFoundText => error() ?? inner.NoMatchesFoundText;
    }

    private void SetError(string? error)
    {
        // Only changes are reported, so repeated timeouts or successes don't call the callback
        // again.
        if (ErrorMessage == error)
        {
            return;
        }

        ErrorMessage = error;
        _reportError?.Invoke(error);
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _panel.SearchOptionsChanged -= OnSearchOptionsChanged;
        _panel.Uninstall();
        _cachedDocument = null;
        _cachedVersion = null;
        _cachedResults = [];
    }
}
