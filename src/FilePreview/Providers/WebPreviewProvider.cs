/*
 * Builds previews for HTML, HTM, PDF and SVG files by loading the file into an embedded WebView2
 * control that sits under a white loading overlay. The browser is confined to that one file. When
 * the browser core is ready, dev tools, script dialogs, host objects and web messages are turned
 * off. Navigating away, opening new windows and downloads are refused. For HTML, HTM and SVG,
 * scripts are also disabled, and any resource request outside the file's own folder tree gets an
 * empty 403 reply. HTML files can switch to a source view that is built on first use, and one
 * dispose action tears down both views and cancels any pending source load.
 */
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ValroTra.FilePreview.Abstractions;
using ValroTra.FilePreview.Models;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace ValroTra.FilePreview.Providers;

internal sealed class WebPreviewProvider : IFilePreviewProvider
{
    /// <summary>
    /// Builds the source view for HTML files; one instance is shared by every web preview.
    /// </summary>
    private static readonly TextPreviewProvider SourcePreviewProvider = new();
    /// <summary>
    /// Matched without regard to case, although FilePreviewRequest already lowercases extensions.
    /// </summary>
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".html", ".htm", ".pdf", ".svg",
    };
    public string Name => "Web";

    /// <summary>
    /// Directories never match, because their Extension is empty.
    /// </summary>
    public bool CanPreview(FilePreviewRequest request)
        => !request.IsDirectory && Extensions.Contains(request.Extension);

    public Task<FilePreviewContent> CreateAsync(
        FilePreviewRequest request,
        CancellationToken cancellationToken)
    {
        // Cancellation is checked only here; the method awaits nothing and returns a finished
        // task.
        cancellationToken.ThrowIfCancellationRequested();
        var sourceUri = new Uri(request.Path, UriKind.Absolute);
        // PDF keeps scripts enabled and its resource requests unfiltered; HTML, HTM and SVG get
        // both restrictions below.
        var restrictActiveContent = request.Extension is ".html" or ".htm" or ".svg";
        // All web previews share one user data folder. The handlers are attached before Source is
        // set, so no browser event is missed.
        var webView = new WebView2
        {
            CreationProperties = new CoreWebView2CreationProperties
            {
                UserDataFolder = GetUserDataFolder(),
            },
            DefaultBackgroundColor = System.Drawing.Color.White,
        };
        // Shows the progress text, and later shows an initialization or load error in the same
        // place.
        var loadingText = new TextBlock
        {
            Text = "正在初始化 Web 预览...",
            Margin = new Thickness(0, 12, 0, 0),
            Foreground = Brushes.DimGray,
            TextAlignment = TextAlignment.Center,
        };
        var loadingPanel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                new ProgressBar
                {
                    Width = 180,
                    Height = 4,
                    IsIndeterminate = true,
                },
                loadingText,
            },
        };
        // An opaque overlay hides the web view until a successful navigation collapses it; on
        // failure it stays up with the error text.
        var loadingOverlay = new Border
        {
            Background = Brushes.White,
            Child = loadingPanel,
        };
        // The web view is added first, so the overlay added after it draws on top in the same Grid
        // cell.
        var layout = new Grid();
        layout.Children.Add(webView);
        layout.Children.Add(loadingOverlay);
        // This host is the element handed out as the preview's view; its Content swaps between the
        // rendered layout and the source view.
        var modeHost = new ContentControl
        {
            Content = layout,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // Lets exactly one navigation through: the first one that targets the source file itself.
        var initialNavigationSeen = false;
        webView.CoreWebView2InitializationCompleted += (_, e) =>
        {
            // On failure the overlay stays up with the message, and none of the restrictions below
            // are installed.
            if (!e.IsSuccess || webView.CoreWebView2 is null)
            {
                loadingText.Text = $"Web 预览初始化失败：{e.InitializationException?.Message}";
                return;
            }
            var core = webView.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreDefaultScriptDialogsEnabled = false;
            core.Settings.AreHostObjectsAllowed = false;
            core.Settings.IsWebMessageEnabled = false;
            if (restrictActiveContent) core.Settings.IsScriptEnabled = false;
            // Once the initial load has passed, every navigation is cancelled, including link
            // clicks and reloads of the same file.
            core.NavigationStarting += (_, args) =>
            {
                if (!initialNavigationSeen && IsSameSource(sourceUri, args.Uri))
                {
                    initialNavigationSeen = true;
                    return;
                }
                args.Cancel = true;
            };
            // Marking the request handled without giving it a new window suppresses the pop-up.
            core.NewWindowRequested += (_, args) => args.Handled = true;
            core.DownloadStarting += (_, args) => args.Cancel = true;
            if (restrictActiveContent)
            {
                // The wildcard filter sends every request, of every context and source kind,
                // through the handler below.
                core.AddWebResourceRequestedFilter(
                    "*",
                    CoreWebView2WebResourceContext.All,
                    CoreWebView2WebResourceRequestSourceKinds.All);
                core.WebResourceRequested += (_, args) =>
                {
                    // A disallowed request gets an empty 403 response instead of loading. An
                    // allowed request passes through because Response stays unset.
                    if (!IsAllowedResource(sourceUri, args.Request.Uri))
                        args.Response = core.Environment.CreateWebResourceResponse(
                            Stream.Null,
                            403,
                            "Blocked",
                            "Content-Type: text/plain");
                };
            }
        };
        // A successful navigation hides the overlay; a failed one leaves the overlay visible and
        // shows the WebErrorStatus.
        webView.NavigationCompleted += async (_, e) =>
        {
            if (e.IsSuccess)
            {
                // Makes the root svg fill the viewport. A missing viewBox is derived from width
                // and height (width 200 and height 100 give viewBox 0 0 200 100), and meet scales
                // the image to fit without cropping.
                if (request.Extension == ".svg")
                {
                    try
                    {
                        await webView.ExecuteScriptAsync(
                            """
                            (() => {
                                const svg = document.documentElement;
                                if (svg.localName !== 'svg') return;
                                if (!svg.hasAttribute('viewBox')) {
                                    const width = svg.width.baseVal.value;
                                    const height = svg.height.baseVal.value;
                                    if (width > 0 && height > 0)
                                        svg.setAttribute('viewBox', `0 0 ${width} ${height}`);
                                }
                                svg.setAttribute('preserveAspectRatio', 'xMidYMid meet');
                                svg.style.setProperty('width', '100vw', 'important');
                                svg.style.setProperty('height', '100vh', 'important');
                                svg.style.setProperty('display', 'block', 'important');
                                svg.style.setProperty('overflow', 'hidden', 'important');
                            })();
                            """);
                    }
                    catch (Exception)
                    {
                        // The default SVG renderer remains usable if script injection fails.
                    }
                }
                // Reached whether or not the SVG fit script succeeded, so the overlay is always
                // hidden on a successful load.
                loadingOverlay.Visibility = Visibility.Collapsed;
            }
            else
            {
                loadingText.Text = $"无法加载此内容：{e.WebErrorStatus}";
            }
        };
        // Setting Source starts the browser's initialization and the navigation that the handlers
        // above expect.
        webView.Source = sourceUri;
        // Reads the file length synchronously, so a missing file throws here instead of inside a
        // handler.
        long fileLength;
        try
        {
            fileLength = new FileInfo(request.Path).Length;
        }
        catch
        {
            webView.Dispose();
            throw;
        }
        var statusItems = ProviderUtilities.CreateFileStatus(request.Extension, fileLength);
        // PDF gets no copy loader, so CanCopyText is false for it; the text formats load the whole
        // file on demand.
        var isEditableText = request.Extension is ".html" or ".htm" or ".svg";
        Func<CancellationToken, Task<string>>? copyTextLoader = isEditableText
            ? token => TextPreviewProvider.LoadFullTextAsync(request.Path, token)
            : null;
        // Only HTML and HTM can switch to the source view; SVG can copy its text but cannot
        // switch.
        var supportsSourceView = request.Extension is ".html" or ".htm";
        // Cancelled by dispose, so a source view still being loaded stops.
        var lifetimeCancellation = new CancellationTokenSource();
        // The source view is built on the first switch and then reused for later switches;
        // disposed records dispose state for all the closures.
        FilePreviewContent? sourceContent = null;
        var disposed = false;
        Func<PreviewViewMode, CancellationToken, Task>? viewModeHandler = supportsSourceView
            ? async (mode, modeCancellation) =>
            {
                modeCancellation.ThrowIfCancellationRequested();
                if (disposed) throw new ObjectDisposedException(nameof(FilePreviewContent));
                if (mode == PreviewViewMode.Preview)
                {
                    modeHost.Content = layout;
                    return;
                }
                // First switch to the source view: its creation is cancelled by either the
                // caller's token or dispose, through the linked source.
                if (sourceContent is null)
                {
                    using var linkedCancellation = CancellationTokenSource.CreateLinkedTokenSource(
                        modeCancellation,
                        lifetimeCancellation.Token);
                    var createdSource = await SourcePreviewProvider.CreateAsync(
                        request,
                        linkedCancellation.Token);
                    // If dispose or cancellation arrived during the await, the new view is
                    // disposed. The caller then gets the cancellation exception if one was
                    // requested, otherwise ObjectDisposedException.
                    if (linkedCancellation.IsCancellationRequested || disposed)
                    {
                        createdSource.Dispose();
                        linkedCancellation.Token.ThrowIfCancellationRequested();
                        throw new ObjectDisposedException(nameof(FilePreviewContent));
                    }
                    // If an overlapping switch already stored a view, that one is kept and this
                    // duplicate is disposed.
                    sourceContent ??= createdSource;
                    if (!ReferenceEquals(sourceContent, createdSource)) createdSource.Dispose();
                }
                // Checked again because the caller may have cancelled, or the content been
                // disposed, while the view was loading.
                modeCancellation.ThrowIfCancellationRequested();
                if (disposed) throw new ObjectDisposedException(nameof(FilePreviewContent));
                modeHost.Content = sourceContent.View;
            }
            : null;
        // PDF asks for an 880 by 640 window; every other type asks for 840 by 560.
        return Task.FromResult(new FilePreviewContent(
            modeHost,
            statusItems,
            request.Extension == ".pdf" ? new Size(880, 640) : new Size(840, 560),
            () =>
            {
                // A second dispose does nothing.
                if (disposed) return;
                disposed = true;
                try
                {
                    // Cancel can throw if a registered callback throws; the finally block still
                    // releases every resource.
                    lifetimeCancellation.Cancel();
                }
                finally
                {
                    // The host drops its content before the views are disposed.
                    modeHost.Content = null;
                    sourceContent?.Dispose();
                    webView.Dispose();
                    lifetimeCancellation.Dispose();
                }
            },
            copyTextLoader: copyTextLoader,
            viewModeHandler: viewModeHandler));
    }

    /// <summary>
    /// Non-file URIs are compared with Uri.Equals. A UNC path matches only another UNC path with
    /// the same local path, ignoring case. Local paths are compared after full-path normalization,
    /// ignoring case, so C:\a\..\b.html matches c:\B.html.
    /// </summary>
    private static bool IsSameSource(Uri source, string? candidate)
    {
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)) return false;
        if (!source.IsFile || !uri.IsFile) return source.Equals(uri);
        if (source.IsUnc || uri.IsUnc)
            return source.IsUnc && uri.IsUnc && string.Equals(
                source.LocalPath,
                uri.LocalPath,
                StringComparison.OrdinalIgnoreCase);
        return TryGetNormalizedFilePath(source, out var sourcePath)
            && TryGetNormalizedFilePath(uri, out var candidatePath)
            && string.Equals(sourcePath, candidatePath, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Allows the source itself, data and about URIs, and local files in the source's folder or
    /// below it. Everything else, including http and UNC, is refused. With source
    /// C:\site\index.html, C:\site\img\a.png gives img\a.png and passes, C:\other\b.png gives
    /// ..\other\b.png and fails, and a file on another drive stays fully qualified and fails.
    /// </summary>
    internal static bool IsAllowedResource(Uri source, string? candidate)
    {
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out var uri)) return false;
        if (IsSameSource(source, candidate)) return true;
        if (uri.Scheme is "data" or "about") return true;
        if (source.IsUnc || uri.IsUnc || !source.IsFile || !uri.IsFile) return false;
        if (!TryGetNormalizedFilePath(source, out var sourcePath)
            || !TryGetNormalizedFilePath(uri, out var candidatePath)) return false;
        var root = Path.GetDirectoryName(sourcePath);
        if (string.IsNullOrEmpty(root)) return false;
        var relative = Path.GetRelativePath(root, candidatePath);
        return !Path.IsPathFullyQualified(relative)
            && !string.Equals(relative, "..", StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)
            && !relative.StartsWith(".." + Path.AltDirectorySeparatorChar, StringComparison.Ordinal);
    }

    /// <summary>
    /// Only fully qualified local file paths succeed. A path that GetFullPath rejects gives false,
    /// with path left empty.
    /// </summary>
    private static bool TryGetNormalizedFilePath(Uri uri, out string path)
    {
        path = string.Empty;
        if (!uri.IsFile || !Path.IsPathFullyQualified(uri.LocalPath)) return false;
        try
        {
            path = Path.GetFullPath(uri.LocalPath);
            return true;
        }
        catch (Exception ex) when (
            ex is ArgumentException or IOException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// A fixed per-user folder under local application data, used by every web preview.
    /// </summary>
    private static string GetUserDataFolder()
    {
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Quicker",
            "Evvovel",
            "FilePreview",
            "WebView2");
    }
}
