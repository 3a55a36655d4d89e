/*
 * ICommand implementations over delegates. The non-generic form runs an action and asks a
 * predicate; RaiseCanExecuteChanged tells bound controls to ask again. The generic form passes the
 * command parameter, cast to T, to both delegates; a parameter of another type cannot execute.
 */
using System.Windows.Input;

namespace ValroTra.UI.Commands;

/// <summary>
/// 基于委托的命令。
/// </summary>
public sealed class DelegateCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    /// <summary>
    /// Without a predicate the command can always execute.
    /// </summary>
    public DelegateCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    /// <summary>
    /// Runs the action only while CanExecute is true, so a stale binding cannot run it.
    /// </summary>
    public void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute();
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>
/// 带参数的委托命令。
/// </summary>
public sealed class DelegateCommand<T> : ICommand
{
    private readonly Action<T> _execute;
    private readonly Func<T, bool>? _canExecute;

    public DelegateCommand(Action<T> execute, Func<T, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// A parameter that is neither a T nor a null allowed for T is refused.
    /// </summary>
    public bool CanExecute(object? parameter)
        => TryGetParameter(parameter, out var value) && (_canExecute?.Invoke(value) ?? true);

    public void Execute(object? parameter)
    {
        if (TryGetParameter(parameter, out var value) && (_canExecute?.Invoke(value) ?? true))
        {
            _execute(value);
        }
    }

    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    private static bool TryGetParameter(object? parameter, out T value)
    {
        if (parameter is T typed)
        {
            value = typed;
            return true;
        }

        value = default!;
        return parameter is null && default(T) is null;
    }
}
