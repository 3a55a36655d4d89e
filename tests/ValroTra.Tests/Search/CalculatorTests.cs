/*
 * Runs CalculatorSearchProvider through the shared runner and reads the ApplicationSearchTarget of
 * each result, and also calls the static formatting and evaluation helpers directly. One provider
 * with all three optional formats on is shared by the tests. SwitchedOffFormats builds its own
 * provider with every flag off.
 */
using ValroTra.Applications.Search;
using static ValroTra.Tests.Search.SearchRun;

namespace ValroTra.Tests.Search;

public class CalculatorTests
{
    private static readonly CalculatorSearchProvider Calculator = new(thousands: true, chineseUppercase: true, unitConversion: true);

    [Fact]
    public async Task Expression_GivesItsValueToCopy()
    {
        var update = await RunAsync("2*(3+4)", Calculator);

        var target = Target(update.Results[0]);
        Assert.Equal(ApplicationSearchResultKind.Calculation, target.Kind);
        Assert.Equal("14", target.Value);
        Assert.Equal("2*(3+4)", target.Query);
    }

    [Fact]
    public async Task UnitConversion_ConvertsBetweenUnitsOfOneCategory()
    {
        var update = await RunAsync("5 km to mi", Calculator);

        var item = Assert.Single(update.Results);
        Assert.StartsWith("3.10685", Target(item).Value);
        // The title carries more digits than the copied value is checked for. A conversion across
        // categories, length to mass here, gives no result rather than an error.
        Assert.Equal("5 km = 3.10685596119 mi", item.Title);
        Assert.Empty((await RunAsync("5 km to kg", Calculator)).Results);
    }

    [Theory]
    [InlineData("100℃转℉", "212")]
    [InlineData("-40 °C to °F", "-40")]
    [InlineData("1 GiB = MiB", "1024")]
    public async Task UnitConversion_ReadsSignedNumbersAndOtherSeparators(string query, string expected)
    {
        var update = await RunAsync(query, Calculator);

        Assert.Equal(expected, Target(Assert.Single(update.Results)).Value);
    }

    [Fact]
    public async Task BareNumber_GetsThousandsAndChineseUppercaseButNoPlainValue()
    {
        // ExpressionCalculator rejects a bare number such as "42", so no plain value appears. Only
        // the optional formats come back, thousands first.
        var values = (await RunAsync("1234.5", Calculator)).Results.Select(item => Target(item).Value).ToArray();

        Assert.Equal(["1,234.5", "壹仟贰佰叁拾肆元伍角整"], values);
    }

    [Theory]
    [InlineData(10001, "壹万零壹元整")]
    [InlineData(100010000, "壹亿零壹万元整")]
    [InlineData(1010.05, "壹仟零壹拾元零伍分")]
    [InlineData(0.3, "叁角整")]
    [InlineData(-2, "负贰元整")]
    public void ChineseUppercase_ReadsZerosOnce(double value, string expected)
    {
        // Per the cases, a run of zeros between nonzero digits is written once. For example, 10001
        // has three inner zeros but one zero character in the text.
        Assert.True(CalculationNumberFormatting.TryFormatChineseUppercase(value, out var text));
        Assert.Equal(expected, text);
    }

    [Fact]
    public async Task SwitchedOffFormats_AreLeftOut()
    {
        var provider = new CalculatorSearchProvider(thousands: false, chineseUppercase: false, unitConversion: false);

        // With thousands off, 3000 stays unseparated, and the single result is the plain value
        // titled with a leading equals sign.
        Assert.Equal("= 3000", Assert.Single((await RunAsync("1000*3", provider)).Results).Title);
        Assert.Empty((await RunAsync("5 km to mi", provider)).Results);
    }

    [Theory]
    [InlineData("42")]
    [InlineData("1/0")]
    [InlineData("(1+2")]
    public void ExpressionCalculator_RejectsBareNumbersAndInvalidInput(string expression)
    {
        // A rejected input leaves value at 0. Division by zero counts as a failure, not as
        // infinity.
        Assert.False(ExpressionCalculator.TryEvaluate(expression, out var value));
        Assert.Equal(0, value);
    }

    [Fact]
    public void FormatValue_HidesBinaryNoise()
    {
        // In double, 0.1 + 0.2 is 0.30000000000000004, yet it prints as 0.3. NaN formats as an
        // empty string.
        Assert.Equal("0.3", ExpressionCalculator.FormatValue(0.1 + 0.2));
        Assert.Equal("3", ExpressionCalculator.FormatValue(3.0000000000001));
        Assert.Equal(string.Empty, ExpressionCalculator.FormatValue(double.NaN));
    }
}
