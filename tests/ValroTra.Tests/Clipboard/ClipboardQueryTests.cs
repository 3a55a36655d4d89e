/*
 * Tests the clipboard search language. ClipboardQueryParser.Matches checks an item against a query
 * string, Parse returns clauses together with errors, and ClipboardSearchPresets maps preset keys
 * to query strings. A query is made of space-separated clauses such as field:value, field~regex or
 * bare words, with an optional leading minus, = or comparison operators, and quoted values; every
 * clause must hold for an item to match. Note and Picture build fresh items whose capture times
 * are offsets from Now.
 */
using ValroTra.Clipboard;

namespace ValroTra.Tests.Clipboard;

public class ClipboardQueryTests
{
    /// <summary>
    /// Now is read once, so the items' capture times and the relative queries such as now-2h are
    /// measured from nearly the same instant.
    /// </summary>
    private static readonly DateTime Now = DateTime.UtcNow;

    /// <summary>
    /// The note's text is 16 characters long, which the length cases depend on, and it was captured
    /// one hour ago.
    /// </summary>
    private static TextClipboardItem Note() => new()
    {
        Title = "Meeting notes",
        Text = "Call Alice at 10",
        SourceProcessPath = @"C:\Tools\notepad.exe",
        CapturedAtUtc = Now.AddHours(-1)
    };

    private static ImageClipboardItem Picture() => new()
    {
        ImagePath = @"C:\images\a.png",
        SourceProcessPath = @"C:\Apps\paint.exe",
        CapturedAtUtc = Now.AddDays(-10)
    };

    /// <summary>
    /// All cases run against the same note. A colon value matches as a case-insensitive substring,
    /// while := requires the whole title or path; a quoted two-word phrase fails because those
    /// words are not adjacent. The length cases bracket 16, and the time cases bracket one hour
    /// ago.
    /// </summary>
    [Theory]
    [InlineData("alice", true)]
    [InlineData("\"alice notes\"", false)]
    [InlineData("type:text", true)]
    [InlineData("kind:文本", true)]
    [InlineData("app:notepad", true)]
    [InlineData("exe:=notepad.exe", true)]
    [InlineData("process:=C:\\Tools\\notepad.exe", true)]
    [InlineData("source:tools", true)]
    [InlineData("group:work", true)]
    [InlineData("group:工作", true)]
    [InlineData("title:meeting", true)]
    [InlineData("name:=meeting", false)]
    [InlineData("content:alice", true)]
    [InlineData("len:16", true)]
    [InlineData("length:>16", false)]
    [InlineData("length:>=16", true)]
    [InlineData("length:<17", true)]
    [InlineData("length:<=15", false)]
    [InlineData("length:!=16", false)]
    [InlineData("text:!=\"call alice at 10\"", false)]
    [InlineData("captured:>=now-2h", true)]
    [InlineData("date:>=now-30m", false)]
    [InlineData("time:<now-1w", false)]
    public void Matches_EachFieldAndOperator(string query, bool expected)
    {
        // Group clauses are matched against the two names passed in the context, and either name
        // matches.
        var context = new ClipboardQueryContext("work", "工作");
        Assert.Equal(expected, ClipboardQueryParser.Matches(Note(), query, context));
    }

    [Fact]
    public void Matches_AllClausesMustHold()
    {
        // Clauses are combined with AND, so one failing clause rejects the item; an empty query
        // matches any item.
        Assert.True(ClipboardQueryParser.Matches(Note(), "type:text app:notepad alice"));
        Assert.False(ClipboardQueryParser.Matches(Note(), "type:text app:paint"));
        Assert.True(ClipboardQueryParser.Matches(Picture(), ""));
    }

    [Fact]
    public void Matches_NegatedClauseExcludes()
    {
        // A leading minus negates its clause, so -title~^x holds because the title does not start
        // with x.
        Assert.False(ClipboardQueryParser.Matches(Picture(), "-type:image"));
        Assert.True(ClipboardQueryParser.Matches(Note(), "-type:image"));
        Assert.False(ClipboardQueryParser.Matches(Note(), "-alice"));
        Assert.True(ClipboardQueryParser.Matches(Note(), "-title~^x"));
    }

    [Fact]
    public void Matches_RegularExpressionsWithFlags()
    {
        var multiLine = new TextClipboardItem { Text = "first\nsecond line" };
        // A pattern without slashes is a case-insensitive regex. In /pattern/flags form, m lets ^
        // match at each line start, s lets . cross the newline, and a quoted pattern can contain
        // spaces.
        Assert.True(ClipboardQueryParser.Matches(Note(), "text~^call\\s+alice"));
        Assert.True(ClipboardQueryParser.Matches(multiLine, "text~/^second/m"));
        Assert.False(ClipboardQueryParser.Matches(multiLine, "text~/^second/"));
        Assert.True(ClipboardQueryParser.Matches(multiLine, "text~/first.second/s"));
        Assert.True(ClipboardQueryParser.Matches(Note(), "text~\"alice\\s+at\""));
    }

    [Fact]
    public void Matches_RelativeTimesAgainstNow()
    {
        // The picture is ten days old: it falls at or before now minus a week, outside the last
        // three days, and after an absolute ISO time, and a bare date matches that whole day.
        Assert.True(ClipboardQueryParser.Matches(Picture(), "captured:<=now-1w"));
        Assert.False(ClipboardQueryParser.Matches(Picture(), "captured:>=now-3d"));
        Assert.True(ClipboardQueryParser.Matches(Picture(), "captured:>=2000-01-01T00:00:00Z"));
        Assert.True(ClipboardQueryParser.Matches(Picture(), $"captured:{Now.AddDays(-10):yyyy-MM-dd}"));
        // TryParseCapturedTime resolves now-2d against the reference it is given, exactly two days
        // earlier.
        Assert.True(ClipboardQueryParser.TryParseCapturedTime("now-2d", Now, out var twoDaysAgo));
        Assert.Equal(Now.AddDays(-2), twoDaysAgo);
    }

    [Fact]
    public void BuiltInPresets_SelectShortTextUrlsAndRecentItems()
    {
        static bool Preset(string key, ClipboardItem item) =>
            ClipboardQueryParser.Matches(item, ClipboardSearchPresets.GetBuiltInQuery(key));

        // The URL item is five days old, so it fails the recent3 preset that the hour-old note
        // passes.
        var url = new TextClipboardItem { Text = "https://example.com/a?b=1", CapturedAtUtc = Now.AddDays(-5) };
        var longText = new TextClipboardItem { Text = new string('x', 600) };
        Assert.True(Preset("preset:short", Note()));
        Assert.False(Preset("preset:short", longText));
        Assert.False(Preset("preset:short", Picture()));
        Assert.True(Preset("preset:url", url));
        // The URL preset also accepts a bare host with a path and surrounding spaces.
        Assert.True(Preset("preset:url", new TextClipboardItem { Text = " example.cn/path " }));
        Assert.False(Preset("preset:url", Note()));
        Assert.True(Preset("preset:recent3", Note()));
        Assert.False(Preset("preset:recent3", url));
        // An unknown preset key resolves to null, and the URL preset's own query parses without
        // errors.
        Assert.Null(ClipboardSearchPresets.GetBuiltInQuery("preset:none"));
        Assert.Empty(ClipboardQueryParser.Parse(ClipboardSearchPresets.UrlQuery).Errors);
    }

    /// <summary>
    /// Each bad clause adds exactly one error and is dropped, while the type:text clause after it
    /// is kept, so the query still matches the note. The rejected forms are an empty value, a
    /// non-numeric length, a bare number as a time, ~ on length, an invalid or unterminated regex,
    /// an unknown flag, and a comparison on a text field.
    /// </summary>
    [Theory]
    [InlineData("title:")]
    [InlineData("length:abc")]
    [InlineData("captured:1700000000")]
    [InlineData("length~1")]
    [InlineData("text~/a(/")]
    [InlineData("text~/abc")]
    [InlineData("text~/a/x")]
    [InlineData("title:>a")]
    public void Parse_ReportsErrorsAndKeepsValidClauses(string bad)
    {
        var query = ClipboardQueryParser.Parse(bad + " type:text");
        Assert.Single(query.Errors);
        Assert.Equal(ClipboardQueryField.Type, Assert.Single(query.Clauses).Field);
        Assert.True(query.Matches(Note()));
    }

    [Fact]
    public void Parse_RejectsOverlongQueryWhole()
    {
        // A 4097-character query yields no clauses and a single error; no prefix of it is parsed.
        var query = ClipboardQueryParser.Parse(new string('a', 4097));
        Assert.Empty(query.Clauses);
        Assert.Single(query.Errors);
    }
}
