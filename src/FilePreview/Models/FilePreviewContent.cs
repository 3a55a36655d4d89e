/*
 * Bundles a preview's view element with its status items, its preferred size and optional
 * behaviours that each provider supplies as delegates. A missing delegate falls back to a default:
 * with no copy loader, CanCopyText is false and the text is empty; with no key handler, keys are
 * reported as unhandled; with no view-mode handler, switching throws. Dispose runs the provider's
 * dispose action once and then disposes the edit session, even if the action throws.
 */
using System.Windows;
using System.Windows.Input;

namespace ValroTra.FilePreview.Models;

internal sealed class FilePreviewContent : IDisposable
{
    private readonly Action? _disposeAction;
    private readonly Func<Key, ModifierKeys, bool>? _keyHandler;
    private readonly Func<CancellationToken, Task<string>>? _copyTextLoader;
    private readonly Func<PreviewViewMode, CancellationToken, Task>? _viewModeHandler;
    private bool _disposed;

    public FilePreviewContent(
        FrameworkElement view,
        IReadOnlyList<PreviewStatusItem>? statusItems = null,
        Size? preferredSize = null,
        Action? disposeAction = null,
        Func<Key, ModifierKeys, bool>? keyHandler = null,
        Func<CancellationToken, Task<string>>? copyTextLoader = null,
        Func<PreviewViewMode, CancellationToken, Task>? viewModeHandler = null,
        TextPreviewEditSession? editSession = null)
    {
        View = view ?? throw new ArgumentNullException(nameof(view));
        StatusItems = statusItems ?? [];
        PreferredSize = preferredSize;
        _disposeAction = disposeAction;
        _keyHandler = keyHandler;
        _copyTextLoader = copyTextLoader;
        _viewModeHandler = viewModeHandler;
        EditSession = editSession;
    }

    public FrameworkElement View { get; }
    public IReadOnlyList<PreviewStatusItem> StatusItems { get; }
    public Size? PreferredSize { get; }
    public TextPreviewEditSession? EditSession { get; }
    public bool CanCopyText => _copyTextLoader is not null;
    public bool CanSwitchView => _viewModeHandler is not null;
    /// <summary>
    /// Starts at the enum's default value and changes only through SetViewModeAsync.
    /// </summary>
    public PreviewViewMode ViewMode { get; private set; }

    public Task<string> LoadCopyTextAsync(CancellationToken cancellationToken)
        => _copyTextLoader?.Invoke(cancellationToken) ?? Task.FromResult(string.Empty);

    public bool TryHandleKey(Key key, ModifierKeys modifiers)
        => _keyHandler?.Invoke(key, modifiers) ?? false;

    /// <summary>
    /// Asking for the current mode returns without calling the handler. ViewMode is updated only
    /// after the handler finishes, the token is still uncancelled and the content is still live, so
    /// a failed or cancelled switch leaves it as it was.
    /// </summary>
    public async Task SetViewModeAsync(PreviewViewMode mode, CancellationToken cancellationToken)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(FilePreviewContent));
        if (mode == ViewMode) return;
        if (_viewModeHandler is null)
            throw new InvalidOperationException("当前预览内容不支持切换视图。");
        await _viewModeHandler(mode, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();
        if (_disposed) throw new ObjectDisposedException(nameof(FilePreviewContent));
        ViewMode = mode;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            _disposeAction?.Invoke();
        }
        finally
        {
            EditSession?.Dispose();
        }
    }
}
