/*
 * Tests that TextInputDialogOptions.GetValidationError runs the required check before the
 * validator and falls back to fixed messages for a blank required message or a throwing validator.
 */
using ValroTra.UI.Windows;

namespace ValroTra.Tests.Windows;

public class TextInputDialogOptionsTests
{
    [Fact]
    public void GetValidationError_RequiredCheckRunsBeforeTheValidator()
    {
        var validatorCalled = false;
        var options = new TextInputDialogOptions
        {
            IsRequired = true,
            RequiredErrorMessage = " ",
            Validator = _ => { validatorCalled = true; return null; },
        };

        // Whitespace-only input counts as empty. The blank RequiredErrorMessage is replaced by the
        // default text, and the validator is never reached.
        Assert.Equal("请输入内容。", options.GetValidationError("   "));
        Assert.False(validatorCalled);
        // " a " passes the required check, reaches the validator and is accepted.
        Assert.Null(options.GetValidationError(" a "));
        Assert.True(validatorCalled);
    }

    [Theory]
    [InlineData("taken", "名称已存在")]
    [InlineData("free", null)]
    [InlineData("throw", "无法验证输入内容，请重试。")]
    public void GetValidationError_ReportsTheValidatorsMessage(string value, string? expected)
    {
        var options = new TextInputDialogOptions
        {
            Validator = text => text switch
            {
                "taken" => "名称已存在",
                "blank" => "  ",
                "throw" => throw new InvalidOperationException(),
                _ => null,
            },
        };

        // A throwing validator does not propagate; the caller gets a fixed retry message.
        Assert.Equal(expected, options.GetValidationError(value));
    }
}
