/*
 * Tests the streaming dictation client against a local dictation server that records every frame
 * it receives. Each test builds options from the server's address and connects. It then feeds
 * audio frames through a channel and checks the returned text, the raised events and the recorded
 * frames. The Audio helper preloads a channel and can leave it open. This lets a test decide
 * whether the end of input or the service's own end of speech closes the segment. The tests cover
 * three-part framing with sentence correction, service-side endpoints, error codes, faulted audio
 * and cancellation.
 */
using System.IO;
using System.Threading.Channels;
using ValroTra.Applications.VoiceInput;
using ValroTra.Applications.VoiceInput.Services;
using XfyunAsrServer;

namespace ValroTra.Tests.VoiceAndPreview;

public class XfyunDictationTests
{
    /// <summary>
    /// Speech is 640 samples of the 16-bit value 5000, which is 1280 bytes, the same length as
    /// Silence. The expected transcripts count 40 ms for each speech frame.
    /// </summary>
    private static readonly byte[] Speech = Enumerable.Range(0, 640).SelectMany(_ => BitConverter.GetBytes((short)5000)).ToArray();
    private static readonly byte[] Silence = new byte[1280];

    /// <summary>
    /// The default vadEndSilence of 2000 reaches the server as the first frame's vad_eos value.
    /// That is far longer than one 40 ms silence frame, so the service does not end speech on its
    /// own.
    /// </summary>
    private static XfyunVoiceInputOptions Options(XfyunDictationServer server, string appId = "app", int vadEndSilence = 2000)
        => new()
        {
            Credentials = new XfyunSpeechCredentials(appId, "key", "secret"),
            ServiceUri = server.ServiceUri,
            VadEndSilenceMilliseconds = vadEndSilence,
        };

    /// <summary>
    /// When complete is false the writer stays open, so RecognizeAsync can only finish through the
    /// service's end of speech, cancellation or an error.
    /// </summary>
    private static ChannelReader<byte[]> Audio(bool complete, params byte[][] frames)
    {
        var channel = Channel.CreateUnbounded<byte[]>();
        foreach (var frame in frames) channel.Writer.TryWrite(frame);
        if (complete) channel.Writer.TryComplete();
        return channel.Reader;
    }

    [Fact]
    public async Task Recognize_SendsFirstMiddleAndLastFrames_AndReplacesCorrectedSentences()
    {
        await using var server = new XfyunDictationServer("app", "key", "secret");
        await using var client = new XfyunStreamingAsrClient(Options(server));
        var transcripts = new List<string>();
        var endpoints = 0;
        client.TranscriptChanged += (_, text) => transcripts.Add(text);
        client.EndpointDetected += (_, _) => endpoints++;

        await client.ConnectAsync(CancellationToken.None);
        var text = await client.RecognizeAsync(Audio(true, Speech, Speech, Speech, Silence, Speech, Speech), CancellationToken.None);

        // Trace: three speech frames grow the live sentence to "<120 ms>". The silence frame
        // commits it, and two more speech frames append "<80 ms>". Earlier partial results are
        // replaced, not appended.
        Assert.Equal("<120 ms><80 ms>", text);
        Assert.Equal(["<40 ms>", "<80 ms>", "<120 ms>", "<120 ms><40 ms>", "<120 ms><80 ms>"], transcripts);
        Assert.Equal(0, endpoints);
        var frames = server.Frames;
        // Six audio frames give one status 0 frame and five status 1 frames. A final status 2
        // frame follows, sent because the channel completed.
        Assert.Equal([0, 1, 1, 1, 1, 1, 2], frames.Select(frame => frame.Status));
        Assert.Equal("app", frames[0].AppId);
        Assert.Equal("zh_cn", (string?)frames[0].Business!["language"]);
        Assert.Equal("mandarin", (string?)frames[0].Business!["accent"]);
        Assert.Equal(2000, (int?)frames[0].Business!["vad_eos"]);
        Assert.Equal("wpgs", (string?)frames[0].Business!["dwa"]);
        // Only the first frame carries the business parameters; later frames omit them.
        Assert.All(frames.Skip(1), frame => Assert.Null(frame.Business));
        // The closing status 2 frame carries no audio.
        Assert.Equal(0, frames[^1].AudioBytes);
    }

    [Fact]
    public async Task Recognize_ServiceEndOfSpeech_RaisesEndpointAndReturnsText()
    {
        await using var server = new XfyunDictationServer("app", "key", "secret");
        // An 80 ms end-silence window equals two 40 ms silence frames, so the two trailing Silence
        // frames trigger the service's end of speech.
        await using var client = new XfyunStreamingAsrClient(Options(server, vadEndSilence: 80));
        var endpoints = 0;
        client.EndpointDetected += (_, _) => endpoints++;

        await client.ConnectAsync(CancellationToken.None);
        // The channel stays open: only the service's end of speech can finish the segment.
        var text = await client.RecognizeAsync(Audio(false, Speech, Silence, Silence), CancellationToken.None);

        Assert.Equal("<40 ms>", text);
        Assert.Equal(1, endpoints);
        // Because the service ended the segment and the channel never completed, no status 2 frame
        // is sent.
        Assert.DoesNotContain(server.Frames, frame => frame.Status == 2);
    }

    [Fact]
    public async Task Recognize_ErrorCode_ThrowsWithTheServiceMessage()
    {
        await using var server = new XfyunDictationServer("app", "key", "secret");
        // The app id "other" does not match the server's "app", so the service answers with its
        // mismatch error code.
        await using var client = new XfyunStreamingAsrClient(Options(server, appId: "other"));
        await client.ConnectAsync(CancellationToken.None);

        var error = await Assert.ThrowsAsync<InvalidOperationException>(
            () => client.RecognizeAsync(Audio(true, Speech), CancellationToken.None));
        // The exception message includes both the numeric code and the service's text.
        Assert.Contains(XfyunDictationServer.AppIdMismatchCode.ToString(), error.Message);
        Assert.Contains("invalid app_id", error.Message);
    }

    [Fact]
    public async Task Recognize_FaultedAudioOrCancellation_EndTheSegmentWithThatError()
    {
        // One server serves three separate clients in turn.
        await using var server = new XfyunDictationServer("app", "key", "secret");
        await using var faulted = new XfyunStreamingAsrClient(Options(server));
        await faulted.ConnectAsync(CancellationToken.None);
        var channel = Channel.CreateUnbounded<byte[]>();
        channel.Writer.TryWrite(Speech);
        channel.Writer.TryComplete(new IOException("microphone lost"));
        // The IOException that faulted the channel comes out of RecognizeAsync with its message
        // intact.
        var error = await Assert.ThrowsAsync<IOException>(() => faulted.RecognizeAsync(channel.Reader, CancellationToken.None));
        Assert.Equal("microphone lost", error.Message);

        await using var cancelled = new XfyunStreamingAsrClient(Options(server));
        await cancelled.ConnectAsync(CancellationToken.None);
        // The channel never completes, so only this 200 ms timeout can end the call.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromMilliseconds(200));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => cancelled.RecognizeAsync(Audio(false, Speech), cancellation.Token));

        // Stopped while frames are still being sent: the aborted socket fails the send loop too.
        await using var stopped = new XfyunStreamingAsrClient(Options(server));
        await stopped.ConnectAsync(CancellationToken.None);
        using var stop = new CancellationTokenSource();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => stopped.RecognizeAsync(new StoppingAudio(Audio(true, Speech, Speech, Speech), stop), stop.Token));
    }

    /// <summary>
    /// Cancels the segment as the second frame is read, with frames still queued.
    /// </summary>
    private sealed class StoppingAudio(ChannelReader<byte[]> frames, CancellationTokenSource stop) : ChannelReader<byte[]>
    {
        /// <summary>
        /// Counts TryRead calls across the whole read loop.
        /// </summary>
        private int _reads;

        public override bool TryRead(out byte[] item)
        {
            // Cancels before delegating, so the second frame is still handed over while the third
            // is queued.
            if (++_reads == 2) stop.Cancel();
            return frames.TryRead(out item!);
        }

        /// <summary>
        /// Waiting is passed straight through; only reads trigger the stop.
        /// </summary>
        public override ValueTask<bool> WaitToReadAsync(CancellationToken cancellationToken = default)
            => frames.WaitToReadAsync(cancellationToken);
    }
}
