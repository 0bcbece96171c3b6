using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Serenity.Utilities;

/// <summary>
/// A reusable <see cref="ICommand"/> implementation.
/// </summary>
public class RelayCommand : ICommand
{
    private readonly Func<bool> canExecute;
    private readonly Func<Task> executeAsync;
    private readonly Action execute;
    private readonly Func<object?, bool> canExecuteWithParam;
    private readonly Action<object?> executeWithParam;

    /// <summary>
    /// Initializes a new instance of the <see cref="RelayCommand"/> class.
    /// </summary>
    /// <param name="execute">The method to execute.</param>
    /// <param name="canExecute">Optional predicate determining whether execution is allowed.</param>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
    {
        this.execute = execute;
        this.canExecute = canExecute!;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RelayCommand"/> class using asynchronous execution.
    /// </summary>
    /// <param name="executeAsync">The async method to execute.</param>
    /// <param name="canExecute">Optional predicate determining whether execution is allowed.</param>
    public RelayCommand(Func<Task> executeAsync, Func<bool>? canExecute = null)
    {
        this.executeAsync = executeAsync;
        this.canExecute = canExecute!;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="RelayCommand"/> class using a parameter-aware API.
    /// </summary>
    /// <param name="execute">The handler invoked by the command system.</param>
    /// <param name="canExecute">Optional predicate determining whether execution is allowed.</param>
    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        this.executeWithParam = execute;
        this.canExecuteWithParam = canExecute!;
    }

    /// <inheritdoc />
    public bool CanExecute(object? parameter)
    {
        return this.canExecuteWithParam != null
            ? this.canExecuteWithParam(parameter)
            : this.canExecute?.Invoke() ?? true;
    }

    /// <inheritdoc />
    public async void Execute(object? parameter)
    {
        try
        {
            if (this.executeWithParam != null)
            {
                this.executeWithParam(parameter);
            }
            else if (this.execute != null)
            {
                this.execute();
            }
            else if (this.executeAsync != null)
            {
                await this.executeAsync();
            }
        }
        catch (Exception ex)
        {
            // The UI goes on; the failure goes to the trace log, where Program sends Avalonia's.
            Trace.TraceError($"Command failed: {ex}");
        }
    }

    /// <inheritdoc />
    public event EventHandler? CanExecuteChanged;

    /// <summary>
    /// Notifies the command system that execution availability changed.
    /// </summary>
    public void RaiseCanExecuteChanged()
    {
        this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
    }
}
