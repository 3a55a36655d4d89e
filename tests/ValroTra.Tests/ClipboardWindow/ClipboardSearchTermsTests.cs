/*
 * Checks how ClipboardSearchTerms turns a field, an operation and a value into one search-query
 * term, and which combinations it refuses.
 */
using ValroTra.Clipboard.Views;

namespace ValroTra.Tests.ClipboardWindow;

public class ClipboardSearchTermsTests
{
    /// <summary>
    /// Operations map to operators: gt to :&gt;, contains to a bare colon, notEquals to :!=, regex
    /// to ~, lte to :&lt;= and gte to :&gt;=. The space, quote and backslash rows and the regex row
    /// come out quoted, with quote and backslash escaped by a backslash.
    /// </summary>
    [Theory]
    [InlineData("length", "gt", "512", "length:>512")]
    [InlineData("process", "contains", "a b", "process:\"a b\"")]
    [InlineData("group", "notEquals", "a\"b\\c", "group:!=\"a\\\"b\\\\c\"")]
    [InlineData("sourceProcessPath", "regex", "^C:", "sourceProcessPath~\"^C:\"")]
    [InlineData("captured", "lte", "now-3d", "captured:<=now-3d")]
    [InlineData("captured", "gte", "2026-10-01T00:00:00Z", "captured:>=2026-10-01T00:00:00Z")]
    public void TryBuildSearchFieldTerm_WritesQueryTerm(string field, string operation, string value, string expected)
    {
        Assert.True(ClipboardSearchTerms.TryBuildSearchFieldTerm(field, operation, value, out var term, out var error));
        Assert.Equal(expected, term);
        Assert.Null(error);
    }

    /// <summary>
    /// Refused: regex on a length, ordering on a text field, a fractional length and a captured
    /// value given as a bare number. On refusal term is empty and error holds a message.
    /// </summary>
    [Theory]
    [InlineData("length", "regex", "5")]
    [InlineData("process", "gt", "5")]
    [InlineData("length", "gt", "12.5")]
    [InlineData("captured", "gt", "1700000000")]
    public void TryBuildSearchFieldTerm_RefusesInvalidConditions(string field, string operation, string value)
    {
        Assert.False(ClipboardSearchTerms.TryBuildSearchFieldTerm(field, operation, value, out var term, out var error));
        Assert.Equal(string.Empty, term);
        Assert.False(string.IsNullOrWhiteSpace(error));
    }
}
