// Stand-in for AvalonEdit's DocumentChangeEventArgs: one replacement made in a TextDocument. No WPF.
namespace ICSharpCode.AvalonEdit.Document;

internal sealed class DocumentChangeEventArgs(int offset, string removedText, string insertedText) : EventArgs
{
    public int Offset { get; } = offset;

    public string RemovedText { get; } = removedText;

    public string InsertedText { get; } = insertedText;
}
