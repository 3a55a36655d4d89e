/*
 * Tests ClipboardSettings.Read, which parses settings JSON, fills in defaults, repairs
 * out-of-range or duplicate values and reports through wasNormalized whether it changed anything.
 * It also tests CreateSnapshot, which copies the settings. Input that cannot be repaired throws a
 * Newtonsoft JsonException instead of being normalized.
 */
using Newtonsoft.Json;
using ValroTra.Clipboard;

namespace ValroTra.Tests.Clipboard;

public class ClipboardSettingsTests
{
    [Fact]
    public void Read_FirstStartFromEmptyObjectGivesDefaults()
    {
        // An empty object means a first start: defaults fill every field without counting as a
        // repair, so there is nothing to save.
        var settings = ClipboardSettings.Read("{}", out var wasNormalized);

        Assert.False(wasNormalized);
        Assert.Equal(1000, settings.MaxItems);
        Assert.Equal(new[] { "all", "text", "image", "file", "custom" }, settings.Filters.Select(filter => filter.Id));
        Assert.Empty(settings.IgnoredSourceExePaths);
        Assert.Empty(settings.SearchPresets);
        Assert.NotNull(settings.ClipboardPetSettings);
        Assert.True(settings.CaptureNotificationEnabled);
    }

    [Fact]
    public void Read_OlderFileIsRepairedAndMarkedForSaving()
    {
        // MaxItems and the paste delay are out of range, the ignored paths differ only by case and
        // spacing or are empty, the second preset repeats the first's query in different case, and
        // the third has no title.
        const string older = """
            {"MaxItems":50,"PasteBeforeSendDelayMs":5000,"OnlineWebsiteIconsEnabled":true,
             "IgnoredSourceExePaths":[" C:\\a.exe","c:\\A.EXE",""],
             "SearchPresets":[{"Id":"1","Title":" Links ","Query":"preset:url"},{"Id":"2","Title":"Again","Query":"PRESET:URL"},{"Title":"","Query":"x"}]}
            """;

        var settings = ClipboardSettings.Read(older, out var wasNormalized);

        Assert.True(wasNormalized);
        // MaxItems 50 is raised to 100, the delay 5000 is lowered to 2000, the paths reduce to one
        // trimmed entry, and only the first preset survives, with its title trimmed.
        Assert.Equal((100, 2000), (settings.MaxItems, settings.PasteBeforeSendDelayMs));
        Assert.Equal(new[] { @"C:\a.exe" }, settings.IgnoredSourceExePaths);
        Assert.Equal("Links", Assert.Single(settings.SearchPresets).Title);
        Assert.Equal(5, settings.Filters.Count);
    }

    /// <summary>
    /// Null filters, a null filter, a repeated property, a value of the wrong type and a top-level
    /// array all throw rather than being repaired.
    /// </summary>
    [Theory]
    [InlineData("{\"Filters\":null}")]
    [InlineData("{\"Filters\":[null]}")]
    [InlineData("{\"MaxItems\":1,\"MaxItems\":2}")]
    [InlineData("{\"OnlineWebsiteIconsEnabled\":\"yes\"}")]
    [InlineData("[]")]
    public void Read_RejectsUnusableSettings(string json)
    {
        Assert.ThrowsAny<JsonException>(() => ClipboardSettings.Read(json, out _));
    }

    [Fact]
    public void Snapshot_SharesNoCollections()
    {
        // Changing a filter title or the path list on the snapshot must leave the settings
        // untouched, so the snapshot copies both the collections and the filter objects in them.
        var settings = ClipboardSettings.Read("{}", out _);
        var snapshot = settings.CreateSnapshot();

        snapshot.Filters[0].Title = "changed";
        snapshot.IgnoredSourceExePaths.Add("x.exe");

        Assert.Equal("全部", settings.Filters[0].Title);
        Assert.Empty(settings.IgnoredSourceExePaths);
    }
}
