/*
 * Hosts one overlay layer at a time in a transparent, topmost window sized to cover every monitor.
 * Callers on the dispatcher thread call Push with a layer and then call Show, and the window's
 * preview keyboard and mouse events are forwarded to that layer through Dispatch. A layer is
 * removed through its lease, through OverlayContext.Close, after an input error, or on disposal;
 * every path ends in Remove, which clears the view and hides the window. Removal and Dispose may
 * be called from any thread and are run on the dispatcher.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Controls;
using System.Windows.Threading;
using ValroTra.Utilities.Imaging;
using ValroTra.Utilities.Win32;

namespace ValroTra.Screenshot.Hosting;

/// <summary>スクリーンショット用の単一オーバーレイレイヤをホストするエンジン</summary>
internal sealed class OverlayEngine : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly ScreenshotHostWindow _window = new();
    /// <summary>
    /// Holds the single attached layer; null means the host is empty, and both Push and Show check
    /// this.
    /// </summary>
    private IOverlayLayer? _activeLayer;
    private bool _disposed;

    /// <summary>
    /// Must run on the dispatcher's own thread, which also creates the window through the field
    /// initializer; the engine disposes itself when that dispatcher starts shutting down.
    /// </summary>
    public OverlayEngine(Dispatcher dispatcher)
    {
        ArgumentNullException.ThrowIfNull(dispatcher);
        dispatcher.VerifyAccess();
        _dispatcher = dispatcher;
        _dispatcher.ShutdownStarted += OnDispatcherShutdown;
        _window.PreviewKeyDown += OnPreviewKeyDown;
        _window.PreviewMouseDown += OnPreviewMouseDown;
        _window.PreviewMouseUp += OnPreviewMouseUp;
        _window.PreviewMouseMove += OnPreviewMouseMove;
        _window.IsVisibleChanged += OnWindowVisibilityChanged;
    }

    public IDisposable Push(IOverlayLayer layer)
    {
        _dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(layer);
        // Only one layer may be attached at a time, so the previous lease must be disposed or the
        // layer closed first.
        if (_activeLayer is not null)
        {
            throw new InvalidOperationException("Close the active screenshot layer before attaching another layer.");
        }

        var view = layer.View ?? throw new InvalidOperationException("Layer.View cannot be null.");
        // A WPF element can have only one parent, so a view that still belongs to another tree is
        // rejected before any state changes.
        if (VisualTreeHelper.GetParent(view) is not null || (view is FrameworkElement { Parent: not null }))
        {
            throw new InvalidOperationException("The screenshot layer already belongs to another visual tree.");
        }

        // The layer is recorded before OnAttach runs so that a failing OnAttach can be undone by
        // Remove, which detaches the view and calls OnDetach before the exception is rethrown.
        _activeLayer = layer;
        _window.Root.Children.Add(view);
        try
        {
            layer.OnAttach(new OverlayContext(this, layer));
        }
        catch
        {
            Remove(layer);
            throw;
        }

        // Disposing the returned lease removes this layer, from any thread, at most once.
        return new LayerLease(this, layer);
    }

    /// <summary>フルスクリーンを覆うオーバーレイを表示する</summary>
    public void Show()
    {
        _dispatcher.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Showing needs an attached layer; the bounds are worked out again on every call in case
        // the monitor layout has changed.
        if (_activeLayer is null)
        {
            throw new InvalidOperationException("Attach a screenshot layer before showing the window.");
        }

        UpdateFullscreenBounds();
        if (!_window.IsVisible)
        {
            _window.Show();
        }
        // Styles are applied again after Show because the window handle may not exist before the
        // first Show, and in that case ApplyWindowStyles returns without doing anything.
        _window.ApplyWindowStyles();
    }

    internal void RemoveFromAnyThread(IOverlayLayer layer)
    {
        if (_dispatcher.CheckAccess())
        {
            Remove(layer);
            return;
        }
        // Once shutdown has begun nothing is queued, because the ShutdownStarted handler disposes
        // the engine and removes the active layer itself.
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return;
        }

        try
        {
            // Removal is queued without waiting; if another layer has become active by the time it
            // runs, Remove ignores the old request.
            _ = _dispatcher.BeginInvoke(() => Remove(layer));
        }
        catch (InvalidOperationException) when (_dispatcher.HasShutdownStarted)
        {
        }
    }

    private void Remove(IOverlayLayer layer)
    {
        // Requests for a layer that is no longer active are ignored, so closing the same layer
        // twice does no harm.
        if (!ReferenceEquals(_activeLayer, layer))
        {
            return;
        }

        // State is cleared before OnDetach, so if the detach code asks to remove the layer again,
        // that call finds the layer already gone and returns.
        _activeLayer = null;
        _window.Root.Children.Clear();
        try
        {
            layer.OnDetach();
        }
        catch (Exception)
        {
            // レイヤ側の終了処理失敗でオーバーレイ全体を巻き込まない。
        }
        finally
        {
            // After disposal the window is closed instead, so it is not hidden here.
            if (!_disposed && _window.IsVisible)
            {
                _window.Hide();
            }
        }
    }

    /// <summary>
    /// Unlike removal, disposal from another thread waits for DisposeCore to finish on the
    /// dispatcher, and cancellation caused by shutdown is ignored.
    /// </summary>
    public void Dispose()
    {
        if (_dispatcher.CheckAccess())
        {
            DisposeCore();
            return;
        }
        if (_dispatcher.HasShutdownStarted || _dispatcher.HasShutdownFinished)
        {
            return;
        }

        try
        {
            _dispatcher.Invoke(DisposeCore);
        }
        catch (OperationCanceledException) when (_dispatcher.HasShutdownStarted)
        {
        }
        catch (InvalidOperationException) when (_dispatcher.HasShutdownStarted)
        {
        }
    }

    private void OnDispatcherShutdown(object? sender, EventArgs e) => DisposeCore();

    private void DisposeCore()
    {
        if (_disposed)
        {
            return;
        }

        // The flag is set first so that Remove skips hiding and any input or visibility events
        // during teardown are ignored; a second call returns at once.
        _disposed = true;
        _dispatcher.ShutdownStarted -= OnDispatcherShutdown;
        if (_activeLayer is { } activeLayer)
        {
            Remove(activeLayer);
        }
        _window.PreviewKeyDown -= OnPreviewKeyDown;
        _window.PreviewMouseDown -= OnPreviewMouseDown;
        _window.PreviewMouseUp -= OnPreviewMouseUp;
        _window.PreviewMouseMove -= OnPreviewMouseMove;
        _window.IsVisibleChanged -= OnWindowVisibilityChanged;
        _window.CloseForDisposal();
    }

    /// <summary>
    /// 可視になった時点で全画面範囲を再適用し、ウィンドウをアクティブにして
    /// 現在のレイヤへキーボードフォーカスを移す。
    /// </summary>
    private void OnWindowVisibilityChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Only the change to visible matters; events when the window hides, or after disposal, are
        // ignored.
        if (e.NewValue is not true || _disposed)
        {
            return;
        }

        UpdateFullscreenBounds();
        _window.Activate();
        if (_activeLayer is not null)
        {
            // Focus goes to the layer's view so that keyboard input reaches the layer as soon as
            // the overlay appears.
            _ = Keyboard.Focus(_activeLayer.View);
        }
    }

    private void UpdateFullscreenBounds()
    {
        // The virtual screen is the rectangle around all monitors in physical pixels, and its left
        // or top is negative when a monitor sits left of or above the primary one; it is converted
        // to DIPs for this window and snapped to device pixels.
        var screen = System.Windows.Forms.SystemInformation.VirtualScreen;
        var bounds = DpiHelper.PxToDipOnScreen(
            new Rect(screen.Left, screen.Top, screen.Width, screen.Height),
            _window);
        var snapped = DpiHelper.RoundToDevicePixels(bounds, _window);
        SetLength(_window.Left, snapped.X, value => _window.Left = value);
        SetLength(_window.Top, snapped.Y, value => _window.Top = value);
        SetLength(_window.Width, snapped.Width, value => _window.Width = value);
        SetLength(_window.Height, snapped.Height, value => _window.Height = value);
    }

    private static void SetLength(double current, double value, Action<double> set)
    {
        // A property is written only when it is unset (NaN) or changes by at least 0.01 DIP: a
        // current Width of 1920.004 against 1920 is left alone, while NaN is always replaced.
        if (double.IsNaN(current) || Math.Abs(current - value) >= 0.01)
        {
            set(value);
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        => Dispatch(e, (layer, args) => layer.OnPreviewKeyDown(args));
    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
        => Dispatch(e, (layer, args) => layer.OnPreviewMouseDown(args));
    private void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        => Dispatch(e, (layer, args) => layer.OnPreviewMouseUp(args));
    private void OnPreviewMouseMove(object sender, MouseEventArgs e)
        => Dispatch(e, (layer, args) => layer.OnPreviewMouseMove(args));

    private void Dispatch<T>(T args, Action<OverlayInputLayerBase, T> action) where T : RoutedEventArgs
    {
        // Only layers deriving from OverlayInputLayerBase receive input; a layer that only
        // implements IOverlayLayer is hosted but gets no events.
        if (_disposed || _activeLayer is not OverlayInputLayerBase layer)
        {
            return;
        }
        try
        {
            action(layer, args);
        }
        catch (Exception ex)
        {
            // A handler that throws causes the event to be marked handled, the layer to be told,
            // and the layer to be removed; Remove runs even if OnInputError itself throws, and
            // that exception then propagates.
            args.Handled = true;
            try
            {
                layer.OnInputError(ex);
            }
            finally
            {
                Remove(layer);
            }
        }
    }

    private sealed class LayerLease(OverlayEngine engine, IOverlayLayer layer) : IDisposable
    {
        private OverlayEngine? _engine = engine;

        /// <summary>
        /// Interlocked.Exchange gives the engine to exactly one caller, so concurrent or repeated
        /// disposal removes the layer at most once.
        /// </summary>
        public void Dispose()
            => Interlocked.Exchange(ref _engine, null)?.RemoveFromAnyThread(layer);
    }

    /// <summary>全モニタを覆う透明ホストウィンドウ</summary>
    private sealed class ScreenshotHostWindow : Window
    {
        private const long WS_EX_TOOLWINDOW = 0x00000080L;
        private const long WS_EX_TRANSPARENT = 0x00000020L;

        private bool _allowClose;
        private bool _closed;

        public ScreenshotHostWindow()
        {
            AllowsTransparency = true;
            WindowStyle = WindowStyle.None;
            ShowInTaskbar = false;
            ShowActivated = true;
            Topmost = true;
            Background = Brushes.Transparent;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.Manual;
            // The root grid is focusable and is its own focus scope; it holds the active layer's
            // view, and the engine adds and clears its children.
            Root = new Grid { Focusable = true };
            FocusManager.SetIsFocusScope(Root, true);
            Content = Root;
        }

        public Grid Root { get; }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            ApplyWindowStyles();
        }

        public void ApplyWindowStyles()
        {
            var handle = WindowHelper.GetHandle(this);
            if (handle == IntPtr.Zero)
            {
                return;
            }

            WindowHelper.SetExStyleFlag(handle, WS_EX_TOOLWINDOW, true);
            // The tool-window style keeps the overlay out of the taskbar and the task switcher,
            // and clearing WS_EX_TRANSPARENT keeps mouse input going to this window rather than
            // through it.
            WindowHelper.SetExStyleFlag(handle, WS_EX_TRANSPARENT, false);
            WindowHelper.SetTopMost(handle, true, true, false);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Close requests from the user or the system are cancelled so the window can be hidden
            // and shown again; only CloseForDisposal lets it close.
            if (!_allowClose)
            {
                e.Cancel = true;
            }
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e)
        {
            _closed = true;
            base.OnClosed(e);
        }

        public void CloseForDisposal()
        {
            // Nothing happens if the window has already closed, so disposal still works after the
            // window is gone.
            if (_closed)
            {
                return;
            }

            _allowClose = true;
            Close();
        }
    }
}
