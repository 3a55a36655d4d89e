/*
 * Decides when stored clipboard PNGs in the store's image directory can be deleted. Candidates go
 * into a per-instance pending set. A file is deleted only when it appears in none of these: the
 * in-memory items and common groups passed in, the saved clipboard, common and recovery JSON
 * snapshots, and a process-wide reference-count table. Leases from AcquireReference and
 * AcquireReferences keep that count raised while an image is in use. When a lease drops a count to
 * zero, the caller's released callback gets the path, typically to pass back into
 * DeleteFileIfUnreferenced or DeleteFilesIfUnreferenced. Anything not proven unreferenced stays
 * pending for a later call.
 */
using ValroTra.Clipboard.Storage;
using ValroTra.Utilities;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using System.Text;

namespace ValroTra.Clipboard.Services;

internal sealed class ClipboardImageLifecycleService {
    /// <summary>
    /// Static, so leases taken through every instance share one lock and one count table.
    /// </summary>
    private static readonly object ReferenceSyncRoot = new();
    /// <summary>
    /// Holds live lease counts per normalized managed path. An entry exists only while its count is
    /// at least 1, because DecrementReference removes it when the count would reach zero.
    /// </summary>
    private static readonly Dictionary<string, int> ActiveReferences =
        new(StringComparer.OrdinalIgnoreCase);

    private readonly IClipboardStateStore _stateStore;
    /// <summary>
    /// Full path with no trailing separator, so it compares equal to Path.GetDirectoryName of a
    /// file directly inside it. Files in subdirectories never match.
    /// </summary>
    private readonly string _managedImageDirectory;
    /// <summary>
    /// Consulted before any deletion pass. When no delegate is given, collection is always allowed.
    /// </summary>
    private readonly Func<bool> _canCollect;
    /// <summary>
    /// Entries leave this set only after File.Delete succeeds, so failed or deferred deletions are
    /// retried by later passes.
    /// </summary>
    private readonly HashSet<string> _pendingDeletions =
        new(StringComparer.OrdinalIgnoreCase);

    public ClipboardImageLifecycleService(
        IClipboardStateStore stateStore,
        Func<bool>? canCollect = null) {
        _stateStore = stateStore;
        _managedImageDirectory = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(stateStore.ImageDirectory));
        _canCollect = canCollect ?? (() => true);
    }

    public string CreateImagePath() => _stateStore.CreateImagePath();

    /// <summary>
    /// Returns null for unmanaged paths, leaving nothing to dispose. Example: two leases on one
    /// path raise its count to 2. Disposing the first drops it to 1 with no callback. Disposing the
    /// second removes the entry and calls released outside the lock.
    /// </summary>
    public IDisposable? AcquireReference(
        string? imagePath,
        Action<string> released) {
        string? managedPath = NormalizeManagedImagePathOrNull(imagePath);
        if (managedPath is null) {
            return null;
        }
        ImageReferenceLease result = new(() => {
            bool collect;
            lock (ReferenceSyncRoot) {
                collect = DecrementReference(managedPath);
            }
            if (collect) {
                released(managedPath);
            }
        });
        lock (ReferenceSyncRoot) {
            IncrementReference(managedPath);
        }
        return result;
    }

    public IDisposable? AcquireReferences(
        IEnumerable<ClipboardItem> items,
        Action<IReadOnlyCollection<string>> released) {
        // Deduplicated so a file shared by several items is counted once per lease, and released
        // once.
        HashSet<string> paths = items
            .OfType<ImageClipboardItem>()
            .Select(item => NormalizeManagedImagePathOrNull(item.ImagePath))
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (paths.Count == 0) {
            return null;
        }
        ImageReferenceLease result = new(() => {
            lock (ReferenceSyncRoot) {
                // Keeps only the paths whose count reached zero, so released receives just the
                // files no other lease still holds.
                paths.RemoveWhere(path => !DecrementReference(path));
            }
            if (paths.Count > 0) {
                released(paths);
            }
        });
        lock (ReferenceSyncRoot) {
            // checked makes an overflowing sum throw instead of wrapping; room is reserved before
            // the increments.
            ActiveReferences.EnsureCapacity(checked(ActiveReferences.Count + paths.Count));
            foreach (string path in paths) {
                IncrementReference(path);
            }
        }
        return result;
    }

    public void DeleteIfUnreferenced(
        ClipboardItem item,
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups) {
        if (item is ImageClipboardItem image) {
            DeleteFileIfUnreferenced(image.ImagePath, clipboardItems, commonGroups);
        }
    }

    public void DeleteFileIfUnreferenced(
        string? imagePath,
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups) {
        string? managedPath = NormalizeManagedImagePathOrNull(imagePath);
        if (managedPath is null) {
            return;
        }
        // Any in-memory image item naming the same full path keeps the file, wherever that item
        // lives.
        bool liveReference = clipboardItems
            .Concat(commonGroups.SelectMany(group => group.Items))
            .OfType<ImageClipboardItem>()
            .Any(item => string.Equals(
                NormalizePathOrNull(item.ImagePath),
                managedPath,
                StringComparison.OrdinalIgnoreCase));
        if (liveReference) {
            return;
        }
        // Queued before collecting, so if collection is disallowed or saved state is unreadable,
        // the path waits for a later CollectPending.
        _pendingDeletions.Add(managedPath);
        CollectPending(clipboardItems, commonGroups);
    }

    public void CleanupOrphans(
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups) {
        if (!Directory.Exists(_managedImageDirectory)) {
            return;
        }
        HashSet<string> referencedPaths =
            GetReferencedImagePaths(clipboardItems, commonGroups);
        try {
            // Only top-level PNGs are candidates. Files named by the passed-in items are skipped
            // here, and snapshots and leases are checked later in CollectPending.
            foreach (string path in Directory.EnumerateFiles(
                _managedImageDirectory,
                "*.png",
                SearchOption.TopDirectoryOnly)) {
                string? normalizedPath = NormalizePathOrNull(path);
                if (normalizedPath is not null && !referencedPaths.Contains(normalizedPath)) {
                    _pendingDeletions.Add(normalizedPath);
                }
            }
        } catch (IOException) {
            // Cleanup is opportunistic. The next save can retry after the
            // transient file-system error has passed.
        } catch (UnauthorizedAccessException) {
            // Cleanup is opportunistic. The next save can retry after the
            // transient file-system error has passed.
        }

        // Still runs after an enumeration error, so candidates queued before the error and earlier
        // pending entries get their chance.
        CollectPending(clipboardItems, commonGroups);
    }

    public void DeleteFilesIfUnreferenced(
        IReadOnlyCollection<string> imagePaths,
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups) {
        HashSet<string> referencedPaths =
            GetReferencedImagePaths(clipboardItems, commonGroups);
        bool queued = false;
        foreach (string path in imagePaths) {
            string? managedPath = NormalizeManagedImagePathOrNull(path);
            if (managedPath is not null && !referencedPaths.Contains(managedPath)) {
                _pendingDeletions.Add(managedPath);
                queued = true;
            }
        }

        // Collects only when this call queued something. It reuses the set built above instead of
        // walking the items again.
        if (queued && _canCollect()) {
            CollectPending(referencedPaths);
        }
    }

    public void CollectPending(
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups) {
        // Returns early before reading any saved state when there is nothing to do or collection
        // is disallowed.
        if (_pendingDeletions.Count == 0 || !_canCollect()) {
            return;
        }
        CollectPending(GetReferencedImagePaths(clipboardItems, commonGroups));
    }

    /// <summary>
    /// Grows referencedPaths in place with snapshot and lease paths, then deletes every pending
    /// path not in it.
    /// </summary>
    private void CollectPending(HashSet<string> referencedPaths) {
        try {
            // Saved snapshots count as references, so a file still named in persisted state
            // survives even when no in-memory item holds it.
            AddSnapshotReferences(_stateStore.ReadState("clipboard", "[]"), referencedPaths);
            AddSnapshotReferences(_stateStore.ReadState("common", "[]"), referencedPaths);
            if (_stateStore is IClipboardRecoveryStore recoveryStore) {
                foreach (string? recoveryJson in recoveryStore.ReadRecoveryStateJson()) {
                    AddSnapshotReferences(recoveryJson, referencedPaths);
                }
            }
        } catch (Exception exception) when (exception is IOException
                         or UnauthorizedAccessException
                         or InvalidDataException
                         or JsonException
                         or DecoderFallbackException) {
            // If active state cannot be inspected, keep every candidate until
            // a later save can prove it is no longer referenced.
            return;
        }

        // Holding the lock through the deletes makes a concurrent AcquireReference wait until the
        // pass ends, so a path cannot gain a lease between its check and its deletion.
        lock (ReferenceSyncRoot) {
            referencedPaths.UnionWith(ActiveReferences.Keys);
            // Iterates a copy because successful deletes remove entries from the set.
            foreach (string path in _pendingDeletions.ToArray()) {
                if (referencedPaths.Contains(path)) {
                    continue;
                }
                try {
                    File.Delete(path);
                    _pendingDeletions.Remove(path);
                } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
                    // Keep it pending; a later save/window event can retry.
                }
            }
        }
    }

    private static HashSet<string> GetReferencedImagePaths(
        IEnumerable<ClipboardItem> clipboardItems,
        IEnumerable<CommonGroup> commonGroups) =>
        clipboardItems.Concat(commonGroups.SelectMany(group => group.Items))
            .OfType<ImageClipboardItem>()
            .Select(item => NormalizePathOrNull(item.ImagePath))
            .OfType<string>()
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

    private static void AddSnapshotReferences(string? json, HashSet<string> referencedPaths) {
        JsonTextValidator.Validate(json);
        JArray snapshot = JArray.Parse(json!);
        // Any property named ImagePath, ignoring case, at any depth, counts if its value is a
        // string, whatever item type or nesting it sits in.
        foreach (JProperty property in snapshot.Descendants().OfType<JProperty>()) {
            if (!string.Equals(property.Name, nameof(ImageClipboardItem.ImagePath), StringComparison.OrdinalIgnoreCase) ||
                property.Value.Type != JTokenType.String) {
                continue;
            }
            string? path = NormalizePathOrNull(property.Value.Value<string>());
            if (path is not null) {
                referencedPaths.Add(path);
            }
        }
    }

    private static void IncrementReference(string path) {
        // A missing key leaves count at 0, so the first lease stores 1.
        _ = ActiveReferences.TryGetValue(path, out int count);
        ActiveReferences[path] = count + 1;
    }

    private static bool DecrementReference(string path) {
        // The indexer throws for a path with no entry; callers only decrement paths they
        // incremented. Returns true only when the last lease is gone.
        int count = ActiveReferences[path];
        if (count == 1) {
            return ActiveReferences.Remove(path);
        }
        ActiveReferences[path] = count - 1;
        return false;
    }

    private string? NormalizeManagedImagePathOrNull(string? path) {
        string? normalizedPath = NormalizePathOrNull(path);
        // Example: with directory C:\Data\Images, C:\Data\Images\a.png is kept, while
        // C:\Data\Images\sub\a.png and C:\Other\a.png give null. Relative paths resolve against
        // the current directory first.
        return normalizedPath is not null &&
               string.Equals(
                   Path.GetDirectoryName(normalizedPath),
                   _managedImageDirectory,
                   StringComparison.OrdinalIgnoreCase)
            ? normalizedPath
            : null;
    }

    private static string? NormalizePathOrNull(string? path) {
        if (string.IsNullOrWhiteSpace(path)) {
            return null;
        }
        // Paths that GetFullPath rejects become null, so they are neither managed nor counted as
        // references.
        try {
            return Path.GetFullPath(path);
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Lets repeated or concurrent Dispose calls run the release action at most once.
    /// </summary>
    private sealed class ImageReferenceLease : IDisposable {
        private Action? _release;

        public ImageReferenceLease(Action release) {
            _release = release;
        }

        public void Dispose() {
            // Exchange hands the action to exactly one caller and clears it for all later ones.
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }

}
