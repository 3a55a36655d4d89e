// Stand-in for AvalonEdit's SearchPatternException: a search pattern that can't be used. No WPF.
namespace ICSharpCode.AvalonEdit.Search;

public class SearchPatternException : Exception
{
    public SearchPatternException()
    {
    }

    public SearchPatternException(string message)
        : base(message)
    {
    }

    public SearchPatternException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
