/*
 * Builds a read-only text preview by reading a capped prefix of the file on a background thread,
 * decoding it with the detected encoding, and placing it in an editor with line numbers, wrapping,
 * highlighting and search. ReadText decides whether the preview is truncated and whether the bytes
 * survive a strict decode and re-encode unchanged; only then does CreateAsync create an edit
 * session. Status items report encoding, line count, characters, size and any restriction. Copying
 * the full text either returns the live editor text while editing or rereads the file through
 * LoadFullTextAsync, which has its own size cap.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Highlighting;
using ValroTra.FilePreview.Abstractions;
using ValroTra.FilePreview.Models;
using ValroTra.UI.Windows;
using ValroTra.Utilities;

namespace ValroTra.FilePreview.Providers;

internal sealed class TextPreviewProvider : IFilePreviewProvider
{
    private const int MaximumCharacters = 300_000;
    private const int MaximumBytes = 1_200_004;
    private const long MaximumCopyBytes = 32L * 1024 * 1024;
    private static readonly HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".txt", ".log", ".ini", ".bat", ".cmd", ".csv", ".tsv", ".json", ".xml", ".xaml",
        ".config", ".cs", ".fs", ".vb", ".js", ".jsx", ".ts", ".tsx", ".css", ".scss",
        ".less", ".sql", ".ps1", ".sh", ".reg", ".yaml", ".yml", ".toml", ".py", ".cpp",
        ".c", ".h", ".hpp", ".java", ".go", ".rs", ".php", ".rb", ".swift", ".kt", ".gradle",
        ".vue", ".csproj", ".fsproj", ".vbproj", ".props", ".targets", ".sln", ".slnx", ".xshd", ".md"
    };
    private static readonly HashSet<string> FileNames = new(StringComparer.OrdinalIgnoreCase)
    {
        ".editorconfig", ".gitignore", ".gitattributes", ".env", "Dockerfile", "Makefile", "LICENSE", "NOTICE"
    };

    public string Name => "文本";
    /// <summary>
    /// Directories are always rejected; a file qualifies by its extension or by its exact file
    /// name, both compared case-insensitively.
    /// </summary>
    public bool CanPreview(FilePreviewRequest request) => !request.IsDirectory && (Extensions.Contains(request.Extension) || FileNames.Contains(System.IO.Path.GetFileName(request.Path)));

    public async Task<FilePreviewContent> CreateAsync(FilePreviewRequest request, CancellationToken cancellationToken)
    {
        // The file is read on the thread pool, and the editor is built afterwards on the calling
        // thread.
        var read = await Task.Run(() => ReadText(request.Path, cancellationToken), cancellationToken);
        var editor = new TextEditor
        {
            Text = read.Text,
            IsReadOnly = true,
            ShowLineNumbers = true,
            WordWrap = true,
            FontFamily = new System.Windows.Media.FontFamily("Cascadia Mono, Microsoft YaHei UI"),
            FontSize = 14,
            Padding = new Thickness(8, 6, 8, 6),
            HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto
        };
        editor.SyntaxHighlighting = TextWindow.GetSyntaxHighlightingByExtension(request.Extension);
        var search = new EditorSearchSession(editor.TextArea);
        // Without round-trip-verified original bytes no edit session exists, so the preview stays
        // read-only.
        var editSession = read.OriginalBytes is null
            ? null
            : new TextPreviewEditSession(editor, request.Path, read.Encoding, read.OriginalBytes, read.Preamble);
        var status = new List<PreviewStatusItem>
        {
            new("编码", read.Encoding.WebName),
            new("行", editor.Document.LineCount.ToString("N0")),
            new("字符", read.Text.Length.ToString("N0")),
            new("大小", ProviderUtilities.FormatFileSize(read.FileSize))
        };
        // Truncation takes precedence: a truncated file is never checked for round-tripping, so it
        // gets only the truncation status.
        status.AddRange(read.Truncated ? [new("状态", "大文件截断预览，仅预览")] : read.OriginalBytes is null ? [new("状态", "编码异常，仅预览")] : []);
        return new FilePreviewContent(editor, status, new Size(800, 544), search.Dispose,
            editSession: editSession, copyTextLoader: token =>
            {
                token.ThrowIfCancellationRequested();
                // While editing, the editor's current text is returned instead of rereading the
                // file, so unsaved changes are what gets copied.
                return editSession?.IsEditing == true ? Task.FromResult(editor.Text) : LoadFullTextAsync(request.Path, token);
            });
    }

    internal static Task<string> LoadFullTextAsync(string path, CancellationToken cancellationToken) => Task.Run(() =>
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        // This rejects files that are already too large before any bytes are buffered.
        if (stream.Length > MaximumCopyBytes)
            throw CopyLimitExceeded();
        using var memory = new MemoryStream((int)stream.Length);
        var buffer = new byte[8 * 1024];
        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = stream.Read(buffer, 0, buffer.Length);
            if (count == 0) break;
            // This check also catches a file that grows past the cap while it is being read, even
            // though the first length check passed.
            if (memory.Length + count > MaximumCopyBytes)
                throw CopyLimitExceeded();
            memory.Write(buffer, 0, count);
        }
        // GetBuffer can return spare capacity beyond the written length, so the span is cut to
        // Length.
        var bytes = memory.GetBuffer().AsSpan(0, (int)memory.Length);
        var encoding = ExternalTextEncoding.Detect(bytes, true);
        // The preamble bytes are skipped so that a byte order mark does not appear as a character
        // in the text.
        return encoding.GetString(bytes[ExternalTextEncoding.GetPreambleLength(bytes, encoding)..]);
    }, cancellationToken);

    private static InvalidOperationException CopyLimitExceeded() => new($"文件超过 {ProviderUtilities.FormatFileSize(MaximumCopyBytes)} 的全文复制上限。");

    internal static TextReadResult ReadText(string path, CancellationToken cancellationToken)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        var originalSize = stream.Length;
        // The buffer holds at most MaximumBytes; an empty file gives a zero-length buffer, so the
        // loop never runs.
        var buffer = new byte[(int)Math.Min(originalSize, MaximumBytes)];
        var read = 0;
        while (read < buffer.Length)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var count = stream.Read(buffer, read, buffer.Length - read);
            if (count == 0) break;
            read += count;
        }
        var bytes = buffer.AsSpan(0, read);
        // The read counts as complete only if it reached the length seen at open and the file has
        // not changed length since; for example, a 2,000,000-byte file reads only 1,200,004 bytes
        // and is incomplete.
        var complete = originalSize == read && stream.Length == read;
        var encoding = ExternalTextEncoding.Detect(bytes, complete);
        var preambleLength = ExternalTextEncoding.GetPreambleLength(bytes, encoding);
        var text = encoding.GetString(bytes[preambleLength..]);
        // A complete read can still be truncated by length: 900,000 ASCII bytes decode to 900,000
        // characters, which are cut to 300,000.
        var truncated = !complete || text.Length > MaximumCharacters;
        if (text.Length > MaximumCharacters)
            text = text[..MaximumCharacters];
        byte[]? editableOriginal = null;
        // The preamble is always kept, even when editing is not allowed.
        var preamble = bytes[..preambleLength].ToArray();
        if (!truncated)
        {
            // A cloned encoding with exception fallbacks makes invalid bytes throw rather than
            // being silently replaced.
            var strict = (Encoding)encoding.Clone();
            strict.DecoderFallback = DecoderFallback.ExceptionFallback;
            strict.EncoderFallback = EncoderFallback.ExceptionFallback;
            try
            {
                var strictText = strict.GetString(bytes[preambleLength..]);
                // Editing is allowed only if re-encoding the decoded text reproduces the exact
                // bytes after the preamble.
                if (strict.GetBytes(strictText).AsSpan().SequenceEqual(bytes[preambleLength..]))
                {
                    text = strictText;
                    editableOriginal = bytes.ToArray();
                }
            }
            catch (DecoderFallbackException)
            {
            }
            catch (EncoderFallbackException)
            {
            }
        }
        return new(text, encoding, originalSize, truncated, editableOriginal, preamble);
    }

    internal sealed record TextReadResult(string Text, Encoding Encoding, long FileSize, bool Truncated, byte[]? OriginalBytes, byte[] Preamble);
}
