/*
 * Turns a read-only text editor editable on request and writes changes back only when the file on
 * disk still matches the last known bytes. Saving encodes the text with the file's encoding, which
 * throws instead of substituting unencodable characters, and prefixes the original preamble. It
 * writes the result to a temporary file beside the target, compares the target with the saved
 * bytes, then swaps the temporary file in. StateChanged fires when editing starts and after each
 * save; while editing, it also fires on text changes and on undo-stack original-state changes.
 */
using System.IO;
using System.Text;
using ICSharpCode.AvalonEdit;

namespace ValroTra.FilePreview.Models;

internal sealed class TextPreviewEditSession : IDisposable
{
    private readonly TextEditor _editor;
    private readonly string _path;
    private readonly Encoding _encoding;
    private readonly byte[] _preamble;
    private byte[] _savedBytes;
    private bool _disposed;

    public TextPreviewEditSession(
        TextEditor editor,
        string path,
        Encoding encoding,
        byte[] originalBytes,
        byte[] preamble)
    {
        _editor = editor;
        _path = path;
        // Cloned because the fallbacks must be set on a writable copy without touching the
        // caller's encoding. ExceptionFallback makes GetBytes throw on characters the encoding
        // can't represent.
        _encoding = (Encoding)encoding.Clone();
        _encoding.DecoderFallback = DecoderFallback.ExceptionFallback;
        _encoding.EncoderFallback = EncoderFallback.ExceptionFallback;
        // A private copy of the file's bytes as last read or written; each save compares the disk
        // against it.
        _savedBytes = (byte[])originalBytes.Clone();
        _preamble = (byte[])preamble.Clone();
        _editor.IsModified = false;
        _editor.TextChanged += Editor_TextChanged;
        _editor.Document.UndoStack.PropertyChanged += UndoStack_PropertyChanged;
    }

    public event EventHandler? StateChanged;
    public bool IsEditing { get; private set; }
    public bool HasSaved { get; private set; }
    public int SavedByteCount => _savedBytes.Length;
    /// <summary>
    /// Outside editing the session never reports changes, whatever the editor's own flag says.
    /// </summary>
    public bool IsModified => IsEditing && _editor.IsModified;

    public void BeginEdit()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _editor.VerifyAccess();
        if (IsEditing) return;
        IsEditing = true;
        _editor.IsReadOnly = false;
        _editor.Focus();
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    public void Save()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _editor.VerifyAccess();
        // Nothing is written unless editing has begun and the editor reports changes.
        if (!IsModified) return;
        // Becomes the baseline for the next save's comparison.
        _savedBytes = WriteIfUnchanged(_path, _editor.Text, _encoding, _preamble, _savedBytes);
        HasSaved = true;
        _editor.IsModified = false;

        // Raised only after a successful write; an early return or an exception skips it.
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Writes the preamble and the encoded text over the file at path when the file still holds
    /// savedBytes, and returns the bytes written.
    /// </summary>
    internal static byte[] WriteIfUnchanged(string path, string text, Encoding encoding, byte[] preamble, byte[] savedBytes)
    {
        var encodedText = encoding.GetBytes(text);
        // The new contents are the preamble followed by the encoded text; a 3-byte preamble and 10
        // encoded bytes give 13 bytes.
        var updatedBytes = new byte[preamble.Length + encodedText.Length];
        preamble.CopyTo(updatedBytes, 0);
        encodedText.CopyTo(updatedBytes, preamble.Length);

        // The temporary file sits in the target's folder and has a random GUID in its name, so
        // CreateNew does not collide with an existing file.
        var tempPath = Path.Combine(
            Path.GetDirectoryName(path)!,
            $".{Path.GetFileName(path)}.{Guid.NewGuid():N}.tmp");
        try
        {
            // Written and flushed to disk before the target is checked, so the swap moves complete
            // data.
            using (var tempStream = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                tempStream.Write(updatedBytes);
                tempStream.Flush(flushToDisk: true);
            }
            // This handle stays open through File.Replace; its sharing mode lets others read and
            // delete the file meanwhile.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read | FileShare.Delete);
            // Any length or byte difference from the last known contents aborts the save with
            // IOException, leaving the target and the editor's text unchanged.
            if (stream.Length != savedBytes.Length) throw ExternalChange();
            var currentBytes = new byte[savedBytes.Length];
            stream.ReadExactly(currentBytes);
            if (!currentBytes.AsSpan().SequenceEqual(savedBytes)) throw ExternalChange();
            // No copy of the replaced file is kept. On success the temporary file has been moved,
            // so the delete below finds nothing to remove.
            File.Replace(tempPath, path, null);
        }
        finally
        {
            // Cleanup ignores IO and access errors, so it cannot replace the save's own exception
            // or result.
            try { File.Delete(tempPath); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        return updatedBytes;
    }

    private static IOException ExternalChange()
        => new IOException("文件已被其他程序修改，未保存。请保留当前修改，重新预览文件后再编辑。");

    private void Editor_TextChanged(object? sender, EventArgs e)
    {
        if (IsEditing) StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void UndoStack_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (IsEditing && e.PropertyName == nameof(ICSharpCode.AvalonEdit.Document.UndoStack.IsOriginalFile))
            StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Unhooks the editor events and makes the editor read-only again; IsEditing keeps its last
    /// value.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _editor.TextChanged -= Editor_TextChanged;
        _editor.Document.UndoStack.PropertyChanged -= UndoStack_PropertyChanged;
        _editor.IsReadOnly = true;
    }
}
