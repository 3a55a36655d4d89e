/*
 * Parses a query such as "5 km to mi" into a number, a source unit and a target unit, then
 * converts between two units of the same category using a fixed table built once in the static
 * constructor. Each unit stores its size in its category's base unit, so a linear conversion is
 * value × source scale ÷ target scale. Temperatures ignore scales and convert through Celsius
 * instead. TryConvert splits the text at a separator, looks up the whole right side as the target
 * and the longest matching suffix of the left side as the source, and returns the first split
 * whose categories agree.
 */
using System.Text;

namespace ValroTra.Applications.Search;

/// <summary>根据内置的基准单位表，确定性地执行有限的单位换算。</summary>
internal static class UnitConversionCalculator
{
    /// <summary>
    /// TryConvert tries separators in this order and stops at the first split that converts, so
    /// multi-character phrases come before their single characters "转" and "到", and "to"/"in" come
    /// last because "in" is also the inch symbol.
    /// </summary>
    private static readonly string[] Separators = ["换算为", "换算成", "转换为", "转换成", "换成", "转成", "转为", "->", "=>", "→", "=", "转", "到", "to", "in"];
    /// <summary>
    /// ExactUnits holds every alias with ordinal case, while FoldedUnits holds only aliases
    /// registered with case folding, so data-size aliases such as "Mb" and "MB" can only match as
    /// typed.
    /// </summary>
    private static readonly Dictionary<string, Unit> ExactUnits = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Unit> FoldedUnits = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Every exact alias sorted longest first, so TryReadSource tries "km" before "m" on "5km".
    /// </summary>
    private static readonly string[] SourceAliases;

    static UnitConversionCalculator()
    {
        Add("长度", "mm", 0.001, "毫米", "millimeter", "millimeters");
        Add("长度", "cm", 0.01, "厘米", "公分", "centimeter", "centimeters");
        Add("长度", "m", 1, "米", "公尺", "meter", "meters", "metre", "metres");
        Add("长度", "km", 1000, "千米", "公里", "kilometer", "kilometers");
        Add("长度", "μm", 0.000001, "um", "微米");
        Add("长度", "nm", 0.000000001, "纳米");
        Add("长度", "in", 0.0254, "inch", "inches", "英寸");
        Add("长度", "ft", 0.3048, "foot", "feet", "英尺");
        Add("长度", "yd", 0.9144, "yard", "yards", "码");
        Add("长度", "mi", 1609.344, "mile", "miles", "英里");
        Add("长度", "海里", 1852, "nmi", "nautical mile", "nautical miles");
        // Their scales of 10/3, 1/3 and 1/30 metres make 1 丈 = 10 尺 = 100 寸.
        Add("长度", "丈", 10d / 3);
        Add("长度", "尺", 1d / 3);
        Add("长度", "寸", 1d / 30);

        Add("面积", "mm²", 0.000001, "mm2", "mm^2", "平方毫米");
        Add("面积", "cm²", 0.0001, "cm2", "cm^2", "平方厘米");
        Add("面积", "m²", 1, "m2", "m^2", "平方米", "平米");
        Add("面积", "km²", 1000000, "km2", "km^2", "平方千米", "平方公里");
        Add("面积", "ha", 10000, "公顷", "hectare", "hectares");
        Add("面积", "亩", 2000d / 3);
        Add("面积", "ft²", 0.09290304, "ft2", "ft^2", "平方英尺", "sq ft");
        Add("面积", "in²", 0.00064516, "in2", "in^2", "平方英寸", "sq in");
        Add("面积", "acre", 4046.8564224, "acres", "英亩");

        Add("体积", "mL", 0.000001, "毫升", "ml", "milliliter", "milliliters");
        Add("体积", "L", 0.001, "升", "liter", "liters", "litre", "litres");
        Add("体积", "mm³", 0.000000001, "mm3", "mm^3", "立方毫米");
        Add("体积", "cm³", 0.000001, "cm3", "cm^3", "立方厘米", "cc");
        Add("体积", "m³", 1, "m3", "m^3", "立方米", "方");
        Add("体积", "US gal", 0.003785411784, "美制加仑", "us gallon", "us gallons");
        Add("体积", "UK gal", 0.00454609, "英制加仑", "uk gallon", "uk gallons");

        Add("质量", "mg", 0.000001, "毫克", "milligram", "milligrams");
        Add("质量", "g", 0.001, "克", "gram", "grams");
        Add("质量", "kg", 1, "千克", "公斤", "kilogram", "kilograms");
        Add("质量", "t", 1000, "吨", "tonne", "tonnes", "metric ton");
        Add("质量", "斤", 0.5, "市斤");
        Add("质量", "两", 0.05, "市两");
        Add("质量", "lb", 0.45359237, "lbs", "磅", "pound", "pounds");
        Add("质量", "oz", 0.028349523125, "盎司", "ounce", "ounces");

        AddTemperature("°C", "C", "℃", "摄氏度", "摄氏", "celsius");
        AddTemperature("°F", "F", "℉", "华氏度", "华氏", "fahrenheit");
        AddTemperature("K", "开尔文", "开氏度", "kelvin");

        Add("时间", "ms", 0.001, "毫秒", "millisecond", "milliseconds");
        Add("时间", "s", 1, "秒", "秒钟", "sec", "second", "seconds");
        Add("时间", "min", 60, "分钟", "分", "minute", "minutes");
        Add("时间", "h", 3600, "小时", "时", "hr", "hour", "hours");
        Add("时间", "d", 86400, "天", "日", "day", "days");
        Add("时间", "周", 604800, "星期", "week", "weeks", "wk");

        // Data sizes use the byte as base: "B" has scale 1 and "bit" 0.125. These are registered
        // without case folding, so "b" and "B" stay distinct.
        AddData("B", 1, "byte", "bytes", "字节");
        AddData("bit", 0.125, "b", "bits", "比特", "位");
        string[] prefixes = ["k", "M", "G", "T", "P"];
        string[] binaryPrefixes = ["Ki", "Mi", "Gi", "Ti", "Pi"];
        string[] names = ["千字节", "兆字节", "吉字节", "太字节", "拍字节"];
        double scale = 1;
        double binaryScale = 1;
        // Each pass multiplies the decimal scale by 1000 and the binary scale by 1024. On the
        // third pass (G), GB = 1e9 bytes, Gbit = 1.25e8, GiB = 1073741824 and Gibit = 134217728.
        for (var index = 0; index < prefixes.Length; index++)
        {
            scale *= 1000;
            binaryScale *= 1024;
            var prefix = prefixes[index];
            AddData($"{prefix}B", scale, prefix == "k" ? "KB" : $"{prefix}byte", names[index]);
            // Both "{prefix}b" and its lowercase form are registered. For "k" the two coincide,
            // and the second write just stores the same unit again. For "M" it makes lowercase
            // "mb" mean megabit, not megabyte.
            AddData($"{prefix}bit", scale / 8, $"{prefix}b", prefix.ToLowerInvariant() + "b", prefix == "k" ? "Kb" : $"{prefix}bits");
            AddData($"{binaryPrefixes[index]}B", binaryScale);
            AddData($"{binaryPrefixes[index]}bit", binaryScale / 8, binaryPrefixes[index] + "b");
        }

        // Taken after all registrations, so it holds the NFKC-normalized keys.
        SourceAliases = ExactUnits.Keys.OrderByDescending(static alias => alias.Length).ToArray();
    }

    /// <summary>
    /// Returns false without throwing on null, blank, or over-512-character input, on text that
    /// cannot be normalized, and when no split yields two known units of one category.
    /// </summary>
    public static bool TryConvert(string query, out UnitConversionResult? result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(query) || query.Length > 512) return false;
        string text;
        // NFKC folds full-width characters and compatibility forms such as "²" to "2", matching
        // how Register normalized the aliases. Normalize throws ArgumentException on invalid text
        // such as a lone surrogate.
        try { text = query.Normalize(NormalizationForm.FormKC).Trim(); }
        catch (ArgumentException) { return false; }

        foreach (var separator in Separators)
        {
            // LastIndexOf searches backward from position, and position then moves just before
            // each hit, so occurrences are tried right to left. A hit at index 0 ends the scan
            // because the source would be empty.
            var position = text.Length - 1;
            while (position > 0)
            {
                var index = text.LastIndexOf(separator, position, StringComparison.OrdinalIgnoreCase);
                if (index <= 0) break;
                position = index - 1;
                // A separator at the very end leaves no target text.
                if (index + separator.Length >= text.Length) continue;
                var latinSeparator = separator is "to" or "in";
                // "to" and "in" must have whitespace on both sides, so "1 inch" or "1 min" is not
                // split inside a word.
                if (latinSeparator && (!char.IsWhiteSpace(text[index - 1]) || !char.IsWhiteSpace(text[index + separator.Length]))) continue;

                var sourceText = text[..index].Trim();
                var targetText = text[(index + separator.Length)..].Trim();
                // An unknown target, or a source that cannot be read, moves on to the next earlier
                // occurrence of the separator.
                if (!TryGetUnit(targetText, out var target) || !TryReadSource(sourceText, out var value, out var source))
                {
                    continue;
                }
                if (source.Category != target.Category) continue;

                double converted;
                if (source.Category == "温度")
                {
                    // Unlike a failed split, a temperature below absolute zero ends the whole call
                    // with false instead of trying other splits.
                    if (!TryConvertTemperature(value, source, target, out converted)) return false;
                }
                else
                {
                    // For example, 5 km to mi gives 5 × (1000 ÷ 1609.344) ≈ 3.107.
                    converted = value * (source.Scale / target.Scale);
                    if (!double.IsFinite(converted)) return false;
                }
                result = new UnitConversionResult(value, source.Symbol, converted, target.Symbol, source.Category);
                return true;
            }
        }
        return false;
    }

    private static bool TryConvertTemperature(double value, Unit source, Unit target, out double converted)
    {
        converted = 0;
        // Rejects values below absolute zero on the source scale; kelvin's floor is 0.
        var absoluteMinimum = source.Symbol switch { "°C" => -273.15, "°F" => -459.67, _ => 0.0 };
        if (value < absoluteMinimum) return false;
        if (source.Symbol == target.Symbol)
        {
            converted = value;
            return true;
        }
        // Goes through Celsius: 212 °F → (212 − 32) × 5/9 = 100 °C → 373.15 K.
        var celsius = source.Symbol switch { "°F" => (value - 32) * (5d / 9), "K" => value - 273.15, _ => value };
        converted = target.Symbol switch { "°F" => celsius * 1.8 + 32, "K" => celsius + 273.15, _ => celsius };
        // Rounding on the way through Celsius can leave a tiny negative kelvin value near absolute
        // zero; it is snapped to 0.
        if (target.Symbol == "K" && converted < 0 && converted > -0.0000000001) converted = 0;
        return double.IsFinite(converted);
    }

    private static bool TryReadSource(string sourceText, out double value, out Unit source)
    {
        // The alias must be a proper suffix, so the number part is not empty. A suffix matched
        // case-insensitively is looked up again through TryGetUnit, so a data alias in the wrong
        // case fails and a shorter alias is tried. The text before the alias must pass
        // CalculationNumberFormatting.TryEvaluate.
        foreach (var alias in SourceAliases)
        {
            if (sourceText.Length <= alias.Length || !sourceText.EndsWith(alias, StringComparison.OrdinalIgnoreCase)) continue;
            if (!TryGetUnit(sourceText[^alias.Length..], out source)) continue;
            if (CalculationNumberFormatting.TryEvaluate(sourceText[..^alias.Length].Trim(), out value)) return true;
        }
        value = 0;
        // Only meaningful when true is returned.
        source = null!;
        return false;
    }

    private static bool TryGetUnit(string alias, out Unit unit)
    {
        // The exact lookup runs first, so a case-sensitive data unit wins over a folded match.
        return ExactUnits.TryGetValue(alias, out unit!) || FoldedUnits.TryGetValue(alias, out unit!);
    }

    private static void Add(string category, string symbol, double scale, params string[] aliases)
    {
        Register(new Unit(category, symbol, scale), foldCase: true, aliases);
    }

    private static void AddTemperature(string symbol, params string[] aliases)
    {
        Register(new Unit("温度", symbol, 1), foldCase: true, aliases);
    }

    private static void AddData(string symbol, double scale, params string[] aliases)
    {
        Register(new Unit("数据大小", symbol, scale), foldCase: false, aliases);
    }

    /// <summary>
    /// The symbol is registered along with its aliases, and each key is NFKC-normalized, so "m²" is
    /// stored as "m2". Indexer assignment means a later registration of the same key replaces the
    /// earlier one.
    /// </summary>
    private static void Register(Unit unit, bool foldCase, IEnumerable<string> aliases)
    {
        foreach (var alias in aliases.Prepend(unit.Symbol))
        {
            var normalized = alias.Normalize(NormalizationForm.FormKC);
            ExactUnits[normalized] = unit;
            if (foldCase) FoldedUnits[normalized] = unit;
        }
    }

    /// <summary>
    /// Scale is the unit's size in its category's base unit; temperatures always get 1, which
    /// TryConvert never reads.
    /// </summary>
    private sealed record Unit(string Category, string Symbol, double Scale);
}
