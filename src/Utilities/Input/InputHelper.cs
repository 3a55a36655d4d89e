/*
 * Keyboard input into whatever window has the focus: the copy and paste shortcuts, typed text,
 * and the state of the modifier keys, all through the input simulator.
 */
using WindowsInput;
using WindowsInput.Native;

namespace ValroTra.Utilities.Input;

public static class InputHelper
{
    /// <summary>How long a modifier stays down around the key of a shortcut.</summary>
    public const int DefaultModifiedKeyDelayMs = 20;

    private static readonly VirtualKeyCode[] Modifiers =
    [
        VirtualKeyCode.LCONTROL, VirtualKeyCode.RCONTROL, VirtualKeyCode.LSHIFT, VirtualKeyCode.RSHIFT,
        VirtualKeyCode.LMENU, VirtualKeyCode.RMENU, VirtualKeyCode.LWIN, VirtualKeyCode.RWIN,
    ];

    public static InputSimulator Simulator { get; } = new();

    /// <summary>Sends Ctrl+C to the focused window.</summary>
    public static void Copy() => Simulator.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_C, DefaultModifiedKeyDelayMs);

    /// <summary>
    /// Sends Ctrl+V to the focused window; with <paramref name="releaseModifiers"/> any modifier
    /// the user still holds is let up first, so the target sees a plain Ctrl+V. False when the
    /// input could not be sent.
    /// </summary>
    public static bool Paste(bool releaseModifiers)
    {
        try
        {
            if (releaseModifiers)
            {
                foreach (var key in Modifiers.Where(Simulator.InputDeviceState.IsKeyDown))
                    Simulator.Keyboard.KeyUp(key);
            }
            Simulator.Keyboard.ModifiedKeyStroke(VirtualKeyCode.CONTROL, VirtualKeyCode.VK_V, DefaultModifiedKeyDelayMs);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>Types <paramref name="text"/> into the focused window as Unicode input.</summary>
    public static void SendTextToWindow(string text)
    {
        if (!string.IsNullOrEmpty(text)) Simulator.Keyboard.TextEntry(text);
    }

    public static bool IsCtrlDown() => Simulator.InputDeviceState.IsKeyDown(VirtualKeyCode.CONTROL);

    public static bool IsShiftDown() => Simulator.InputDeviceState.IsKeyDown(VirtualKeyCode.SHIFT);

    public static bool IsAltDown() => Simulator.InputDeviceState.IsKeyDown(VirtualKeyCode.MENU);

    public static bool IsWinDown()
        => Simulator.InputDeviceState.IsKeyDown(VirtualKeyCode.LWIN) || Simulator.InputDeviceState.IsKeyDown(VirtualKeyCode.RWIN);
}
