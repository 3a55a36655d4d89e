/*
 * Turns a free-form clipboard search string into validated clauses and tests those clauses against
 * a flattened view of a clipboard item. ClipboardQueryParser splits the input on unquoted
 * whitespace and reads an optional leading '-' as negation. A known alias before ':' or '~'
 * selects a field, and a comparison operator may follow ':'; any other term becomes a full-text
 * term. A faulty term adds one error message and is dropped, and the rest of the query still
 * parses. ClipboardSearchDocument.Create copies an item and its group context into plain strings
 * and numbers, and ClipboardQueryEvaluator.MatchesClause checks one clause against that copy,
 * choosing text, type, process, boolean, number or date matching by field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace ValroTra.Clipboard
{
    /// <summary>
    /// The class is stateless: every member is static, and the only shared data are the read-only
    /// limits and the alias table. Parsing therefore needs no setup and no particular call order.
    /// </summary>
    public static class ClipboardQueryParser
    {
        /// <summary>
        /// Parse rejects a query longer than this as a whole, before tokenizing, so such a query
        /// produces no clauses at all.
        /// </summary>
        private const int MaximumQueryLength = 4096;
        /// <summary>
        /// The limit applies to the value after unquoting, including any surrounding slashes and
        /// flags; for example '/abc/i' counts as 6 characters.
        /// </summary>
        private const int MaximumRegexLength = 512;
        /// <summary>
        /// Every compiled Regex gets this match timeout, and the evaluator treats a match that runs
        /// past it as no match.
        /// </summary>
        private static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Field-name aliases are case-insensitive, so 'APP:', 'exe:' and 'process:' all select the
        /// same field. Search has no alias here: it only arises from a term whose prefix is missing
        /// or unknown.
        /// </summary>
        private static readonly Dictionary<string, ClipboardQueryField> Fields =
            new(StringComparer.OrdinalIgnoreCase)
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
                ["url"] = ClipboardQueryField.Url,
                ["hasurl"] = ClipboardQueryField.HasUrl,
                ["has-url"] = ClipboardQueryField.HasUrl,
                ["length"] = ClipboardQueryField.Length,
                ["len"] = ClipboardQueryField.Length,
                ["captured"] = ClipboardQueryField.Captured,
                ["capture"] = ClipboardQueryField.Captured,
                ["capturedatutc"] = ClipboardQueryField.Captured,
                ["date"] = ClipboardQueryField.Captured,
                ["time"] = ClipboardQueryField.Captured
            };

        /// <summary>
        /// Never throws on bad input, and the clause list never holds null. A null query is treated
        /// as empty, and each faulty term adds one error string while the other terms still become
        /// clauses. An empty or blank query gives zero clauses and zero errors.
        /// </summary>
        public static ClipboardQuery Parse(string? query)
        {
            var source = query ?? string.Empty;
            var errors = new List<string>();

            if (source.Length > MaximumQueryLength)
            {
                errors.Add($"查询不能超过 {MaximumQueryLength} 个字符。");
                // Returns the text as typed, with no clauses, so a caller can still show the error
                // next to the original input.
                return new ClipboardQuery(source, Array.Empty<ClipboardQueryClause>(), errors.AsReadOnly());
            }

            var clauses = new List<ClipboardQueryClause>();
            foreach (var token in Tokenize(source))
            {
                if (token.Length == 0) continue;
                // A false result means an error was already recorded. A true result with a null
                // clause means the term was empty, such as a lone '-' or "", and it is skipped
                // without an error.
                if (!TryParseToken(token, errors, out var clause)) continue;
                if (clause != null) clauses.Add(clause);
            }

            return new ClipboardQuery(source, clauses.AsReadOnly(), errors.AsReadOnly());
        }

        /// <summary>
        /// Re-parses the query on every call, so each call repeats the tokenizing, the validation
        /// and any regex compilation.
        /// </summary>
        public static bool Matches(
            ClipboardItem item,
            string? query,
            ClipboardQueryContext? context = null)
        {
            ArgumentNullException.ThrowIfNull(item);
            return Parse(query).Matches(item, context);
        }

        /// <summary>
        /// Splits on whitespace outside double quotes and keeps the quote characters and
        /// backslashes in the token, so later steps can tell quoted values apart. For example,
        /// 'title:"a b" -len:&gt;5' yields 'title:"a b"' and '-len:&gt;5'. Tokens are produced
        /// lazily as Parse enumerates them.
        /// </summary>
        private static IEnumerable<string> Tokenize(string source)
        {
            var index = 0;
            while (index < source.Length)
            {
                while (index < source.Length && char.IsWhiteSpace(source[index])) index++;
                if (index >= source.Length) yield break;

                var token = new StringBuilder();
                var quoted = false;
                var escaped = false;
                while (index < source.Length)
                {
                    var character = source[index++];
                    if (escaped)
                    {
                        token.Append(character);
                        escaped = false;
                        continue;
                    }

                    // A backslash escapes only inside quotes. It is kept in the token and marks
                    // the next character, so an escaped quote does not end the quoted run. Outside
                    // quotes a backslash is an ordinary character, which keeps Windows paths
                    // intact.
                    if (quoted && character == '\\')
                    {
                        token.Append(character);
                        escaped = true;
                        continue;
                    }

                    // Quotes can start in the middle of a token, as in 'text:"x y"', and switch
                    // whitespace handling for the rest of that token.
                    if (character == '"')
                    {
                        token.Append(character);
                        quoted = !quoted;
                        continue;
                    }

                    if (!quoted && char.IsWhiteSpace(character))
                    {
                        // The separating whitespace is consumed and not added, so the next token
                        // starts after it.
                        break;
                    }

                    token.Append(character);
                }

                yield return token.ToString();
            }
        }

        private static bool TryParseToken(
            string rawToken,
            ICollection<string> errors,
            out ClipboardQueryClause? clause)
        {
            clause = null;
            // Only a leading '-' negates, and both the full-text path and the field path store the
            // flag on the clause. rawToken is never empty here, because Tokenize yields at least
            // one character and Parse skips empty tokens.
            var negated = rawToken[0] == '-';
            var token = negated ? rawToken[1..] : rawToken;
            if (negated && token.Length == 0) return true;

            // The first unquoted ':' or '~' decides the field. A separator at index 0, as in a
            // token starting with ':', makes the whole token plain search text.
            var separatorIndex = FindFieldSeparator(token, out var separator);
            if (separatorIndex <= 0 ||
                !Fields.TryGetValue(token[..separatorIndex], out var field))
            {
                var fullText = Unquote(token, out var fullTextQuoted);
                if (fullText.Length == 0) return true;
                clause = new ClipboardQueryClause(
                    ClipboardQueryField.Search,
                    null,
                    fullText,
                    negated,
                    fullTextQuoted,
                    ClipboardQueryOperator.Contains,
                    null);
                return true;
            }

            // Only ':' goes through operator parsing. After '~' everything that follows is the
            // pattern, so 'text~=a' searches for the pattern '=a'.
            var @operator = separator == '~'
                ? ClipboardQueryOperator.Regex
                : ParseComparisonOperator(ref token, separatorIndex + 1);
            // Both slices must come after ParseComparisonOperator, which may have removed the
            // operator characters from token. The part before separatorIndex is not changed by
            // that removal.
            var fieldName = token[..separatorIndex];
            var rawValue = token[(separatorIndex + 1)..];
            var value = Unquote(rawValue, out var quoted);
            // Covers cases such as 'len:', 'len:>=' and 'title:""'. Unlike a full-text term, an
            // empty field value is reported as an error instead of being skipped.
            if (value.Length == 0)
            {
                errors.Add($"字段“{fieldName}”缺少值。");
                return false;
            }

            Regex? compiledRegex = null;
            if (@operator == ClipboardQueryOperator.Regex)
            {
                // Regex is allowed only on string fields; Type, HasUrl, Length and Captured reject
                // it.
                if (field is not (
                    ClipboardQueryField.Search or ClipboardQueryField.Url or
                    ClipboardQueryField.Process or ClipboardQueryField.Source or
                    ClipboardQueryField.Group or ClipboardQueryField.Title or
                    ClipboardQueryField.Text))
                {
                    errors.Add($"字段“{fieldName}”不支持正则表达式。");
                    return false;
                }

                if (!TryCompileRegex(value, out compiledRegex, out var regexError))
                {
                    errors.Add(regexError ?? "正则表达式无效。");
                    return false;
                }
            }
            else if (!ValidateScalar(field, value, @operator, out var validationError))
            {
                errors.Add(validationError ?? $"字段“{fieldName}”的值无效。");
                return false;
            }

            // The clause stores the unquoted value and the canonical field name rather than the
            // alias typed, so 'len:' and 'length:' produce identical clauses.
            clause = new ClipboardQueryClause(
                field,
                CanonicalName(field),
                value,
                negated,
                quoted,
                @operator,
                compiledRegex);
            return true;
        }

        /// <summary>
        /// Follows the same quoting rules as Tokenize, so a ':' inside quotes, as in '"a:b"', is
        /// not taken as a separator. Returns -1 and '\0' when no separator is found.
        /// </summary>
        private static int FindFieldSeparator(string token, out char separator)
        {
            var quoted = false;
            var escaped = false;
            for (var index = 0; index < token.Length; index++)
            {
                var character = token[index];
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

                if (character == '"')
                {
                    quoted = !quoted;
                    continue;
                }

                if (!quoted && character is ':' or '~')
                {
                    separator = character;
                    return index;
                }
            }

            separator = '\0';
            return -1;
        }

        /// <summary>
        /// Reads one optional operator right after the ':' and removes it from token, leaving the
        /// value in place. Two-character forms are tested first, so '&gt;=' is not read as '&gt;'
        /// followed by '='. Example: 'len:&gt;=10' with valueStart 4 becomes 'len:10' and returns
        /// GreaterThanOrEqual, while 'len:10' is left unchanged and returns Contains.
        /// </summary>
        private static ClipboardQueryOperator ParseComparisonOperator(
            ref string token,
            int valueStart)
        {
            var remaining = token.AsSpan(valueStart);
            int length;
            ClipboardQueryOperator result;
            if (remaining.StartsWith(">=", StringComparison.Ordinal))
            {
                length = 2;
                result = ClipboardQueryOperator.GreaterThanOrEqual;
            }
            else if (remaining.StartsWith("<=", StringComparison.Ordinal))
            {
                length = 2;
                result = ClipboardQueryOperator.LessThanOrEqual;
            }
            else if (remaining.StartsWith("!=", StringComparison.Ordinal))
            {
                length = 2;
                result = ClipboardQueryOperator.NotEqual;
            }
            else if (remaining.StartsWith(">", StringComparison.Ordinal))
            {
                length = 1;
                result = ClipboardQueryOperator.GreaterThan;
            }
            else if (remaining.StartsWith("<", StringComparison.Ordinal))
            {
                length = 1;
                result = ClipboardQueryOperator.LessThan;
            }
            else if (remaining.StartsWith("=", StringComparison.Ordinal))
            {
                length = 1;
                result = ClipboardQueryOperator.Equal;
            }
            else
            {
                // With no operator, token is left untouched and the clause gets the field's
                // default Contains behaviour.
                return ClipboardQueryOperator.Contains;
            }

            token = token.Remove(valueStart, length);
            return result;
        }

        /// <summary>
        /// Checks that the value parses with the same culture and styles that the matching
        /// evaluator method uses, so a clause that passes here parses again at match time. Fields
        /// without their own branch accept any non-empty value but reject ordering operators.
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

            if (field == ClipboardQueryField.HasUrl)
            {
                // bool.TryParse accepts 'true' or 'false' in any letter case.
                if (!bool.TryParse(value, out _))
                {
                    error = "hasUrl 只能使用 true 或 false。";
                    return false;
                }

                // Contains and Equal both mean equality for HasUrl, so 'hasurl:true' and
                // 'hasurl:=true' match the same items.
                if (@operator is not (
                    ClipboardQueryOperator.Contains or ClipboardQueryOperator.Equal or
                    ClipboardQueryOperator.NotEqual))
                {
                    error = "hasUrl 不支持大小比较。";
                    return false;
                }
            }
            else if (field == ClipboardQueryField.Length)
            {
                // Accepts an optional sign and surrounding whitespace under the invariant culture.
                // Ordering operators are allowed for length.
                if (!long.TryParse(
                    value,
                    NumberStyles.Integer,
                    CultureInfo.InvariantCulture,
                    out _))
                {
                    error = "length 必须是整数。";
                    return false;
                }
            }
            else if (field == ClipboardQueryField.Captured)
            {
                // AssumeUniversal reads a value with no offset as UTC, and AdjustToUniversal
                // converts a value that has an offset to UTC. These are the same styles MatchDate
                // uses.
                if (!DateTime.TryParse(
                    value,
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal |
                    DateTimeStyles.AssumeUniversal,
                    out _))
                {
                    error = "captured 必须是可识别的日期时间。";
                    return false;
                }
            }
            else if (field != ClipboardQueryField.Search &&
                @operator is ClipboardQueryOperator.GreaterThan or
                    ClipboardQueryOperator.GreaterThanOrEqual or
                    ClipboardQueryOperator.LessThan or
                    ClipboardQueryOperator.LessThanOrEqual)
            {
                // Reached for Type, Process, Source, Group, Title, Text and Url combined with '>',
                // '>=', '<' or '<='; these are string fields with no ordering.
                error = "该字段不支持大小比较。";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Accepts either a bare pattern or a '/pattern/flags' form. IgnoreCase and
        /// CultureInvariant are always on, so the 'i' flag changes nothing. Example: '/^ab+c$/m'
        /// gives the pattern '^ab+c$' with Multiline added.
        /// </summary>
        private static bool TryCompileRegex(
            string value,
            out Regex? regex,
            out string? error)
        {
            regex = null;
            error = null;
            if (value.Length > MaximumRegexLength)
            {
                error = $"正则表达式不能超过 {MaximumRegexLength} 个字符。";
                return false;
            }

            var pattern = value;
            var options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
            if (value.StartsWith("/", StringComparison.Ordinal))
            {
                // The search for the closing slash skips backslash-escaped characters, so in
                // '/a\/b/' the escaped slash stays in the pattern 'a\/b'. The scan starts at index
                // 1, so a result of 0 cannot occur and the check effectively catches -1.
                var closing = FindClosingSlash(value);
                if (closing <= 0)
                {
                    error = "正则表达式缺少结束的 /。";
                    return false;
                }

                pattern = value[1..closing];
                if (pattern.Length == 0)
                {
                    error = "正则表达式不能为空。";
                    return false;
                }

                // Every character after the closing slash must be a flag. An unknown flag rejects
                // the whole term rather than being ignored.
                var flags = value[(closing + 1)..];
                foreach (var flag in flags)
                {
                    switch (flag)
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
                            error = $"不支持正则标志“{flag}”。";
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
                // NonBacktracking keeps matching time linear in the input length, and the timeout
                // still applies. Patterns this engine cannot run, such as backreferences or
                // lookarounds, throw NotSupportedException and are reported as unsupported
                // features.
                regex = new Regex(
                    pattern,
                    options | RegexOptions.NonBacktracking,
                    RegexTimeout);
                return true;
            }
            catch (ArgumentException ex)
            {
                // Syntax errors arrive as ArgumentException, and their message is appended to the
                // error shown to the user.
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
        /// Scans from index 1, just past the opening slash. A backslash hides the next character,
        /// so only an unescaped slash closes the pattern. Returns -1 if there is none.
        /// </summary>
        private static int FindClosingSlash(string value)
        {
            var escaped = false;
            for (var index = 1; index < value.Length; index++)
            {
                var character = value[index];
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (character == '\\')
                {
                    escaped = true;
                }
                else if (character == '/') return index;
            }

            return -1;
        }

        /// <summary>
        /// Strips one pair of surrounding quotes and resolves backslash escapes only for '"' and
        /// '\'. Any other escaped character keeps its backslash, so regex escapes such as \d
        /// survive. Unquoted input is returned unchanged, escapes included, and a missing closing
        /// quote is tolerated. Example: "a\"b\d" becomes a"b\d.
        /// </summary>
        private static string Unquote(string value, out bool quoted)
        {
            quoted = value.Length >= 1 && value[0] == '"';
            if (!quoted) return value;

            var hasClosing = value.Length > 1 && value[^1] == '"';
            var end = hasClosing ? value.Length - 1 : value.Length;
            var result = new StringBuilder(Math.Max(0, end - 1));
            var escaped = false;
            for (var index = 1; index < end; index++)
            {
                var character = value[index];
                if (escaped)
                {
                    if (character is not ('"' or '\\')) result.Append('\\');
                    result.Append(character);
                    escaped = false;
                }
                else if (character == '\\')
                {
                    escaped = true;
                }
                else
                {
                    result.Append(character);
                }
            }

            // A lone backslash at the end has nothing to escape, so it is kept literally.
            if (escaped) result.Append('\\');
            return result.ToString();
        }

        /// <summary>
        /// Full-text clauses are built with a null name and never call this; the empty string is
        /// the fallback result.
        /// </summary>
        private static string CanonicalName(ClipboardQueryField field) => field switch
        {
            ClipboardQueryField.Type => "type",
            ClipboardQueryField.Process => "process",
            ClipboardQueryField.Source => "source",
            ClipboardQueryField.Group => "group",
            ClipboardQueryField.Title => "title",
            ClipboardQueryField.Text => "text",
            ClipboardQueryField.Url => "url",
            ClipboardQueryField.HasUrl => "hasUrl",
            ClipboardQueryField.Length => "length",
            ClipboardQueryField.Captured => "captured",
            _ => string.Empty
        };
    }

    /// <summary>
    /// MatchesClause tests one clause against a document. It never reads the clause's negation
    /// flag, so it reports only whether the un-negated clause matches.
    /// </summary>
    internal static class ClipboardQueryEvaluator
    {
        public static bool MatchesClause(
            ClipboardSearchDocument document,
            ClipboardQueryClause clause)
        {
            // A regex clause matches if any text value of its field matches. Type, HasUrl, Length
            // and Captured have no text values, and the parser never builds regex clauses for
            // them.
            if (clause.Operator == ClipboardQueryOperator.Regex)
            {
                // A regex clause without a compiled pattern cannot match.
                if (clause.CompiledRegex == null) return false;
                foreach (var value in document.GetTextValues(clause.Field))
                {
                    try
                    {
                        if (clause.CompiledRegex.IsMatch(value)) return true;
                    }
                    catch (RegexMatchTimeoutException)
                    {
                        // A timeout on any one value ends the whole clause as a non-match, even if
                        // a later value could have matched.
                        return false;
                    }
                }

                return false;
            }

            // Each field picks its own comparison. Process uses a dedicated matcher instead of its
            // text values, so Equal can check the path and the file name separately.
            return clause.Field switch
            {
                ClipboardQueryField.Search =>
                    MatchTextValues(document.GetTextValues(ClipboardQueryField.Search), clause),
                ClipboardQueryField.Type => MatchType(document, clause),
                ClipboardQueryField.Process => MatchProcess(document, clause),
                ClipboardQueryField.Source =>
                    MatchTextValues(document.GetTextValues(ClipboardQueryField.Source), clause),
                ClipboardQueryField.Group =>
                    MatchTextValues(document.GetTextValues(ClipboardQueryField.Group), clause),
                ClipboardQueryField.Title =>
                    MatchTextValues(document.GetTextValues(ClipboardQueryField.Title), clause),
                ClipboardQueryField.Text =>
                    MatchTextValues(document.GetTextValues(ClipboardQueryField.Text), clause),
                ClipboardQueryField.Url =>
                    MatchTextValues(document.GetTextValues(ClipboardQueryField.Url), clause),
                ClipboardQueryField.HasUrl => MatchBoolean(document.HasUrl, clause),
                ClipboardQueryField.Length => MatchNumber(document.Length, clause),
                ClipboardQueryField.Captured => MatchDate(document.CapturedAtUtc, clause),
                _ => false
            };
        }

        /// <summary>
        /// NotEqual is true when no value equals the clause value, so an item with no values for
        /// the field, such as no URL, matches 'url:!=x'. Every other operator needs at least one
        /// matching value, so the same item fails 'url:x'.
        /// </summary>
        private static bool MatchTextValues(
            IEnumerable<string> values,
            ClipboardQueryClause clause)
        {
            if (clause.Operator == ClipboardQueryOperator.NotEqual)
            {
                foreach (var value in values)
                {
                    if (!string.IsNullOrEmpty(value) &&
                        string.Equals(value, clause.Value, StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }
                }

                return true;
            }

            foreach (var value in values)
            {
                if (MatchesText(value, clause)) return true;
            }

            return false;
        }

        /// <summary>
        /// Empty values never match, which is why images, whose default text is empty, never match
        /// a plain search term. Equal compares the whole value ignoring case; any other operator
        /// that reaches here is treated as a case-insensitive substring test.
        /// </summary>
        private static bool MatchesText(string value, ClipboardQueryClause clause)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return clause.Operator switch
            {
                ClipboardQueryOperator.Equal =>
                    string.Equals(value, clause.Value, StringComparison.OrdinalIgnoreCase),
                _ => value.Contains(clause.Value, StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Both sides go through NormalizeType, so 'type:图片' and 'type:IMAGE' both compare as
        /// 'image'. 'all' or '*' matches every item, and 'custom' matches 'customformat'. Any
        /// operator other than NotEqual means equality, and types are never matched by substring.
        /// </summary>
        private static bool MatchType(
            ClipboardSearchDocument document,
            ClipboardQueryClause clause)
        {
            var expected = NormalizeType(clause.Value);
            var actual = NormalizeType(document.ItemType);
            bool matches = expected switch
            {
                "all" or "*" => true,
                "text" or "文本" => actual == "text",
                "image" or "图片" => actual == "image",
                "file" or "文件" => actual == "file",
                "custom" or "customformat" or "自定义" => actual == "customformat",
                _ => string.Equals(
                    actual,
                    expected,
                    StringComparison.OrdinalIgnoreCase)
            };

            return clause.Operator == ClipboardQueryOperator.NotEqual
                ? !matches
                : matches;
        }

        /// <summary>
        /// Matches against both the full source path and its last segment, using the trimmed clause
        /// value. Example: for the path C:\Tools\app.exe the name is 'app.exe'. 'process:app' then
        /// matches by substring and 'process:=app.exe' matches by name, but 'process:=app' matches
        /// neither. NotEqual requires the value to differ from both.
        /// </summary>
        private static bool MatchProcess(
            ClipboardSearchDocument document,
            ClipboardQueryClause clause)
        {
            var expected = clause.Value.Trim();
            var path = document.SourceProcessPath ?? string.Empty;
            var name = document.ProcessName;
            return clause.Operator switch
            {
                ClipboardQueryOperator.Equal =>
                    string.Equals(path, expected, StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, expected, StringComparison.OrdinalIgnoreCase),
                ClipboardQueryOperator.NotEqual =>
                    !string.Equals(path, expected, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(name, expected, StringComparison.OrdinalIgnoreCase),
                _ =>
                    path.Contains(expected, StringComparison.OrdinalIgnoreCase) ||
                    name.Contains(expected, StringComparison.OrdinalIgnoreCase)
            };
        }

        /// <summary>
        /// Contains and Equal both test equality. A clause value that does not parse as a bool
        /// never matches, even with NotEqual.
        /// </summary>
        private static bool MatchBoolean(bool actual, ClipboardQueryClause clause)
        {
            if (!bool.TryParse(clause.Value, out var expected)) return false;
            return clause.Operator == ClipboardQueryOperator.NotEqual
                ? actual != expected
                : actual == expected;
        }

        /// <summary>
        /// Items without a text length, meaning every item that is not a text item, never match a
        /// length clause, whatever the operator. A plain 'len:10' means exactly 10, because Compare
        /// treats Contains as equality.
        /// </summary>
        private static bool MatchNumber(long? actual, ClipboardQueryClause clause)
        {
            if (actual == null) return false;
            if (!long.TryParse(
                clause.Value,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out var expected))
            {
                return false;
            }

            return Compare(actual.Value, expected, clause.Operator);
        }

        /// <summary>
        /// A date-only value with the default Contains operator matches the whole UTC day it names:
        /// with the midnight start S, any capture time in [S, S + 1 day) matches. With '=', or when
        /// a time of day is given, the comparison is to the exact tick, so '=' plus a bare date
        /// only matches captures made at midnight.
        /// </summary>
        private static bool MatchDate(DateTime actual, ClipboardQueryClause clause)
        {
            if (!DateTime.TryParse(
                clause.Value,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AdjustToUniversal |
                DateTimeStyles.AssumeUniversal,
                out var expected))
            {
                return false;
            }

            if (clause.Operator == ClipboardQueryOperator.Contains &&
                expected.TimeOfDay == TimeSpan.Zero)
            {
                var actualTicks = actual.ToUniversalTime().Ticks;
                var dayStart = expected.ToUniversalTime().Ticks;
                return actualTicks >= dayStart && actualTicks < dayStart + TimeSpan.TicksPerDay;
            }

            return Compare(
                actual.ToUniversalTime().Ticks,
                expected.ToUniversalTime().Ticks,
                clause.Operator);
        }

        /// <summary>
        /// Contains falls back to equality, because numbers and dates have no notion of a
        /// substring.
        /// </summary>
        private static bool Compare(
            long actual,
            long expected,
            ClipboardQueryOperator @operator) => @operator switch
            {
                ClipboardQueryOperator.Contains or ClipboardQueryOperator.Equal =>
                    actual == expected,
                ClipboardQueryOperator.NotEqual => actual != expected,
                ClipboardQueryOperator.GreaterThan => actual > expected,
                ClipboardQueryOperator.GreaterThanOrEqual => actual >= expected,
                ClipboardQueryOperator.LessThan => actual < expected,
                ClipboardQueryOperator.LessThanOrEqual => actual <= expected,
                _ => false
            };

        /// <summary>
        /// Trims and lowercases the value and maps the Chinese type names to their English forms,
        /// so document types and query values are compared in one form.
        /// </summary>
        private static string NormalizeType(string value) =>
            value.Trim().ToLowerInvariant() switch
            {
                "文本" => "text",
                "图片" => "image",
                "文件" => "file",
                "自定义" => "customformat",
                _ => value.Trim().ToLowerInvariant()
            };
    }

    /// <summary>
    /// Immutable, flattened view of one clipboard item plus its group, built only through Create,
    /// so matching never touches the item itself. Absent strings are null, except ProcessName,
    /// which is empty instead.
    /// </summary>
    public sealed class ClipboardSearchDocument
    {
        private ClipboardSearchDocument(
            string defaultText,
            string itemType,
            string? sourceProcessPath,
            string processName,
            string? groupId,
            string? groupTitle,
            string? title,
            string? text,
            string? url,
            bool hasUrl,
            int? length,
            DateTime capturedAtUtc)
        {
            DefaultText = defaultText;
            ItemType = itemType;
            SourceProcessPath = sourceProcessPath;
            ProcessName = processName;
            GroupId = groupId;
            GroupTitle = groupTitle;
            Title = title;
            Text = text;
            Url = url;
            HasUrl = hasUrl;
            Length = length;
            CapturedAtUtc = capturedAtUtc;
        }

        public string DefaultText { get; }
        public string ItemType { get; }
        public string? SourceProcessPath { get; }
        public string ProcessName { get; }
        public string? GroupId { get; }
        public string? GroupTitle { get; }
        public string? Title { get; }
        public string? Text { get; }
        public string? Url { get; }
        /// <summary>
        /// Derived from Url being present, not copied from the item.
        /// </summary>
        public bool HasUrl { get; }
        /// <summary>
        /// The length, in UTF-16 characters, of a text item's text; null for every other item kind.
        /// </summary>
        public int? Length { get; }
        public DateTime CapturedAtUtc { get; }

        /// <summary>
        /// Source paths and group values that are whitespace-only become null, and other source
        /// paths are trimmed. Only text items contribute Text, Url and Length, and only text and
        /// custom-format items contribute a Title.
        /// </summary>
        public static ClipboardSearchDocument Create(
            ClipboardItem item,
            ClipboardQueryContext? context = null)
        {
            ArgumentNullException.ThrowIfNull(item);
            var sourcePath = string.IsNullOrWhiteSpace(item.SourceProcessPath)
                ? null
                : item.SourceProcessPath.Trim();
            var processName = GetProcessName(sourcePath);
            var title = item switch
            {
                TextClipboardItem textEntry => NullIfEmpty(textEntry.Title),
                CustomFormatClipboardItem custom => NullIfEmpty(custom.Title),
                _ => null
            };
            var text = (item as TextClipboardItem)?.Text;
            // Url is taken only when the item reports having one, so the Url of a text item whose
            // HasUrl is false is not searched.
            var url = item is TextClipboardItem { HasUrl: true } textItem
                ? textItem.Url
                : null;

            return new ClipboardSearchDocument(
                CreateDefaultText(item),
                item.ItemType,
                sourcePath,
                processName,
                NullIfEmpty(context?.GroupId),
                NullIfEmpty(context?.GroupTitle),
                title,
                text,
                url,
                url != null,
                text?.Length,
                item.CapturedAtUtc);
        }

        /// <summary>
        /// Supplies the strings that text and regex clauses test; absent values are left out rather
        /// than passed as empty. Process yields the path before the name, and Group yields both the
        /// id and the title, so either can match.
        /// </summary>
        internal IEnumerable<string> GetTextValues(ClipboardQueryField field) => field switch
        {
            ClipboardQueryField.Search => [DefaultText],
            ClipboardQueryField.Process => ProcessName.Length == 0
                ? (SourceProcessPath == null ? [] : [SourceProcessPath])
                : (SourceProcessPath == null ? [ProcessName] : [SourceProcessPath, ProcessName]),
            ClipboardQueryField.Source => SourceProcessPath == null ? [] : [SourceProcessPath],
            ClipboardQueryField.Group =>
                new[] { GroupId, GroupTitle }
                    .Where(value => !string.IsNullOrWhiteSpace(value))
                    .Select(value => value!),
            ClipboardQueryField.Title => Title == null ? [] : [Title],
            ClipboardQueryField.Text => Text == null ? [] : [Text],
            ClipboardQueryField.Url => Url == null ? [] : [Url],
            _ => []
        };

        /// <summary>
        /// Builds the text that plain search terms look in: a text item's title and text, every
        /// file path, or a custom item's title plus each preview's title, description and action.
        /// Null previews are dropped by OfType. Images contribute no text, so plain terms never
        /// match them.
        /// </summary>
        private static string CreateDefaultText(ClipboardItem item) => item switch
        {
            TextClipboardItem text => JoinNonEmpty(text.Title, text.Text),
            FileClipboardItem file => JoinNonEmpty(file.FilePaths ?? []),
            ImageClipboardItem => string.Empty,
            CustomFormatClipboardItem custom => JoinNonEmpty(
                [
                    custom.Title,
                    ..(custom.PreviewItems ?? [])
                        .OfType<CustomFormatPreviewItem>()
                        .Select(preview => string.Join(
                            " ",
                            preview.Title,
                            preview.Description,
                            preview.Action))
                ]),
            _ => string.Empty
        };

        /// <summary>
        /// The cast makes the call bind to the IEnumerable overload. Without it, the call would
        /// pick this params overload again and recurse forever.
        /// </summary>
        private static string JoinNonEmpty(params string[] values) =>
            JoinNonEmpty((IEnumerable<string>)values);

        /// <summary>
        /// Null, empty and whitespace-only entries are dropped, so missing parts add no extra
        /// spaces. A preview whose three parts are all empty is dropped the same way.
        /// </summary>
        private static string JoinNonEmpty(IEnumerable<string> values) => string.Join(
            " ",
            values.Where(value => !string.IsNullOrWhiteSpace(value)));

        /// <summary>
        /// A non-blank value is returned as given, not trimmed.
        /// </summary>
        private static string? NullIfEmpty(string? value) =>
            string.IsNullOrWhiteSpace(value) ? null : value;

        /// <summary>
        /// Takes the last segment after splitting on both kinds of slash and dropping empty pieces,
        /// so 'C:\dir\tool.exe' gives 'tool.exe' and a trailing separator is ignored. The file
        /// extension is kept.
        /// </summary>
        private static string GetProcessName(string? sourceProcessPath)
        {
            if (string.IsNullOrWhiteSpace(sourceProcessPath)) return string.Empty;

            var parts = sourceProcessPath.Trim().Split(
                ['\\', '/'],
                StringSplitOptions.RemoveEmptyEntries);
            return parts.LastOrDefault() ?? string.Empty;
        }
    }
}
