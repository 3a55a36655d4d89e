// Stand-in for the InputSimulator package's entry point: a keyboard simulator and the key state reader.
namespace WindowsInput;

/// <summary>
/// Sends keyboard input to the foreground window through SendInput and reads the current key state.
/// </summary>
public sealed class InputSimulator
{
    public KeyboardSimulator Keyboard { get; } = new();

    public InputDeviceState InputDeviceState { get; } = new();
}
