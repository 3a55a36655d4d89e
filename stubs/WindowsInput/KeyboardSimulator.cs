// Stand-in for the InputSimulator package's keyboard simulator, written over user32 SendInput.
using WindowsInput.Native;

namespace WindowsInput;

/// <summary>
/// Key releases, modified key strokes and Unicode text entry through SendInput.
/// </summary>
public sealed class KeyboardSimulator
{
    public KeyboardSimulator KeyUp(VirtualKeyCode key)
    {
        NativeInput.Send([NativeInput.Key(key, keyUp: true)]);
        return this;
    }

    private static void KeyPress(VirtualKeyCode key) => NativeInput.Send([NativeInput.Key(key, keyUp: false), NativeInput.Key(key, keyUp: true)]);

    /// <summary>
    /// Holds the modifier, presses the key, and releases the modifier. The delay in milliseconds
    /// is waited after the modifier goes down and again before it is released, so that targets
    /// that poll the modifier state see it held.
    /// </summary>
    public KeyboardSimulator ModifiedKeyStroke(VirtualKeyCode modifierKey, VirtualKeyCode key, int delayMs)
    {
        NativeInput.Send([NativeInput.Key(modifierKey, keyUp: false)]);
        try
        {
            Sleep(delayMs);
            KeyPress(key);
            Sleep(delayMs);
        }
        finally
        {
            NativeInput.Send([NativeInput.Key(modifierKey, keyUp: true)]);
        }

        return this;
    }

    /// <summary>
    /// Types the text as Unicode characters, whatever the keyboard layout; a line break is sent
    /// as Enter.
    /// </summary>
    public KeyboardSimulator TextEntry(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var inputs = new List<NativeInput.INPUT>(text.Length * 2);
        for (var i = 0; i < text.Length; i++)
        {
            var c = text[i];
            if (c == '\r' || c == '\n')
            {
                // "\r\n" is one line break.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                {
                    i++;
                }

                inputs.Add(NativeInput.Key(VirtualKeyCode.RETURN, keyUp: false));
                inputs.Add(NativeInput.Key(VirtualKeyCode.RETURN, keyUp: true));
                continue;
            }

            inputs.Add(NativeInput.Unicode(c, keyUp: false));
            inputs.Add(NativeInput.Unicode(c, keyUp: true));
        }

        if (inputs.Count > 0)
        {
            NativeInput.Send([.. inputs]);
        }

        return this;
    }

    private static void Sleep(int millisecondsTimeout)
    {
        if (millisecondsTimeout > 0)
        {
            Thread.Sleep(millisecondsTimeout);
        }
    }
}
