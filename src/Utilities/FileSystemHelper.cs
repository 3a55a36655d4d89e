/*
 * Reads and writes the program's own text files (settings, state, pet manifests) as UTF-8. A
 * write goes to a temporary file beside the target first and then replaces it, so a crash never
 * leaves half a file behind.
 */
using System.IO;
using System.Text;

namespace ValroTra.Utilities;

public static class FileSystemHelper
{
    private static readonly UTF8Encoding Utf8NoBom = new(encoderShouldEmitUTF8Identifier: false);

    /// <summary>Reads a whole UTF-8 file, with or without a byte-order mark.</summary>
    public static string ReadAllText(string path) => DecodeUtf8(File.ReadAllBytes(path));

    /// <summary>Decodes UTF-8 bytes, dropping a leading byte-order mark.</summary>
    public static string DecodeUtf8(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        var preamble = bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble) ? Encoding.UTF8.Preamble.Length : 0;
        return Utf8NoBom.GetString(bytes, preamble, bytes.Length - preamble);
    }

    /// <summary>
    /// Writes <paramref name="text"/> (UTF-8 without BOM unless another encoding is given) to a
    /// temporary file in the target's folder, then moves it over the target.
    /// </summary>
    public static void WriteAllTextAtomic(string path, string text, Encoding? encoding = null)
    {
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var temporary = fullPath + "." + Guid.NewGuid().ToString("N")[..8] + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            using (var writer = new StreamWriter(stream, encoding ?? Utf8NoBom))
            {
                writer.Write(text);
                writer.Flush();
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, fullPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
