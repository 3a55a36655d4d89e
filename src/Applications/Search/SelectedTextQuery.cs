/*
 * Reads the text selected in another window by triggering InputHelper.Copy and watching the
 * clipboard sequence number, then collapses whitespace and caps the length. BeginReadAsync hands
 * the work to one shared Reader. The Reader lets only one read run at a time. It runs the copy on
 * the calling thread and reads the clipboard on a background STA thread. A read that overlaps
 * another, fails, is cancelled or passes the 1200 ms deadline yields an empty string.
 */
using System.Text;
using System.Threading;
using ValroTra.Utilities;
using ValroTra.Utilities.Input;

namespace ValroTra.Applications.Search;

internal static class SelectedTextQuery
{
    public const int DefaultMaxLength = 512;
    public const int MinLength = 1;
    public const int MaxLength = 4_096;
    /// <summary>
    /// This is how long the read waits for the clipboard to change after the copy. It runs inside
    /// the reader's 1200 ms deadline.
    /// </summary>
    private const int ClipboardWaitMilliseconds = 750;
    private static readonly Reader ClipboardReader = new(
        PrepareClipboardRead,
        TimeSpan.FromMilliseconds(1200));

    public static Task<string> BeginReadAsync(int maxLength, CancellationToken cancellationToken = default) =>
        ClipboardReader.ReadAsync(maxLength, cancellationToken);

    /// <summary>
    /// The sequence number is captured before the copy so the returned closure can tell whether the
    /// copy changed the clipboard. If nothing changes within 750 ms the result is empty, so older
    /// clipboard content is never taken as the selection.
    /// </summary>
    private static Func<string> PrepareClipboardRead()
    {
        var oldSequenceNumber = ClipboardHelper.GetSequenceNumber();
        InputHelper.Copy();
        return () =>
        {
            if (!ClipboardHelper.WaitClipboardChanged(oldSequenceNumber, ClipboardWaitMilliseconds))
            {
                return string.Empty;
            }

            // 读取期间剪贴板若被再次改写，则丢弃本次读取的文本。
            var sequenceNumber = ClipboardHelper.GetSequenceNumber();
            var text = System.Windows.Clipboard.ContainsText(System.Windows.TextDataFormat.UnicodeText)
                ? System.Windows.Clipboard.GetText(System.Windows.TextDataFormat.UnicodeText)
                : string.Empty;
            // Comparing the sequence number before and after GetText detects any write that
            // happened during the read.
            return sequenceNumber == ClipboardHelper.GetSequenceNumber() ? text : string.Empty;
        };
    }

    /// <summary>
    /// Collapses each run of whitespace to one space, drops leading and trailing whitespace, and
    /// keeps at most max characters. Max is maxLength clamped to 1..4096. Example: "  a \n\t b  "
    /// gives "a b", and a maxLength of 0 acts as 1.
    /// </summary>
    internal static string Normalize(string? text, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return string.Empty;
        }

        var max = Math.Clamp(maxLength, MinLength, MaxLength);
        var builder = new StringBuilder(Math.Min(text.Length, max));
        var pendingSpace = false;
        foreach (var character in text)
        {
            if (builder.Length >= max) break;
            if (char.IsWhiteSpace(character))
            {
                // Whitespace before the first kept character never sets the flag, so leading
                // whitespace vanishes. Trailing whitespace only leaves the flag set and is never
                // appended.
                pendingSpace = builder.Length > 0;
                continue;
            }

            if (pendingSpace)
            {
                builder.Append(' ');
                pendingSpace = false;
                // The inserted space can itself reach the limit, and TrimEnd then removes it.
                // Example: max 2 with "a bc" builds "a " and returns "a".
                if (builder.Length >= max) break;
            }

            builder.Append(character);
        }

        // A cut at the limit can leave half of a surrogate pair, so a trailing high surrogate is
        // removed.
        if (builder.Length > 0 && char.IsHighSurrogate(builder[^1]))
        {
            --builder.Length;
        }

        return builder.ToString().TrimEnd();
    }

    internal sealed class Reader
    {
        private readonly Func<Func<string>> prepareRead;
        private readonly TimeSpan timeout;
        /// <summary>
        /// The value is 1 while a read is in flight and 0 otherwise. Until a timed-out background
        /// thread finishes, every new read returns empty.
        /// </summary>
        private int _reading;

        public Reader(Func<Func<string>> prepareRead, TimeSpan timeout)
        {
            this.prepareRead = prepareRead;
            this.timeout = timeout;
        }

        public async Task<string> ReadAsync(int maxLength, CancellationToken cancellationToken = default)
        {
            if (cancellationToken.IsCancellationRequested ||
                Interlocked.CompareExchange(ref _reading, 1, 0) != 0)
            {
                return string.Empty;
            }

            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            deadline.CancelAfter(timeout);
            var token = deadline.Token;
            // Asynchronous continuations stop the awaiting code from running on the background
            // thread inside TrySetResult.
            var completion = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Func<string> read;
            try
            {
                // The copy and the sequence capture run on the caller's thread before the reader
                // thread starts. Only the waiting and the reading run in the background.
                read = prepareRead();
                var thread = new Thread(() =>
                {
                    var result = string.Empty;
                    try
                    {
                        if (!token.IsCancellationRequested)
                        {
                            result = Normalize(read(), maxLength);
                        }
                    }
                    catch
                    {
                        /* 读取失败时返回空文本。 */
                    }
                    finally
                    {
                        // The flag is cleared before the result is published, so a caller resuming
                        // on completion can start the next read.
                        Interlocked.Exchange(ref _reading, 0);
                        completion.TrySetResult(result);
                    }
                })
                {
                    IsBackground = true,
                    Name = "ValroTra.SelectedTextClipboard"
                };
                // WPF clipboard access requires a single-threaded apartment thread.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
            }
            catch
            {
                Interlocked.Exchange(ref _reading, 0);
                return string.Empty;
            }

            try
            {
                // The linked token bounds this wait by both the caller's cancellation and the 1200
                // ms timeout.
                return await completion.Task.WaitAsync(token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                /*
                超时或取消时不再等待后台读取线程，其稍后得到的结果会被丢弃。
                */
                return string.Empty;
            }
        }
    }
}
