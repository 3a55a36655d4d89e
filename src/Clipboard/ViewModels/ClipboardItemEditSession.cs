/*
 * Holds the editable state for one selected clipboard entry and turns edits back into a session
 * update. Select records any unsaved edits of the previous entry as a per-entry draft, then Reload
 * fills the bound fields from the new entry's captured values overlaid with its draft. Apply
 * builds an updated snapshot of the entry and hands it to the ClipboardSession, and Cancel drops
 * the draft and reloads. ItemChanged events from the session reload the shown entry while keeping
 * its draft, and every member must run on the session's dispatcher thread, which Select checks.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using ValroTra.Clipboard.Services;
using ValroTra.UI.Commands;

namespace ValroTra.Clipboard.ViewModels;

internal sealed class ClipboardItemEditSession : INotifyPropertyChanged, IDisposable {
    /// <summary>
    /// Captures an entry's editable values as strings: Title only for text and custom entries, file
    /// paths joined one per line, and empty strings for every value the entry's kind lacks, so
    /// comparisons never meet null.
    /// </summary>
    private sealed record Values(string Title, string Text, string HtmlText, string FilePaths,
        string ImagePath, string CustomDataFormat, string CustomPayloadJson) {
        internal static Values Capture(ClipboardItem? item) =>
            new(item is TextClipboardItem text ? text.Title : item is CustomFormatClipboardItem custom ?
                    custom.Title : string.Empty, (item as TextClipboardItem)?.Text ?? string.Empty,
                item?.HtmlText ?? string.Empty,
                item is FileClipboardItem file ? string.Join(Environment.NewLine, file.FilePaths) :
                    string.Empty, (item as ImageClipboardItem)?.ImagePath ?? string.Empty,
                (item as CustomFormatClipboardItem)?.DataFormat ?? string.Empty,
                (item as CustomFormatClipboardItem)?.PayloadJson ?? string.Empty);
    }

    /// <summary>
    /// Each field is null when unchanged from the baseline, so a later reload fills it from the
    /// entry's current value and not from a stale copy.
    /// </summary>
    private sealed record Draft(string? Title, string? Text, string? HtmlText, string? FilePaths,
        string? ImagePath, string? CustomDataFormat, string? CustomPayloadJson, string TextMode, string CustomMode) {
        /// <summary>
        /// A draft that only switches the text or custom view mode away from its default still
        /// counts as a change and is kept.
        /// </summary>
        internal bool HasChanges =>
            Title is not null || Text is not null || HtmlText is not null || FilePaths is not null ||
            ImagePath is not null || CustomDataFormat is not null || CustomPayloadJson is not null ||
            TextMode != "Text" || CustomMode != "Fields";
    }

    private readonly ClipboardSession _session;
    private readonly DelegateCommand _applyCommand;
    private readonly DelegateCommand _cancelCommand;
    /// <summary>
    /// Drafts are keyed by the entry instance and held weakly, so a draft never keeps a removed
    /// entry alive and disappears once the entry is collected.
    /// </summary>
    private readonly ConditionalWeakTable<ClipboardItem, Draft> _drafts = new();

    private ClipboardItem? _item;
    /// <summary>
    /// Values the current fields were loaded from; StoreDraft compares against it to tell which
    /// fields the user edited.
    /// </summary>
    private Values? _baseline;
    private string _title = string.Empty;
    private string _text = string.Empty;
    private string _htmlText = string.Empty;
    private string _filePaths = string.Empty;
    private string _imagePath = string.Empty;
    private string _customDataFormat = string.Empty;
    private string _customPayloadJson = string.Empty;
    private string _textMode = "Text";
    private string _customMode = "Fields";
    private string _errorText = string.Empty;
    /// <summary>
    /// Set only while Apply runs, so OnItemChanged ignores events raised by the session during
    /// ApplyItemEdit.
    /// </summary>
    private bool _isApplying;
    private bool _disposed;

    internal ClipboardItemEditSession(ClipboardSession session) {
        _session = session ?? throw new ArgumentNullException(nameof(session));
        // Both commands are unavailable with no selection or after Dispose; Select raises
        // CanExecuteChanged because the selection is the only input that changes this.
        _applyCommand = new DelegateCommand(Apply, () => !_disposed && _item is not null);
        _cancelCommand = new DelegateCommand(Cancel, () => !_disposed && _item is not null);
        session.ItemChanged += OnItemChanged;
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    public ICommand ApplyCommand => _applyCommand;
    public ICommand CancelCommand => _cancelCommand;
    public ClipboardItem? Item => _item;
    public string Title { get => _title; set => Set(ref _title, value ?? string.Empty); }
    public string Text { get => _text; set => Set(ref _text, value ?? string.Empty); }
    public string HtmlText { get => _htmlText; set => Set(ref _htmlText, value ?? string.Empty); }
    public string FilePaths { get => _filePaths; set => Set(ref _filePaths, value ?? string.Empty); }
    public string ImagePath { get => _imagePath; set => Set(ref _imagePath, value ?? string.Empty); }
    public string CustomDataFormat { get => _customDataFormat; set => Set(ref _customDataFormat, value ?? string.Empty); }
    public string CustomPayloadJson { get => _customPayloadJson; set => Set(ref _customPayloadJson, value ?? string.Empty); }
    public IReadOnlyList<CustomFormatPreviewItem> CustomPreviewItems =>
        (_item as CustomFormatClipboardItem)?.PreviewItems ?? new List<CustomFormatPreviewItem>();
    public bool IsTextItem => _item is TextClipboardItem;
    public bool IsFileItem => _item is FileClipboardItem;
    public bool IsImageItem => _item is ImageClipboardItem;
    public bool IsCustomItem => _item is CustomFormatClipboardItem;
    public string ErrorText {
        get => _errorText;
        private set => Set(ref _errorText, value);
    }

    /// <summary>
    /// Custom entries show their title, then their data format when the title is blank, and a fixed
    /// label only when both are blank.
    /// </summary>
    public string ItemTitle => _item switch {
        TextClipboardItem => "文本项",
        FileClipboardItem => "文件项",
        ImageClipboardItem => "图片项",
        CustomFormatClipboardItem custom when !string.IsNullOrWhiteSpace(custom.Title) => custom.Title,
        CustomFormatClipboardItem custom when string.IsNullOrWhiteSpace(custom.DataFormat) => "自定义项",
        CustomFormatClipboardItem custom => custom.DataFormat,
        _ => "未选择项目"
    };

    public string SourceProcessDisplay {
        get {
            var path = _item?.SourceProcessPath;
            return string.IsNullOrWhiteSpace(path) ? "未知进程" : path.Trim();
        }
    }

    public string CapturedAtDisplay =>
        _item?.CapturedAtUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss") ?? "-";
    public bool IsTextContentModeText { get => _textMode == "Text"; set { if (value) SetTextMode("Text"); } }
    public bool IsTextContentModeHtml { get => _textMode == "Html"; set { if (value) SetTextMode("Html"); } }
    public bool IsCustomContentModeFields { get => _customMode == "Fields"; set { if (value) SetCustomMode("Fields"); } }
    public bool IsCustomContentModeJson { get => _customMode == "Json"; set { if (value) SetCustomMode("Json"); } }

    /// <summary>
    /// StoreDraft must run before _item is replaced, because it compares the fields against the
    /// baseline of the entry being left.
    /// </summary>
    internal void Select(ClipboardItem? item) {
        _session.Dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        StoreDraft();
        _item = item;
        ErrorText = string.Empty;
        Reload();
        _applyCommand.RaiseCanExecuteChanged();
        _cancelCommand.RaiseCanExecuteChanged();
    }

    private void StoreDraft() {
        if (_item is null || _baseline is null)
            return;
        var draft = new Draft(
            Changed(Title, _baseline.Title),
            Changed(Text, _baseline.Text),
            Changed(HtmlText, _baseline.HtmlText),
            Changed(FilePaths, _baseline.FilePaths),
            Changed(ImagePath, _baseline.ImagePath),
            Changed(CustomDataFormat, _baseline.CustomDataFormat),
            Changed(CustomPayloadJson, _baseline.CustomPayloadJson),
            _textMode, _customMode);
        if (draft.HasChanges)
            _drafts.AddOrUpdate(_item, draft);
        else
            _drafts.Remove(_item);
    }

    /// <summary>
    /// Returns null when the field still matches the baseline by ordinal comparison, so "abc"
    /// against "abc" records no edit while "abc " against "abc" does.
    /// </summary>
    private static string? Changed(string current, string baseline) =>
        string.Equals(current, baseline, StringComparison.Ordinal) ? null : current;

    /// <summary>
    /// Each field takes the draft value when one exists, else the captured value; for example, if
    /// only Text was edited and the entry's Title changed meanwhile, the new Title appears and the
    /// edited Text is kept.
    /// </summary>
    private void Reload(bool preserveModes = false) {
        var values = Values.Capture(_item);
        _baseline = values;
        Draft? draft = null;
        if (_item is not null)
            _drafts.TryGetValue(_item, out draft);
        Title = draft?.Title ?? values.Title;
        Text = draft?.Text ?? values.Text;
        HtmlText = draft?.HtmlText ?? values.HtmlText;
        FilePaths = draft?.FilePaths ?? values.FilePaths;
        ImagePath = draft?.ImagePath ?? values.ImagePath;
        CustomDataFormat = draft?.CustomDataFormat ?? values.CustomDataFormat;
        CustomPayloadJson = draft?.CustomPayloadJson ?? values.CustomPayloadJson;
        // Without a draft, modes reset to Text and Fields unless preserveModes asks to keep the
        // current ones, as after a successful Apply.
        SetTextMode(draft?.TextMode ?? (preserveModes ? _textMode : "Text"));
        SetCustomMode(draft?.CustomMode ?? (preserveModes ? _customMode : "Fields"));
        // An empty property name tells WPF bindings that every property changed, which refreshes
        // derived values such as ItemTitle and the IsXxxItem flags.
        OnPropertyChanged(string.Empty);
    }

    private void Cancel() {
        if (_disposed)
            return;
        if (_item is not null)
            _drafts.Remove(_item);
        ErrorText = string.Empty;
        Reload();
    }

    /// <summary>
    /// StoreDraft and Reload run first so the current edits are saved as a draft; if the session
    /// rejects the update, that draft survives and the edits stay visible.
    /// </summary>
    private void Apply() {
        if (_disposed || _item is not { } sourceItem)
            return;
        StoreDraft();
        Reload();

        _isApplying = true;
        try {
            var updatedItem = ClipboardItemSnapshot.Create(sourceItem);
            updatedItem.HtmlText = HtmlText;
            switch (updatedItem) {
                case TextClipboardItem text:
                    text.Title = Title;
                    text.Text = Text;
                    break;
                case FileClipboardItem file:
                    // Splits on both the platform newline and a bare line feed, then trims and
                    // drops blank lines, so "a.txt\r\n  \r\nb.txt" yields two paths.
                    file.FilePaths = FilePaths.Split([Environment.NewLine, "\n"],
                            StringSplitOptions.RemoveEmptyEntries)
                        .Select(path => path.Trim()).Where(path => path.Length > 0).ToArray();
                    break;
                case ImageClipboardItem image:
                    image.ImagePath = ImagePath.Trim();
                    break;
                case CustomFormatClipboardItem custom:
                    custom.Title = Title;
                    custom.DataFormat = CustomDataFormat.Trim();
                    custom.PayloadJson = CustomPayloadJson;
                    break;
            }
            _session.ApplyItemEdit(sourceItem, updatedItem);
            _drafts.Remove(sourceItem);
            ErrorText = string.Empty;
            // The fields are reloaded only if the same entry is still selected once the session
            // call returns.
            if (ReferenceEquals(_item, sourceItem))
                Reload(preserveModes: true);
        } catch (Exception ex) when (ex is not OutOfMemoryException) {
            ErrorText = ex.Message;
        }
        finally {
            _isApplying = false;
        }
    }

    /// <summary>
    /// Reacts only to the entry being shown; storing the draft first keeps unsaved edits while
    /// fields the user did not touch take the entry's new values.
    /// </summary>
    private void OnItemChanged(ClipboardItem item) {
        if (_disposed || _isApplying || !ReferenceEquals(_item, item))
            return;
        StoreDraft();
        Reload();
    }

    private void SetTextMode(string value) {
        if (_textMode == value)
            return;
        _textMode = value;
        OnPropertyChanged(nameof(IsTextContentModeText));
        OnPropertyChanged(nameof(IsTextContentModeHtml));
    }

    private void SetCustomMode(string value) {
        if (_customMode == value)
            return;
        _customMode = value;
        OnPropertyChanged(nameof(IsCustomContentModeFields));
        OnPropertyChanged(nameof(IsCustomContentModeJson));
    }

    /// <summary>
    /// The caller's property name comes from CallerMemberName, and an ordinal-equal value raises no
    /// notification.
    /// </summary>
    private void Set(ref string field, string value,
        [CallerMemberName] string? name = null) {
        if (string.Equals(field, value, StringComparison.Ordinal))
            return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Repeated calls do nothing; detaching from ItemChanged stops the session from reaching this
    /// instance, and clearing PropertyChanged drops every bound listener.
    /// </summary>
    public void Dispose() {
        if (_disposed)
            return;
        _disposed = true;
        _session.ItemChanged -= OnItemChanged;
        _item = null;
        _baseline = null;
        _drafts.Clear();
        PropertyChanged = null;
    }
}
