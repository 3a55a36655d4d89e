/*
 * Key rules shared by the search and clipboard windows: the key a KeyEventArgs really stands for
 * (Alt combinations arrive as Key.System, IME and dead keys under their own codes), the digit
 * shortcuts 1–9 as list indices 0–8, and the keys that move a list selection.
 */
using System.Windows.Input;

namespace ValroTra.UI.Input;

/// <summary>
/// 键盘输入辅助方法。
/// </summary>
public static class KeyboardHelper
{
    /// <summary>
    /// 取得按键事件实际对应的键。
    /// </summary>
    public static Key GetRealKey(KeyEventArgs e)
    {
        ArgumentNullException.ThrowIfNull(e);
        return e.Key switch
        {
            Key.System => e.SystemKey,
            Key.ImeProcessed => e.ImeProcessedKey,
            Key.DeadCharProcessed => e.DeadCharProcessedKey,
            _ => e.Key,
        };
    }

    /// <summary>
    /// 数字快捷键 1–9（主键盘或小键盘）对应的条目序号 0–8；其他键返回 -1。
    /// </summary>
    public static int GetNumberShortcutIndex(Key key)
    {
        if (key is >= Key.D1 and <= Key.D9)
        {
            return key - Key.D1;
        }

        if (key is >= Key.NumPad1 and <= Key.NumPad9)
        {
            return key - Key.NumPad1;
        }

        return -1;
    }

    /// <summary>
    /// 是否为移动列表选中项的键。
    /// </summary>
    public static bool IsListNavigationKey(Key key)
        => key is Key.Up or Key.Down or Key.PageUp or Key.PageDown or Key.Home or Key.End;

    /// <summary>
    /// 事件本身是否为 Shift 键。
    /// </summary>
    public static bool IsShiftKey(KeyEventArgs e)
        => GetRealKey(e) is Key.LeftShift or Key.RightShift;

    /// <summary>
    /// 当前是否按住 Shift。
    /// </summary>
    public static bool IsShiftDown()
        => Keyboard.IsKeyDown(Key.LeftShift) || Keyboard.IsKeyDown(Key.RightShift);
}
