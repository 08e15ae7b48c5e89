/*
 * Two ICommand implementations that wrap delegates: RelayCommand runs a synchronous action,
 * AsyncRelayCommand awaits a task-returning one. Both count as executable when no predicate is
 * given.
 */
using System.Windows.Input;

namespace LannoLin.Desktop.ViewModels;

/// <summary>
/// CanExecuteChanged rides on CommandManager.RequerySuggested, so pages refresh their buttons with
/// CommandManager.InvalidateRequerySuggested.
/// </summary>
public sealed class RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => execute(parameter);
}

/// <summary>
/// CanExecute does not consider a pending run, so Execute can start again before the previous task
/// finishes.
/// </summary>
public sealed class AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null) : ICommand
{
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => canExecute?.Invoke(parameter) ?? true;

    /// <summary>async void: a failure reaches the dispatcher's crash handler.</summary>
    public async void Execute(object? parameter) => await execute(parameter);
}
