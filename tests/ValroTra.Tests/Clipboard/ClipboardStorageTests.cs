/*
 * Tests the file-based clipboard state. ClipboardFileStateStore keeps one JSON file per state key
 * plus an image directory under a root, ClipboardStateWriter saves batches of sections to a store,
 * and ClipboardImageLifecycleService decides when a managed image file may be deleted. Each test
 * gets its own root under the temp directory, and Dispose removes it. FlakyStore keeps state in
 * memory and throws on writes while Fail is set, which lets a test check that the writer keeps
 * failed work for a retry.
 */
using System.IO;
using System.Text;
using ValroTra.Clipboard;
using ValroTra.Clipboard.Services;
using ValroTra.Clipboard.Storage;

namespace ValroTra.Tests.Clipboard;

public sealed class ClipboardStorageTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "ValroTraClipboardTests", Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        if (Directory.Exists(_root)) Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task Store_RoundTripsThroughWriterAndLibraryFiles()
    {
        using var store = new ClipboardFileStateStore(_root);
        await using var writer = new ClipboardStateWriter(store);
        ClipboardItem[] items = [new TextClipboardItem { Text = "saved", CapturedAtUtc = DateTime.UtcNow }];
        CommonGroup[] groups = [new CommonGroup { Id = "default", Title = "默认", Items = [new TextClipboardItem { Text = "snippet" }] }];
        var settings = new ClipboardSettings { MaxItems = 200 };

        // The batch holds the items as they were when it was created, so replacing items[0]
        // afterwards does not change what is written.
        var commit = writer.Submit(ClipboardStateWriter.CreateBatch(
            ClipboardStateSections.Config | ClipboardStateSections.Clipboard | ClipboardStateSections.Common,
            settings, items, groups));
        items[0] = new TextClipboardItem { Text = "changed after the snapshot" };
        await commit.Completion;

        // The first submitted batch gets version 1, and once it completes the writer has nothing
        // pending.
        Assert.Equal(1, commit.Version);
        Assert.True(writer.IsIdle);
        Assert.Equal("saved", ((TextClipboardItem)ClipboardHistoryJson.ReadItems(store.ReadState("clipboard")).Single()).Text);
        Assert.Equal(200, ClipboardSettings.Read(store.ReadState("config", "{}"), out _).MaxItems);
        // ClipboardLibrary reads the saved files straight from the root, and common items carry
        // their group's title.
        Assert.Equal("saved", ClipboardLibrary.ReadPersisted(_root, common: false).Single().TextContent);
        var snippet = ClipboardLibrary.ReadPersisted(_root, common: true).Single();
        Assert.Equal(("snippet", "默认"), (snippet.TextContent, snippet.GroupTitle));
        // The root ends up with exactly one file per saved section, named after its key.
        Assert.Equal(new[] { "clipboard.json", "common.json", "config.json" },
            Directory.GetFiles(_root).Select(file => Path.GetFileName(file)).Order());
    }

    [Fact]
    public void Store_ReadsDefaultsAndRejectsInvalidUtf8()
    {
        using var store = new ClipboardFileStateStore(_root);
        // When the file does not exist yet, the default passed in is returned.
        Assert.Equal("[]", store.ReadState("clipboard", "[]"));

        Directory.CreateDirectory(_root);
        File.WriteAllBytes(store.GetStateFilePath("clipboard"), [0x5B, 0xFF, 0x5D]);
        // A file whose bytes are not valid UTF-8 throws instead of being read with replacement
        // characters, and a key containing a relative path is rejected.
        Assert.Throws<DecoderFallbackException>(() => store.ReadState("clipboard", "[]"));
        Assert.Throws<ArgumentException>(() => store.GetStateFilePath("../x"));

        // Each call returns a new .png name inside ImageDirectory.
        var imagePath = store.CreateImagePath();
        Assert.Equal(store.ImageDirectory, Path.GetDirectoryName(imagePath));
        Assert.Equal(".png", Path.GetExtension(imagePath));
        Assert.NotEqual(imagePath, store.CreateImagePath());
    }

    [Fact]
    public void Store_BacksUpAndCleansRecoveryCopies()
    {
        using var store = new ClipboardFileStateStore(_root);
        store.WriteState("clipboard", "[{\"ImagePath\":\"x.png\"}]");

        // BackupStateFile copies the current file before it is overwritten; ReadRecoveryStateJson
        // returns the backed-up text until CleanupRecoveryFiles removes it.
        var backup = store.BackupStateFile("clipboard");
        store.WriteState("clipboard", "[]");

        Assert.True(File.Exists(backup));
        Assert.Equal("[{\"ImagePath\":\"x.png\"}]", Assert.Single(store.ReadRecoveryStateJson()));
        store.CleanupRecoveryFiles();
        Assert.Empty(store.ReadRecoveryStateJson());
    }

    [Fact]
    public async Task Writer_KeepsFailedSectionsPendingUntilRetry()
    {
        var store = new FlakyStore { Fail = true };
        await using var writer = new ClipboardStateWriter(store);
        var batch = ClipboardStateWriter.CreateBatch(ClipboardStateSections.Clipboard, new ClipboardSettings(), [], []);

        // The failed write shows up on the commit's Completion, and the section stays pending, so
        // the writer is not idle.
        var failed = writer.Submit(batch);
        await Assert.ThrowsAsync<IOException>(() => failed.Completion);
        Assert.False(writer.IsIdle);

        store.Fail = false;
        // RetryAsync writes the pending section again without a new submission, so the submitted
        // version stays at 1.
        await writer.RetryAsync(CancellationToken.None);
        Assert.True(writer.IsIdle);
        Assert.Equal("[]", store.Texts["clipboard"]);
        Assert.Equal(1, writer.SubmittedVersion);
    }

    [Fact]
    public void ImageLeases_KeepFileUntilLastRelease()
    {
        using var store = new ClipboardFileStateStore(_root);
        var service = new ClipboardImageLifecycleService(store);
        var path = CreateImage(store);
        var released = new List<string>();

        // With two leases on one path, deleting leaves the file in place, disposing the first
        // lease twice releases nothing, and the callback receives the path only when the last
        // lease is released.
        var first = service.AcquireReference(path, released.Add);
        var second = service.AcquireReference(path, released.Add);
        service.DeleteFileIfUnreferenced(path, [], []);
        Assert.True(File.Exists(path));

        first!.Dispose();
        first.Dispose();
        Assert.Empty(released);
        second!.Dispose();
        Assert.Equal(path, Assert.Single(released));
        service.DeleteFileIfUnreferenced(released[0], [], []);
        Assert.False(File.Exists(path));
        // A path outside the managed image directory gets no lease.
        Assert.Null(service.AcquireReference(Path.Combine(_root, "elsewhere.png"), released.Add));
    }

    [Fact]
    public void CleanupOrphans_DeletesOnlyUnreferencedManagedImages()
    {
        using var store = new ClipboardFileStateStore(_root);
        var service = new ClipboardImageLifecycleService(store);
        // live is referenced only by a group held in memory, saved only by the clipboard file on
        // disk, and orphan by nothing; the file in a subdirectory is left alone.
        var live = CreateImage(store);
        var saved = CreateImage(store);
        var orphan = CreateImage(store);
        var nested = Path.Combine(store.ImageDirectory, "sub", "keep.png");
        Directory.CreateDirectory(Path.GetDirectoryName(nested)!);
        File.WriteAllBytes(nested, [1]);
        store.WriteState("clipboard", ClipboardHistoryJson.WriteItems([new ImageClipboardItem { ImagePath = saved }]));
        var group = new CommonGroup { Items = [new ImageClipboardItem { ImagePath = live }] };

        service.CleanupOrphans([], [group]);

        Assert.True(File.Exists(live));
        Assert.True(File.Exists(saved));
        Assert.True(File.Exists(nested));
        Assert.False(File.Exists(orphan));
    }

    [Fact]
    public void Collection_WaitsWhileSavesArePending()
    {
        using var store = new ClipboardFileStateStore(_root);
        var canCollect = false;
        // While the delegate returns false, deletion is deferred; CollectPending deletes the file
        // once the delegate allows it.
        var service = new ClipboardImageLifecycleService(store, () => canCollect);
        var path = CreateImage(store);

        service.DeleteFileIfUnreferenced(path, [], []);
        Assert.True(File.Exists(path));
        canCollect = true;
        service.CollectPending([], []);
        Assert.False(File.Exists(path));
    }

    private static string CreateImage(ClipboardFileStateStore store)
    {
        var path = store.CreateImagePath();
        File.WriteAllBytes(path, [1, 2, 3]);
        return path;
    }

    /// <summary>
    /// Stands in for the file store in the writer test: state lives in a dictionary, and every
    /// write throws IOException while Fail is set.
    /// </summary>
    private sealed class FlakyStore : IClipboardStateStore
    {
        public volatile bool Fail;
        public Dictionary<string, string> Texts { get; } = [];
        public string ImageDirectory => Path.GetTempPath();
        public string CreateImagePath() => throw new NotSupportedException();
        public string ReadState(string key, string defaultValue = "") => Texts.GetValueOrDefault(key, defaultValue);

        public void WriteState(string key, string value)
        {
            if (Fail) throw new IOException("disk full");
            Texts[key] = value;
        }
    }
}
