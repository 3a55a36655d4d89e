/*
 * Keeps the clipboard state as one JSON file per key under a root folder, `<root>/<key>.json`, so
 * ClipboardLibrary can read clipboard.json and common.json directly. Writes go to a temporary file
 * beside the target and then replace it, so a reader sees either the old or the new text. Images
 * live directly in `<root>/images` as PNG files, and recovery copies of damaged state files in
 * `<root>/recovery` until the repaired state has been saved.
 */
using System.IO;
using System.Text;

namespace ValroTra.Clipboard.Storage;

/// <summary>
/// 基于文件的剪贴板状态存储。
/// </summary>
internal sealed class ClipboardFileStateStore : IClipboardStateStore, IClipboardRecoveryStore, IDisposable
{
    /// <summary>
    /// No byte order mark on write, and invalid bytes throw DecoderFallbackException on read, which
    /// the session treats as an unreadable file.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    private readonly object _syncRoot = new();
    private bool _disposed;

    internal ClipboardFileStateStore()
        : this(DefaultRootDirectory)
    {
    }

    internal ClipboardFileStateStore(string rootDirectory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(rootDirectory);
        RootDirectory = Path.GetFullPath(rootDirectory);
        ImageDirectory = Path.Combine(RootDirectory, "images");
        RecoveryDirectory = Path.Combine(RootDirectory, "recovery");
    }

    /// <summary>
    /// 默认数据目录：本机应用数据下的 ValroTra\Clipboard。
    /// </summary>
    internal static string DefaultRootDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ValroTra", "Clipboard");

    internal string RootDirectory { get; }

    public string ImageDirectory { get; }

    internal string RecoveryDirectory { get; }

    /// <summary>
    /// Reads a state file strictly as UTF-8; a missing file or folder throws FileNotFoundException
    /// or DirectoryNotFoundException.
    /// </summary>
    internal static string ReadStateFile(string path)
    {
        var text = StrictUtf8.GetString(File.ReadAllBytes(path));
        // A byte order mark written by another editor is not part of the JSON text.
        return text.Length > 0 && text[0] == '\uFEFF' ? text[1..] : text;
    }

    internal string GetStateFilePath(string key)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        if (key.Any(character => !char.IsAsciiLetterOrDigit(character)))
            throw new ArgumentException("状态键只能包含字母和数字。", nameof(key));
        return Path.Combine(RootDirectory, key + ".json");
    }

    public string ReadState(string key, string defaultValue = "")
    {
        var path = GetStateFilePath(key);
        lock (_syncRoot)
        {
            try
            {
                return ReadStateFile(path);
            }
            catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
            {
                return defaultValue;
            }
        }
    }

    /// <summary>
    /// Writes a temporary file in the same folder and moves it over the state file, so a failed
    /// write leaves the previous file untouched.
    /// </summary>
    public void WriteState(string key, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var path = GetStateFilePath(key);
        lock (_syncRoot)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            Directory.CreateDirectory(RootDirectory);
            var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    var bytes = StrictUtf8.GetBytes(value);
                    stream.Write(bytes);
                    stream.Flush(flushToDisk: true);
                }
                File.Move(temporaryPath, path, overwrite: true);
            }
            finally
            {
                if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>
    /// Returns a new, unused PNG path directly in the image folder, which is created when missing.
    /// </summary>
    public string CreateImagePath()
    {
        Directory.CreateDirectory(ImageDirectory);
        return Path.Combine(ImageDirectory, Guid.NewGuid().ToString("N") + ".png");
    }

    /// <summary>
    /// Copies the current state file into the recovery folder and returns the copy's path.
    /// </summary>
    public string BackupStateFile(string key)
    {
        var path = GetStateFilePath(key);
        lock (_syncRoot)
        {
            Directory.CreateDirectory(RecoveryDirectory);
            var backupPath = Path.Combine(
                RecoveryDirectory,
                $"{key}-{DateTime.UtcNow:yyyyMMddHHmmssfff}-{Guid.NewGuid():N}.json");
            File.Copy(path, backupPath, overwrite: false);
            return backupPath;
        }
    }

    /// <summary>
    /// Called once everything is saved; copies that cannot be deleted now stay for a later call.
    /// </summary>
    public void CleanupRecoveryFiles()
    {
        lock (_syncRoot)
        {
            foreach (var path in EnumerateRecoveryFiles())
            {
                try { File.Delete(path); }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
            }
        }
    }

    public IEnumerable<string> ReadRecoveryStateJson()
    {
        lock (_syncRoot)
        {
            return EnumerateRecoveryFiles().Select(ReadStateFile).ToArray();
        }
    }

    private IEnumerable<string> EnumerateRecoveryFiles() =>
        Directory.Exists(RecoveryDirectory)
            ? Directory.EnumerateFiles(RecoveryDirectory, "*.json", SearchOption.TopDirectoryOnly).ToArray()
            : [];

    public void Dispose()
    {
        lock (_syncRoot) _disposed = true;
    }
}
