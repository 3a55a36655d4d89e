/*
 * Turns query text into clauses and checks those clauses against one clipboard item's search view.
 * Parse splits the text into whitespace-separated tokens and keeps quoted runs whole. Each token
 * is read as a known field with an optional comparison or regex operator, or else as free search
 * text, and its value is validated right away. A bad token adds a message and is dropped, and the
 * remaining tokens still parse. Regex clauses are compiled once at parse time, with
 * non-backtracking matching and a timeout. The evaluator later takes one clause and a
 * ClipboardSearchDocument, picks a text, type, process, number or date comparison by field, and
 * reads relative times against the current time it is given.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroTra.Clipboard;

/// <summary>
/// Parses clipboard history queries without exposing mutable application state.
/// </summary>
public static class ClipboardQueryParser
{
    /// <summary>
    /// A query longer than this is rejected whole, before any tokenizing, with one message and no
    /// clauses.
    /// </summary>
    private const int MaximumQueryLength = 4096;
    /// <summary>
    /// Limits the raw regex value, including any slashes and flags, and is checked before
    /// compiling.
    /// </summary>
    private const int MaximumRegexLength = 512;

    /// <summary>
    /// Parses <paramref name="query"/> into a validated structured query.
    /// </summary>
    /// <param name="query">Raw query text; null is treated as an empty query.</param>
    /// <returns>A reusable parse result containing valid clauses and non-blocking diagnostics.</returns>
    public static ClipboardQuery Parse(string? query)
    {
        string source = query ?? string.Empty;
        List<string> errors = new();

        if (source.Length > MaximumQueryLength)
        {
            errors.Add($"查询不能超过 {MaximumQueryLength} 个字符。");
            return new ClipboardQuery(source, Array.Empty<ClipboardQueryClause>(), errors.AsReadOnly());
        }

        List<ClipboardQueryClause> clauses = [];
        // Each token yields at most one clause. A failed token leaves its message in errors and
        // the loop carries on, so `length:abc title:x` still gives the title clause.
        foreach (string token in Tokenize(source))
        {
            if (token.Length == 0 || !TryParseToken(token, errors, out ClipboardQueryClause? clause) || clause is null)
                continue;

            clauses.Add(clause);
        }

        // Errors are returned beside the clauses rather than thrown, so a partly valid query still
        // has usable clauses.
        return new ClipboardQuery(source, clauses.AsReadOnly(), errors.AsReadOnly());
    }

    /// <summary>
    /// Parses and evaluates <paramref name="query"/> for one clipboard item.
    /// </summary>
    /// <param name="item">The immutable clipboard item to evaluate.</param>
    /// <param name="query">Raw query text.</param>
    /// <param name="context">Optional workspace metadata for <c>group:</c> clauses.</param>
    /// <returns><see langword="true"/> when the item satisfies the query.</returns>
    public static bool Matches(ClipboardItem item, string? query, ClipboardQueryContext? context = null)
    {
        ArgumentNullException.ThrowIfNull(item);
        // The text is parsed again on every call, so any regex in it is compiled again each time.
        return Parse(query).Matches(item, context);
    }

    /// <summary>
    /// Splits on whitespace outside double quotes, and keeps the quotes and backslash escapes in
    /// the token so later steps can find separators and unquote. For example, `title:"a b"
    /// -kind:image` gives `title:"a b"` and `-kind:image`. Backslash escapes act only inside
    /// quotes, and an unclosed quote runs to the end of the input.
    /// </summary>
    private static IEnumerable<string> Tokenize(string source)
    {
        int index = 0;

        while (index < source.Length)
        {
            while (index < source.Length && char.IsWhiteSpace(source[index]))
                index++;
            if (index >= source.Length)
                yield break;

            StringBuilder token = new();
            bool quoted = false;
            bool escaped = false;

            while (index < source.Length)
            {
                char character = source[index++];
                if (escaped)
                {
                    token.Append(character);
                    escaped = false;
                    continue;
                }

                // The backslash is kept and the next character is taken verbatim, so an escaped
                // quote neither ends the quoted run nor gets lost before Unquote sees it.
                if (quoted && character == '\\')
                {
                    token.Append(character);
                    escaped = true;
                    continue;
                }

                if (character is '"')
                {
                    token.Append(character);
                    quoted = !quoted;
                    continue;
                }

                if (!quoted && char.IsWhiteSpace(character))
                    break;

                token.Append(character);
            }

            yield return token.ToString();
        }
    }

    /// <summary>
    /// Returns false only for a rejected field clause, after adding a message. True with a null
    /// clause means the token was empty once '-' or the quotes were removed, and it is simply
    /// ignored.
    /// </summary>
    private static bool TryParseToken(
        string token,
        ICollection<string> errors,
        out ClipboardQueryClause? clause)
    {
        clause = null;
        // A leading '-' marks negation for any kind of clause. It is only stored on the clause,
        // and ClipboardQueryEvaluator.MatchesClause does not read it.
        bool negated = token[0] is '-';
        if (negated)
        {
            token = token[1..];
            if (token.Length == 0)
                return true;
        }

        int separatorIndex = FindFieldSeparator(token, out char separator);
        if (separatorIndex <= 0 || !Fields.TryGetValue(token[..separatorIndex], out ClipboardQueryField field))
        {
            // Only a token that starts with a quote is unquoted, so `foo:"bar"` with an unknown
            // field keeps its quotes in the search text.
            string value = Unquote(token, out bool quoted);
            if (value.Length == 0)
                return true;

            clause = new ClipboardQueryClause(
                ClipboardQueryField.Search,
                null,
                value,
                negated,
                quoted,
                ClipboardQueryOperator.Contains,
                null);
            return true;
        }

        // '~' always means regex. After ':' a leading comparison sign is read and removed from
        // token; the removal comes after the separator, so separatorIndex stays valid.
        ClipboardQueryOperator @operator = separator is '~'
            ? ClipboardQueryOperator.Regex
            : ParseComparisonOperator(ref token, separatorIndex + 1);
        // Comparison signs are only seen before a quote, so `title:"<x"` is a Contains search for
        // `<x`. `length:>` has its sign removed and then fails the empty-value check below.
        string rawValue = Unquote(token[(separatorIndex + 1)..], out bool valueQuoted);
        if (rawValue.Length == 0)
        {
            // The message quotes the field name as typed, not its canonical name.
            errors.Add($"字段“{token[..separatorIndex]}”缺少值。");
            return false;
        }

        Regex? compiledRegex = null;
        if (@operator is ClipboardQueryOperator.Regex)
        {
            // Type, Length and Captured clauses cannot use '~' and get the message below.
            bool supportsRegex = field is
                ClipboardQueryField.Search or
                ClipboardQueryField.Process or
                ClipboardQueryField.Source or
                ClipboardQueryField.Group or
                ClipboardQueryField.Title or
                ClipboardQueryField.Text;
            if (!supportsRegex)
            {
                errors.Add($"字段“{token[..separatorIndex]}”不支持正则表达式。");
                return false;
            }

            // A clause whose operator is Regex always carries its compiled Regex when it comes
            // from this method.
            if (!TryCompileRegex(rawValue, out compiledRegex, out string? regexError))
            {
                errors.Add(regexError ?? "正则表达式无效。");
                return false;
            }
        }
        else if (!ValidateScalar(field, rawValue, @operator, out string? error))
        {
            errors.Add(error ?? $"字段“{token[..separatorIndex]}”的值无效。");
            return false;
        }

        clause = new ClipboardQueryClause(
            field,
            CanonicalName(field),
            rawValue,
            negated,
            valueQuoted,
            @operator,
            compiledRegex);
        return true;
    }

    /// <summary>
    /// Returns the index of the first ':' or '~' outside quotes, or -1 with '\0' when there is
    /// none, using the same quote and escape rules as Tokenize. The first one wins, so in
    /// `text~a:b` the field is 'text' and the regex is `a:b`.
    /// </summary>
    private static int FindFieldSeparator(string token, out char separator)
    {
        bool quoted = false;
        bool escaped = false;
        for (int i = 0; i < token.Length; i++)
        {
            char character = token[i];
            if (escaped)
            {
                escaped = false;
                continue;
            }

            if (quoted && character == '\\')
            {
                escaped = true;
                continue;
            }

            if (character is '"')
            {
                quoted = !quoted;
                continue;
            }

            if (!quoted && character is ':' or '~')
            {
                separator = character;
                return i;
            }
        }

        separator = '\0';
        return -1;
    }

    /// <summary>
    /// Checks the two-character signs first, so '&gt;=' is not read as '&gt;' followed by the value
    /// '=10'. For `length:&gt;=10` with valueStart 7, it returns GreaterThanOrEqual and rewrites
    /// token to `length:10`. With no sign, token is left unchanged and the operator is Contains.
    /// </summary>
    private static ClipboardQueryOperator ParseComparisonOperator(ref string token, int valueStart)
    {
        ReadOnlySpan<char> value = token.AsSpan(valueStart);
        int operatorLength;
        ClipboardQueryOperator @operator;
        if (value.StartsWith(">=".AsSpan(), StringComparison.Ordinal))
        {
            operatorLength = 2;
            @operator = ClipboardQueryOperator.GreaterThanOrEqual;
        }
        else if (value.StartsWith("<=".AsSpan(), StringComparison.Ordinal))
        {
            operatorLength = 2;
            @operator = ClipboardQueryOperator.LessThanOrEqual;
        }
        else if (value.StartsWith("!=".AsSpan(), StringComparison.Ordinal))
        {
            operatorLength = 2;
            @operator = ClipboardQueryOperator.NotEqual;
        }
        else if (value.StartsWith(">".AsSpan(), StringComparison.Ordinal))
        {
            operatorLength = 1;
            @operator = ClipboardQueryOperator.GreaterThan;
        }
        else if (value.StartsWith("<".AsSpan(), StringComparison.Ordinal))
        {
            operatorLength = 1;
            @operator = ClipboardQueryOperator.LessThan;
        }
        else if (value.StartsWith("=".AsSpan(), StringComparison.Ordinal))
        {
            operatorLength = 1;
            @operator = ClipboardQueryOperator.Equal;
        }
        else
        {
            return ClipboardQueryOperator.Contains;
        }

        token = token.Remove(valueStart, operatorLength);
        return @operator;
    }

    /// <summary>
    /// Checks non-regex values by field: Length must parse as a 64-bit integer, Captured must parse
    /// as a time, and the text-like fields accept only Contains, Equal or NotEqual.
    /// </summary>
    private static bool ValidateScalar(
        ClipboardQueryField field,
        string value,
        ClipboardQueryOperator @operator,
        out string? error)
    {
        error = null;
        if (value.Length == 0)
        {
            error = "字段值不能为空。";
            return false;
        }

        switch (field)
        {
            case ClipboardQueryField.Length:
                if (!long.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _))
                {
                    error = "length 必须是整数。";
                    return false;
                }
                return true;

            case ClipboardQueryField.Captured:
                // The value is parsed against the current time here only to check its form.
                // MatchDate parses it again at evaluation time.
                if (!TryParseCapturedTime(value, DateTime.UtcNow, out _))
                {
                    error = "captured/capturedAtUtc 必须是 ISO 8601 UTC 日期时间，或相对时间 now-Ns、now-Nm、now-Nh、now-Nd、now-Nw；不接受秒/毫秒时间戳。";
                    return false;
                }
                return true;

            case ClipboardQueryField.Type:
            case ClipboardQueryField.Process:
            case ClipboardQueryField.Source:
            case ClipboardQueryField.Group:
            case ClipboardQueryField.Title:
            case ClipboardQueryField.Text:
                if (@operator is ClipboardQueryOperator.Contains or ClipboardQueryOperator.Equal ||
                    @operator is ClipboardQueryOperator.NotEqual)
                    return true;

                error = "该字段不支持大小比较。";
                return false;
            // Any other field accepts any non-empty value.
            default:
                return true;
        }
    }

    /// <summary>
    /// Rejects empty text and all-digit text, so numeric timestamps are never read as dates. It
    /// then tries `now-N&lt;unit&gt;`, and otherwise parses a date-time with the invariant culture.
    /// AssumeUniversal reads text with no zone as UTC, and AdjustToUniversal converts text with an
    /// offset into UTC, so the result is always UTC.
    /// </summary>
    internal static bool TryParseCapturedTime(string? value, DateTime nowUtc, out DateTime capturedAtUtc)
    {
        string candidate = (value ?? string.Empty).Trim();
        if (candidate.Length == 0 || candidate.All(char.IsDigit))
        {
            capturedAtUtc = default;
            return false;
        }

        if (TryParseRelativeCapturedTime(candidate, nowUtc, out capturedAtUtc))
            return true;

        return DateTime.TryParse(
            candidate,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AllowWhiteSpaces |
            DateTimeStyles.AdjustToUniversal |
            DateTimeStyles.AssumeUniversal,
            out capturedAtUtc);
    }

    /// <summary>
    /// Reads `now-&lt;digits&gt;&lt;s|m|h|d|w&gt;` without regard to case and subtracts that span
    /// from nowUtc. `now-3d` gives nowUtc minus three days, and `now-2w` gives nowUtc minus 14
    /// days. NumberStyles.None accepts digits only, and an amount too large for a long fails to
    /// parse.
    /// </summary>
    private static bool TryParseRelativeCapturedTime(
        string value,
        DateTime nowUtc,
        out DateTime capturedAtUtc)
    {
        capturedAtUtc = default;
        Match match = RelativeUtcTimePattern.Match(value);
        if (!match.Success ||
            !long.TryParse(
                match.Groups["amount"].Value,
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long amount))
        {
            return false;
        }

        // A span beyond TimeSpan's range, or a result before DateTime.MinValue, throws
        // ArgumentOutOfRangeException, which the ArgumentException handler turns into false. An
        // overflowing checked week product ends up as false through the OverflowException handler.
        try
        {
            // 'm' and 'M' both mean minutes, because the unit letter is uppercased first.
            TimeSpan offset = char.ToUpperInvariant(match.Groups["unit"].Value[0]) switch
            {
                'S' => TimeSpan.FromSeconds(amount),
                'M' => TimeSpan.FromMinutes(amount),
                'H' => TimeSpan.FromHours(amount),
                'D' => TimeSpan.FromDays(amount),
                'W' => TimeSpan.FromDays(checked(amount * 7)),
                _ => throw new ArgumentOutOfRangeException(nameof(value))
            };
            capturedAtUtc = nowUtc.ToUniversalTime().Subtract(offset);
            return true;
        }
        catch (ArgumentException)
        {
            capturedAtUtc = default;
            return false;
        }
        catch (OverflowException)
        {
            capturedAtUtc = default;
            return false;
        }
    }

    /// <summary>
    /// Accepts either a bare pattern or `/pattern/flags` with the flags i, m and s; any other flag
    /// letter is an error. IgnoreCase and CultureInvariant are always set, so matching ignores case
    /// even without 'i'. For `/ab\/c/ms` the pattern is `ab\/c`, with Multiline and Singleline
    /// added.
    /// </summary>
    private static bool TryCompileRegex(string value, out Regex? regex, out string? error)
    {
        regex = null;
        error = null;
        if (value.Length > MaximumRegexLength)
        {
            error = $"正则表达式不能超过 {MaximumRegexLength} 个字符。";
            return false;
        }

        string pattern = value;
        RegexOptions options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        if (value.StartsWith("/", StringComparison.Ordinal))
        {
            int terminator = FindClosingSlash(value);
            if (terminator <= 0)
            {
                error = "正则表达式缺少结束的 /。";
                return false;
            }

            pattern = value[1..terminator];
            if (pattern.Length == 0)
            {
                error = "正则表达式不能为空。";
                return false;
            }

            string flags = value[(terminator + 1)..];
            for (int i = 0; i < flags.Length; i++)
            {
                switch (flags[i])
                {
                    case 'i':
                        options |= RegexOptions.IgnoreCase;
                        break;
                    case 'm':
                        options |= RegexOptions.Multiline;
                        break;
                    case 's':
                        options |= RegexOptions.Singleline;
                        break;
                    default:
                        error = $"不支持正则标志“{flags[i]}”。";
                        return false;
                }
            }
        }

        if (pattern.Length == 0)
        {
            error = "正则表达式不能为空。";
            return false;
        }

        try
        {
            // NonBacktracking keeps matching time linear in the input, but constructs such as
            // backreferences and lookarounds throw NotSupportedException, which is handled below.
            // The timeout still bounds each match.
            regex = new Regex(pattern, options | RegexOptions.NonBacktracking, RegexTimeout);
            return true;
        }
        catch (ArgumentException ex)
        {
            error = "正则表达式无效：" + ex.Message;
            return false;
        }
        catch (NotSupportedException ex)
        {
            error = "正则表达式包含不支持的特性：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Finds the first unescaped '/' after index 0, skipping the character after each backslash, or
    /// returns -1.
    /// </summary>
    private static int FindClosingSlash(string value)
    {
        bool escaped = false;
        for (int i = 1; i < value.Length; i++)
        {
            char ch = value[i];
            if (escaped)
            {
                escaped = false;
                continue;
            }

            if (ch == '\\')
                escaped = true;
            else if (ch == '/')
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Strips a leading quote and, if present, a trailing one, then resolves only the escapes for a
    /// quote and a backslash. Other escapes keep their backslash, so regex escapes such as `\d`
    /// survive. `"a\"b"` gives `a"b`, an unclosed `"abc` gives `abc`, and a trailing lone backslash
    /// is kept. A value that does not start with a quote is returned unchanged.
    /// </summary>
    private static string Unquote(string value, out bool quoted)
    {
        quoted = value.Length >= 1 && value[0] == '"';
        if (!quoted)
            return value;

        int end = value.Length > 1 && value[^1] == '"' ? value.Length - 1 : value.Length;
        StringBuilder sb = new(Math.Max(0, end - 1));
        bool escaped = false;
        for (int i = 1; i < end; i++)
        {
            char ch = value[i];
            if (escaped)
            {
                if (ch is not '"' and not '\\')
                    sb.Append('\\');
                sb.Append(ch);
                escaped = false;
            }
            else if (ch == '\\')
            {
                escaped = true;
            }
            else
            {
                sb.Append(ch);
            }
        }

        if (escaped)
            sb.Append('\\');
        return sb.ToString();
    }

    /// <summary>
    /// Maps each field to one fixed name, so clauses written with different aliases carry the same
    /// name. Search has no name and maps to an empty string.
    /// </summary>
    private static string CanonicalName(ClipboardQueryField field)
    {
        return field switch
        {
            ClipboardQueryField.Type => "type",
            ClipboardQueryField.Process => "process",
            ClipboardQueryField.Source => "source",
            ClipboardQueryField.Group => "group",
            ClipboardQueryField.Title => "title",
            ClipboardQueryField.Text => "text",
            ClipboardQueryField.Length => "length",
            ClipboardQueryField.Captured => "captured",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Bounds each regex match. MatchesClause treats a timeout as no match.
    /// </summary>
    private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);

    /// <summary>
    /// Anchored with \A and \z, so the whole trimmed value must be in the relative form.
    /// </summary>
    private static readonly Regex RelativeUtcTimePattern = new(
        @"\Anow-(?<amount>[0-9]+)(?<unit>[smhdw])\z",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Field names and their aliases, compared without regard to case, so `App:` and `EXE:` both
    /// select Process.
    /// </summary>
    private static readonly Dictionary<string, ClipboardQueryField> Fields = new(StringComparer.OrdinalIgnoreCase)
    {
        ["type"] = ClipboardQueryField.Type,
        ["datatype"] = ClipboardQueryField.Type,
        ["kind"] = ClipboardQueryField.Type,
        ["process"] = ClipboardQueryField.Process,
        ["app"] = ClipboardQueryField.Process,
        ["exe"] = ClipboardQueryField.Process,
        ["source"] = ClipboardQueryField.Source,
        ["sourceprocesspath"] = ClipboardQueryField.Source,
        ["sourcepath"] = ClipboardQueryField.Source,
        ["group"] = ClipboardQueryField.Group,
        ["title"] = ClipboardQueryField.Title,
        ["name"] = ClipboardQueryField.Title,
        ["text"] = ClipboardQueryField.Text,
        ["content"] = ClipboardQueryField.Text,
        ["length"] = ClipboardQueryField.Length,
        ["len"] = ClipboardQueryField.Length,
        ["captured"] = ClipboardQueryField.Captured,
        ["capture"] = ClipboardQueryField.Captured,
        ["capturedatutc"] = ClipboardQueryField.Captured,
        ["date"] = ClipboardQueryField.Captured,
        ["time"] = ClipboardQueryField.Captured
    };
}

/// <summary>
/// Checks one parsed clause against a ClipboardSearchDocument. nowUtc is passed in, so relative
/// times are resolved against the caller's clock value rather than read here.
/// </summary>
internal static class ClipboardQueryEvaluator
{
    public static bool MatchesClause(
        ClipboardSearchDocument document,
        ClipboardQueryClause clause,
        DateTime nowUtc)
    {
        // A regex clause tries each of the field's values and succeeds on the first match.
        if (clause.Operator == ClipboardQueryOperator.Regex)
        {
            if (clause.CompiledRegex is null)
                return false;

            foreach (string value in document.GetTextValues(clause.Field))
            {
                try
                {
                    if (clause.CompiledRegex.IsMatch(value))
                        return true;
                }
                catch (RegexMatchTimeoutException)
                {
                    // A timeout on any value fails the whole clause, even if a later value could
                    // have matched.
                    return false;
                }
            }
            return false;
        }

        // Type, Process, Length and Captured have their own rules, and the remaining fields share
        // the text path.
        return clause.Field switch
        {
            ClipboardQueryField.Search => MatchTextValues(document.GetTextValues(ClipboardQueryField.Search), clause),
            ClipboardQueryField.Type => MatchType(document, clause),
            ClipboardQueryField.Process => MatchProcess(document, clause),
            ClipboardQueryField.Source => MatchTextValues(document.GetTextValues(ClipboardQueryField.Source), clause),
            ClipboardQueryField.Group => MatchTextValues(document.GetTextValues(ClipboardQueryField.Group), clause),
            ClipboardQueryField.Title => MatchTextValues(document.GetTextValues(ClipboardQueryField.Title), clause),
            ClipboardQueryField.Text => MatchTextValues(document.GetTextValues(ClipboardQueryField.Text), clause),
            ClipboardQueryField.Length => MatchNumber(document.Length, clause),
            ClipboardQueryField.Captured => MatchDate(document.CapturedAtUtc, clause, nowUtc),
            _ => false
        };
    }

    /// <summary>
    /// With NotEqual, the clause holds unless some non-empty value equals the query text ignoring
    /// case, so a field with no values passes `!=`. Otherwise one matching value is enough.
    /// </summary>
    private static bool MatchTextValues(IEnumerable<string> values, ClipboardQueryClause clause)
    {
        if (clause.Operator == ClipboardQueryOperator.NotEqual)
        {
            foreach (string value in values)
            {
                if (!string.IsNullOrEmpty(value) && string.Equals(value, clause.Value, StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        foreach (string value in values)
        {
            if (MatchesText(value, clause))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Empty values never match. Equal compares whole values and Contains looks for a substring,
    /// both ignoring case.
    /// </summary>
    private static bool MatchesText(string value, ClipboardQueryClause clause)
    {
        if (string.IsNullOrEmpty(value))
            return false;

        return clause.Operator == ClipboardQueryOperator.Equal
            ? string.Equals(value, clause.Value, StringComparison.OrdinalIgnoreCase)
            : value.Contains(clause.Value, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Both sides go through NormalizeType, so `type:TEXT` matches an ItemType of Text. Contains
    /// here means equality after normalizing, so `type:tex` matches nothing. `all` and `*` match
    /// every item, and NotEqual inverts the result, so `type:!=all` matches none.
    /// </summary>
    private static bool MatchType(ClipboardSearchDocument document, ClipboardQueryClause clause)
    {
        string expected = NormalizeType(clause.Value);
        string actual = NormalizeType(document.ItemType);
        bool matches = expected switch
        {
            "all" or "*" => true,
            "text" or "文本" => actual == "text",
            "image" or "图片" => actual == "image",
            "file" or "文件" => actual == "file",
            "customformat" or "custom" or "自定义" => actual == "customformat",
            _ => string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
        };
        return clause.Operator == ClipboardQueryOperator.NotEqual ? !matches : matches;
    }

    /// <summary>
    /// Checks the trimmed query against both the full source path and its file name. Equal needs
    /// either one to equal it, NotEqual needs both to differ, and any other operator accepts a
    /// substring of either. With no source path both sides are empty, so NotEqual passes and Equal
    /// fails.
    /// </summary>
    private static bool MatchProcess(ClipboardSearchDocument document, ClipboardQueryClause clause)
    {
        string expected = clause.Value.Trim();
        string actualPath = document.SourceProcessPath ?? string.Empty;
        string processName = document.ProcessName;
        return clause.Operator switch
        {
            ClipboardQueryOperator.Equal =>
                string.Equals(actualPath, expected, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(processName, expected, StringComparison.OrdinalIgnoreCase),
            ClipboardQueryOperator.NotEqual =>
                !string.Equals(actualPath, expected, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(processName, expected, StringComparison.OrdinalIgnoreCase),
            _ => actualPath.Contains(expected, StringComparison.OrdinalIgnoreCase) ||
                 processName.Contains(expected, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Items with no length, meaning anything but text, fail every length clause, including
    /// NotEqual.
    /// </summary>
    private static bool MatchNumber(long? actual, ClipboardQueryClause clause)
    {
        if (actual is not long left ||
            !long.TryParse(clause.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out long right))
        {
            return false;
        }

        return Compare(left, right, clause.Operator);
    }

    /// <summary>
    /// The clause value is parsed again here, so `now-3d` is taken relative to nowUtc at each
    /// evaluation. Both sides are compared as UTC ticks; a plain date with no sign, such as
    /// `captured:2024-05-01`, matches the whole of that UTC day.
    /// </summary>
    private static bool MatchDate(DateTime actual, ClipboardQueryClause clause, DateTime nowUtc)
    {
        if (!ClipboardQueryParser.TryParseCapturedTime(clause.Value, nowUtc, out DateTime right))
            return false;

        if (clause.Operator == ClipboardQueryOperator.Contains && right.TimeOfDay == TimeSpan.Zero)
        {
            long actualTicks = actual.ToUniversalTime().Ticks;
            return actualTicks >= right.Ticks && actualTicks < right.Ticks + TimeSpan.TicksPerDay;
        }

        return Compare(actual.ToUniversalTime().Ticks, right.ToUniversalTime().Ticks, clause.Operator);
    }

    /// <summary>
    /// Contains is treated as equality, so `length:10` means exactly 10 characters.
    /// </summary>
    private static bool Compare(long actual, long expected, ClipboardQueryOperator @operator)
    {
        return @operator switch
        {
            ClipboardQueryOperator.Contains or ClipboardQueryOperator.Equal => actual == expected,
            ClipboardQueryOperator.NotEqual => actual != expected,
            ClipboardQueryOperator.GreaterThan => actual > expected,
            ClipboardQueryOperator.GreaterThanOrEqual => actual >= expected,
            ClipboardQueryOperator.LessThan => actual < expected,
            ClipboardQueryOperator.LessThanOrEqual => actual <= expected,
            _ => false
        };
    }

    /// <summary>
    /// Trims and lowercases the value, and maps the Chinese type names to their English forms, so
    /// either spelling compares equal.
    /// </summary>
    private static string NormalizeType(string value)
    {
        return value.Trim().ToLowerInvariant() switch
        {
            "文本" => "text",
            "图片" => "image",
            "文件" => "file",
            "自定义" => "customformat",
            var type => type
        };
    }
}
