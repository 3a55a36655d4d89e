/*
 * Turns a typed arithmetic string into a double and formats that double for display. TryEvaluate
 * normalizes the text, rejects empty, overlong or operator-free input, and hands the rest to a
 * recursive-descent Parser. The Parser walks one shared cursor over the text, from lowest to
 * highest precedence: sum, product, sign, power, then bracket or number. Division by zero, bad
 * syntax and non-finite values surface as FormatException or OverflowException. TryParse turns
 * those exceptions into a false result, so callers only see a bool.
 */
using System.Globalization;
using System.Text;

namespace ValroTra.Applications.Search;

/// <summary>
/// Evaluates compact arithmetic expressions without spawning a process or executing dynamic code.
/// Culture-specific separators are deliberately excluded so the result is the same on every PC.
/// </summary>
public static class ExpressionCalculator
{
    /// <summary>
    /// Besides limiting work per keystroke, this cap bounds recursion through chains of unary
    /// signs, which MaximumNestingDepth does not count.
    /// </summary>
    private const int MaximumExpressionLength = 256;
    private const int MaximumNestingDepth = 32;

    /// <summary>
    /// On every failure path value is reset to 0, so callers never see a partial result.
    /// </summary>
    public static bool TryEvaluate(string? expression, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(expression))
        {
            return false;
        }

        string normalized;
        try
        {
            // FormKC folds compatibility characters such as fullwidth digits and operators into
            // ASCII. The replacements then map typographic multiply, divide, minus and en dash
            // onto the parser's operators. Normalize throws ArgumentException on invalid Unicode
            // such as a lone surrogate.
            normalized = expression
                .Normalize(NormalizationForm.FormKC)
                .Trim()
                .Replace('×', '*')
                .Replace('÷', '/')
                .Replace('−', '-')
                .Replace('–', '-');
        }
        catch (ArgumentException)
        {
            return false;
        }
        // A bare number like "42" or "1e5" holds no operator, so it is not treated as a
        // calculation. "-5" or "(7)" passes this check.
        if (normalized.Length == 0 || normalized.Length > MaximumExpressionLength || !ContainsOperator(normalized))
        {
            return false;
        }

        var parser = new Parser(normalized);
        // Parser.TryParse already checks finiteness. The check here keeps the public contract
        // independent of it.
        if (!parser.TryParse(out value) || !double.IsFinite(value))
        {
            value = 0;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Returns an empty string for NaN or infinity, so the caller shows nothing rather than a
    /// symbol.
    /// </summary>
    public static string FormatValue(double value)
    {
        if (!double.IsFinite(value))
        {
            return string.Empty;
        }

        var rounded = Math.Round(value);
        // 2^53−1 is the largest integer range doubles hold exactly. For example, 3.0000000000001
        // differs from 3 by 1e-13, so it prints as "3". A huge value like 1e20 falls through to
        // G15.
        if (Math.Abs(value - rounded) <= 1e-12 && Math.Abs(rounded) <= 9_007_199_254_740_991d)
        {
            return rounded.ToString("0", CultureInfo.InvariantCulture);
        }
        // G15 hides binary noise: 0.1+0.2 yields 0.30000000000000004, which prints as "0.3".
        return value.ToString("G15", CultureInfo.InvariantCulture);
    }

    private static bool ContainsOperator(string expression)
    {
        foreach (var character in expression)
        {
            if (character is '+' or '-' or '*' or '/' or '^' or '%' or '(' or ')')
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Each Parse method handles one precedence level and calls the next-higher one for its
    /// operands. _position and _depth are shared state, so an instance serves a single parse.
    /// </summary>
    private sealed class Parser(string text)
    {
        private readonly string _text = text;
        private int _position;
        private int _depth;

        public bool TryParse(out double value)
        {
            value = 0;
            try
            {
                value = ParseExpression();
                SkipWhiteSpace();
                // Requiring the cursor at the end rejects trailing text. In "2+3)" the unmatched
                // ')' is left unconsumed, so the result is false.
                return _position == _text.Length && double.IsFinite(value);
            }
            catch (FormatException)
            {
                value = 0;
                return false;
            }
            catch (OverflowException)
            {
                value = 0;
                return false;
            }
        }

        /// <summary>
        /// The loop folds left to right, so 10-3-2 evaluates as (10-3)-2 = 5.
        /// </summary>
        private double ParseExpression()
        {
            var value = ParseTerm();
            while (true)
            {
                SkipWhiteSpace();
                if (TryConsume('+'))
                {
                    value = EnsureFinite(value + ParseTerm());
                    continue;
                }
                if (TryConsume('-'))
                {
                    value = EnsureFinite(value - ParseTerm());
                    continue;
                }
                return value;
            }
        }

        private double ParseTerm()
        {
            var value = ParseUnary();
            while (true)
            {
                SkipWhiteSpace();
                if (TryConsume('*'))
                {
                    value = EnsureFinite(value * ParseUnary());
                    continue;
                }
                if (TryConsume('/'))
                {
                    var divisor = ParseUnary();
                    // The comparison also matches negative zero, so "1/-0" is rejected instead of
                    // yielding negative infinity.
                    if (divisor == 0)
                    {
                        throw new FormatException("除数不能为零。");
                    }
                    value = EnsureFinite(value / divisor);
                    continue;
                }
                if (TryConsume('%'))
                {
                    var divisor = ParseUnary();
                    if (divisor == 0)
                    {
                        throw new FormatException("除数不能为零。");
                    }
                    // C# remainder on doubles keeps the dividend's sign: -7 % 3 gives -1, and 7.5
                    // % 2 gives 1.5.
                    value = EnsureFinite(value % divisor);
                    continue;
                }
                return value;
            }
        }

        /// <summary>
        /// A sign applies after the power is computed, so -2^2 is -(2^2) = -4. A leading '+' is
        /// simply dropped.
        /// </summary>
        private double ParseUnary()
        {
            SkipWhiteSpace();
            if (TryConsume('+'))
            {
                return ParseUnary();
            }
            if (TryConsume('-'))
            {
                return EnsureFinite(-ParseUnary());
            }
            return ParsePower();
        }

        private double ParsePower()
        {
            var value = ParsePrimary();
            SkipWhiteSpace();
            if (!TryConsume('^'))
            {
                return value;
            }
            // Power is right-associative.
            var exponent = ParseUnary();
            // Reading the exponent through ParseUnary allows signed exponents (2^-1 = 0.5) and
            // chains: 2^3^2 = 2^9 = 512.
            return EnsureFinite(Math.Pow(value, exponent));
        }

        private double ParsePrimary()
        {
            SkipWhiteSpace();
            if (TryConsume('('))
            {
                // Only open brackets count toward depth, so 33 nested '(' fail even well under the
                // length cap.
                if (++_depth > MaximumNestingDepth)
                {
                    throw new FormatException("表达式嵌套过深。");
                }
                var value = ParseExpression();
                SkipWhiteSpace();
                if (!TryConsume(')'))
                {
                    throw new FormatException("缺少右括号。");
                }
                _depth--;
                return value;
            }
            return ParseNumber();
        }

        /// <summary>
        /// Accepts "5", "5.", ".5" and an optional exponent such as "2.5e-3". A lone "." has no
        /// digit and fails.
        /// </summary>
        private double ParseNumber()
        {
            SkipWhiteSpace();
            var start = _position;
            var hasDigit = false;
            while (_position < _text.Length && char.IsDigit(_text[_position]))
            {
                hasDigit = true;
                _position++;
            }
            if (_position < _text.Length && _text[_position] == '.')
            {
                _position++;
                while (_position < _text.Length && char.IsDigit(_text[_position]))
                {
                    hasDigit = true;
                    _position++;
                }
            }
            if (!hasDigit)
            {
                throw new FormatException("需要数字。");
            }

            if (_position < _text.Length && (_text[_position] == 'E' || _text[_position] == 'e'))
            {
                var exponentStart = _position++;
                if (_position < _text.Length && (_text[_position] == '+' || _text[_position] == '-'))
                {
                    _position++;
                }
                var digitsStart = _position;
                while (_position < _text.Length && char.IsDigit(_text[_position]))
                {
                    _position++;
                }
                if (digitsStart == _position)
                {
                    _position = exponentStart;
                    throw new FormatException("指数格式无效。");
                }
            }

            // A literal like "1e400" parses to infinity here, and EnsureFinite then turns it into
            // an OverflowException.
            if (!double.TryParse(
                _text[start.._position],
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var result))
            {
                throw new FormatException("数字格式无效。");
            }
            return EnsureFinite(result);
        }

        /// <summary>
        /// Skipping whitespace first lets every caller match operators regardless of spacing, e.g.
        /// "2 *  3".
        /// </summary>
        private bool TryConsume(char expected)
        {
            SkipWhiteSpace();
            if (_position >= _text.Length || _text[_position] != expected)
            {
                return false;
            }
            _position++;
            return true;
        }

        private void SkipWhiteSpace()
        {
            while (_position < _text.Length && char.IsWhiteSpace(_text[_position]))
            {
                _position++;
            }
        }

        /// <summary>
        /// Converting non-finite intermediates into OverflowException stops the parse at the first
        /// overflow. Parser.TryParse then catches it and returns false.
        /// </summary>
        private static double EnsureFinite(double value)
        {
            if (!double.IsFinite(value))
            {
                throw new OverflowException("表达式结果超出数值范围。");
            }
            return value;
        }
    }
}
