/*
 * Wraps an asynchronous delegate as a WPF ICommand. Execute awaits ExecuteAsync, which sets
 * _isExecuting around the awaited delegate and raises CanExecuteChanged on entry and exit, so
 * bound controls disable and then re-enable.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;

namespace RenvaLia.Launcher.UI.Commands;

// Async command with re-entry protection: while the execution delegate is awaited, the command reports no executability.
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _isExecuting;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public bool CanExecute(object? parameter)
    {
        return !_isExecuting && (_canExecute?.Invoke() ?? true);
    }

    public async void Execute(object? parameter)
    {
        await ExecuteAsync();
    }

    public void NotifyCanExecuteChanged()
    {
        CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }

    private async Task ExecuteAsync()
    {
        // Checks again because Execute can be called directly without a CanExecute query; a second
        // call during an await returns at once.
        if (!CanExecute(null))
        {
            return;
        }

        try
        {
            _isExecuting = true;
            NotifyCanExecuteChanged();
            await _execute();
        }
        finally
        {
            // Runs even if the delegate throws, so the command does not stay disabled.
            _isExecuting = false;
            NotifyCanExecuteChanged();
        }
    }
}
