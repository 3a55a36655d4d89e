/*
 * Holds one user-editable rule that matches clipboard entries by data type and by a list of source
 * executable paths, and reports edits for UI binding. Scalar properties go through Set, which
 * stores a changed value and raises PropertyChanged under the calling property's name. Edits to
 * the path collection are forwarded through SourceExePathsChanged, so listeners subscribe to the
 * rule rather than to whichever collection it currently holds. Replacing the collection moves that
 * forwarding to the new instance and raises a Reset.
 */
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ValroTra.Clipboard;

/// <summary>
/// Source-application filter rule.
/// </summary>
internal sealed class ClipboardFilterRule : INotifyPropertyChanged
{
    /// <summary>
    /// A new rule gets a 32-digit hex GUID without hyphens, and the Id setter falls back to the
    /// same format.
    /// </summary>
    private string _id = Guid.NewGuid().ToString("N");
    private string _title = string.Empty;
    private string _dataType = "All";
    private ObservableCollection<string> _sourceExePaths = new();
    private bool _isEnabled = true;

    /// <summary>
    /// Initializes a new instance of the <see cref="ClipboardFilterRule"/> class.
    /// </summary>
    public ClipboardFilterRule()
    {
        // Subscribes the initial collection; the SourceExePaths setter moves this subscription
        // whenever the collection is replaced.
        _sourceExePaths.CollectionChanged += OnSourceExePathsChanged;
    }

    /// <summary>
    /// Raised when a UI-bound property changes.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Raised when source paths or their collection instance changes.
    /// </summary>
    public event NotifyCollectionChangedEventHandler? SourceExePathsChanged;

    /// <summary>
    /// Gets or sets the stable rule identity.
    /// </summary>
    public string Id
    {
        get => _id;
        // Blank or null input does not clear the identity but replaces it with a new GUID, so Id
        // is never empty.
        set => Set(ref _id, string.IsNullOrWhiteSpace(value) ? Guid.NewGuid().ToString("N") : value);
    }

    /// <summary>
    /// Gets or sets the user-facing rule title.
    /// </summary>
    public string Title
    {
        get => _title;
        set => Set(ref _title, value ?? string.Empty);
    }

    /// <summary>
    /// Gets or sets the clipboard data type kind matched by the rule.
    /// </summary>
    public string DataType
    {
        get => _dataType;
        // Null or whitespace falls back to "All", so the rule always has a data type to match.
        set => Set(ref _dataType, string.IsNullOrWhiteSpace(value) ? "All" : value);
    }

    /// <summary>
    /// Gets or sets a value indicating whether the rule is enabled.
    /// </summary>
    public bool IsEnabled
    {
        get => _isEnabled;
        set => Set(ref _isEnabled, value);
    }

    /// <summary>
    /// Gets or replaces the source executable paths matched by the rule. Reassigning the collection notifies listeners and re-subscribes to future edits.
    /// </summary>
    public ObservableCollection<string> SourceExePaths
    {
        get => _sourceExePaths;
        set
        {
            // Null becomes a new empty collection, so SourceExePaths is never null.
            ObservableCollection<string> collection = value ?? new ObservableCollection<string>();
            // Assigning the same instance again raises no events and keeps exactly one
            // subscription.
            if (ReferenceEquals(_sourceExePaths, collection))
            {
                return;
            }

            // Unhooking the old collection first stops its later edits from firing
            // SourceExePathsChanged for a list the rule no longer holds.
            _sourceExePaths.CollectionChanged -= OnSourceExePathsChanged;
            _sourceExePaths = collection;
            _sourceExePaths.CollectionChanged += OnSourceExePathsChanged;
            OnPropertyChanged(nameof(SourceExePaths));
            // Reset tells collection listeners to re-read every path, because the whole list was
            // swapped rather than edited.
            SourceExePathsChanged?.Invoke(this, new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
        }
    }

    /// <summary>
    /// Creates an enabled rule with a predetermined identity.
    /// </summary>
    /// <param name="id">Stable rule identity.</param>
    /// <param name="title">Rule title.</param>
    /// <param name="dataType">Matched data type.</param>
    /// <returns>An enabled rule instance.</returns>
    public static ClipboardFilterRule Create(string id, string title, string dataType) => new()
    {
        Id = id,
        Title = title,
        DataType = dataType,
        IsEnabled = true
    };

    /// <summary>
    /// Re-raises the collection's event with the rule as sender, so handlers get the rule instead
    /// of the collection instance.
    /// </summary>
    private void OnSourceExePathsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => SourceExePathsChanged?.Invoke(this, e);

    private bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // Equal values return false and raise nothing; for strings this is ordinal comparison, so
        // a change in letter case alone still notifies.
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(name);
        return true;
    }

    private void OnPropertyChanged([CallerMemberName] string? name = null)
    {
        // A missing name raises nothing instead of sending an event with no property name.
        if (!string.IsNullOrEmpty(name))
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
