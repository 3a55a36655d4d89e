/*
 * String keys for the config, clipboard and common state sections, and flags that combine them;
 * for example, Config | Common is 5.
 */
using ValroTra.Utilities;

namespace ValroTra.Clipboard.Storage;

internal static class ClipboardStateKeys
{
    public const string Config = "config";
    public const string Clipboard = "clipboard";
    public const string Common = "common";
}

[Flags]
internal enum ClipboardStateSections
{
    None = 0,
    Config = 1,
    Clipboard = 2,
    Common = 4
}
