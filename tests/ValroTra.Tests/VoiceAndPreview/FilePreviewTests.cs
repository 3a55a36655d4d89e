/*
 * Drives the file preview code against files in a temp subfolder: provider selection by path, text
 * reading with a detected encoding, the edit session's save, and the full-text loader. ReadText
 * hands back the encoding, preamble and original bytes. WriteIfUnchanged compares those bytes with
 * the file before writing, and the bytes it returns become the baseline for the next save.
 */
using System.IO;
using System.Text;
using ValroTra.FilePreview;
using ValroTra.FilePreview.Models;
using ValroTra.FilePreview.Providers;

namespace ValroTra.Tests.VoiceAndPreview;

public sealed class FilePreviewTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("preview-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    private string WriteFile(string name, byte[] bytes)
    {
        var path = Path.Combine(_folder, name);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    [Fact]
    public void Select_PicksTheFirstProviderThatAcceptsThePath_WithTheFallbackLast()
    {
        // Only the folder itself exists on disk, so every other choice here is made from the
        // path's name and extension.
        FilePreviewRequest Request(string path) => new(path, _ => Task.CompletedTask);

        Assert.IsType<DirectoryPreviewProvider>(FilePreviewProviders.Select(Request(_folder)));
        // Extensions match regardless of case (LNK, HTML), and an extensionless name such as
        // Dockerfile counts as text.
        Assert.IsType<ShellLinkPreviewProvider>(FilePreviewProviders.Select(Request(Path.Combine(_folder, "App.LNK"))));
        Assert.IsType<ArchivePreviewProvider>(FilePreviewProviders.Select(Request(Path.Combine(_folder, "a.zip"))));
        Assert.IsType<WebPreviewProvider>(FilePreviewProviders.Select(Request(Path.Combine(_folder, "page.HTML"))));
        Assert.IsType<TextPreviewProvider>(FilePreviewProviders.Select(Request(Path.Combine(_folder, "notes.json"))));
        Assert.IsType<TextPreviewProvider>(FilePreviewProviders.Select(Request(Path.Combine(_folder, "Dockerfile"))));
        Assert.IsType<FallbackPreviewProvider>(FilePreviewProviders.Select(Request(Path.Combine(_folder, "report.docx"))));
        // A parent folder named like an archive doesn't make the path an archive. Unmatched paths
        // reach the fallback provider, which is tried last.
        Assert.IsType<FallbackPreviewProvider>(FilePreviewProviders.Select(Request(Path.Combine(_folder, "folder.zip", "inner"))));
    }

    [Fact]
    public void EditAndSave_WritesBackInTheFilesOwnEncoding_AndRefusesAnExternalChange()
    {
        // UTF-16 little-endian with its BOM, so the save can be shown to keep the file's own
        // encoding.
        var original = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("第一行\r\n")).ToArray();
        var path = WriteFile("notes.txt", original);

        var read = TextPreviewProvider.ReadText(path, CancellationToken.None);
        Assert.Equal("utf-16", read.Encoding.WebName);
        Assert.NotNull(read.OriginalBytes);

        // The returned bytes equal what is now on disk and serve as the expected content for the
        // later call.
        var saved = TextPreviewEditSession.WriteIfUnchanged(path, "第一行\r\n第二行", read.Encoding, read.Preamble, read.OriginalBytes!);
        var expected = Encoding.Unicode.GetPreamble().Concat(Encoding.Unicode.GetBytes("第一行\r\n第二行")).ToArray();
        Assert.Equal(expected, File.ReadAllBytes(path));
        Assert.Equal(expected, saved);
        var reread = TextPreviewProvider.ReadText(path, CancellationToken.None);
        Assert.Equal(("第一行\r\n第二行", "utf-16"), (reread.Text, reread.Encoding.WebName));

        // The file changed on disk after the last save: nothing is written and no temporary file stays.
        File.WriteAllBytes(path, original);
        // The file was rewritten with original, which no longer equals saved, so the compare fails
        // with IOException.
        Assert.Throws<IOException>(() => TextPreviewEditSession.WriteIfUnchanged(path, "覆盖", read.Encoding, read.Preamble, saved));
        Assert.Equal(original, File.ReadAllBytes(path));
        Assert.Single(Directory.GetFiles(_folder));
    }

    [Fact]
    public void ReadText_OffersEditingOnlyForBytesThatRoundTrip()
    {
        // One character past the 300,000-character limit: the text is cut, and OriginalBytes is
        // null, so no edit can start from a partial read.
        var truncated = WriteFile("big.log", Encoding.UTF8.GetBytes(new string('a', 300_001)));
        var read = TextPreviewProvider.ReadText(truncated, CancellationToken.None);
        Assert.True(read.Truncated);
        Assert.Null(read.OriginalBytes);
        Assert.Equal(300_000, read.Text.Length);
    }

    [Fact]
    public async Task LoadFullText_DecodesWithoutTheByteOrderMark_AndRefusesFilesOverTheCopyLimit()
    {
        var path = WriteFile("bom.txt", [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("全文")]);
        Assert.Equal("全文", await TextPreviewProvider.LoadFullTextAsync(path, CancellationToken.None));

        var large = Path.Combine(_folder, "large.txt");
        // The length is set one byte past 32 MB without writing content, and that single byte over
        // the limit is enough for a refusal naming the limit.
        using (var stream = File.Create(large)) stream.SetLength(32L * 1024 * 1024 + 1);
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => TextPreviewProvider.LoadFullTextAsync(large, CancellationToken.None));
        Assert.Contains("32 MB", error.Message);
    }
}
