/*
 * Tests the segment audio router and the continuous transcript, which share the work of splitting
 * one dictation session into segments. The router forwards frames to whichever segment writer is
 * attached. In continuous mode it holds frames that arrive between segments for the next writer.
 * It also ignores completion of stale writers and fixes the first stop error for every writer. The
 * transcript keeps committed segments and swaps the live one.
 */
using System.IO;
using System.Threading.Channels;
using ValroTra.Applications.VoiceInput.Services;

namespace ValroTra.Tests.VoiceAndPreview;

public class XfyunSegmentTests
{
    /// <summary>
    /// Reads only what is already buffered without waiting, so it sees exactly the frames written
    /// so far.
    /// </summary>
    private static List<byte[]> Drain(Channel<byte[]> channel)
    {
        var frames = new List<byte[]>();
        while (channel.Reader.TryRead(out var frame)) frames.Add(frame);
        return frames;
    }

    [Fact]
    public void Router_HoldsFramesBetweenSegmentsOnlyWhenContinuous()
    {
        byte[] first = [1], between = [2], next = [3];
        // The same script runs once in continuous mode and once in single-segment mode.
        foreach (var continuous in new[] { true, false })
        {
            var router = new XfyunSegmentAudioRouter();
            router.StartSession(continuous);
            var segment = Channel.CreateUnbounded<byte[]>();
            router.Attach(segment.Writer);
            Assert.True(router.TryWrite(first));
            router.CompleteSegment(segment.Writer);
            Assert.Equal([first], Drain(segment));
            Assert.True(segment.Reader.Completion.IsCompleted);
            // With no writer attached, a continuous session accepts and holds the frame, while a
            // non-continuous one refuses it.
            Assert.Equal(continuous, router.TryWrite(between));

            var following = Channel.CreateUnbounded<byte[]>();
            router.Attach(following.Writer);
            router.TryWrite(next);
            // A held frame reaches the next writer ahead of frames written after attaching.
            Assert.Equal(continuous ? [between, next] : [next], Drain(following));
        }
    }

    [Fact]
    public async Task Router_IgnoresStaleSegments_AndStopCompletesWithTheErrorOnce()
    {
        var router = new XfyunSegmentAudioRouter();
        router.StartSession(true);
        var old = Channel.CreateUnbounded<byte[]>();
        router.Attach(old.Writer);
        router.CompleteSegment(old.Writer);
        var current = Channel.CreateUnbounded<byte[]>();
        router.Attach(current.Writer);

        // Completing the already-replaced writer again leaves the current segment open, so writes
        // still succeed.
        router.CompleteSegment(old.Writer);
        Assert.True(router.TryWrite([1]));

        var error = new IOException("device lost");
        router.StopSession(error);
        // The second stop does not replace the first error: current still completes with the
        // IOException instance.
        router.StopSession(null);
        Assert.False(router.TryWrite([2]));
        Assert.Single(Drain(current));
        Assert.Same(error, await Assert.ThrowsAsync<IOException>(() => current.Reader.Completion));

        var late = Channel.CreateUnbounded<byte[]>();
        // A writer attached after the session stopped is completed at once.
        router.Attach(late.Writer);
        Assert.True(late.Reader.Completion.IsCompleted);
    }

    [Fact]
    public void Transcript_ReplacesTheLiveSegmentAndAppendsCommittedOnes()
    {
        // UpdateCurrent replaces the live segment and Commit appends the final text, clearing the
        // live part. Both return the whole transcript. Reset drops everything.
        var transcript = new XfyunContinuousTranscript();
        Assert.Equal("今天", transcript.UpdateCurrent("今天"));
        Assert.Equal("今天天气", transcript.UpdateCurrent("今天天气"));
        Assert.Equal("今天天气好。", transcript.Commit("今天天气好。"));
        Assert.Equal("今天天气好。明", transcript.UpdateCurrent("明"));
        Assert.Equal("今天天气好。明天见。", transcript.Commit("明天见。"));

        transcript.Reset();
        Assert.Equal("新", transcript.UpdateCurrent("新"));
    }
}
