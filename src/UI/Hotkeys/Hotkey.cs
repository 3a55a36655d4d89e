/*
 * A global hotkey as the settings store it: modifiers plus one Win32 virtual key. The config string
 * is the modifiers in the fixed order Ctrl, Alt, Shift, Win, then the key, joined by '+', such as
 * "Ctrl+Alt+V"; parsing ignores case and spaces, accepts the modifiers in any order, and turns any
 * string it can't read into None. The modifier values are those RegisterHotKey takes. Only plain
 * .NET types are used, so the rules hold without a desktop runtime.
 */
namespace ValroTra.UI.Hotkeys;

/// <summary>
/// 全局快捷键修饰键，数值与 RegisterHotKey 的 MOD_* 相同。
/// </summary>
[Flags]
public enum HotkeyModifiers : uint
{
    None = 0,
    Alt = 0x0001,
    Control = 0x0002,
    Shift = 0x0004,
    Windows = 0x0008,
}

/// <summary>
/// 全局快捷键：修饰键与虚拟键码。
/// </summary>
public readonly record struct Hotkey(HotkeyModifiers Modifiers, uint VirtualKey)
{
    private static readonly (HotkeyModifiers Modifier, string Name)[] ModifierNames =
    [
        (HotkeyModifiers.Control, "Ctrl"),
        (HotkeyModifiers.Alt, "Alt"),
        (HotkeyModifiers.Shift, "Shift"),
        (HotkeyModifiers.Windows, "Win"),
    ];

    private static readonly Dictionary<string, HotkeyModifiers> ModifierAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Ctrl"] = HotkeyModifiers.Control,
        ["Control"] = HotkeyModifiers.Control,
        ["Alt"] = HotkeyModifiers.Alt,
        ["Shift"] = HotkeyModifiers.Shift,
        ["Win"] = HotkeyModifiers.Windows,
        ["Windows"] = HotkeyModifiers.Windows,
    };

    /// <summary>
    /// The first name of a key is the one written back; the others are accepted when reading.
    /// </summary>
    private static readonly Dictionary<uint, string> KeyNames = new();
    private static readonly Dictionary<string, uint> KeyCodes = new(StringComparer.OrdinalIgnoreCase);

    static Hotkey()
    {
        for (var c = 'A'; c <= 'Z'; c++) AddKey(c, c.ToString());
        for (var d = 0; d <= 9; d++) AddKey((uint)('0' + d), d.ToString(), "D" + d);
        for (var d = 0; d <= 9; d++) AddKey((uint)(0x60 + d), "NumPad" + d);
        for (var f = 1; f <= 24; f++) AddKey((uint)(0x6F + f), "F" + f);
        AddKey(0x08, "Backspace", "Back");
        AddKey(0x09, "Tab");
        AddKey(0x0D, "Enter", "Return");
        AddKey(0x13, "Pause");
        AddKey(0x1B, "Esc", "Escape");
        AddKey(0x20, "Space");
        AddKey(0x21, "PageUp", "PgUp", "Prior");
        AddKey(0x22, "PageDown", "PgDn", "Next");
        AddKey(0x23, "End");
        AddKey(0x24, "Home");
        AddKey(0x25, "Left");
        AddKey(0x26, "Up");
        AddKey(0x27, "Right");
        AddKey(0x28, "Down");
        AddKey(0x2C, "PrintScreen", "PrtSc", "Snapshot");
        AddKey(0x2D, "Insert", "Ins");
        AddKey(0x2E, "Delete", "Del");
        AddKey(0x6A, "Multiply");
        AddKey(0x6B, "Add");
        AddKey(0x6D, "Subtract");
        AddKey(0x6E, "Decimal");
        AddKey(0x6F, "Divide");
        AddKey(0xBA, ";", "OemSemicolon");
        AddKey(0xBB, "=", "OemPlus");
        AddKey(0xBC, ",", "OemComma");
        AddKey(0xBD, "-", "OemMinus");
        AddKey(0xBE, ".", "OemPeriod");
        AddKey(0xBF, "/", "OemQuestion");
        AddKey(0xC0, "`", "OemTilde");
        AddKey(0xDB, "[", "OemOpenBrackets");
        AddKey(0xDC, "\\", "OemPipe");
        AddKey(0xDD, "]", "OemCloseBrackets");
        AddKey(0xDE, "'", "OemQuotes");
    }

    /// <summary>
    /// 未设置的快捷键。
    /// </summary>
    public static Hotkey None => default;

    public bool IsEmpty => VirtualKey == 0;

    /// <summary>
    /// 显示文字，如 "Ctrl + Alt + V"；未设置时为空。
    /// </summary>
    public string DisplayText => string.Join(" + ", GetParts());

    /// <summary>
    /// 读取配置字符串；空白或无法识别的字符串返回 <see cref="None"/>。
    /// </summary>
    public static Hotkey ParseConfigStringOrNone(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return None;
        }

        var parts = text.Split('+', StringSplitOptions.TrimEntries);
        var modifiers = HotkeyModifiers.None;
        for (var i = 0; i < parts.Length - 1; i++)
        {
            // Every part before the key must be a modifier named once.
            if (!ModifierAliases.TryGetValue(parts[i], out var modifier) || (modifiers & modifier) != 0)
            {
                return None;
            }

            modifiers |= modifier;
        }

        return KeyCodes.TryGetValue(parts[^1], out var virtualKey)
            ? new Hotkey(modifiers, virtualKey)
            : None;
    }

    /// <summary>
    /// 写入配置的字符串，如 "Ctrl+Alt+V"；未设置时为空字符串。
    /// </summary>
    public string ToConfigString() => string.Join("+", GetParts());

    /// <summary>
    /// 能否注册为全局快捷键：需要 Ctrl、Alt 或 Win 之一，否则会占用普通输入；
    /// 功能键 F1–F24 可单独使用，调用方另加修饰键时也可。
    /// </summary>
    public bool CanRegisterGlobalHotkey(bool hasExtraModifiers)
    {
        if (IsEmpty || !KeyNames.ContainsKey(VirtualKey))
        {
            return false;
        }

        const HotkeyModifiers systemModifiers = HotkeyModifiers.Control | HotkeyModifiers.Alt | HotkeyModifiers.Windows;
        var isFunctionKey = VirtualKey is >= 0x70 and <= 0x87;
        return hasExtraModifiers || isFunctionKey || (Modifiers & systemModifiers) != 0;
    }

    public override string ToString() => ToConfigString();

    private IEnumerable<string> GetParts()
    {
        if (IsEmpty)
        {
            yield break;
        }

        foreach (var (modifier, name) in ModifierNames)
        {
            if ((Modifiers & modifier) != 0)
            {
                yield return name;
            }
        }

        yield return KeyNames.TryGetValue(VirtualKey, out var keyName) ? keyName : $"0x{VirtualKey:X2}";
    }

    private static void AddKey(uint virtualKey, params string[] names)
    {
        KeyNames.TryAdd(virtualKey, names[0]);
        foreach (var name in names)
        {
            KeyCodes[name] = virtualKey;
        }
    }
}
