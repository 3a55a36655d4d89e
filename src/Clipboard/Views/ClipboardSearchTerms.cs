/*
 * Turns one condition of the clipboard window's filter builder (field, operator, value) into a
 * term of the clipboard query language.
 */
namespace ValroTra.Clipboard.Views;

internal static class ClipboardSearchTerms
{
    /// <summary>
    /// Checks run before any term is built: no regex on length or time, comparisons only on
    /// length or time, length must be an integer, time must parse relative to now. Examples:
    /// process contains a b gives process:"a b"; captured lte now-3d gives
    /// captured:&lt;=now-3d; regex gives field~"value".
    /// </summary>
    internal static bool TryBuildSearchFieldTerm(
        string field,
        string operation,
        string value,
        out string term,
        out string? error)
    {
        term = string.Empty;
        error = null;

        if (operation == "regex" && (field is "length" or "captured" or "capturedAtUtc"))
        {
            error = "该字段不支持正则条件。";
            return false;
        }
        if ((operation is "lt" or "lte" or "gt" or "gte")
            && field is not ("length" or "captured" or "capturedAtUtc"))
        {
            error = "小于和大于只适用于文本长度或捕获时间。";
            return false;
        }
        if (field == "length" && !int.TryParse(value, out _))
        {
            error = "文本长度必须是整数。";
            return false;
        }
        if (field is "captured" or "capturedAtUtc"
            && !ClipboardQueryParser.TryParseCapturedTime(value, DateTime.UtcNow, out _))
        {
            error = "捕获时间必须是 UTC ISO 8601 日期时间，或相对时间 now-Ns、now-Nm、now-Nh、now-Nd、now-Nw；不接受秒/毫秒时间戳。";
            return false;
        }

        term = operation switch
        {
            "contains" => field + ":" + QuoteSearchValue(value),
            "equals" => field + ":=" + QuoteSearchValue(value),
            "notEquals" => field + ":!=" + QuoteSearchValue(value),
            "regex" => field + "~" + QuoteSearchValue(value),
            "lt" => field + ":<" + QuoteComparisonValue(value),
            "lte" => field + ":<=" + QuoteComparisonValue(value),
            "gt" => field + ":>" + QuoteComparisonValue(value),
            "gte" => field + ":>=" + QuoteComparisonValue(value),
            _ => field + ":" + QuoteSearchValue(value)
        };
        return true;
    }

    /// <summary>
    /// Comparison values stay bare so numbers and times read plainly; only values with
    /// whitespace are quoted.
    /// </summary>
    private static string QuoteComparisonValue(string value)
    {
        return value.Any(char.IsWhiteSpace)
            ? QuoteSearchValue(value)
            : value;
    }

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; the other order would double the
    /// backslashes just added for quotes. E.g. a"b\c becomes "a\"b\\c".
    /// </summary>
    private static string QuoteSearchValue(string value)
    {
        var escaped = value
            .Replace("\\", "\\\\", StringComparison.Ordinal)
            .Replace("\"", "\\\"", StringComparison.Ordinal);
        return "\"" + escaped + "\"";
    }
}
