/*
 * Reads a number or an arithmetic expression and formats a computed value for display: plain, with
 * thousands separators, or as a Chinese uppercase amount (元角分). Unlike ExpressionCalculator, a bare
 * or signed number such as "5" or "-40" is accepted, because a unit conversion starts from one.
 */
using System.Globalization;
using System.Text;

namespace ValroTra.Applications.Search;

/// <summary>计算结果的数字读取与格式化：普通、千分位和中文大写金额。</summary>
internal static class CalculationNumberFormatting
{
    private const string Digits = "零壹贰叁肆伍陆柒捌玖";
    private static readonly string[] DigitUnits = ["", "拾", "佰", "仟"];
    private static readonly string[] SectionUnits = ["", "万", "亿"];

    /// <summary>
    /// 读取普通数字（允许正负号与千分位逗号），否则按算式求值；都不成立时返回 false 且值为 0。
    /// </summary>
    public static bool TryEvaluate(string? text, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        string normalized;
        try
        {
            normalized = text.Normalize(NormalizationForm.FormKC).Trim().Replace('−', '-');
        }
        catch (ArgumentException)
        {
            return false;
        }

        if (double.TryParse(
                normalized,
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture,
                out value) && double.IsFinite(value))
        {
            return true;
        }

        return ExpressionCalculator.TryEvaluate(normalized, out value);
    }

    /// <summary>以 12 位有效数字显示，隐藏换算中的二进制误差。</summary>
    public static string Format(double value)
        => double.IsFinite(value)
            ? ExpressionCalculator.FormatValue(double.Parse(value.ToString("G12", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture))
            : string.Empty;

    /// <summary>加千分位逗号，如 1234567.5 → 1,234,567.5；科学计数法表示的值返回 false。</summary>
    public static bool TryFormatThousands(double value, out string text)
    {
        text = string.Empty;
        string plain = ExpressionCalculator.FormatValue(value);
        if (plain.Length == 0
            || plain.Contains('E', StringComparison.OrdinalIgnoreCase)
            || !decimal.TryParse(plain, NumberStyles.Float, CultureInfo.InvariantCulture, out decimal number))
        {
            return false;
        }

        text = number.ToString("#,0.###############", CultureInfo.InvariantCulture);
        return true;
    }

    /// <summary>
    /// 转为中文大写金额，四舍五入到分，如 1234.5 → 壹仟贰佰叁拾肆元伍角整；绝对值须小于一万亿。
    /// </summary>
    public static bool TryFormatChineseUppercase(double value, out string text)
    {
        text = string.Empty;
        if (!double.IsFinite(value) || Math.Abs(value) >= 1e12)
        {
            return false;
        }

        long cents = (long)Math.Round(Math.Abs(value) * 100, MidpointRounding.AwayFromZero);
        long integer = cents / 100;
        int jiao = (int)(cents / 10 % 10);
        int fen = (int)(cents % 10);
        var builder = new StringBuilder(cents > 0 && value < 0 ? "负" : string.Empty);
        if (integer > 0 || cents == 0)
        {
            builder.Append(FormatInteger(integer)).Append('元');
        }

        if (jiao > 0)
        {
            builder.Append(Digits[jiao]).Append('角');
        }
        else if (fen > 0 && integer > 0)
        {
            builder.Append('零');
        }

        if (fen > 0)
        {
            builder.Append(Digits[fen]).Append('分');
        }
        else
        {
            builder.Append('整');
        }

        text = builder.ToString();
        return true;
    }

    /// <summary>按四位一节读出整数，节内与节间的连续零只读一个“零”。</summary>
    private static string FormatInteger(long number)
    {
        if (number == 0)
        {
            return "零";
        }

        var sections = new List<int>();
        for (; number > 0; number /= 10000)
        {
            sections.Add((int)(number % 10000));
        }

        var builder = new StringBuilder();
        bool pendingZero = false;
        for (int index = sections.Count - 1; index >= 0; index--)
        {
            int section = sections[index];
            if (section == 0)
            {
                pendingZero = builder.Length > 0;
                continue;
            }

            if (pendingZero || (builder.Length > 0 && section < 1000))
            {
                builder.Append('零');
            }

            pendingZero = false;
            bool started = false;
            bool zeroInSection = false;
            for (int position = 3; position >= 0; position--)
            {
                int digit = section / (int)Math.Pow(10, position) % 10;
                if (digit == 0)
                {
                    zeroInSection = started;
                    continue;
                }

                started = true;

                if (zeroInSection)
                {
                    builder.Append('零');
                    zeroInSection = false;
                }

                builder.Append(Digits[digit]).Append(DigitUnits[position]);
            }

            builder.Append(SectionUnits[index]);
        }

        return builder.ToString();
    }
}
