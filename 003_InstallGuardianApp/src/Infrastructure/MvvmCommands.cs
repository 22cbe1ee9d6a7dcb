/*
 * Supplies the MVVM plumbing: a base class that raises PropertyChanged only on a real change, and
 * two ICommand types. Both route CanExecuteChanged through WPF's CommandManager, so one static
 * call re-queries every command. The async variant also blocks itself while it runs and reports
 * failures through ErrorReporter.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace InstallGuardian.App.Infrastructure;

public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Returns false and raises nothing when the new value equals the old one under the default
    /// comparer. The compiler fills in the caller's property name.
    /// </summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return false;
        }

        field = value;
        OnPropertyChanged(propertyName);
        return true;
    }

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

public sealed class RelayCommand : ICommand
{
    private readonly Action<object?> _execute;
    private readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;

    public void Execute(object? parameter) => _execute(parameter);

    /// <summary>
    /// Invalidates every command at once, not only this one.
    /// </summary>
    public static void RaiseCanExecuteChanged() => CommandManager.InvalidateRequerySuggested();
}

// Asynchronous command that prevents overlapping executions.
public sealed class AsyncRelayCommand : ICommand
{
    private readonly Func<object?, Task> _execute;
    private readonly Func<object?, bool>? _canExecute;
    private bool _isRunning;

    public AsyncRelayCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute ?? throw new ArgumentNullException(nameof(execute));
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) =>
        !_isRunning && (_canExecute?.Invoke(parameter) ?? true);

    /// <summary>
    /// ICommand requires async void here, so every exception is caught in this method. Cancellation
    /// is swallowed and anything else goes to the error dialog instead of escaping.
    /// </summary>
    public async void Execute(object? parameter)
    {
        // Checked again because Execute can be called directly, without a binding having consulted
        // CanExecute.
        if (!CanExecute(parameter))
        {
            return;
        }

        _isRunning = true;
        RelayCommand.RaiseCanExecuteChanged();
        try
        {
            await _execute(parameter);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is a user choice, not an error.
        }
        catch (Exception ex)
        {
            ErrorReporter.Show(ex);
        }
        finally
        {
            // Reset in finally, so a failed or cancelled run still re-enables the command.
            _isRunning = false;
            RelayCommand.RaiseCanExecuteChanged();
        }
    }
}
