// Stand-in for the InputSimulator package's key state reader, written over user32 GetAsyncKeyState.
using System.Runtime.InteropServices;
using WindowsInput.Native;

namespace WindowsInput;

/// <summary>
/// Reads whether a key is physically held down right now.
/// </summary>
public sealed class InputDeviceState
{
    public bool IsKeyDown(VirtualKeyCode key) => (GetAsyncKeyState((int)key) & 0x8000) != 0;

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);
}
