/*
 * Checks Hotkey's reading of the settings string, the form it writes back, and whether a
 * combination may be registered globally. Reading tolerates spaces, case, modifier order and
 * aliases such as control and D1. Anything unreadable becomes Hotkey.None. Writing uses a fixed
 * modifier order, so the written text reads back to the same hotkey.
 */
using ValroTra.UI.Hotkeys;

namespace ValroTra.Tests.UiInfrastructure;

/// <summary>
/// The clipboard's toggle-window hotkey as its settings store it: read, registered, written back.
/// </summary>
public class HotkeyTests
{
    [Theory]
    [InlineData("Ctrl+Alt+V", HotkeyModifiers.Control | HotkeyModifiers.Alt, 0x56u, "Ctrl+Alt+V")]
    [InlineData(" alt + control + v ", HotkeyModifiers.Control | HotkeyModifiers.Alt, 0x56u, "Ctrl+Alt+V")]
    [InlineData("Win+Shift+F12", HotkeyModifiers.Shift | HotkeyModifiers.Windows, 0x7Bu, "Shift+Win+F12")]
    [InlineData("Ctrl+D1", HotkeyModifiers.Control, 0x31u, "Ctrl+1")]
    [InlineData("Ctrl+-", HotkeyModifiers.Control, 0xBDu, "Ctrl+-")]
    public void SettingsString_ReadsAndWritesBack(string text, HotkeyModifiers modifiers, uint virtualKey, string written)
    {
        var hotkey = Hotkey.ParseConfigStringOrNone(text);

        Assert.Equal(modifiers, hotkey.Modifiers);
        Assert.Equal(virtualKey, hotkey.VirtualKey);
        Assert.Equal(written, hotkey.ToConfigString());
        // Writing and then reading again gives an equal value.
        Assert.Equal(hotkey, Hotkey.ParseConfigStringOrNone(hotkey.ToConfigString()));
    }

    /// <summary>
    /// A key before its modifier, a repeated modifier, or a missing or unknown key all give None
    /// rather than a partial hotkey.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("Ctrl+")]
    [InlineData("Ctrl+Alt")]
    [InlineData("Ctrl+NoSuchKey")]
    [InlineData("V+Ctrl")]
    [InlineData("Ctrl+Ctrl+V")]
    public void UnreadableString_IsNone(string? text)
    {
        var hotkey = Hotkey.ParseConfigStringOrNone(text);

        Assert.Equal(Hotkey.None, hotkey);
        Assert.True(hotkey.IsEmpty);
        Assert.Equal(string.Empty, hotkey.ToConfigString());
    }

    /// <summary>
    /// A bare key or Shift alone qualifies only when extra modifiers are reported, while F9
    /// qualifies alone. The empty hotkey fails even with extra modifiers.
    /// </summary>
    [Theory]
    [InlineData("Ctrl+Shift+V", false, true)]
    [InlineData("F9", false, true)]
    [InlineData("V", false, false)]
    [InlineData("Shift+V", false, false)]
    [InlineData("V", true, true)]
    [InlineData("", true, false)]
    public void RegistrationCheck_NeedsASystemModifierOrAFunctionKey(string text, bool hasExtraModifiers, bool expected)
    {
        Assert.Equal(expected, Hotkey.ParseConfigStringOrNone(text).CanRegisterGlobalHotkey(hasExtraModifiers));
    }
}
