/*
 * Checks how many overview columns fit: 800 / 260 gives 3, capped by the group count at 2, while a
 * width under 260 or NaN still yields one column.
 */
using ValroTra.Clipboard.UI;

namespace ValroTra.Tests.ClipboardWindow;

public class ClipboardWindowLayoutTests
{
    [Theory]
    [InlineData(800, 5, 3)]
    [InlineData(800, 2, 2)]
    [InlineData(259, 5, 1)]
    [InlineData(double.NaN, 5, 1)]
    public void CalculateOverviewColumns_FitsGroupsInto260WideColumns(double width, int groups, int expected)
    {
        Assert.Equal(expected, ClipboardWindowLayoutController.CalculateOverviewColumns(width, groups));
    }
}
