/*
 * A bindable rule record holding an id, a title, a data type, an enabled flag and a list of source
 * executable paths. It raises PropertyChanged only when a value really changes. Edits inside the
 * path collection are forwarded through SourceExePathsChanged. Replacing the whole collection
 * moves that forwarding to the new list and raises a Reset. IsChecked is left out of
 * Newtonsoft.Json output, so it is never saved with the rule.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using Newtonsoft.Json;

namespace ValroTra.Clipboard;

internal sealed class ClipboardFilterRule : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;
    public event NotifyCollectionChangedEventHandler? SourceExePathsChanged;

    /// <summary>
    /// The default is a GUID in "N" format, which is 32 hex digits with no hyphens.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");
    private string _title = string.Empty;
    private string _dataType = "All";
    private ObservableCollection<string> _sourceExePaths = new();
    private bool _isEnabled = true;
    private bool _isChecked;

    public ClipboardFilterRule()
    {
        // The default list is subscribed here so that adds and removes are forwarded even if
        // SourceExePaths is never reassigned.
        _sourceExePaths.CollectionChanged += OnSourceExePathsChanged;
    }

    public string Id
    {
        get => _id;
        // A null or whitespace id is replaced by a fresh GUID, so Id is never blank.
        set => Set(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value);
    }

    public string Title
    {
        get => _title;
        set => Set(ref _title, value ?? string.Empty);
    }

    public string DataType
    {
        get => _dataType;
        // A blank data type falls back to "All", which is also the default.
        set => Set(ref _dataType, string.IsNullOrWhiteSpace(value) ? "All" : value);
    }

    [JsonIgnore]
    public bool IsChecked
    {
        get => _isChecked;
        set => Set(ref _isChecked, value);
    }

    public bool IsEnabled
    {
        get => _isEnabled;
        set => Set(ref _isEnabled, value);
    }

    public ObservableCollection<string> SourceExePaths
    {
        get => _sourceExePaths;
        set
        {
            // Assigning null gives the rule a new empty list instead of a null collection.
            var next = value ?? new ObservableCollection<string>();
            // Reassigning the same instance returns early, which stops the handler from being
            // attached twice and avoids raising a needless Reset.
            if (ReferenceEquals(_sourceExePaths, next))
                return;

            // The handler is detached from the old list first, so later edits to that list no
            // longer reach SourceExePathsChanged.
            _sourceExePaths.CollectionChanged -= OnSourceExePathsChanged;
            _sourceExePaths = next;
            _sourceExePaths.CollectionChanged += OnSourceExePathsChanged;
            OnPropertyChanged();
            // The whole list changed at once, so listeners get Reset and must re-read
            // SourceExePaths rather than apply an incremental change.
            SourceExePathsChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    /// <summary>
    /// The values go through the property setters, so a blank id or data type is normalized exactly
    /// as it would be on direct assignment.
    /// </summary>
    public static ClipboardFilterRule Create(string id, string title, string dataType)
    {
        return new ClipboardFilterRule
        {
            Id = id,
            Title = title,
            DataType = dataType,
            IsEnabled = true,
        };
    }

    private void OnSourceExePathsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => SourceExePathsChanged?.Invoke(this, e);

    /// <summary>
    /// Compares with the default equality comparer. For strings that is ordinal equality, so
    /// setting Title to the same text returns false and raises no event.
    /// </summary>
    private bool Set<T>(ref T field, T value, [System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? name = null)
    {
        // An empty name is skipped so a nameless PropertyChanged is never raised.
        if (!string.IsNullOrEmpty(name))
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
