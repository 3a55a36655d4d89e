// Stand-in for HandyControl's ControlCommands: the commands that the controls' own buttons send.
using System.Windows.Input;

namespace HandyControl.Interactivity;

/// <summary>
/// Routed commands handled by the controls whose templates send them.
/// </summary>
public static class ControlCommands
{
    /// <summary>
    /// Steps a NumericUpDown one increment down.
    /// </summary>
    public static RoutedCommand Prev { get; } = new(nameof(Prev), typeof(ControlCommands));

    /// <summary>
    /// Steps a NumericUpDown one increment up.
    /// </summary>
    public static RoutedCommand Next { get; } = new(nameof(Next), typeof(ControlCommands));
}
