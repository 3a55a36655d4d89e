/*
 * Checks ClipboardPetSettings: Normalize cleans the count and hide rules and reports whether
 * anything changed, and ShouldHide matches a foreground window against the rules.
 */
using ValroTra.Clipboard.Pet;
using ValroTra.Utilities.Win32;

namespace ValroTra.Tests.Pet;

public class PetSettingsTests
{
    /// <summary>
    /// Builds a window record whose exe name and process name are derived from the path.
    /// </summary>
    private static ForegroundWindowInfo Window(string path) => new()
    {
        Handle = 1,
        ExePath = path,
        ExeName = System.IO.Path.GetFileName(path),
        ProcessName = System.IO.Path.GetFileNameWithoutExtension(path),
    };

    [Fact]
    public void Normalize_ClampsCountAndDropsEmptyAndDuplicateRules()
    {
        var settings = new ClipboardPetSettings
        {
            RecentItemCount = 25,
            HiddenApplications =
            [
                new ClipboardPetHideRule { ExePath = " C:/Tools/Game.exe " },
                new ClipboardPetHideRule { ExePath = "c:/tools/game.exe" },
                new ClipboardPetHideRule(),
                null!,
            ]
        };

        // Normalize returns true because it changed something.
        Assert.True(settings.Normalize());
        // 25 is clamped to 10.
        Assert.Equal(10, settings.RecentItemCount);
        // The two paths differ only in case and surrounding spaces, so one rule remains; the empty
        // rule and the null are dropped.
        var rule = Assert.Single(settings.HiddenApplications);
        // The exe and process names are filled in from the path.
        Assert.Equal("Game.exe", rule.ExeName);
        Assert.Equal("Game", rule.ProcessName);
        // A second pass finds nothing to change.
        Assert.False(settings.Normalize());
    }

    [Fact]
    public void ShouldHide_MatchesByPathThenExeThenProcess()
    {
        var settings = new ClipboardPetSettings
        {
            HiddenApplications =
            [
                ClipboardPetHideRule.FromWindow(Window(@"C:\A\game.exe"))!,
                new ClipboardPetHideRule { ProcessName = "player" },
            ]
        };

        // Path matching ignores case.
        Assert.True(settings.ShouldHide(Window(@"c:\a\GAME.exe")));
        // Once both sides have a path, the path alone decides.
        Assert.False(settings.ShouldHide(Window(@"D:\game.exe")));
        // A rule with only a process name matches a pathless window, ignoring case.
        Assert.True(settings.ShouldHide(new ForegroundWindowInfo { Handle = 2, ProcessName = "Player" }));
        // An empty window matches no rule.
        Assert.False(settings.ShouldHide(ForegroundWindowInfo.Empty));
    }
}
