using ValroTra.Applications.Search;

namespace ValroTra.Tests.Search;

/// <summary>
/// The selected text the launcher opens with, as SelectedTextQuery's reader hands it on. The read
/// itself copies on Windows and reads the clipboard on an STA thread, so its normalizing is run here.
/// </summary>
public class SelectedTextQueryTests
{
    [Fact]
    public void Normalize_CollapsesWhitespaceAndCapsTheLength()
    {
        Assert.Equal("a b c", SelectedTextQuery.Normalize("\r\n  a \t\t b\n c  ", SelectedTextQuery.DefaultMaxLength));
        // A space that lands on the cap is dropped, and so is half of a cut surrogate pair.
        Assert.Equal("ab", SelectedTextQuery.Normalize("ab cd", 3));
        Assert.Equal("a", SelectedTextQuery.Normalize("a\U0001F600", 2));
    }
}
