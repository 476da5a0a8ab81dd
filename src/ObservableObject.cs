using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Input;

namespace DALRIRIO.Licensing;

/// <summary>Base of the view models: raises PropertyChanged for the bindings.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    protected void OnPropertyChanged([CallerMemberName] string? propertyName = null) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    /// <summary>Sets the field and raises the change; false when the value was already there.</summary>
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
}

/// <summary>A command over an action, with an optional can-execute check.</summary>
public class RelayCommand : ICommand
{
    private readonly Action? _execute;
    private readonly Func<bool>? _canExecute;

    public RelayCommand(Action execute, Func<bool>? canExecute = null)
        : this(canExecute)
    {
        _execute = execute;
    }

    protected RelayCommand(Func<bool>? canExecute)
    {
        _canExecute = canExecute;
    }

    public event EventHandler? CanExecuteChanged;

    public virtual bool CanExecute(object? parameter) => _canExecute?.Invoke() ?? true;

    public virtual void Execute(object? parameter)
    {
        if (CanExecute(parameter))
        {
            _execute!();
        }
    }

    /// <summary>Tells the bound controls to ask CanExecute again.</summary>
    public void RaiseCanExecuteChanged() => CanExecuteChanged?.Invoke(this, EventArgs.Empty);
}

/// <summary>A command over an async function; it can't run again until the running call ends.</summary>
public sealed class AsyncRelayCommand : RelayCommand
{
    private readonly Func<Task> _execute;
    private bool _running;

    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : base(canExecute)
    {
        _execute = execute;
    }

    public override bool CanExecute(object? parameter) => !_running && base.CanExecute(parameter);

    public override async void Execute(object? parameter)
    {
        if (!CanExecute(parameter))
        {
            return;
        }

        _running = true;
        RaiseCanExecuteChanged();
        try
        {
            await _execute();
        }
        finally
        {
            _running = false;
            RaiseCanExecuteChanged();
        }
    }
}
