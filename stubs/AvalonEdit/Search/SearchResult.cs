// Stand-in for AvalonEdit's SearchResult: one regex match in a document. No WPF.
using System.Text.RegularExpressions;

namespace ICSharpCode.AvalonEdit.Search;

public sealed class SearchResult : ISearchResult
{
    internal SearchResult(Match data)
    {
        Data = data;
    }

    public Match Data { get; }

    public int Offset => Data.Index;

    public int Length => Data.Length;

    public string ReplaceWith(string replacement) => Data.Result(replacement);
}
