/*
 * Deletes PNG files in the store's image directory once nothing refers to them. Only files
 * directly inside that directory are handled. Leases from AcquireReference raise a reference count
 * that is shared by all instances under one lock. When the last lease is disposed, the count entry
 * is removed and the caller's callback is invoked. Deletion requests wait in a per-instance
 * pending set. CollectPending deletes a pending file only if it is not referenced by in-memory
 * items, by the saved clipboard, common or recovery state JSON, or by an active lease. Paths whose
 * check or deletion fails stay pending for a later call.
 */
using System.IO;
using System.Text;
using ValroTra.Clipboard;
using ValroTra.Clipboard.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ValroTra.Clipboard.Services;

internal sealed class ClipboardImageLifecycleService
{
    /// <summary>
    /// These are static, so a lease taken through one instance also protects the file from
    /// collection by every other instance.
    /// </summary>
    private static readonly object ReferenceSyncRoot = new();
    private static readonly Dictionary<string, int> ActiveReferences = new(StringComparer.OrdinalIgnoreCase);

    private readonly IClipboardStateStore _stateStore;
    private readonly string _managedImageDirectory;
    private readonly Func<bool> _canCollect;
    private readonly HashSet<string> _pendingDeletions = new(StringComparer.OrdinalIgnoreCase);

    public ClipboardImageLifecycleService(IClipboardStateStore stateStore, Func<bool>? canCollect = null)
    {
        _stateStore = stateStore;
        // The path is made full and has any trailing separator removed, so it compares equal to
        // what Path.GetDirectoryName returns for files inside it.
        _managedImageDirectory = Path.TrimEndingDirectorySeparator(Path.GetFullPath(stateStore.ImageDirectory));
        _canCollect = canCollect ?? (() => true);
    }

    public string CreateImagePath() => _stateStore.CreateImagePath();

    /// <summary>
    /// Paths outside the managed directory get no lease and return null. Each call adds one, so two
    /// leases on the same file give a count of 2.
    /// </summary>
    public IDisposable? AcquireReference(string? imagePath, Action<string> released)
    {
        string? managedPath = NormalizeManagedImagePathOrNull(imagePath);
        if (managedPath is null) return null;

        lock (ReferenceSyncRoot)
        {
            ActiveReferences.TryGetValue(managedPath, out int count);
            ActiveReferences[managedPath] = count + 1;
        }

        return new ImageReferenceLease(this, managedPath, released);
    }

    private sealed class ImageReferenceLease(
        ClipboardImageLifecycleService owner,
        string managedPath,
        Action<string> released) : IDisposable
    {
        private ClipboardImageLifecycleService? _owner = owner;
        private Action<string>? _released = released;

        public void Dispose()
        {
            // Exchange lets only the first Dispose get the owner, so a repeated Dispose cannot
            // release the count twice.
            ClipboardImageLifecycleService? owner = Interlocked.Exchange(ref _owner, null);
            if (owner is null) return;

            Action<string>? released = _released;
            _released = null;
            owner.ReleaseReference(managedPath, released!);
        }
    }

    public void DeleteIfUnreferenced(
        ClipboardItem? item,
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups)
    {
        if (item is ImageClipboardItem image)
        {
            DeleteFileIfUnreferenced(image.ImagePath, clipboardItems, commonGroups);
        }
    }

    public void DeleteFileIfUnreferenced(
        string? imagePath,
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups)
    {
        string? managedPath = NormalizeManagedImagePathOrNull(imagePath);
        if (managedPath is null) return;

        // The path is queued even if it is still referenced. It stays pending until a collection
        // pass finds it unreferenced.
        _pendingDeletions.Add(managedPath);
        CollectPending(clipboardItems, commonGroups);
    }

    public void CleanupOrphans(
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups)
    {
        if (!Directory.Exists(_managedImageDirectory)) return;

        HashSet<string> referencedPaths = GetReferencedImagePaths(clipboardItems, commonGroups);
        try
        {
            // Only top-level .png files are scanned. If enumeration fails, the orphans found so
            // far are still passed to collection.
            foreach (string path in Directory.EnumerateFiles(_managedImageDirectory, "*.png", SearchOption.TopDirectoryOnly))
            {
                string? normalizedPath = NormalizePathOrNull(path);
                if (normalizedPath is not null && !referencedPaths.Contains(normalizedPath))
                    _pendingDeletions.Add(normalizedPath);
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        CollectPending(clipboardItems, commonGroups);
    }

    public void CollectPending(
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups)
    {
        // When collection is not allowed, queued paths stay pending for the next call.
        if (_pendingDeletions.Count == 0 || !_canCollect()) return;

        HashSet<string> referencedPaths = GetReferencedImagePaths(clipboardItems, commonGroups);
        try
        {
            // Image paths in the saved clipboard and common states count as references, so a file
            // that persisted state points to is kept even if it has left memory.
            AddSnapshotReferences(_stateStore.ReadState("clipboard", "[]"), referencedPaths);
            AddSnapshotReferences(_stateStore.ReadState("common", "[]"), referencedPaths);
            if (_stateStore is IClipboardRecoveryStore recoveryStore)
            {
                foreach (string recoveryState in recoveryStore.ReadRecoveryStateJson())
                    AddSnapshotReferences(recoveryState, referencedPaths);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException or DecoderFallbackException)
        {
            // 読み取れない参照元が残っている場合、削除対象を保持して次回保存へ委ねる。
            System.Diagnostics.Debug.WriteLine($"Clipboard image collection deferred: {ex.Message}");
            return;
        }

        // The lock is held through deletion so that AcquireReference cannot lease a file between
        // the reference check and File.Delete.
        lock (ReferenceSyncRoot)
        {
            referencedPaths.UnionWith(ActiveReferences.Keys);
            // A copy is iterated because paths are removed from the set inside the loop.
            foreach (string path in _pendingDeletions.ToArray())
            {
                if (referencedPaths.Contains(path))
                    continue;

                try
                {
                    File.Delete(path);
                    // A path leaves the pending set only after the delete succeeds. A locked or
                    // denied file is retried on a later pass.
                    _pendingDeletions.Remove(path);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                {
                    System.Diagnostics.Debug.WriteLine($"Clipboard image deletion deferred: {ex.Message}");
                }
            }
        }
    }

    private static HashSet<string> GetReferencedImagePaths(
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups)
    {
        // Items inside common groups count as well. Blank or invalid paths are dropped.
        return clipboardItems
            .Concat(commonGroups.SelectMany(group => group.Items))
            .OfType<ImageClipboardItem>()
            .Select(item => NormalizePathOrNull(item.ImagePath))
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    private static void AddSnapshotReferences(string json, HashSet<string> referencedPaths)
    {
        // The JSON must have an array at the top level. A malformed or non-array string throws,
        // and CollectPending catches that and defers collection.
        JArray items = JArray.Parse(json);
        // Any ImagePath property with a string value, at any depth and in any letter case, counts
        // as a reference.
        foreach (JProperty property in items.Descendants().OfType<JProperty>())
        {
            if (!string.Equals(property.Name, nameof(ImageClipboardItem.ImagePath), StringComparison.OrdinalIgnoreCase)
                || property.Value.Type != JTokenType.String)
            {
                continue;
            }

            string? path = NormalizePathOrNull(property.Value.Value<string>());
            if (path is not null) referencedPaths.Add(path);
        }
    }

    private void ReleaseReference(string managedPath, Action<string> released)
    {
        bool deleteCandidate;
        lock (ReferenceSyncRoot)
        {
            if (!ActiveReferences.TryGetValue(managedPath, out int count))
                return;

            // A count of 2 drops to 1 without a callback. A count of 1 removes the entry, and the
            // callback then runs outside the lock.
            deleteCandidate = count == 1;
            if (deleteCandidate)
                ActiveReferences.Remove(managedPath);
            else
                ActiveReferences[managedPath] = count - 1;
        }

        if (deleteCandidate) released(managedPath);
    }

    private string? NormalizeManagedImagePathOrNull(string? path)
    {
        string? fullPath = NormalizePathOrNull(path);
        if (fullPath is null) return null;

        // Only the immediate parent is compared. A file in a subfolder of the managed directory is
        // therefore rejected.
        string? directory = Path.GetDirectoryName(fullPath);
        return string.Equals(directory, _managedImageDirectory, StringComparison.OrdinalIgnoreCase)
            ? fullPath
            : null;
    }

    private static string? NormalizePathOrNull(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;

        try
        {
            // Relative paths resolve against the current directory. A path that Path.GetFullPath
            // rejects is treated as absent.
            return Path.GetFullPath(path);
        }
        catch
        {
            return null;
        }
    }
}
