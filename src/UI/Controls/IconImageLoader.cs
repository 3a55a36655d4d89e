/*
 * Turns icon text into a frozen WPF image, loading it at most once per cache key and keeping it in
 * memory. ClassifyIcon strips wrappers and prefixes and sorts the text into remote, local file,
 * shell icon or resource. ResolveAsync rounds the requested size and sends each kind to its
 * loader, and every loader goes through GetOrLoadImageAsync. That method serves cache hits and
 * joins callers to a load already running for the same key. It also starts new loads, whose
 * results AddToCache stores under an LRU limit on both entry count and estimated bytes. All cache
 * state is read and written only under _cacheLock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ValroTra.Utilities;
using ValroTra.Utilities.Extensions;
using ValroTra.Utilities.Win32;
using SVGImage.SVG;

namespace ValroTra.UI.Controls;

internal static class IconImageLoader {
  /// <summary>
  /// Decode sizes are kept between these bounds, in steps of MinimumDecodePixels.
  /// </summary>
  internal const int MinimumDecodePixels = 16;
  internal const int MaximumDecodePixels = 512;

  /// <summary>
  /// Applies to the whole download, whatever token the caller passes.
  /// </summary>
  static readonly TimeSpan RemoteImageTimeout = TimeSpan.FromSeconds(8);
  static readonly HttpClient _httpClient = new();
  static readonly object _cacheLock = new();
  /// <summary>
  /// Keys start with a kind prefix and end with the decode size, so one image at two sizes takes
  /// two entries.
  /// </summary>
  static readonly Dictionary<string, ImageCacheEntry> _imageCache = new(StringComparer.Ordinal);
  /// <summary>
  /// Holds one shared task per key, so concurrent requests for the same image share a single load.
  /// </summary>
  static readonly Dictionary<string, Task<ImageSource?>> _inflightLoads = new(StringComparer.Ordinal);
  const int MaxImageCacheCount = 128;
  const long MaxImageCacheBytes = 64L * 1024 * 1024;
  const int MaxRemoteImageBytes = 8 * 1024 * 1024;
  /// <summary>
  /// Increasing counter used as a timestamp for LRU order; it only changes under _cacheLock.
  /// </summary>
  static long _cacheAccessClock;
  static long _cachedImageBytes;

  internal static bool CanResolve(string icon)
    => ClassifyIcon(icon, out _, out _) != IconRequestKind.None;

  /// <summary>
  /// Strips one pair of square brackets, then one pair of matching quotes, in that order:
  /// ["C:\a.png"] becomes C:\a.png, but "[x]" becomes [x].
  /// </summary>
  internal static string NormalizeIconText(string? text) {
    if (text == null) return string.Empty;
    text = text.Trim();
    if (text.Length >= 2 && text[0] == '[' && text[^1] == ']')
      text = text[1..^1].Trim();
    if (text.Length >= 2
        && ((text[0] == '"' && text[^1] == '"')
            || (text[0] == '\'' && text[^1] == '\'')))
      text = text[1..^1].Trim();
    return text;
  }

  internal static int NormalizeDecodePixels(int pixels) {
    pixels = Math.Clamp(pixels, MinimumDecodePixels, MaximumDecodePixels);
    // Rounds up to a multiple of 16 after clamping: 20 becomes 32, 5 becomes 16, 1000 becomes 512.
    return Math.Min(
      MaximumDecodePixels,
      ((pixels + MinimumDecodePixels - 1) / MinimumDecodePixels)
      * MinimumDecodePixels);
  }

  internal static async Task<ImageSource?> ResolveAsync(
    string icon,
    int decodePixels,
    CancellationToken cancellationToken) {
    cancellationToken.ThrowIfCancellationRequested();
    var kind = ClassifyIcon(icon, out var value, out var remoteUri);
    if (kind == IconRequestKind.None) return null;

    decodePixels = NormalizeDecodePixels(decodePixels);

    // Resource loads run synchronously on the calling thread, because PopulateCacheAsync calls the
    // factory before its first await.
    return kind switch {
      IconRequestKind.RemoteImage => await LoadRemoteImageAsync(remoteUri!,
        decodePixels,
        cancellationToken).ConfigureAwait(false),
      IconRequestKind.LocalImage => await LoadLocalImageAsync(value!, decodePixels,
        cancellationToken).ConfigureAwait(false),
      IconRequestKind.ShellIcon => await LoadShellIconAsync(value!, decodePixels,
        cancellationToken).ConfigureAwait(false),
      IconRequestKind.ResourceImage => await GetOrLoadImageAsync(
        $"resource:{value}|{decodePixels}",
        () => Task.FromResult(LoadBitmapFromUri(value!, decodePixels)),
        cancellationToken).ConfigureAwait(false),
      _ => null,
    };
  }

  static IconRequestKind ClassifyIcon(
    string icon,
    out string? value,
    out Uri? remoteUri) {
    value = NormalizeIconText(icon);
    remoteUri = null;
    if (value.Length == 0) return IconRequestKind.None;

    // After a url: prefix, text that is not http(s) is still accepted if it is a rooted path with
    // an image or SVG extension.
    if (value.StartsWith("url:", StringComparison.OrdinalIgnoreCase)) {
      value = NormalizeIconText(value["url:".Length..]);
      if (TryGetHttpUri(value, out remoteUri))
        return IconRequestKind.RemoteImage;
      return IsSupportedImagePath(value) && IsLocalFileImagePath(value)
          ? IconRequestKind.LocalImage
          : IconRequestKind.None;
    }
    if (TryGetHttpUri(value, out remoteUri))
      return IconRequestKind.RemoteImage;
    // icon: asks for a shell icon; an empty value or a file: value after the prefix is rejected.
    if (value.StartsWith("icon:", StringComparison.OrdinalIgnoreCase)) {
      value = NormalizeIconText(value["icon:".Length..]);
      return value.Length > 0
        && !value.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
        ? IconRequestKind.ShellIcon
        : IconRequestKind.None;
    }
    // SVG is checked before IsImagePath and must be a rooted local path, so it can never become a
    // resource.
    if (IsSvgPath(value))
      return IsLocalFileImagePath(value)
        ? IconRequestKind.LocalImage
        : IconRequestKind.None;
    if (value.IsImagePath()) {
      if (IsLocalFileImagePath(value)) return IconRequestKind.LocalImage;
      return value.StartsWith("pack://", StringComparison.OrdinalIgnoreCase)
        || !Uri.TryCreate(value, UriKind.Absolute, out _)
        ? IconRequestKind.ResourceImage
        : IconRequestKind.None;
    }
    // Any other rooted path, with environment variables expanded, is handed to the shell icon
    // loader.
    return IsLocalShellPath(value) ? IconRequestKind.ShellIcon : IconRequestKind.None;
  }

  internal static async Task<ImageSource?> GetOrLoadImageAsync(
    string cacheKey,
    Func<Task<ImageSource?>> loadFactory,
    CancellationToken cancellationToken) {
    cancellationToken.ThrowIfCancellationRequested();

    Task<ImageSource?> loadTask;
    TaskCompletionSource<ImageSource?>? completion = null;
    lock (_cacheLock) {
      if (_imageCache.TryGetValue(cacheKey, out var cached)) {
        cached.LastAccess = NextCacheAccess();
        return cached.Source;
      }
      // The first caller for a key registers a TaskCompletionSource; later callers reuse its task
      // instead of loading again.
      if (!_inflightLoads.TryGetValue(cacheKey, out loadTask!)) {
        // Continuations run asynchronously, so completing the task inside PopulateCacheAsync does
        // not run waiting callers inline.
        completion = new TaskCompletionSource<ImageSource?>(
          TaskCreationOptions.RunContinuationsAsynchronously);
        loadTask = completion.Task;
        _inflightLoads.Add(cacheKey, loadTask);
      }
    }

    // Started without awaiting; the result reaches every waiter through the shared task.
    if (completion is not null)
      _ = PopulateCacheAsync(cacheKey, loadFactory, completion);

    // Cancellation only stops this caller from waiting; the load goes on and still fills the cache
    // for later requests.
    return await loadTask.WaitAsync(cancellationToken).ConfigureAwait(false);
  }

  internal static long EstimateImageBytes(ImageSource? source) {
    // Non-bitmap sources, such as SVG drawings, and bitmaps without a size are assumed to take 64
    // KiB.
    if (source is not BitmapSource bitmap
        || bitmap.PixelWidth <= 0
        || bitmap.PixelHeight <= 0)
      return 64L * 1024;

    var bitsPerPixel = bitmap.Format.BitsPerPixel;
    if (bitsPerPixel <= 0) bitsPerPixel = 32;

    try {
      // Width times height times bits, divided by 8: 64×64 at 32 bpp gives 16384 bytes.
      return checked((long)bitmap.PixelWidth * bitmap.PixelHeight * bitsPerPixel) / 8;
    } catch (OverflowException) {
      // long.MaxValue is over the byte limit, so AddToCache returns such an image without caching
      // it.
      return long.MaxValue;
    }
  }

  /// <summary>
  /// Leaves in-flight loads in place.
  /// </summary>
  internal static void ClearCacheForTests() {
    lock (_cacheLock) {
      _imageCache.Clear();
      _cachedImageBytes = 0;
      _cacheAccessClock = 0;
    }
  }

  static Task<ImageSource?> LoadRemoteImageAsync(
    Uri uri,
    int decodePixels,
    CancellationToken cancellationToken)
    => GetOrLoadImageAsync(
      $"url:{uri.AbsoluteUri}|{decodePixels}",
      () => LoadImageFromHttpAsync(uri, decodePixels),
      cancellationToken);

  static async Task<ImageSource?> LoadLocalImageAsync(
    string path,
    int decodePixels,
    CancellationToken cancellationToken) {
    var localPath = NormalizeCacheKeyPath(path);
    // The key reads file metadata, so it is built on the thread pool.
    var cacheKey = await Task.Run(
      () => CreateLocalImageCacheKey(localPath, decodePixels),
      cancellationToken).ConfigureAwait(false);
    return await GetOrLoadImageAsync(
      cacheKey,
      () => Task.Run(() => LoadImageFromFile(localPath, decodePixels)),
      cancellationToken).ConfigureAwait(false);
  }

  static Task<ImageSource?> LoadShellIconAsync(
    string shellPath,
    int decodePixels,
    CancellationToken cancellationToken)
    => GetOrLoadImageAsync(
      CreateShellIconCacheKey(shellPath, decodePixels),
      () => Task.Run(() => ShellIconHelper.GetIcon(
        shellPath,
        decodePixels,
        decodePixels)),
      cancellationToken);

  static async Task PopulateCacheAsync(
    string cacheKey,
    Func<Task<ImageSource?>> loadFactory,
    TaskCompletionSource<ImageSource?> completion) {
    try {
      // Frozen images can be used from threads other than the one that loaded them.
      var source = await loadFactory().ConfigureAwait(false);
      if (source is not null
          && source.CanFreeze
          && !source.IsFrozen)
        source.Freeze();
      // AddToCache may return an instance that was already cached, so all callers share one
      // object.
      if (source is not null)
        source = AddToCache(cacheKey, source);
      completion.TrySetResult(source);
    } catch (Exception) {
      // Any failure gives null rather than an exception; null is never cached, so the next request
      // tries again.
      completion.TrySetResult(null);
    } finally {
      lock (_cacheLock) {
        // Removes the entry only when it still points at this load's task.
        if (_inflightLoads.TryGetValue(cacheKey, out var inflight)
            && inflight == completion.Task)
          _inflightLoads.Remove(cacheKey);
      }
    }
  }

  static ImageSource? AddToCache(string cacheKey, ImageSource source) {
    var estimatedBytes = EstimateImageBytes(source);
    lock (_cacheLock) {
      // Another load may have cached the key first; that entry wins and this result is dropped.
      if (_imageCache.TryGetValue(cacheKey, out var existing)) {
        existing.LastAccess = NextCacheAccess();
        return existing.Source;
      }
      // An image over the whole byte limit is returned but not cached, so it does not evict
      // everything else.
      if (estimatedBytes > MaxImageCacheBytes) return source;
      // Evicts until a new entry fits under both limits; at 128 entries one is removed, so the
      // count stays at 128 after adding.
      while (_imageCache.Count > 0
             && (_imageCache.Count >= MaxImageCacheCount
                 || _cachedImageBytes + estimatedBytes > MaxImageCacheBytes))
        RemoveLeastRecentlyUsedEntry();

      _imageCache.Add(
        cacheKey,
        new ImageCacheEntry(source, estimatedBytes, NextCacheAccess()));
      _cachedImageBytes += estimatedBytes;
      return source;
    }
  }

  /// <summary>
  /// Linear scan for the smallest LastAccess; on a tie the first entry found is evicted, because
  /// the comparison is strict.
  /// </summary>
  static void RemoveLeastRecentlyUsedEntry() {
    string? removeKey = null;
    var oldestAccess = long.MaxValue;
    foreach (var (key, entry) in _imageCache) {
      if (entry.LastAccess >= oldestAccess) continue;
      removeKey = key;
      oldestAccess = entry.LastAccess;
    }
    // Does nothing on an empty cache.
    if (removeKey == null || !_imageCache.Remove(removeKey, out var removed)) return;
    _cachedImageBytes -= removed.EstimatedBytes;
  }

  static long NextCacheAccess()
    => ++_cacheAccessClock;

  /// <summary>
  /// LastAccess is the only mutable field; it is bumped on each cache hit.
  /// </summary>
  sealed class ImageCacheEntry(
    ImageSource source,
    long estimatedBytes,
    long lastAccess) {
    internal ImageSource Source { get; } = source;
    internal long EstimatedBytes { get; } = estimatedBytes;
    internal long LastAccess { get; set; } = lastAccess;
  }

  /// <summary>
  /// Accepts only absolute http or https URIs that have a host.
  /// </summary>
  static bool TryGetHttpUri(string text, out Uri? uri) {
    uri = null;
    if (string.IsNullOrWhiteSpace(text)
        || !Uri.TryCreate(text, UriKind.Absolute, out var parsed)
        || string.IsNullOrEmpty(parsed.Host)
        || (!parsed.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
            && !parsed.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)))
      return false;

    uri = parsed;
    return true;
  }

  static bool IsLocalFileImagePath(string text) {
    text = NormalizeIconText(text);
    if (text.Length == 0
        || text.StartsWith("pack://", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
      return false;
    try {
      return Path.IsPathRooted(Environment.ExpandEnvironmentVariables(text));
    } catch {
      return false;
    }
  }

  /// <summary>
  /// Same test as IsLocalFileImagePath, but web URLs are also excluded, so the text must be a
  /// rooted local path.
  /// </summary>
  static bool IsLocalShellPath(string text) {
    text = NormalizeIconText(text);
    if (text.Length == 0
        || text.StartsWith("pack://", StringComparison.OrdinalIgnoreCase)
        || text.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
        || TryGetHttpUri(text, out _))
      return false;
    try {
      return Path.IsPathRooted(Environment.ExpandEnvironmentVariables(text));
    } catch {
      return false;
    }
  }

  static async Task<ImageSource> LoadImageFromHttpAsync(
    Uri url,
    int decodePixels) {
    using var timeoutCancellation = new CancellationTokenSource(
      RemoteImageTimeout);
    var requestCancellation = timeoutCancellation.Token;
    // Reads headers first so the status is checked before the body is buffered.
    using var response = await _httpClient
      .GetAsync(
        url,
        HttpCompletionOption.ResponseHeadersRead,
        requestCancellation)
      .ConfigureAwait(false);
    response.EnsureSuccessStatusCode();
    // Fails once the body is over 8 MiB; the exception becomes a null result in
    // PopulateCacheAsync.
    await response.Content.LoadIntoBufferAsync(
      MaxRemoteImageBytes,
      requestCancellation).ConfigureAwait(false);
    var bytes = await response.Content
      .ReadAsByteArrayAsync(requestCancellation)
      .ConfigureAwait(false);
    using var ms = new MemoryStream(bytes, writable: false);
    // SVG is detected by content type or URL extension and ignores decodePixels.
    if (IsSvgResponse(
          url,
          response.Content.Headers.ContentType?.MediaType))
      return LoadSvgFromStream(ms);
    return LoadBitmapFromStream(ms, decodePixels);
  }

  static ImageSource LoadImageFromFile(string path, int decodePixels) {
    // Other processes may write to or delete the file while it is read.
    using var fs = new FileStream(
      path,
      FileMode.Open,
      FileAccess.Read,
      FileShare.ReadWrite | FileShare.Delete);
    return IsSvgPath(path)
      ? LoadSvgFromStream(fs)
      : LoadBitmapFromStream(fs, decodePixels);
  }

  static ImageSource LoadSvgFromStream(Stream stream) {
    var image = new DrawingImage(new SVGRender().LoadDrawing(stream));
    if (image.CanFreeze) image.Freeze();
    return image;
  }

  /// <summary>
  /// Only the width is set, so the height follows the image's aspect ratio.
  /// </summary>
  static ImageSource LoadBitmapFromUri(string uriText, int decodePixels) {
    var image = new BitmapImage();
    image.BeginInit();
    image.UriSource = new Uri(uriText, UriKind.RelativeOrAbsolute);
    // OnLoad decodes everything in EndInit, so the image does not depend on its source after this
    // method returns.
    image.CacheOption = BitmapCacheOption.OnLoad;
    image.DecodePixelWidth = decodePixels;
    image.EndInit();
    if (image.CanFreeze) image.Freeze();
    return image;
  }

  static ImageSource LoadBitmapFromStream(Stream stream, int decodePixels) {
    // Constrains the longer side: with decodePixels 32, a 200×100 image decodes to 32×16 and a
    // 100×200 image to 16×32.
    var decodeByWidth = ShouldDecodeByWidth(stream);
    var image = new BitmapImage();
    image.BeginInit();
    image.StreamSource = stream;
    image.CacheOption = BitmapCacheOption.OnLoad;
    if (decodeByWidth)
      image.DecodePixelWidth = decodePixels;
    else
      image.DecodePixelHeight = decodePixels;
    image.EndInit();
    if (image.CanFreeze) image.Freeze();
    return image;
  }

  static bool ShouldDecodeByWidth(Stream stream) {
    // A stream that cannot seek cannot be read twice, so the width is used.
    if (!stream.CanSeek) return true;
    var startPosition = stream.Position;
    try {
      var frame = BitmapDecoder.Create(
        stream,
        BitmapCreateOptions.DelayCreation,
        BitmapCacheOption.OnDemand).Frames[0];
      return frame.PixelWidth >= frame.PixelHeight;
    } catch {
      return true;
    } finally {
      // Rewinds the stream so BitmapImage reads it from the start.
      stream.Position = startPosition;
    }
  }

  static bool IsSupportedImagePath(string path)
    => path.IsImagePath() || IsSvgPath(path);

  static bool IsSvgResponse(Uri uri, string? mediaType)
    => string.Equals(mediaType, "image/svg+xml", StringComparison.OrdinalIgnoreCase)
       || IsSvgPath(uri.AbsolutePath);

  static bool IsSvgPath(string path)
    => path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);

  /// <summary>
  /// Expands variables and makes the path absolute; if that throws, it falls back to the
  /// wrapper-stripped text.
  /// </summary>
  static string NormalizeCacheKeyPath(string path) {
    if (string.IsNullOrWhiteSpace(path)) return string.Empty;
    try {
      path = Environment.ExpandEnvironmentVariables(NormalizeIconText(path));
      return Path.GetFullPath(path);
    } catch {
      return NormalizeIconText(path);
    }
  }

  /// <summary>
  /// Upper-cased path plus file length and write time, so an edited file gets a new key; the old
  /// entry stays until it is evicted.
  /// </summary>
  static string CreateLocalImageCacheKey(string path, int decodePixels) {
    var normalized = path.ToUpperInvariant();
    try {
      var info = new FileInfo(path);
      return $"file:{normalized}|{info.Length}|{info.LastWriteTimeUtc.Ticks}|{decodePixels}";
    } catch {
      // Used when the metadata can't be read, such as a missing file; the load then fails and
      // gives null.
      return $"file:{normalized}|{decodePixels}";
    }
  }

  /// <summary>
  /// Existing rooted files include their write time in the key; rooted paths that don't exist key
  /// on path and size only.
  /// </summary>
  static string CreateShellIconCacheKey(string path, int decodePixels) {
    path = NormalizeIconText(path);
    try {
      path = Environment.ExpandEnvironmentVariables(path);
      if (Path.IsPathRooted(path)) {
        path = Path.GetFullPath(path);
        var normalized = path.ToUpperInvariant();
        if (File.Exists(path))
          return $"shell:path:{normalized}|{File.GetLastWriteTimeUtc(path).Ticks}|{decodePixels}";
        return $"shell:path:{normalized}|{decodePixels}";
      }
    } catch { }
    // Non-rooted text, or text whose path handling threw, is keyed on its upper-cased raw form.
    return $"shell:raw:{path.ToUpperInvariant()}|{decodePixels}";
  }

  enum IconRequestKind {
    None,
    RemoteImage,
    LocalImage,
    ShellIcon,
    ResourceImage,
  }
}
