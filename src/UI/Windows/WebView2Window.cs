/*
 * Hosts a WebView2 browser in a HandyControl window that shows an HTML string, a web address or a
 * local file, with an optional borderless mode. Content supplied before the browser is ready is
 * held as pending, and each call replaces the previous one. The browser is initialized when the
 * window loads, and any pending item is then navigated to. An optional script runs after each
 * successful navigation, and a close request from the page closes the window. Closing clears
 * pending state, unhooks browser events and disposes the control, and a failed initialization
 * closes the window and shows an error.
 */
using Microsoft.Web.WebView2.Core;
using HandyControl.Controls;
using ValroTra.UI.Controls;
using ValroTra.Utilities;
using ValroTra.Utilities.Win32;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace ValroTra.UI.Windows;

public class WebView2Window : HandyControl.Controls.Window
{
    /// <summary>
    /// The limit is in UTF-8 bytes: 2 × 1024 × 1024 = 2,097,152.
    /// </summary>
    private const int MaximumHtmlSize = 2 * 1024 * 1024;

    private readonly Microsoft.Web.WebView2.Wpf.WebView2 _browser;
    private readonly Border _contentBorder;
    private string? _pendingHtml;
    private Uri? _pendingUri;
    private bool _isInitialized;
    private bool _isClosed;
    private bool _isBorderless;
    private bool _previousShowTitle;
    private WindowStyle _previousWindowStyle;
    private Thickness _previousBorderThickness;

    /// <summary>
    /// EnsureInitializedAsync creates this folder before the browser starts.
    /// </summary>
    public static string DefaultUserDataFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "Quicker",
        "Evvovel",
        "WebView2");

    public WebView2Window()
    {
        Title = "HTML";
        Width = 900;
        Height = 650;
        MinWidth = 400;
        MinHeight = 260;
        WindowStartupLocation = WindowStartupLocation.Manual;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;

        // The theme dictionaries are merged into the window's own resources, so HandyControl
        // styles resolve here whatever the application resources hold.
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/HandyControl;component/Themes/SkinDefault.xaml", UriKind.Absolute)
        });
        Resources.MergedDictionaries.Add(new ResourceDictionary
        {
            Source = new Uri("pack://application:,,,/HandyControl;component/Themes/Theme.xaml", UriKind.Absolute)
        });
        NonClientAreaContent = new WindowToolsControl();

        // AllowExternalDrop is false, so dropping items onto the page is turned off.
        _browser = new Microsoft.Web.WebView2.Wpf.WebView2
        {
            AllowExternalDrop = false
        };
        // The 1-pixel top edge separates the page from the title area, and the borderless setter
        // removes and restores it.
        _contentBorder = new Border
        {
            BorderThickness = new Thickness(0, 1, 0, 0),
            Child = _browser
        };
        _contentBorder.SetResourceReference(Border.BackgroundProperty, SystemColors.WindowBrushKey);
        _contentBorder.SetResourceReference(Border.BorderBrushProperty, SystemColors.ControlLightBrushKey);
        Content = _contentBorder;

        SourceInitialized += Window_SourceInitialized;
        Loaded += Window_Loaded;
        Closed += Window_Closed;
        // WebView2 uses creation properties only if they are set before the core is created, which
        // happens in EnsureInitializedAsync.
        _browser.CreationProperties = new Microsoft.Web.WebView2.Wpf.CoreWebView2CreationProperties
        {
            UserDataFolder = DefaultUserDataFolder
        };
        // 继承图标（通过 MainWindow.Icon）
        Icon = System.Windows.Application.Current?.MainWindow?.Icon
            ?? ShellIconHelper.GetIcon(Environment.ProcessPath!, 16, 16);
    }

    public Microsoft.Web.WebView2.Wpf.WebView2 WebView => _browser;

    /// <summary>
    /// Location and Position are read once, when the window handle is created, so later changes
    /// don't move the window.
    /// </summary>
    public WindowLocation Location { get; set; } = WindowLocation.Center;

    public string Position { get; set; } = "70%,70%";

    public bool IsBorderless
    {
        get => _isBorderless;
        set
        {
            // Setting the same value again returns early, so the saved chrome values are never
            // overwritten by the borderless ones.
            if (_isBorderless == value)
            {
                return;
            }

            _isBorderless = value;
            if (value)
            {
                // The current title, style and border values are saved so that turning borderless
                // off restores them exactly.
                _previousShowTitle = ShowTitle;
                _previousWindowStyle = WindowStyle;
                _previousBorderThickness = BorderThickness;
                ShowTitle = false;
                WindowStyle = WindowStyle.None;
                BorderThickness = new Thickness(0);
                _contentBorder.BorderThickness = new Thickness(0);
            }
            else
            {
                ShowTitle = _previousShowTitle;
                WindowStyle = _previousWindowStyle;
                BorderThickness = _previousBorderThickness;
                _contentBorder.BorderThickness = new Thickness(0, 1, 0, 0);
            }
        }
    }

    public string? ScriptOnLoad { get; set; }

    public void SetHtml(string html)
    {
        ArgumentNullException.ThrowIfNull(html);
        // Bytes are counted rather than characters. For example, 700,000 CJK characters at 3 bytes
        // each come to 2,100,000 bytes and are rejected.
        if (System.Text.Encoding.UTF8.GetByteCount(html) > MaximumHtmlSize)
        {
            throw new ArgumentException("HTML 内容不能超过 2 MB；较大的页面请保存为文件后使用 Navigate 打开。", nameof(html));
        }

        // New HTML drops any pending address, so only the most recent request is shown.
        _pendingHtml = html;
        _pendingUri = null;
        ApplyPendingContent();
    }

    public void Navigate(string address)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(address);
        // The address is validated before any state changes, so a rejected address leaves the
        // earlier pending content in place.
        _pendingUri = CreateAbsoluteUri(address);
        _pendingHtml = null;
        ApplyPendingContent();
    }

    private void Window_SourceInitialized(object? sender, EventArgs e)
    {
        WindowHelper.SetLocation(this, Location, Position);
    }

    /// <summary>
    /// This is an async void handler, so every initialization error is caught here and turned into
    /// closing the window plus an error message.
    /// </summary>
    private async void Window_Loaded(object sender, RoutedEventArgs e)
    {
        try
        {
            await EnsureInitializedAsync();
        }
        catch (Exception exception)
        {
            // If the window was closed while initialization was awaited, no second close and no
            // error message follow.
            if (!_isClosed)
            {
                Close();
                AppHelper.ShowError($"无法初始化 WebView2：{exception.Message}");
            }
        }
    }

    private void Window_Closed(object? sender, EventArgs e)
    {
        _isClosed = true;
        _pendingHtml = null;
        _pendingUri = null;
        ScriptOnLoad = null;

        // Handlers were attached only after a successful initialization, so they are detached only
        // in that case.
        if (_isInitialized && _browser.CoreWebView2 != null)
        {
            _browser.CoreWebView2.NavigationCompleted -= CoreWebView2_NavigationCompleted;
            _browser.CoreWebView2.WindowCloseRequested -= CoreWebView2_WindowCloseRequested;
        }

        _browser.Dispose();
    }

    private async Task EnsureInitializedAsync()
    {
        if (_isInitialized)
        {
            return;
        }

        var userDataFolder = _browser.CreationProperties?.UserDataFolder;
        if (!string.IsNullOrWhiteSpace(userDataFolder))
        {
            Directory.CreateDirectory(userDataFolder);
        }

        // Subclasses can supply an environment, and null falls back to WebView2's default one.
        var environment = await PrepareWebView2EnvironmentAsync();
        if (environment is null)
        {
            await _browser.EnsureCoreWebView2Async();
        }
        else
        {
            await _browser.EnsureCoreWebView2Async(environment);
        }

        _browser.CoreWebView2.Settings.IsStatusBarEnabled = false;
        _browser.CoreWebView2.Settings.AreDevToolsEnabled = false;
        _browser.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
        _browser.CoreWebView2.WindowCloseRequested += CoreWebView2_WindowCloseRequested;

        // The flag is set before ApplyPendingContent, because that method does nothing until it is
        // true.
        _isInitialized = true;
        ApplyPendingContent();
    }

    /// <summary>
    /// The base version returns null, which selects the default environment.
    /// </summary>
    protected virtual Task<CoreWebView2Environment?> PrepareWebView2EnvironmentAsync()
    {
        return Task.FromResult<CoreWebView2Environment?>(null);
    }

    private void CoreWebView2_WindowCloseRequested(object? sender, object e)
    {
        Close();
    }

    private async void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // The script is read once into a local, so the checks and the run use the same value.
        var scriptOnLoad = ScriptOnLoad;
        if (!e.IsSuccess || string.IsNullOrWhiteSpace(scriptOnLoad) || _isClosed)
        {
            return;
        }

        // Script failures are not reported and do not affect the window.
        try
        {
            await _browser.CoreWebView2.ExecuteScriptAsync(scriptOnLoad);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// HTML takes precedence over an address. Each pending item is cleared before navigation, so it
    /// is shown only once.
    /// </summary>
    private void ApplyPendingContent()
    {
        if (!_isInitialized)
        {
            return;
        }

        if (_pendingHtml != null)
        {
            var html = _pendingHtml;
            _pendingHtml = null;
            _browser.NavigateToString(html);
        }
        else if (_pendingUri != null)
        {
            var uri = _pendingUri;
            _pendingUri = null;
            _browser.CoreWebView2.Navigate(uri.AbsoluteUri);
        }
    }

    private static Uri CreateAbsoluteUri(string address)
    {
        var text = address.Trim();
        if (File.Exists(text))
        {
            // GetFullPath resolves relative paths against the current directory, because the Uri
            // constructor needs an absolute path.
            return new Uri(Path.GetFullPath(text));
        }

        if (Uri.TryCreate(text, UriKind.Absolute, out var uri))
        {
            if (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            {
                return uri;
            }

            if (uri.IsFile && File.Exists(uri.LocalPath))
            {
                return new Uri(Path.GetFullPath(uri.LocalPath));
            }
        }

        throw new ArgumentException("只支持 HTTP/HTTPS 网址或存在的本地文件。", nameof(address));
    }
}
