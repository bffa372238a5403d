using System.Windows.Input;

namespace Talnozo.UI;

/// <summary>
/// A command that runs an action; WPF re-asks CanExecute through CommandManager.
/// </summary>
public sealed class Command(Action<object?> execute, Func<object?, bool>? canExecute = null) : ICommand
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
/// A command that runs a task. It cannot run again until the task ends, and a failure goes to the
/// error callback instead of the dispatcher.
/// </summary>
public sealed class AsyncCommand(Func<object?, Task> execute, Action<Exception> error, Func<object?, bool>? canExecute = null) : ICommand
{
    bool running;
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }
    public bool CanExecute(object? parameter) => !running && (canExecute?.Invoke(parameter) ?? true);
    public async void Execute(object? parameter)
    {
        if (running) return;
        running = true;
        CommandManager.InvalidateRequerySuggested();
        try { await execute(parameter); }
        catch (Exception ex) { error(ex); }
        finally
        {
            running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
