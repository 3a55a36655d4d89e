using ValroTra.Applications.Search;

namespace ValroTra.Tests;

public class CalculatorTests
{
    [Theory]
    [InlineData("2*(3+4)", 14)]
    [InlineData("２×３", 6)]
    [InlineData("-5", -5)]
    public void TryEvaluate_ComputesExpressions(string expression, double expected)
    {
        Assert.True(ExpressionCalculator.TryEvaluate(expression, out var value));
        Assert.Equal(expected, value, 9);
    }

    [Theory]
    [InlineData("42")]
    [InlineData("1/0")]
    [InlineData("(1+2")]
    public void TryEvaluate_RejectsBareNumbersAndInvalidInput(string expression)
    {
        Assert.False(ExpressionCalculator.TryEvaluate(expression, out var value));
        Assert.Equal(0, value);
    }

    [Fact]
    public void FormatValue_HidesBinaryNoise()
    {
        Assert.Equal("0.3", ExpressionCalculator.FormatValue(0.1 + 0.2));
        Assert.Equal("3", ExpressionCalculator.FormatValue(3.0000000000001));
        Assert.Equal(string.Empty, ExpressionCalculator.FormatValue(double.NaN));
    }
}
