/*
 * Shared MVVM plumbing: property-change notification for view-models, and two ICommand wrappers
 * around delegates. Both commands forward CanExecuteChanged to CommandManager.RequerySuggested
 * instead of raising it themselves. AsyncCommand also reports itself unavailable while its task
 * runs and sends any failure to Shell.Error.
 */
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace Tweaker.App.Infrastructure;

public abstract class ObservableObject : System.ComponentModel.INotifyPropertyChanged
{
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    protected bool Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        // When the value is unchanged, nothing is assigned or raised and the method returns false.
        // Callers such as UpdatesViewModel.AutoCheck use that result to skip their side effects.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        Raise(name);
        return true;
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name when none is given.
    /// </summary>
    protected void Raise([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new(name));
}

public sealed class RelayCommand : ICommand
{
    readonly Action<object?> _execute;
    readonly Func<object?, bool>? _canExecute;

    public RelayCommand(Action<object?> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>
    /// Parameterless delegates are wrapped to ignore the command parameter. A null canExecute stays
    /// null, so CanExecute defaults to true.
    /// </summary>
    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

    /// <summary>
    /// Handlers join WPF's global requery event, so they are re-asked whenever WPF suggests a
    /// requery or InvalidateRequerySuggested runs.
    /// </summary>
    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => _canExecute?.Invoke(parameter) ?? true;
    public void Execute(object? parameter) => _execute(parameter);
}

public sealed class AsyncCommand : ICommand
{
    readonly Func<object?, Task> _execute;
    readonly Func<object?, bool>? _canExecute;
    bool _running;

    public AsyncCommand(Func<object?, Task> execute, Func<object?, bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : this(_ => execute(), canExecute == null ? null : _ => canExecute()) { }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke(parameter) ?? true);

    public async void Execute(object? parameter)
    {
        // The flag is set, and a requery is pushed, before the first await, so bound controls
        // disable while the task runs.
        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute(parameter);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any failure except OutOfMemoryException is reported here instead of escaping the
            // async void method.
            Shell.Error(ex);
        }
        finally
        {
            // This runs on success or failure, so the command always becomes available again.
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
