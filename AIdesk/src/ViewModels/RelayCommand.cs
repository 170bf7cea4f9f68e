using System.Windows.Input;

namespace AIdesk.ViewModels;

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null) : this(_ => execute()) => _canExecute = canExecute;
    public RelayCommand(Action<object?> execute) => _execute = execute;

    // WPF asks again after input, so a can-execute that reads the view model's state stays current.
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;
    public void Execute(object? parameter) => _execute(parameter);
}
