// Stand-in for AvalonEdit's ITextSource: read access to a text and the version it is at. No WPF.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>
/// A text that searches read.
/// </summary>
public interface ITextSource
{
    string Text { get; }

    int TextLength { get; }

    /// <summary>
    /// Changes whenever the text changes; null when the source does not track versions.
    /// </summary>
    ITextSourceVersion? Version { get; }

    string GetText(int offset, int length);
}

/// <summary>
/// A marker of one state of a text; two equal references mean the text is unchanged.
/// </summary>
public interface ITextSourceVersion
{
}
