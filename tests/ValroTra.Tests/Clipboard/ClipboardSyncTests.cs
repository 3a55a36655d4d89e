/*
 * Tests the clipboard sync pieces: ClipboardSyncText checks an event before use,
 * ClipboardSyncHistoryImporter folds remote texts into a newest-first history list, and
 * ClipboardRealtimeSyncService turns local copies into outgoing events. The Merge test makes three
 * calls on one collection in order, so each assertion depends on the state the previous call left.
 */
using System.Collections.ObjectModel;
using ValroTra.Clipboard;
using ValroTra.Clipboard.Sync;

namespace ValroTra.Tests.Clipboard;

public class ClipboardSyncTests
{
    /// <summary>
    /// Builds a sync event with the defaults the tests rely on: event e1, sender Laptop, process
    /// code.exe, and the current time unless a capture time is given.
    /// </summary>
    private static ClipboardSyncText Text(string text, string eventId = "e1", string device = "Laptop",
        DateTimeOffset? capturedAtUtc = null) =>
        new(eventId, device, text, capturedAtUtc ?? DateTimeOffset.UtcNow, "code.exe");

    [Theory]
    [InlineData("", "Laptop", "t", null)]
    [InlineData("bad id!", "Laptop", "t", null)]
    [InlineData("e", " ", "t", null)]
    [InlineData("e", "Lap\u0007top", "t", null)]
    [InlineData("e", "Laptop", "t", "bin/code.exe")]
    public void Validate_RejectsBadEventsAndSenders(string eventId, string device, string text, string? process)
    {
        // Each row breaks one rule: an empty or punctuated event id, a blank device name, a device
        // name with a control character, or a process given as a path instead of a bare name.
        var syncText = new ClipboardSyncText(eventId, device, text, DateTimeOffset.UtcNow, process);
        Assert.Throws<ArgumentException>(syncText.Validate);
    }

    [Fact]
    public void Validate_LimitsTextToOneMebibyteOfUtf8()
    {
        // 'a' is one UTF-8 byte, so MaxTextBytes of them sit exactly at the limit and pass.
        Text(new string('a', ClipboardSyncText.MaxTextBytes)).Validate();
        // Each '中' takes three UTF-8 bytes, so 400,000 of them make 1,200,000 bytes, over the
        // 1,048,576 of a mebibyte.
        Assert.Throws<ArgumentException>(Text(new string('中', 400_000)).Validate);
        // A lone surrogate in the device name has no UTF-8 form, and the event is refused.
        Assert.Throws<ArgumentException>(Text("t", device: "Lap\ud800top").Validate);
    }

    [Fact]
    public void Merge_DropsRepeatedEventsAndPromotesSameText()
    {
        var now = DateTimeOffset.UtcNow;
        var local = new TextClipboardItem { Text = "shared", CapturedAtUtc = now.UtcDateTime.AddMinutes(-5) };
        var newest = new TextClipboardItem { Text = "newest", CapturedAtUtc = now.UtcDateTime };
        var items = new ObservableCollection<ClipboardItem> { newest, local };

        // The remote text is new, so it is added and the count is 1.
        Assert.Equal(1, ClipboardSyncHistoryImporter.Merge(items, [Text("remote", "e1", capturedAtUtc: now.AddMinutes(-1))]));
        // Replaying event e1 adds nothing and returns 0.
        Assert.Equal(0, ClipboardSyncHistoryImporter.Merge(items, [Text("remote", "e1", capturedAtUtc: now.AddMinutes(-1))]));
        // A new event whose text equals an existing item counts as one change but reuses that item
        // instead of adding another.
        Assert.Equal(1, ClipboardSyncHistoryImporter.Merge(items, [Text("shared", "e2", capturedAtUtc: now.AddSeconds(1))]));

        // Items stay newest first: the promoted item leads, and the remote text, one minute old,
        // sits after the current item.
        Assert.Equal(new[] { "shared", "newest", "remote" }, items.Cast<TextClipboardItem>().Select(item => item.Text));
        Assert.Same(local, items[0]);
        // The promoted item takes over the sender's device and process.
        Assert.Equal(("Laptop", "code.exe"), (local.SourceDevice, local.SourceProcessPath));
        // The id is rebuilt here with a different capture time and still matches, while the next
        // check shows that the sender device changes it.
        Assert.Equal(ClipboardSyncHistoryImporter.GetHistoryId(Text("remote", "e1")), items[2].Id);
        Assert.NotEqual(ClipboardSyncHistoryImporter.GetHistoryId(Text("x", "e1")),
            ClipboardSyncHistoryImporter.GetHistoryId(Text("x", "e1", device: "Desk")));
    }

    [Fact]
    public async Task Service_SendsLocalTextsInOrderOnlyWhenEnabled()
    {
        var sent = new List<ClipboardSyncText>();
        var done = new TaskCompletionSource();
        var options = new ClipboardRealtimeSyncOptions
        {
            SourceDevice = "Desk",
            SendTextAsync = (text, _) =>
            {
                lock (sent) sent.Add(text);
                if (sent.Count == 2) done.TrySetResult();
                return Task.FromResult(new ClipboardSyncSendResult(true, 1, "ok"));
            }
        };
        using var service = new ClipboardRealtimeSyncService(options);

        // Enqueueing is refused while disabled; the service reads Enabled from this same options
        // object, so setting it below takes effect at once.
        Assert.False(service.EnqueueLocalText("off", DateTimeOffset.UtcNow, null, excludeFromHistory: false));
        options.Enabled = true;
        Assert.True(service.Status.Enabled);
        // Text past the UTF-8 limit is refused at enqueue time, not sent.
        Assert.False(service.EnqueueLocalText(new string('中', 400_000), DateTimeOffset.UtcNow, null, false));
        // Only the file name of the process path travels with the event.
        Assert.True(service.EnqueueLocalText("first", DateTimeOffset.UtcNow, @"C:\Tools\code.exe", false));
        Assert.True(service.EnqueueLocalText("second", DateTimeOffset.UtcNow, null, excludeFromHistory: true));
        // The second send completes the TaskCompletionSource; WaitAsync fails the test after ten
        // seconds instead of hanging.
        await done.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(new[] { "first", "second" }, sent.Select(text => text.Text));
        Assert.Equal(("Desk", "code.exe", false), (sent[0].SourceDevice, sent[0].SourceProcessName, sent[0].ExcludeFromHistory));
        Assert.True(sent[1].ExcludeFromHistory);
        // Each enqueue gets its own event id.
        Assert.NotEqual(sent[0].EventId, sent[1].EventId);
    }
}
