/*
 * Offers the results of a typed calculation: the value of an arithmetic expression, the same value
 * with thousands separators or as a Chinese uppercase amount, and a unit conversion such as
 * "5 km to mi". A bare number gets only its formatted forms, since its plain value is the query
 * itself. Every result copies its value and carries the query, so it always matches it.
 */
using ValroTra.UI.Windows;

namespace ValroTra.Applications.Search;

/// <summary>计算、千分位、中文大写与单位换算结果。</summary>
public sealed class CalculatorSearchProvider : ISearchProvider
{
    private readonly bool _thousands;
    private readonly bool _chineseUppercase;
    private readonly bool _unitConversion;

    public CalculatorSearchProvider(
        bool thousands = true,
        bool chineseUppercase = true,
        bool unitConversion = true,
        int priority = 90)
    {
        _thousands = thousands;
        _chineseUppercase = chineseUppercase;
        _unitConversion = unitConversion;
        Priority = priority;
    }

    public string Id => SearchSourceOrder.Calculator;

    public int Priority { get; }

    public Task<IReadOnlyList<SearchResultItem>> SearchAsync(SearchRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        cancellationToken.ThrowIfCancellationRequested();
        var query = request.Query.Trim();
        var results = new List<SearchResultItem>();
        if (query.Length == 0)
        {
            return Task.FromResult<IReadOnlyList<SearchResultItem>>(results);
        }

        if (CalculationNumberFormatting.TryEvaluate(query, out var value))
        {
            var plain = ExpressionCalculator.FormatValue(value);
            if (ExpressionCalculator.TryEvaluate(query, out _))
            {
                results.Add(CreateItem("= " + plain, plain, query, "计算结果", "计算"));
            }

            if (_thousands && CalculationNumberFormatting.TryFormatThousands(value, out var grouped) && grouped != plain)
            {
                results.Add(CreateItem(grouped, grouped, query, "千分位格式", "计算"));
            }

            if (_chineseUppercase && CalculationNumberFormatting.TryFormatChineseUppercase(value, out var uppercase))
            {
                results.Add(CreateItem(uppercase, uppercase, query, "中文大写金额", "计算"));
            }
        }
        else if (_unitConversion && UnitConversionCalculator.TryConvert(query, out var conversion) && conversion is not null)
        {
            var converted = CalculationNumberFormatting.Format(conversion.Value);
            results.Add(CreateItem(
                $"{CalculationNumberFormatting.Format(conversion.SourceValue)} {conversion.SourceUnit} = {converted} {conversion.TargetUnit}",
                converted,
                query,
                conversion.Category + "换算",
                "换算"));
        }

        return Task.FromResult<IReadOnlyList<SearchResultItem>>(results);
    }

    private static SearchResultItem CreateItem(string title, string value, string query, string description, string dataType)
        => new(title, new ApplicationSearchTarget(ApplicationSearchResultKind.Calculation, value, query))
        {
            Description = description,
            DataType = dataType,
            Hint = "复制",
            Icon = "fa:Solid_Calculator:#498A77",
            StableKey = $"calculator:{description}",
            Keywords = [query, value]
        };
}
