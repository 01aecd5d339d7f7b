/*
 * Wraps a parameterless action and an optional predicate as an ICommand, and both ignore the
 * command parameter. With no predicate, CanExecute always reports true, and bound controls
 * re-query it only when RaiseCanExecuteChanged is called.
 */
using System.Windows.Input;

namespace ColdPulse.App;

/// <summary>Minimal ICommand for MVVM buttons.</summary>
public sealed class RelayCommand : ICommand
{
    private readonly Action _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute();

    public event EventHandler? CanExecuteChanged;
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}
