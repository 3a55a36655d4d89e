/*
 * The second half of EditorSearchSession: it keeps the time-limited strategy in step with the
 * search panel's pattern and options, and keeps the session installed as the panel's strategy.
 */
using ICSharpCode.AvalonEdit.Search;

namespace ValroTra.UI.Windows;

public sealed partial class EditorSearchSession
{
    /// <summary>
    /// The panel rebuilds its own strategy before it raises SearchOptionsChanged, so this session
    /// is written back into the panel's field on every call. The inner strategy and the result
    /// cache are rebuilt only when the pattern or an option differs from the last applied ones. A
    /// malformed pattern throws SearchPatternException and leaves the options unapplied, so the
    /// next call tries again; a regex the editor can't limit falls back to a plain search.
    /// </summary>
    private void ApplyOptions()
    {
        if (_strategyField?.FieldType == typeof(ISearchStrategy))
        {
            _strategyField.SetValue(_panel, this);
        }

        var options = (_panel.SearchPattern ?? string.Empty, _panel.MatchCase, _panel.WholeWords, _panel.UseRegex);
        if (_strategy is not null && _options == options)
        {
            return;
        }

        _cachedDocument = null;
        _cachedVersion = null;
        _cachedResults = [];
        string? error = null;
        try
        {
            _strategy = TextWindowSearchStrategy.Create(options.Item1, options.MatchCase, options.WholeWords, options.UseRegex);
        }
        catch (NotSupportedException)
        {
            _strategy = TextWindowSearchStrategy.Create(options.Item1, options.MatchCase, options.WholeWords, useRegex: false);
            error = UnsupportedMessage;
        }

        _options = options;
        if (error is not null)
        {
            SetError(error);
        }
    }
}
