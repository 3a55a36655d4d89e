/*
 * Base type for every captured clipboard entry. It holds a GUID id, the UTC capture time, the
 * source process path and the HTML text. It also has a pinned flag that notifies bindings when it
 * changes. Each subclass supplies its kind string through ItemType.
 */
using System.ComponentModel;

namespace ValroTra.Clipboard;

public abstract class ClipboardItem : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    private bool _isPinned;
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CapturedAtUtc { get; set; } = DateTime.UtcNow;
    public string? SourceProcessPath { get; set; }
    public string HtmlText { get; set; } = string.Empty;

    public bool IsPinned
    {
        get => _isPinned;
        set
        {
            // Setting the same value raises no PropertyChanged.
            if (_isPinned == value)
                return;

            _isPinned = value;
            OnPropertyChanged();
        }
    }

    public abstract string ItemType { get; }

    protected void OnPropertyChanged([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
