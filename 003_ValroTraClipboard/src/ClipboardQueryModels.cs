/*
 * Fields a clipboard query can test and the comparisons it can apply, from substring and regex
 * matching to equality and ordering.
 */
using System.Text.RegularExpressions;

namespace ValroTra.Clipboard;

public enum ClipboardQueryField
{
    Search,
    Type,
    Process,
    Source,
    Group,
    Title,
    Text,
    Length,
    Captured
}

public enum ClipboardQueryOperator
{
    Contains,
    Regex,
    Equal,
    NotEqual,
    GreaterThan,
    GreaterThanOrEqual,
    LessThan,
    LessThanOrEqual
}
